using System;
using Mogre;
using CreationEngine;
using CreationEngine.Characters;

namespace Bossmen
{
    /// <summary>
    /// A level's boss: health that the player's lasers wear down, an explosion when it dies, and
    /// turning to face the player.
    /// </summary>
    public class Boss : CharacterBase
    {
        /// <summary>
        /// The angle in degrees between the boss's aim and the player, as the last RotateToPlayer()
        /// found it.
        /// </summary>
        protected float facingPlayer;

        int health = 20;
        public int Health
        {
            get { return health; }
            set { health = value; }
        }

        bool dead = false;
        public bool Dead
        {
            get { return dead; }
        }

        ExplosionTypes explosionType = ExplosionTypes.Medium;
        public ExplosionTypes ExplosionType
        {
            get { return explosionType; }
            set { explosionType = value; }
        }

        public Boss(GameStateBossmen gameState, string id, string mesh, string material, Vector3 scale, CollisionTypes collisionType, bool animated, string animation)
            : base(gameState, id, mesh, material, scale, MaterialTypes.Enemy, collisionType, animated, animation)
        {
        }

        PlayerBossmen Player
        {
            get { return ((GameStateBossmen)gameState).Player; }
        }

        /// <summary>
        /// Damage is truncated to a whole number; at 0 health the boss dies.
        /// </summary>
        public virtual void HitByLaser(float damage)
        {
            if (dead)
                return;
            health -= (int)damage;
            if (health <= 0)
            {
                health = 0;
                Die();
            }
        }

        void Die()
        {
            dead = true;
            Body.Omega = Vector3.ZERO;
            string template = "Explosion" + explosionType;
            ParticleSystem explosion = gameState.SceneMgr.CreateParticleSystem(ID + "_explosion", template);
            SceneNode explosionNode = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(ID + "_explosion_Node");
            explosionNode.AttachObject(explosion);
            explosionNode.Position = Position;
            Node.SetVisible(false);
            CEDebug.WriteLine(ID + " died: " + template);
        }

        /// <summary>
        /// The signed angle in degrees (-180 to 180, positive counter-clockwise seen from above)
        /// from the boss's facing, turned by offsetDegrees about Y, to the player.
        /// </summary>
        public float IsFacingPlayer(float offsetDegrees)
        {
            Vector3 aim = new Quaternion(new Degree(offsetDegrees), Vector3.UNIT_Y) * Direction;
            Vector3 toPlayer = Player.Position - Position;
            double angle = System.Math.Atan2(aim.z * toPlayer.x - aim.x * toPlayer.z, aim.x * toPlayer.x + aim.z * toPlayer.z);
            return (float)(angle * 180 / System.Math.PI);
        }

        public float RotateToPlayer()
        {
            facingPlayer = RotateToPlayer(0);
            return facingPlayer;
        }

        /// <summary>
        /// Turns about Y at up to TurnSpeed radians a second so that the facing turned by
        /// offsetDegrees points at the player; returns the angle left in degrees.
        /// </summary>
        public float RotateToPlayer(float offsetDegrees)
        {
            float angle = IsFacingPlayer(offsetDegrees);
            float omega = new Degree(angle).ValueRadians * 10;
            omega = System.Math.Max(-TurnSpeed, System.Math.Min(TurnSpeed, omega));
            Body.Omega = new Vector3(0, omega, 0);
            return angle;
        }
    }
}
