/*
 * A boss that fires orange lasers from a fixed pool of 20 and changes its material to warn of each
 * shot. The constructor builds the pool once. FireLaser takes the laser at the front of the queue,
 * fires it and puts it back at the tail, so the lasers are reused in turn. FrameStarted advances
 * the shot timer and picks the material. ForceCallback turns the boss toward the player while it
 * is alive. Dispose releases every pooled laser before the base cleanup runs.
 */
using System;
using System.Collections.Generic;
using Mogre;
using CreationEngine;
using CreationEngine.Characters;

namespace Bossmen.Levels.LaserBarf
{
    public class BossLaserBarf : Boss
    {
        float shootTimer;
        const float shootTime = 2f;
        bool shot = false;

        int maxLasers = 20;
        Queue<Laser> lasers = new Queue<Laser>();

        public BossLaserBarf(GameStateBossmen gameState) : 
            base(gameState, "Boss", "bossone.mesh", null, Vector3.UNIT_SCALE, CollisionTypes.Cylinder, true, "idle")
        {
            // The timer starts at -shootTime, so the first shot waits about 4 seconds: the timer
            // has to climb from -2 to above 2.
            shootTimer = -shootTime;
            for (int i = 0; i < maxLasers; i++)
            {
                Laser laser = new Laser(gameState, false, 4, new ColourValue(1f, 0.5f, 0f), 10, i * 10, 800f, "LaserParticleBarf");
                lasers.Enqueue(laser);
            }

            ExplosionType = ExplosionTypes.Large;
        }

        public override void Dispose()
        {
            foreach (Laser laser in lasers)
            {
                laser.Dispose();
            }
            lasers.Clear();

            base.Dispose();
        }

        protected override void ForceCallback()
        {
            if (Dead)
                return;

            RotateToPlayer();
        }

        public override void FrameStarted(float elapsedTime)
        {
            base.FrameStarted(elapsedTime);

            if (Dead)
                return;
            
            SetAnimationState("idle", (float)elapsedTime);

            shootTimer += elapsedTime;
            // With shootTime 2, passing 2 fires, resets the timer to 0 and shows attack02. Above
            // 2/1.2 ≈ 1.67 it shows attack01 as a warning. Below 0.4 right after a shot it shows
            // attack03 while shot is set. Any other time it shows Material01 and clears shot.
            if (shootTimer > shootTime)
            {
                FireLaser();
                shootTimer = 0;
                shot = true;
                Entity.SetMaterialName("attack02");
            }
            else if (shootTimer > shootTime/1.2f)
                Entity.SetMaterialName("attack01");
            else if (shot && shootTimer < shootTime/5)
                Entity.SetMaterialName("attack03");
            else
            {
                Entity.SetMaterialName("Material01");
                shot = false;
            }
        }

        private void FireLaser()
        {
            Vector3 pos = Position;

            Laser laser = lasers.Dequeue();

            // When facingPlayer is within 5 of zero, the laser aims straight at the player's
            // current position. Otherwise it fires along the boss's own facing.
            if (System.Math.Abs(facingPlayer) < 5)
            {
                Vector3 direction = ((GameStateBossmen)gameState).Player.Position - pos;

                direction.Normalise();
                laser.Fire(pos, direction);
            }
            else
            {
                laser.Fire(pos, Direction);
            }

            // Putting the laser back at the tail means it is not reused until the other 19 have
            // been fired.
            lasers.Enqueue(laser);
        }
    }
}
