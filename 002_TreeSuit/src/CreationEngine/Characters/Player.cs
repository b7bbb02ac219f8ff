using Mogre;
using MogreNewt;
using MOIS;

namespace CreationEngine.Characters
{
    /// <summary>
    /// The character the keyboard moves (W/S or Up/Down forward and back; A/D or Left/Right turn
    /// or strafe, by MovementControlTypes; Space jumps when canJump and grounded), with its own
    /// camera following at cameraPosition and looking at cameraLookAtPosition (both in the
    /// player's axes). The event manager's trigger volumes report to it through ProcessEvent.
    /// </summary>
    public class Player : CharacterBase
    {
        /// <summary>
        /// The player's body Type, for contact callbacks.
        /// </summary>
        public const int BodyType = 6;

        protected Vector3 cameraPosition = new Vector3(0, 20, -50);
        protected Vector3 cameraLookAtPosition = new Vector3(0, 10, 0);
        private readonly bool controlCamera;
        private readonly MovementControlTypes movementControlType;
        private readonly Camera camera;
        private readonly ExtendedCamera exCam;

        public float TerrainElasticity { get; set; }
        public float CameraSpeed { get; set; }
        public float JumpForce { get; set; }
        public CameraTypes CameraType { get; set; }

        public Player(EngineGameState gameState, string mesh, string material, Vector3 scale, bool controlCamera,
            bool controlMouseClick, MovementControlTypes movementControlType)
            : this(gameState, mesh, material, scale, controlCamera, controlMouseClick, movementControlType, false, null)
        {
        }

        /// <summary>
        /// controlCamera: the player makes and moves its own camera (else it uses the game
        /// state's and leaves it alone). controlMouseClick is kept for the games; the engine does
        /// not read it.
        /// </summary>
        public Player(EngineGameState gameState, string mesh, string material, Vector3 scale, bool controlCamera,
            bool controlMouseClick, MovementControlTypes movementControlType, bool animated, string animation)
            : base(gameState, "Player", mesh, material, scale, MaterialTypes.Player, CollisionTypes.Cylinder, animated, animation, BodyType)
        {
            this.controlCamera = controlCamera;
            this.movementControlType = movementControlType;
            CameraSpeed = 1;
            JumpForce = 1000;
            if (controlCamera)
            {
                camera = gameState.SceneMgr.CreateCamera(ID + "_Camera");
                camera.NearClipDistance = 1;
                camera.AutoAspectRatio = true;
            }
            else
            {
                camera = gameState.Camera;
            }
            exCam = new ExtendedCamera(camera);
            gameState.EventManager.Player = this;
        }

        public Camera Camera
        {
            get { return camera; }
        }

        public ExtendedCamera ExCam
        {
            get { return exCam; }
        }

        public Vector3 CameraPosition
        {
            get { return cameraPosition; }
            set { cameraPosition = value; }
        }

        public Vector3 CameraLookAtPosition
        {
            get { return cameraLookAtPosition; }
            set { cameraLookAtPosition = value; }
        }

        public float CameraTightness
        {
            get { return exCam.TightnessXZ; }
            set { exCam.TightnessXZ = exCam.TightnessY = value; }
        }

        /// <summary>
        /// Share of the gap to the wanted speed closed per step on the ground (or without gravity).
        /// </summary>
        public float TerrainFriction
        {
            get { return terrainFriction; }
            set { terrainFriction = value; }
        }

        public float AirFriction
        {
            get { return airFriction; }
            set { airFriction = value; }
        }

        /// <summary>
        /// Moves the player's camera towards its place behind the player; -1 snaps it there.
        /// </summary>
        public virtual void UpdateCamera(float elapsedTime)
        {
            if (!controlCamera) return;
            exCam.Update(elapsedTime < 0 ? elapsedTime : elapsedTime * CameraSpeed,
                Position + Orientation * cameraPosition, Position + Orientation * cameraLookAtPosition);
        }

        protected override void StepForces()
        {
            ReadKeys();
            ForceCallback();
            Vector3 direction = Vector3.ZERO, strafe = Vector3.ZERO, up = Vector3.ZERO;
            CalculateDirection(ref direction, ref strafe, ref up);
            ForceCallback2(Body);
            Move(direction, strafe, up);
            Keyboard keyboard = gameState.RootApp.inputKeyboard;
            if (canJump && keyboard != null && keyboard.IsKeyDown(KeyCode.KC_SPACE) && Grounded)
            {
                Body.AddForce(Vector3.UNIT_Y * (JumpForce * Body.Mass));
            }
        }

        private void ReadKeys()
        {
            Keyboard keyboard = gameState.RootApp.inputKeyboard;
            float forward = 0, side = 0;
            if (keyboard != null)
            {
                forward = (Down(keyboard, KeyCode.KC_W, KeyCode.KC_UP) ? 1 : 0) - (Down(keyboard, KeyCode.KC_S, KeyCode.KC_DOWN) ? 1 : 0);
                side = (Down(keyboard, KeyCode.KC_A, KeyCode.KC_LEFT) ? 1 : 0) - (Down(keyboard, KeyCode.KC_D, KeyCode.KC_RIGHT) ? 1 : 0);
            }
            bool strafing = movementControlType == MovementControlTypes.Strafe;
            translateVector = new Vector3(strafing ? side : 0, 0, forward);
            if (translateVector != Vector3.ZERO) translateVector = translateVector.NormalisedCopy * moveScale;
            turnDirection = strafing ? 0 : side;
            CalculateOmega(1);
        }

        private static bool Down(Keyboard keyboard, KeyCode a, KeyCode b)
        {
            return keyboard.IsKeyDown(a) || keyboard.IsKeyDown(b);
        }

        /// <summary>
        /// The world axes that translateVector's z, x and y move along; by default the player's
        /// forward and left and the world's up.
        /// </summary>
        protected virtual void CalculateDirection(ref Vector3 direction, ref Vector3 strafe, ref Vector3 up)
        {
            direction = Direction;
            strafe = Orientation * Vector3.UNIT_X;
            up = Vector3.UNIT_Y;
        }

        /// <summary>
        /// Runs each physics step after CalculateDirection, before the forces are applied.
        /// </summary>
        protected virtual void ForceCallback2(Body body)
        {
        }

        public override void Dispose()
        {
            if (gameState.EventManager != null && gameState.EventManager.Player == this)
            {
                gameState.EventManager.Player = null;
            }
            if (controlCamera && gameState.SceneMgr != null && gameState.SceneMgr.HasCamera(camera.Name))
            {
                gameState.SceneMgr.DestroyCamera(camera);
            }
            base.Dispose();
        }
    }
}
