using System;
using Mogre;
using MogreNewt;
using CreationEngine;

namespace Bossmen
{
    /// <summary>
    /// A pooled laser shot: a box body that flies at its speed once fired and waits out of the
    /// arena while not in use. It hits the other side's character along its path (the player's
    /// shots the boss, the boss's shots the player) and passes through everything else but the
    /// terrain.
    /// </summary>
    public class Laser
    {
        GameStateBossmen gameState;
        bool fromPlayer;
        int damage;
        float speed;
        string name;
        SceneNode node;
        Body body;
        Vector3 parking;
        bool park;

        bool active = false;
        public bool Active
        {
            get { return active; }
        }

        int numWallHits = 0;
        public int NumWallHits
        {
            get { return numWallHits; }
            set { numWallHits = value; }
        }

        /// <param name="fromPlayer">The player's shot (hits the boss) or the boss's (hits the player).</param>
        /// <param name="size">The shot's width: its box and its particles.</param>
        /// <param name="idOffset">Makes the names unique within the side's pool; also its parking place.</param>
        /// <param name="speed">Units per second.</param>
        public Laser(GameStateBossmen gameState, bool fromPlayer, int damage, ColourValue colour, int size, int idOffset, float speed, string particleTemplate)
        {
            this.gameState = gameState;
            this.fromPlayer = fromPlayer;
            this.damage = damage;
            this.speed = speed;
            name = (fromPlayer ? "PlayerLaser" : "BossLaser") + idOffset;

            SceneManager sceneMgr = gameState.SceneMgr;
            node = sceneMgr.RootSceneNode.CreateChildSceneNode(name + "_Node");
            Entity entity = sceneMgr.CreateEntity(name, "laser.mesh");
            entity.SetMaterialName("Bossmen/Laser");
            entity.CastShadows = false;
            node.AttachObject(entity);
            node.SetScale(size / 2f, size / 2f, size / 2f);
            ParticleSystem particle = sceneMgr.CreateParticleSystem(name + "_particle", particleTemplate);
            particle.DefaultWidth = size;
            particle.DefaultHeight = size;
            node.AttachObject(particle);
            Light light = sceneMgr.CreateLight(name + "_light");
            light.Type = Light.LightTypes.LT_POINT;
            light.DiffuseColour = colour;
            light.SpecularColour = colour;
            light.CastShadows = false;
            node.AttachObject(light);

            Collision collision = new MogreNewt.CollisionPrimitives.Box(gameState.World, new Vector3(size, size, size), Quaternion.IDENTITY, Vector3.ZERO);
            body = new Body(gameState.World, collision, (int)GameStateBossmen.CollisionIdentifiers.LASER);
            collision.Dispose();
            body.SetMassMatrix(0.1f, MomentOfInertia.CalcBoxSolid(0.1f, new Vector3(size, size, size)));
            body.IsGravityEnabled = false;
            body.LinearDamping = 0;
            body.MaterialGroupID = fromPlayer ? gameState.PlayerLaserMaterial : gameState.BossLaserMaterial;
            body.UserData = this;
            body.AttachNode(node);
            body.ForceCallback += new ForceCallbackHandler(Body_ForceCallback);

            parking = new Vector3(idOffset * 3, -10000, fromPlayer ? 0 : 1000);
            Park();
            gameState.Lasers.Add(this);
        }

        public void Fire(Vector3 position, Vector3 direction)
        {
            active = true;
            park = false;
            numWallHits = 0;
            body.SetPositionOrientation(position, Vector3.UNIT_Z.GetRotationTo(direction));
            body.SetVelocity(direction * speed);
            node.SetVisible(true);
        }

        /// <summary>
        /// Ends the shot; a hit target (the other side's character) takes the damage. The body
        /// goes back to its parking place in its next force callback.
        /// </summary>
        public void HitSomething(bool hitTarget)
        {
            if (!active)
                return;
            active = false;
            park = true;
            node.SetVisible(false);
            if (!hitTarget)
                return;
            if (fromPlayer)
            {
                if (gameState.Boss != null)
                    gameState.Boss.HitByLaser(damage);
            }
            else if (gameState.Player != null)
            {
                gameState.Player.HitByLaser(damage);
            }
        }

        /// <summary>
        /// A shot that left the arena ends.
        /// </summary>
        public void FrameStarted(float elapsedTime)
        {
            if (active && body.Position.Length > GameStateBossmen.ArenaSize)
                HitSomething(false);
        }

        void Park()
        {
            active = false;
            park = false;
            body.SetVelocity(Vector3.ZERO);
            body.SetPositionOrientation(parking, Quaternion.IDENTITY);
            node.SetVisible(false);
        }

        /// <summary>
        /// A fast shot covers more than its own size in a step, so the path of the step is
        /// checked for the target's body before the shot moves along it.
        /// </summary>
        void Body_ForceCallback(Body b)
        {
            if (park)
                Park();
            if (!active)
                return;
            CreationObject target = fromPlayer ? (CreationObject)gameState.Boss : gameState.Player;
            if (target == null)
                return;
            BasicRaycast ray = new BasicRaycast(gameState.World, body.Position, body.Position + body.Velocity * gameState.World.TimeStep);
            for (int i = 0; i < ray.HitCount; i++)
            {
                if (ray.GetInfoAt(i).mBody == target.Body)
                {
                    HitSomething(true);
                    return;
                }
            }
        }

        public void Dispose()
        {
            gameState.Lasers.Remove(this);
            body.Dispose();
            SceneManager sceneMgr = gameState.SceneMgr;
            if (sceneMgr == null || !sceneMgr.HasSceneNode(name + "_Node"))
                return;
            sceneMgr.DestroyEntity(name);
            sceneMgr.DestroyParticleSystem(name + "_particle");
            sceneMgr.DestroyLight(name + "_light");
            sceneMgr.DestroySceneNode(name + "_Node");
        }
    }
}
