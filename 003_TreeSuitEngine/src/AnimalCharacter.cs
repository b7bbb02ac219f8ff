/*
 * Drives a wandering animal body in the physics world. The constructor hooks body_ForceCallback,
 * which on each physics step picks wander targets around the start point, steers toward them,
 * pushes the body forward and adds its own gravity; the wandering, steering and push happen only
 * while the body stands roughly upright. PlayerContact is called from the contact callback. It
 * sets a flag that the next force callback reads to shift the center of mass and then clears.
 * FrameStarted blends the idle and walk animations from the body's horizontal speed.
 */
using System;
using CreationEngine;
using MogreNewt;
using Mogre;

namespace TreeSuitEngine
{
    public class AnimalCharacter
    {
        public enum AnimalTypes { Cow, Squirrel }

        private Body body;
        private Entity entity;
        private Mogre.Vector3 startLoc;
        /// <summary>
        /// Current wander goal. FindNewTarget keeps it at startLoc's height, inside a square
        /// centered on startLoc.
        /// </summary>
        private Mogre.Vector3 target;
        private float timeElapsed = 0;
        /// <summary>
        /// Offsets from startLoc on x and z run from -radius/2 to radius/2 - 1, so 40 gives -20 to
        /// 19.
        /// </summary>
        private int radius;
        /// <summary>
        /// Seconds of upright time between target changes, drawn once per animal: Rand.Next(50) *
        /// 0.1 + 2.5 lies between 2.5 and 7.4.
        /// </summary>
        private float updateTargetTime;
        private float speed;
        /// <summary>
        /// contactingPlayer is set by PlayerContact and cleared at the end of each force callback.
        /// contactLastFrame keeps the previous value, so the center of mass is reassigned only when
        /// contact starts or stops.
        /// </summary>
        private bool contactLastFrame = false;
        private bool contactingPlayer = false;
        private Vector3 normalCenter;
        private float contactingPlayerTimer = 0;
        /// <summary>
        /// TotalElapsedTime of the last contact sound. Because it starts at 0, no sound plays until
        /// more than two seconds of game time have passed.
        /// </summary>
        private float contactSoundTimer = 0;
        private AnimationState animIdle;
        private AnimationState animWalk;
        private AnimationState currentAnimation;
        /// <summary>
        /// False while the weights still move from the other animation to currentAnimation.
        /// </summary>
        private bool inCurrentAnimation = false;
        /// <summary>
        /// Progress of the blend into currentAnimation, from 0 to 1.
        /// </summary>
        private float animTransTime = 0;
        /// <summary>
        /// Blend progress per second, so a switch between idle and walk takes a quarter second.
        /// </summary>
        private float animTransSpeed = 4.0f;
        private float animSpeed;
        private EngineGameState gameState;
        private AnimalTypes animalType;
        /// <summary>
        /// Set on every physics step by the upright test. True when the body's up axis leans too
        /// far from world up.
        /// </summary>
        private bool tipped;

        public AnimalCharacter(EngineGameState gameState, Entity entity, Body body, Mogre.Vector3 location, float speed, int radius, float animSpeed, AnimalTypes animalType)
        {
            this.gameState = gameState;
            this.entity = entity;
            this.body = body;
            this.startLoc = location;
            this.target = location;
            this.speed = speed;
            this.radius = radius;
            this.animSpeed = animSpeed;
            this.animalType = animalType;

            contactingPlayer = false;
            contactLastFrame = false;
            body.AngularDamping = new Vector3(2.0f, 2.0f, 2.0f);
            body.LinearDamping = 2;
            // PlayerObjectCallback finds this object through UserData. body_ForceCallback ignores
            // bodies whose UserData is not an AnimalCharacter.
            body.UserData = this;

            // Whatever center of mass the loader gave the body becomes the resting value restored
            // after contact ends.
            normalCenter = body.CenterOfMass;

            if (entity.AllAnimationStates != null)
            {
                animIdle = entity.GetAnimationState("idle");
                animIdle.Loop = true;
                animIdle.Enabled = true;

                animWalk = entity.GetAnimationState("walk");
                animWalk.Loop = true;
                animWalk.Enabled = true;
                animWalk.Weight = 0;

                currentAnimation = animIdle;
                inCurrentAnimation = true;
            }

            body.ForceCallback += new ForceCallbackHandler(body_ForceCallback);

            FindNewTarget();
            updateTargetTime = EngineGameState.Rand.Next(50) * 0.1f + 2.5f;
        }

        void body_ForceCallback(Body body)
        {
            if (!(body.UserData is AnimalCharacter)) return;

            // The center of mass changes only on the step where player contact begins or ends.
            if (contactLastFrame != contactingPlayer)
            {
                // While the player pushes an upright animal, its center is raised above rest: 20
                // units for a squirrel, 50 for a cow.
                if (contactingPlayer && !tipped)
                {
                    if (animalType == AnimalTypes.Squirrel)
                    {
                        body.CenterOfMass = normalCenter + new Vector3(0, 20, 0);
                    }
                    else if (animalType == AnimalTypes.Cow)
                    {
                        body.CenterOfMass = normalCenter + new Vector3(0, 50, 0);
                    }
                }
                else if (tipped)
                {
                    body.CenterOfMass = Vector3.ZERO;
                }
                else
                {
                    body.CenterOfMass = normalCenter;
                }
            }

            Mogre.Vector3 forward = Mogre.Vector3.ZERO;
            // Upright test: the body's local up axis dotted with world up must exceed 0.9. A tilt
            // beyond about 26 degrees counts as tipped and stops wandering, steering and forward
            // drive.
            if ((body.Orientation * Mogre.Vector3.UNIT_Y).dotProduct(new Vector3(0, 1, 0)) > 0.9f)
            {
                timeElapsed += EngineGameState.UpdateTime;
                if (timeElapsed > updateTargetTime)
                {
                    timeElapsed = 0;
                    FindNewTarget();
                }

                TurnTowardsTarget();

                // Drive along the body's local Z axis, scaled by mass so that speed sets the
                // acceleration whatever the mass.
                forward = (body.Orientation * Mogre.Vector3.UNIT_Z) * body.Mass * speed;
                tipped = false;
            }
            else
            {
                tipped = true;
            }
            
            // A downward force of 98 per unit of mass is added on every step, tipped or not,
            // together with any forward drive.
            body.AddForce(new Mogre.Vector3(0, -98 * body.Mass, 0) + forward);

            contactLastFrame = contactingPlayer;
            // Cleared after use, so contact counts only if PlayerContact is called again before
            // the next step.
            contactingPlayer = false;
        }

        /// <summary>
        /// Walks while upright and moving; stands idle while tipped, still, or for a second after
        /// the player touched it. A switch blends the weights over 1 / animTransSpeed seconds, and
        /// both animations advance at animSpeed.
        /// </summary>
        public void FrameStarted(float elapsedTime)
        {
            if (contactingPlayerTimer > 0)
                contactingPlayerTimer -= elapsedTime;
            if (currentAnimation == null)
                return;

            Vector3 velocity = body.Velocity;
            velocity.y = 0;
            // Horizontal speed above 1 selects walking; vertical motion such as falling is
            // ignored.
            AnimationState wanted = (!tipped && contactingPlayerTimer <= 0 && velocity.Length > 1.0f) ? animWalk : animIdle;
            if (wanted != currentAnimation)
            {
                currentAnimation = wanted;
                inCurrentAnimation = false;
                // Starting from the wanted animation's current weight lets a reversal mid-blend
                // continue instead of restarting. If walk reached 0.5 and idle is wanted again,
                // idle is at 0.5 and needs another eighth of a second.
                animTransTime = currentAnimation.Weight;
            }
            if (!inCurrentAnimation)
            {
                float step = elapsedTime * animTransSpeed;
                animTransTime = System.Math.Min(animTransTime + step, 1.0f);
                currentAnimation.Weight = animTransTime;
                // The other animation loses the same amount each frame, clamped at 0 by
                // SubtractWeight, so the two weights keep a sum near 1.
                SubtractWeight(currentAnimation == animIdle ? animWalk : animIdle, step);
                inCurrentAnimation = animTransTime >= 1.0f;
            }
            animIdle.AddTime(elapsedTime * animSpeed);
            animWalk.AddTime(elapsedTime * animSpeed);
        }

        private void SubtractWeight(AnimationState animState, float amount)
        {
            animState.Weight -= amount;
            if (animState.Weight < 0.0f)
            {
                animState.Weight = 0.0f;
            }
        }

        public void PlayerContact()
        {
            contactingPlayer = true;
            contactingPlayerTimer = 1.0f;

            // Sounds play at most once per two seconds of TotalElapsedTime, however often contact
            // is reported.
            if (gameState.TotalElapsedTime - contactSoundTimer > 2.0f)
            {
                // Rand.Next(1, 4) returns 1 to 3, choosing among three numbered sounds for each
                // animal type. Only cow sound 1 gets the extra 0.5 argument.
                int sound = EngineGameState.Rand.Next(1, 4);
                if (animalType == AnimalTypes.Squirrel)
                {
                    gameState.Sound.PlaySound("squirrel" + sound, 0.5f);
                }
                else if (animalType == AnimalTypes.Cow)
                {
                    if (sound == 1)
                    {
                        gameState.Sound.PlaySound("cow" + sound, 0.5f);
                    }
                    else
                    {
                        gameState.Sound.PlaySound("cow" + sound);
                    }
                }
                contactSoundTimer = gameState.TotalElapsedTime;
            }
        }

        private void FindNewTarget()
        {
            // Rand.Next(radius) gives 0 to radius - 1, and subtracting radius / 2 (integer
            // division) centers it. Radius 20 yields offsets of -10 to 9 on x and z.
            target = new Vector3(startLoc.x + EngineGameState.Rand.Next(radius) - radius / 2, startLoc.y, startLoc.z + EngineGameState.Rand.Next(radius) - radius / 2);
        }

        private void TurnTowardsTarget()
        {
            // The direction to the target and the current forward are both flattened onto the
            // ground plane, so only yaw is computed.
            Vector3 tempTarget = target - body.Position;
            tempTarget.y = 0;
            tempTarget.Normalise();
            Quaternion orientation = body.Orientation;
            Vector3 currForward = orientation.ZAxis;
            currForward.y = 0;

            Quaternion dest = currForward.GetRotationTo(tempTarget);
            Radian angle, angleX, angleZ;
            Mogre.Matrix3 mat = dest.ToRotationMatrix();
            mat.ToEulerAnglesXYZ(out angleX, out angle, out angleZ);

            // When the X or Z angle exceeds 120 degrees, the rotation is not a plain turn about Y,
            // so a 180-degree yaw is used instead.
            if (System.Math.Abs(angleX.ValueDegrees) > 120 || System.Math.Abs(angleZ.ValueDegrees) > 120)
            {
                angle = new Degree(180);
            }

            // Turn rate is half the remaining yaw per second. Being 90 degrees off gives about
            // 0.79 rad/s, and the turn eases as the animal lines up.
            body.Omega = new Vector3(0, angle.ValueRadians * 0.5f, 0);
        }
    }
}
