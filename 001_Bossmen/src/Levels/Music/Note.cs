using System;
using Mogre;
using MogreNewt;
using CreationEngine;

namespace Bossmen.Levels.Music
{
    /// <summary>
    /// One of BossMusic's pooled notes: dropped from the gramophone's horn, it flies along its
    /// facing (local -Z) and falls. Touching the player hurts; touching the player or the terrain
    /// hands it back to the boss (HideNote), which resets it.
    /// </summary>
    public class Note
    {
        const int damage = 3;
        const float speed = 200;
        const float lift = 10;

        GameStateBossmen gameState;
        BossMusic boss;
        string name;
        SceneNode node;
        Body body;
        Vector3 parking;

        bool active = false;
        public bool Active
        {
            get { return active; }
        }

        /// <param name="idOffset">Makes the names unique; also the note's parking place.</param>
        public Note(GameStateBossmen gameState, BossMusic boss, int idOffset)
        {
            this.gameState = gameState;
            this.boss = boss;
            name = "Note" + idOffset;

            node = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(name + "_Node");
            Entity entity = gameState.SceneMgr.CreateEntity(name, "note.mesh");
            entity.SetMaterialName("Bossmen/Note");
            node.AttachObject(entity);
            node.SetScale(2, 2, 2);

            Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(gameState.World, node);
            body = new Body(gameState.World, collision, (int)GameStateBossmen.CollisionIdentifiers.NOTE);
            collision.Dispose();
            body.SetMassMatrix(1, MomentOfInertia.CalcBoxSolid(1, new Vector3(4, 4, 4)));
            body.LinearDamping = 0;
            body.MaterialGroupID = gameState.NoteMaterial;
            body.UserData = this;
            body.AttachNode(node);

            parking = new Vector3(idOffset * 3, -10000, 2000);
            Reset();
            gameState.Notes.Add(this);
        }

        public void Drop(Vector3 position, Quaternion orientation)
        {
            active = true;
            body.IsGravityEnabled = true;
            body.SetPositionOrientation(position, orientation);
            body.SetVelocity(orientation * Vector3.NEGATIVE_UNIT_Z * speed + Vector3.UNIT_Y * lift);
            node.SetVisible(true);
        }

        public void Reset()
        {
            active = false;
            body.IsGravityEnabled = false;
            body.SetVelocity(Vector3.ZERO);
            body.SetPositionOrientation(parking, Quaternion.IDENTITY);
            node.SetVisible(false);
        }

        /// <summary>
        /// From the note's contacts: the player takes the damage; either way the note goes back
        /// to the boss.
        /// </summary>
        internal void Hit(bool player)
        {
            if (!active)
                return;
            active = false;
            node.SetVisible(false);
            if (player)
                gameState.Player.HitByLaser(damage);
            boss.HideNote(this);
        }

        /// <summary>
        /// A note that fell out of the arena goes back to the boss.
        /// </summary>
        public void FrameStarted(float elapsedTime)
        {
            if (active && body.Position.y < -GameStateBossmen.ArenaSize)
                Hit(false);
        }

        public void Dispose()
        {
            gameState.Notes.Remove(this);
            body.Dispose();
            SceneManager sceneMgr = gameState.SceneMgr;
            if (sceneMgr == null || !sceneMgr.HasSceneNode(name + "_Node"))
                return;
            sceneMgr.DestroyEntity(name);
            sceneMgr.DestroySceneNode(name + "_Node");
        }
    }

    /// <summary>
    /// Note contacts: with the player (hurts) and the terrain; the note passes through either.
    /// </summary>
    public class NoteCallback : ContactCallback
    {
        public override int UserBegin()
        {
            Body noteBody = m_body0.Type == (int)GameStateBossmen.CollisionIdentifiers.NOTE ? m_body0 : m_body1;
            Body other = noteBody == m_body0 ? m_body1 : m_body0;
            Note note = noteBody.UserData as Note;
            bool player = other.UserData is PlayerBossmen;
            // A note dropped below the ground's surface rises out of it; it lands on the way down.
            if (note != null && (player || noteBody.Velocity.y <= 0))
                note.Hit(player);
            return 0;
        }
    }
}
