/*
 * The player character for the boss levels. It flies with a jetpack and fires pooled lasers at
 * whatever lies under the cursor. It moves either inside a bounded box (Fixed camera) or around a
 * circle centred on CenterOfCircle (Circular camera). Input handlers only set flags.
 * ForceCallback2 turns the jetpack state into vertical thrust, tilt and particle rates,
 * CalculateDirection applies the bounds or the circular steering, and FrameStarted handles death
 * timing and gamepad rumble. The file also defines a contact callback that ends an active laser
 * after more than 10 terrain contacts.
 */
using System;
using System.Collections.Generic;
using Mogre;
using CreationEngine.Characters;
using MOIS;
using MogreNewt;
using Microsoft.Xna.Framework.Input;
using PlayerIndex = Microsoft.Xna.Framework.PlayerIndex;
using CreationEngine;

namespace Bossmen
{
    public class PlayerBossmen : Player
    {
        Vector3 centerOfCircle = default(Vector3);

        float minRadius = 50f;
        public float MinRadius
        {
            get { return minRadius; }
            set { minRadius = value; }
        }

        float maxRadius = 1000f;
        public float MaxRadius
        {
            get { return maxRadius; }
            set { maxRadius = value; }
        }

        float jetpack = 0;
        bool jetpackByKey = false;
        CreationEngine.Characters.CharacterBase.KilledHandler killed;
        double maxR = System.Math.Cos(new Degree(45).ValueRadians);
        float radiusOfCircle = 200f;
        public float RadiusOfCircle
        {
            get { return radiusOfCircle; }
            set { radiusOfCircle = value; }
        }
        /// <summary>
        /// At π/2, CalculateTarget gives cos = 0 and sin = 1, so the starting point is 200 units
        /// toward -z from the centre.
        /// </summary>
        float angleOnCircle = (float)(System.Math.PI / 2);
        public float AngleOnCircle
        {
            get { return angleOnCircle; }
            set { angleOnCircle = value; }
        }

        float minX = -500f;
        public float MinX
        {
            get { return minX; }
            set { minX = value; }
        }
        float maxX = 500f;
        public float MaxX
        {
            get { return maxX; }
            set { maxX = value; }
        }
        float minZ = -500f;
        public float MinZ
        {
            get { return minZ; }
            set { minZ = value; }
        }
        float maxZ = 500f;
        public float MaxZ
        {
            get { return maxZ; }
            set { maxZ = value; }
        }
        float maxY = 500.0f;
        public float MaxY
        {
            get { return maxY; }
            set { maxY = value; }
        }

        /// <summary>
        /// The lock on this serialises changes to the killed delegate field.
        /// </summary>
        public event CreationEngine.Characters.CharacterBase.KilledHandler Killed
        {
            add
            {
                lock (this)
                {
                    killed += value;
                }
            }
            remove
            {
                lock (this)
                {
                    killed -= value;
                }
            }
        }

        int maxLasers = 20;
        Queue<Laser> lasers = new Queue <Laser>();

        int health = 35;
        public int Health
        {
            get { return health; }
            // Changes are ignored once won is set. At 0 or below, health is clamped to 0, the hurt
            // sound plays, Kill runs and Killed is raised. Kill guards itself with dead, but the
            // sound and the event run on each set that lands at or below zero.
            set
            {
                if (!won)
                {
                    health = value;
                    if (health <= 0)
                    {
                        gameState.Sound.PlaySound("HeroHurt");
                        health = 0;
                        Kill();
                        if (killed != null)
                        {
                            killed();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// This writes the field directly, so neither the won guard nor the death handling in
        /// Health runs.
        /// </summary>
        public void resetHealth(int hval)
        {
            health = hval;
        }
        bool dead = false;
        bool justDied = false;
        List<KeyValuePair<SceneNode, ParticleSystem>> particles = new List<KeyValuePair<SceneNode, ParticleSystem>>();

        Quaternion fixedOrientation = new Quaternion(new Degree(0), Vector3.UNIT_Y);
        float jetpackRotation = 0;
        float pauseTimer = 0;

        float vibration = 0;
        bool won = false;

        /// <summary>
        /// Setting the centre snaps the body straight to its computed point on the circle, then
        /// calls CalculateOmega(1). Body must already exist.
        /// </summary>
        public Vector3 CenterOfCircle
        {
            get { return centerOfCircle; }
            set
            {
                centerOfCircle = value;
                Body.SetPositionOrientation(CalculateTarget(), Body.Orientation);
                CalculateOmega(1);
            }
        }

        GameStateBossmen.CameraStyles cameraStyle;
        public GameStateBossmen.CameraStyles CameraStyle
        {
            get { return cameraStyle; }
            set { cameraStyle = value; }
        }

        ParticleSystem jetpackParticle;

        public PlayerBossmen(GameStateBossmen gameState, string mesh, string material, Vector3 scale, bool controlCamera, bool controlMouseClick, CreationEngine.Characters.CharacterBase.MovementControlTypes movementControlType)
            : base(gameState, mesh, material, scale, controlCamera, controlMouseClick, movementControlType)
        {
            // Turns on continuous collision for the player body.
            Body.ContinuousCollisionMode = 1;

            // Right mouse and Space both drive the jetpack through jetpackByKey. Left mouse and
            // the right trigger fire. The gamepad left trigger sets jetpack directly in
            // FrameStarted.
            MouseControl mouseClick = gameState.controls.Add(MouseButtonID.MB_Right);
            mouseClick.MouseDown += new MouseControl.MouseEventHandler(Jetpack_MouseDown);
            mouseClick.MouseUp += new MouseControl.MouseEventHandler(Jetpack_MouseUp);

            mouseClick = gameState.controls.Add(MouseButtonID.MB_Left);
            mouseClick.MouseDown += new MouseControl.MouseEventHandler(Fire_Weapon);

            KeyControl keyControl = gameState.controls.Add("Jetpack", KeyCode.KC_SPACE);
            keyControl.KeyDown += new KeyControl.KeyEventHandler(Jetpack_KeyDown);
            keyControl.KeyUp += new KeyControl.KeyEventHandler(Jetpack_KeyUp);

            ControllerControl controllerControl = gameState.controls.Add(Buttons.RightTrigger);
            controllerControl.ButtonDown += new ControllerControl.ControllerEventHandler(Fire_Weapon);

            gravity = 1f;
            GroundHeight = 10f;

            for (int i = 0; i < maxLasers; i++)
            {
                // The player's lasers form their own pool of 20, reused in turn by FireWeapon.
                Laser laser = new Laser(gameState, true, 1, new ColourValue(0.6f, 0.12f, 0.95f), 2, i * 10, 2000f, "LaserParticle");
                lasers.Enqueue(laser);
            }

            cameraPosition = new Vector3(0f, 20f, 80f);

            ExCam.TightnessXZ = 0.075f;
            ExCam.TightnessY = 0.2f;

            //Particle jetpack
            jetpackParticle = gameState.SceneMgr.CreateParticleSystem(ID + "_particleJetpack", "Jetpack");
            // The particle system's name is built from ID. ReloadParticles relies on that same
            // name to destroy and recreate it.
            Node.AttachObject(jetpackParticle);
        }

        public void ReloadParticles()
        {
            // The system is detached from the node before it is destroyed. The name is freed by
            // the destroy so it can be created again under the same name.
            Node.DetachObject(jetpackParticle);
            gameState.SceneMgr.DestroyParticleSystem(ID + "_particleJetpack");
            jetpackParticle = gameState.SceneMgr.CreateParticleSystem(ID + "_particleJetpack", "Jetpack");
            Node.AttachObject(jetpackParticle);
        }

        public override void Dispose()
        {
            // Rumble is zeroed so a connected pad does not keep vibrating after the player is
            // gone.
            GamePadState gamepadState = GamePad.GetState(PlayerIndex.One);

            if (gamepadState.IsConnected)
            {
                GamePad.SetVibration(PlayerIndex.One, 0, 0);
            }

            foreach (Laser laser in lasers)
            {
                laser.Dispose();
            }
            lasers.Clear();

            base.Dispose();
        }

        void debugData_ValueChanged(string name, float value)
        {
            // Only these two debug value names change the camera offset. Any other name is
            // ignored.
            if (name == "Camera pos y")
            {
                cameraPosition.y = value;
            }
            else if (name == "Camera pos z")
            {
                cameraPosition.z = value;
            }
        }

        void Fire_Weapon(Buttons pressed, float x, float y)
        {
            FireWeapon(x, y);
        }

        void Fire_Weapon(MouseButtonID pressed, float x, float y)
        {
            FireWeapon(x, y);
        }

        void FireWeapon(float x, float y)
        {
            if (dead)
                return;

            float normX, normY;

            // Pixel coordinates are turned into viewport fractions for the camera ray. For
            // example, x = 640 on a 1280-wide viewport gives 0.5.
            normX = x / gameState.Viewport.ActualWidth;
            normY = y / gameState.Viewport.ActualHeight;

            Ray ray = gameState.Camera.GetCameraToViewportRay(normX, normY);

            RaySceneQuery query = gameState.SceneMgr.CreateRayQuery(ray);
            RaySceneQueryResult queryResult = query.Execute();

            float closest = float.MaxValue;
            Entity closestEntity = null;

            float first = -1.0f;
            Vector3 firstPos = Vector3.ZERO;
            
            // Entries at distance exactly 0 are skipped. first and firstPos record the first
            // remaining Entity entry in result order, and closest and closestEntity track the
            // nearest Entity. Aiming uses firstPos.
            foreach (RaySceneQueryResultEntry result in queryResult)
            {
                if (result.distance == 0.0f)
                    continue;
                if (result.distance < closest && result.movable != null && result.movable.MovableType.CompareTo("Entity") == 0)
                {
                    closest = result.distance;
                    closestEntity = (Entity)result.movable;
                }
                if (first < 0.0f)
                {
                    if (result.movable != null && result.movable.MovableType.CompareTo("Entity") == 0)
                    {
                        first = result.distance;
                        firstPos = ray.GetPoint(result.distance);
                    }
                }
            }
            // The query object is created per shot and destroyed here once the results have been
            // read.
            gameState.SceneMgr.DestroyQuery(query);
            Vector3 final;
            // If no Entity was hit, the shot aims at the point 600 units along the ray.
            if (first < 0.0f)
            {
                final = ray.GetPoint(600f);
            }
            else
            {
                final = firstPos;
            }


            
            
            // The muzzle is a quarter of the body height up and 4 units forward.
            Vector3 pos = Position + Up * Size.y/4 + Direction * 4;

            Vector3 direction = final - pos;
            direction.Normalise();

            // Same take-fire-requeue cycle as the boss pools: the oldest laser is reused.
            Laser laser = lasers.Dequeue();

            laser.Fire(pos, direction);

            lasers.Enqueue(laser);
        }

        void Jetpack_MouseDown(MOIS.MouseButtonID pressed, float x, float y)
        {
            jetpackByKey = true;
        }

        void Jetpack_KeyDown(string name, KeyCode pressed)
        {
            jetpackByKey = true;
        }

        void Jetpack_MouseUp(MOIS.MouseButtonID pressed, float x, float y)
        {
            // Releasing right mouse or Space also zeroes jetpack. A connected pad's left trigger
            // writes it again on the next FrameStarted.
            jetpackByKey = false;
            jetpack = 0;
        }

        void Jetpack_KeyUp(string name, KeyCode pressed)
        {
            jetpackByKey = false;
            jetpack = 0;
        }

        public override void FrameStarted(float elapsedTime)
        {
            // Death takes two steps. Kill sets justDied from inside the Health setter. Here the
            // player becomes dead, the node is hidden and a 1-second timer starts.
            if (justDied)
            {
                justDied = false;
                dead = true;
                Node.SetVisible(false);
                pauseTimer = 1;
            }
            // The timer only counts while positive, so the rumble stop, Pause and PlayerDied run
            // once when it crosses zero.
            if(pauseTimer > 0)
            {
                pauseTimer -= elapsedTime;
                if(pauseTimer <= 0)
                {
                    GamePadState gamepadState = GamePad.GetState(PlayerIndex.One);

                    if (gamepadState.IsConnected)
                    {
                        GamePad.SetVibration(PlayerIndex.One, 0, 0);
                    }
                    gameState.Pause();
                    ((GameStateBossmen)gameState).PlayerDied();
                }
            }
            GamePadState padState = GamePad.GetState(PlayerIndex.One);

            // With a pad connected, the left trigger value (0 to 1) replaces jetpack each frame.
            // ForceCallback2 still forces 1 while jetpackByKey is set.
            if (padState.IsConnected)
            {
                jetpack = padState.Triggers.Left;
            }

            // A hit sets vibration to 1, and it decays at 2 per second, so it fades out in half a
            // second.
            if(vibration > 0)
            {
                vibration -= elapsedTime*2;
                if (vibration < 0)
                    vibration = 0;
            }

            padState = GamePad.GetState(PlayerIndex.One);

            if (padState.IsConnected)
            {
                // Jetpack rumble is 0.15 + 0.15 × jetpack on the second motor, so a full trigger
                // gives 0.3. It is used only when the jetpack is on and the hit vibration is
                // weaker. Otherwise both motors get the hit vibration, which is 0 when idle.
                float value = 0.15f + jetpack * 0.15f;
                if (vibration < value && jetpack > 0)
                    GamePad.SetVibration(PlayerIndex.One, 0, value);
                else
                    GamePad.SetVibration(PlayerIndex.One, vibration, vibration);
            }
        }


        /// <summary>
        /// StartPause only sets won. From then on Health ignores changes and HitByLaser ignores
        /// hits.
        /// </summary>
        internal void StartPause()
        {
            won = true;
        }

        protected override void CalculateDirection(ref Vector3 direction, ref Vector3 strafe, ref Vector3 up)
        {
            if (dead)
                return;

            // The tilt is a roll about Z by jetpackRotation, multiplied onto the yaw in both
            // camera styles so the body banks.
            Quaternion tiltQuat = new Quaternion(new Radian(jetpackRotation), Vector3.UNIT_Z);
            tiltQuat.Normalise();

            // Fixed style uses a fixed yaw plus the tilt and lets the base compute
            // translateVector. Each axis is then zeroed only when it pushes past a box edge. For
            // example, at x ≥ 500 positive x input stops, but negative input still moves.
            if (cameraStyle == GameStateBossmen.CameraStyles.Fixed)
            {
                Quaternion newOrientation = fixedOrientation * tiltQuat;
                Body.SetPositionOrientation(Body.Position, newOrientation);
                base.CalculateDirection(ref direction, ref strafe, ref up);

                if (Position.x <= minX && translateVector.x < 0)
                    translateVector.x = 0;
                if (Position.x >= maxX && translateVector.x > 0)
                    translateVector.x = 0;
                if (Position.z <= minZ && translateVector.z < 0)
                    translateVector.z = 0;
                if (Position.z >= maxZ && translateVector.z > 0)
                    translateVector.z = 0;
            }
            else if (cameraStyle == GameStateBossmen.CameraStyles.Circular)
            {
                // Strafing changes the angle by 1/radius radians per callback, so the arc step
                // stays about 1 unit whatever the radius. For example, radius 200 gives 0.005 rad.
                // Negative z grows the radius and positive z shrinks it, by 1 per callback.
                // Because the limit is checked before the step, the radius can reach maxRadius + 1
                // or minRadius - 1.
                if (translateVector.x < 0)
                {
                    angleOnCircle += 1 / radiusOfCircle;
                }
                else if (translateVector.x > 0)
                {
                    angleOnCircle -= 1 / radiusOfCircle;
                }
                if (translateVector.z < 0)
                {
                    if (radiusOfCircle <= maxRadius)
                        radiusOfCircle += 1;
                }
                else if (translateVector.z > 0)
                {
                    if (radiusOfCircle >= minRadius)
                        radiusOfCircle -= 1;
                }
                // The yaw is angleOnCircle - π/2, so at the starting angle of π/2 the yaw is 0.
                Quaternion newOrientation = new Quaternion(new Radian(angleOnCircle - new Radian((float)(System.Math.PI / 2))), Vector3.UNIT_Y);
                newOrientation.Normalise();
                newOrientation = newOrientation * tiltQuat;
                Body.SetPositionOrientation(Body.Position, newOrientation);


                // The body is steered horizontally toward the point on the circle. The desired
                // velocity is the offset × 30, the acceleration closes half the velocity gap per
                // time step, and the force is that times the mass. Its y is zeroed so vertical
                // motion stays with the jetpack and gravity.
                Vector3 target = CalculateTarget();
                Vector3 newDirection = target - Position;
                newDirection.y = 0;

                Vector3 currentVelocity = Body.Velocity;
                Vector3 desiredVelocity = newDirection * 30;
                Vector3 accelVelocity = (desiredVelocity - currentVelocity) / World.TimeStep * 0.5f;
                accelVelocity.y = 0;

                Vector3 force = accelVelocity * Body.Mass;
                Body.AddForce(force);

                // The tilted body's Y axis is passed back to the caller as up.
                up = Orientation.YAxis;
            }
        }

        Vector3 CalculateTarget()
        {
            // The target is x = cx + cos(a)·r and z = cz − sin(a)·r, keeping the current height.
            // For example, a = 0 and r = 200 gives (cx + 200, y, cz).
            return new Vector3() { x = centerOfCircle.x + (float)System.Math.Cos(angleOnCircle) * radiusOfCircle, y = Position.y, z = centerOfCircle.z - (float)System.Math.Sin(angleOnCircle) * radiusOfCircle };
        }

        public override void UpdateCamera(float elapsedTime)
        {
            if (dead)
                return;

            // Fixed style leaves the camera alone here.
            if (cameraStyle == GameStateBossmen.CameraStyles.Fixed)
            {
            }
            else if (cameraStyle == GameStateBossmen.CameraStyles.Circular)
            {
                // The camera sits cameraPosition.z (80) units beyond the player on the line out
                // from the centre. Its height is 1.1·y + cameraPosition.y minus 1.5% of the
                // distance from the centre. For example, y = 100 at distance 200 gives 110 + 20 -
                // 3 = 127.
                Vector3 normalDistance = Position - centerOfCircle;
                Vector3 newTarget = Position + normalDistance.NormalisedCopy * cameraPosition.z;
                newTarget.y = Position.y * 1.1f + cameraPosition.y - normalDistance.Length * 0.015f;

                Vector3 lookAtCenter = cameraLookAtPosition;

                ExCam.Update(elapsedTime, newTarget, lookAtCenter);
            }
        }

        protected override void ForceCallback2(MogreNewt.Body body)
        {
            if (dead)
                return;

            // The emission rate is 200 plus 1000 per unit of jetpack: 200 idle and 1200 at full
            // thrust.
            float jetMultiplyer = 200;
            if (jetpackByKey)
                jetpack = 1f;

            float value = jetMultiplyer + jetpack * 1000;
            jetpackParticle.GetEmitter(0).EmissionRate = value;
            jetpackParticle.GetEmitter(1).EmissionRate = value;

            if (translateVector.x != 0)
            {
                // Tilt leans against the strafe by 0.1 rad per callback, capped at ±π/6 (about
                // 0.52 rad). With no strafe it eases back and snaps to 0 once it is at most 0.1.
                jetpackRotation += (translateVector.x > 0 ? -1 : 1) * 0.1f;
                if (jetpackRotation > (float)(System.Math.PI / 6))
                    jetpackRotation = (float)(System.Math.PI / 6);
                else if (jetpackRotation < -(float)(System.Math.PI / 6))
                    jetpackRotation = -(float)(System.Math.PI / 6);
            }
            else
            {
                if (jetpackRotation > 0.1f)
                    jetpackRotation -= 0.1f;
                else if (jetpackRotation < -0.1f)
                    jetpackRotation += 0.1f;
                else if (Mogre.Math.Abs(jetpackRotation) <= 0.1f)
                    jetpackRotation = 0;

                // The emitters are pointed straight down only when not strafing. While strafing,
                // their direction is left as it was.
                jetpackParticle.GetEmitter(0).Direction = Vector3.NEGATIVE_UNIT_Y;
                jetpackParticle.GetEmitter(1).Direction = Vector3.NEGATIVE_UNIT_Y;
            }

            if (Grounded)
            {
                // While grounded, the third affector's plane_point tracks the current ground
                // height.
                jetpackParticle.GetAffector(2).SetParameter("plane_point", "0 " + HeightOfGround + " 0");
            }
            if (jetpack > 0)
            {
                // The vertical value is 300 + 200·jetpack while thrusting (500 at full), 300 when
                // grounded and 50 when airborne without thrust.
                translateVector.y = 300 + 200 * jetpack;
            }
            else
            {
                if (Grounded)
                {
                    translateVector.y = 300; 
                }
                else
                {
                    translateVector.y = 50;
                }
            }

            // At or above maxY, any value above 50 is zeroed. The plain airborne value of 50 is
            // kept.
            if (Position.y >= maxY && translateVector.y > 50)
                translateVector.y = 0;
        }

        /// <summary>
        /// The dead guard makes this run once per life. That matters because the two explosion
        /// systems and their nodes use fixed names built from ID, which a second creation would
        /// reuse. Both pairs are kept in particles.
        /// </summary>
        void Kill()
        {
            if (dead)
                return;

            dead = true;
            justDied = true;

            ParticleSystem explosion = gameState.SceneMgr.CreateParticleSystem(ID + "_particle1", "ExplosionLarge");
            SceneNode explosionNode = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(ID + "_particle1_Node");
            explosionNode.AttachObject(explosion);
            explosionNode.Position = Position;

            particles.Add(new KeyValuePair<SceneNode, ParticleSystem>(explosionNode, explosion));

            explosion.GetEmitter(0).EmissionRate = 1000;
            explosion.GetEmitter(0).ParticleVelocity = 80;
            explosion.DefaultWidth = 5;
            explosion.DefaultHeight = 5;

            ParticleSystem explosion2 = gameState.SceneMgr.CreateParticleSystem(ID + "_particle2", "ExplosionMedium");
            SceneNode explosionNode2 = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(ID + "_particle2_Node");
            explosionNode2.AttachObject(explosion2);
            explosionNode2.Position = Position;

            particles.Add(new KeyValuePair<SceneNode, ParticleSystem>(explosionNode2, explosion2));
        }

        /// <summary>
        /// Hits are ignored after a win. Damage is truncated to int (2.9 becomes 2), and rumble is
        /// set to full, decaying in FrameStarted.
        /// </summary>
        internal void HitByLaser(float damage)
        {
            if (!won)
            {
                Health -= (int)damage;
                vibration = 1;
            }
        }
    }

    /// <summary>
    /// Handles laser-versus-terrain contacts by sorting the pair by body Type. Each contact with an
    /// active laser counts as one wall hit, and on the 11th the laser gets HitSomething(false). Any
    /// other pair goes straight to the base handling.
    /// </summary>
    public class Projectile_Terrain_Callback : ContactCallback
    {
        public Projectile_Terrain_Callback()
        {

        }

        public override int UserProcess()
        {
            Body projectileBody = null;
            Body terrainBody = null;
            if (m_body0.Type == (int)GameStateBossmen.CollisionIdentifiers.LASER && m_body1.Type == (int)GameStateBossmen.CollisionIdentifiers.TERRAIN)
            {
                projectileBody = m_body0;
                terrainBody = m_body1;
            }
            else if (m_body0.Type == (int)GameStateBossmen.CollisionIdentifiers.TERRAIN && m_body1.Type == (int)GameStateBossmen.CollisionIdentifiers.LASER)
            {
                projectileBody = m_body1;
                terrainBody = m_body0;
            }
            if (projectileBody == null || terrainBody == null)
            {
                return base.UserProcess();
            }
            // A body typed LASER must carry a Laser in UserData, or this cast throws.
            Laser laser = (Laser)projectileBody.UserData;
            if (laser.Active)
            {
                laser.NumWallHits++;
                if (laser.NumWallHits > 10)
                {
                    laser.HitSomething(false);
                }
            }
            return base.UserProcess();
        }
    }
}
