using System.Collections.Generic;
using Mogre;
using MogreNewt;

namespace CreationEngine.Characters
{
    /// <summary>
    /// A moving object. Each physics step ForceCallback (AI) sets translateVector in the body's
    /// own axes (+Z forward, +X left, +Y up): x and z are a wanted speed (moveScale, that is
    /// movementSpeed * SpeedUnit units per second, at full speed) that forces reach at the
    /// friction's share per step; y is an upward acceleration, against gravity *
    /// GravityAcceleration while gravity is on. Animations played through SetAnimationState are
    /// advanced only by it; FrameStarted advances all others.
    /// </summary>
    public class CharacterBase : CreationObject
    {
        public delegate void KilledHandler();

        /// <summary>
        /// None: forward/back keys move, left/right keys turn. Strafe: left/right keys move
        /// sideways and do not turn.
        /// </summary>
        public enum MovementControlTypes { None, Strafe }

        public const float SpeedUnit = 10;
        public const float GravityAcceleration = 400;
        public const float CharacterMass = 10;
        private const float GroundRay = 1000;

        protected bool canJump = true;
        /// <summary>
        /// How far above the ground the bottom of the body may be and still count as grounded.
        /// </summary>
        protected float groundHeight;
        protected float gravity = 1;
        protected float movementSpeed = 2;
        protected float moveScale;
        protected Vector3 translateVector;
        /// <summary>
        /// -1 turns right, 1 left, at TurnSpeed radians per second (CalculateOmega).
        /// </summary>
        protected float turnDirection;
        protected float terrainFriction = 1;
        protected float airFriction = 0.2f;
        private bool gravityEnabled = true;
        private float turnSpeed = 2;
        private readonly AnimationSet animations;
        private string currentAnimation;
        private readonly HashSet<string> drivenAnimations = new HashSet<string>();

        public CharacterBase(EngineGameState gameState, string id, string mesh, string material, Vector3 scale,
            MaterialTypes materialType, CollisionTypes collisionType, bool animated, string animation)
            : this(gameState, id, mesh, material, scale, materialType, collisionType, animated, animation, 0)
        {
        }

        /// <summary>
        /// bodyType is the body's Type, for contact callbacks to tell bodies apart.
        /// </summary>
        protected CharacterBase(EngineGameState gameState, string id, string mesh, string material, Vector3 scale,
            MaterialTypes materialType, CollisionTypes collisionType, bool animated, string animation, int bodyType)
            : base(gameState, id, mesh, material, scale, materialType, collisionType, CharacterMass, bodyType)
        {
            animations = new AnimationSet(Entity);
            if (animated && animation != null)
            {
                AnimationState state = animations[animation];
                state.Loop = true;
                state.Enabled = true;
                currentAnimation = animation;
            }
            Body.ForceCallback += Body_ForceCallback;
        }

        public float GroundHeight
        {
            get { return groundHeight; }
            set { groundHeight = value; }
        }

        public float TurnSpeed
        {
            get { return turnSpeed; }
            set { turnSpeed = value; }
        }

        public bool IsGravityEnabled
        {
            get { return gravityEnabled; }
            set { gravityEnabled = value; }
        }

        /// <summary>
        /// Height of the nearest body below the middle of this one.
        /// </summary>
        public float HeightOfGround
        {
            get
            {
                Vector3 start = PositionBiased;
                BasicRaycast ray = new BasicRaycast(World, start, start - new Vector3(0, GroundRay, 0));
                float nearest = 1;
                for (int i = 0; i < ray.HitCount; i++)
                {
                    var info = ray.GetInfoAt(i);
                    if (info.mBody != Body && info.mDistance < nearest) nearest = info.mDistance;
                }
                return start.y - nearest * GroundRay;
            }
        }

        public bool Grounded
        {
            get { return PositionBiased.y - Size.y / 2 - HeightOfGround <= groundHeight + 0.1f; }
        }

        public Vector3 Direction
        {
            get { return Orientation * Vector3.UNIT_Z; }
        }

        public Vector3 Up
        {
            get { return Orientation * Vector3.UNIT_Y; }
        }

        public Vector3 Right
        {
            get { return Orientation * Vector3.UNIT_X; }
        }

        public AnimationSet Animations
        {
            get { return animations; }
        }

        /// <summary>
        /// Plays the named animation alone, moved on by elapsedTime (negative plays backwards).
        /// </summary>
        public void SetAnimationState(string name, float elapsedTime)
        {
            AnimationState state = animations[name];
            if (name != currentAnimation)
            {
                if (currentAnimation != null) animations[currentAnimation].Enabled = false;
                state.Enabled = true;
                state.Weight = 1;
                currentAnimation = name;
            }
            drivenAnimations.Add(name);
            state.AddTime(elapsedTime);
        }

        public virtual void FrameStarted(float elapsedTime)
        {
            foreach (KeyValuePair<string, AnimationState> pair in animations)
            {
                if (!drivenAnimations.Contains(pair.Key)) pair.Value.AddTime(elapsedTime);
            }
        }

        /// <summary>
        /// Spins the body about the world's Y axis by turnDirection at TurnSpeed times factor.
        /// </summary>
        protected void CalculateOmega(float factor)
        {
            Body.Omega = new Vector3(0, turnDirection * turnSpeed * factor, 0);
        }

        /// <summary>
        /// The AI hook, run every physics step before the movement forces.
        /// </summary>
        protected virtual void ForceCallback()
        {
        }

        private void Body_ForceCallback(Body body)
        {
            moveScale = movementSpeed * SpeedUnit;
            StepForces();
        }

        protected virtual void StepForces()
        {
            ForceCallback();
            Move(Direction, Orientation * Vector3.UNIT_X, Vector3.UNIT_Y);
        }

        /// <summary>
        /// Forces that move the body along direction and strafe (horizontally, skipped when both
        /// are zero) by translateVector z and x, lift it along up by translateVector.y, and apply
        /// gravity.
        /// </summary>
        protected void Move(Vector3 direction, Vector3 strafe, Vector3 up)
        {
            float mass = Body.Mass;
            Vector3 force = up * (translateVector.y * mass);
            if (direction != Vector3.ZERO || strafe != Vector3.ZERO)
            {
                float friction = !gravityEnabled || terrainFriction == airFriction || Grounded ? terrainFriction : airFriction;
                Vector3 want = direction * translateVector.z + strafe * translateVector.x;
                Vector3 velocity = Body.Velocity;
                force += new Vector3(want.x - velocity.x, 0, want.z - velocity.z) * (friction * mass / World.TimeStep);
            }
            if (gravityEnabled)
            {
                force.y -= gravity * GravityAcceleration * mass;
            }
            Body.AddForce(force);
        }

        public override void Dispose()
        {
            if (Body != null) Body.ForceCallback -= Body_ForceCallback;
            base.Dispose();
        }
    }

    /// <summary>
    /// The entity's animation states by name, each fetched from the entity on first use.
    /// </summary>
    public class AnimationSet : Dictionary<string, AnimationState>
    {
        private readonly Entity entity;

        public AnimationSet(Entity entity)
        {
            this.entity = entity;
        }

        public new AnimationState this[string name]
        {
            get
            {
                AnimationState state;
                if (!TryGetValue(name, out state)) Add(name, state = entity.GetAnimationState(name));
                return state;
            }
        }
    }
}
