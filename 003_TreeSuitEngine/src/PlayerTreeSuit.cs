/*
 * Player character for the game. The constructor swaps the default collision for an upright
 * cylinder of fixed width, turns off jumping and gravity, and sets the movement speed. Holding
 * left Shift cuts the speed to a quarter until release. Number keys 1 to 6 adjust the camera,
 * collision width and speed values through debug data, and safe-zone events reaching ProcessEvent
 * go to GameStateTreeSuitEngine.
 */
using MOIS;
using CreationEngine;
using CreationEngine.Characters;
using MogreNewt;
using Mogre;

namespace TreeSuitEngine
{
    public class PlayerTreeSuit : Player
    {
        private bool inSafeZone = false;
        public bool InSafeZone
        {
            get { return inSafeZone; }
            set { inSafeZone = value; }
        }
        private float runAnimSpeed = 2.0f;
        private bool walking;
        private float normalMovementSpeed;

        public PlayerTreeSuit(CreationEngine.EngineGameState gameState, string mesh, string material, Mogre.Vector3 scale, bool controlCamera, bool controlMouseClick) :
            base(gameState, mesh, material, scale, controlCamera, controlMouseClick, CharacterBase.MovementControlTypes.None, true, "idle")
        {
            SetCameraStandard();
            // Jumping stays disabled even though CreateScene later sets a JumpForce.
            canJump = false;

            // groundHeight keeps the mesh-derived height before the width alone is changed below.
            groundHeight = base.Size.y;

            float size = 10.5f;

            base.Size = new Mogre.Vector3(size, base.Size.y, size);

            // Cylinder radius is Size.x / 2, here 5.25, with height Size.y. It is rotated 90
            // degrees about Z and raised to the scaled bounding-box center height.
            Collision collision = new MogreNewt.CollisionPrimitives.Cylinder(base.World, base.Size.x / 2.0f, base.Size.y,
                                            new Quaternion(new Degree(90.0f), new Vector3(0, 0, 1)),
                                            new Vector3(0.0f, base.Entity.BoundingBox.Center.y * Scale.y, 0.0f));
            base.Body.Collision = collision;
            collision.Dispose();

            movementSpeed = 2.6f;
            // Remembered so that releasing Shift restores full speed.
            normalMovementSpeed = movementSpeed;

            // Each debug value is keyed by name, and debugData_ValueChanged switches on the same
            // strings, so the names must match.
            gameState.debugData.AddDebugValue("camera y", KeyCode.KC_1, 50.0f, cameraPosition.y);
            gameState.debugData.AddDebugValue("camera z", KeyCode.KC_2, 50.0f, cameraPosition.z);
            gameState.debugData.AddDebugValue("camera look y", KeyCode.KC_3, 50.0f, cameraLookAtPosition.y);
            gameState.debugData.AddDebugValue("bounding box", KeyCode.KC_4, 20.0f, size);
            gameState.debugData.AddDebugValue("speed", KeyCode.KC_5, 1.0f, movementSpeed);
            gameState.debugData.AddDebugValue("runAnimSpeed", KeyCode.KC_6, 1.0f, runAnimSpeed);
            gameState.debugData.ValueChanged += new DebugData.ValueChangedHandler(debugData_ValueChanged);

            KeyControl walkKeyControl = gameState.controls.Add("Walk", KeyCode.KC_LSHIFT);
            walkKeyControl.KeyDown += new KeyControl.KeyEventHandler(walkKey_KeyDown);
            walkKeyControl.KeyUp += new KeyControl.KeyEventHandler(walkKey_KeyUp);

            base.IsGravityEnabled = false;
        }

        private void walkKey_KeyUp(string name, MOIS.KeyCode pressed)
        {
            walking = false;
            movementSpeed = normalMovementSpeed;
        }

        private void walkKey_KeyDown(string name, MOIS.KeyCode pressed)
        {
            walking = true;
            // Quarter speed: 2.6 becomes 0.65. Key up restores normalMovementSpeed rather than
            // multiplying back.
            movementSpeed /= 4.0f;
        }

        public void SetCameraStandard()
        {
            base.CameraPosition = new Vector3(0.0f, 36.0f, -60.0f);
            base.CameraLookAtPosition = new Vector3(0.0f, 16.0f, 0.0f);
        }

        public void SetCameraOverhead()
        {
            base.CameraPosition = new Vector3(0.0f, 163.0f, -37.0f);
            base.CameraLookAtPosition = new Vector3(0.0f, 32.0f, 0.0f);
        }

        void debugData_ValueChanged(string name, float value)
        {
            switch (name)
            {
                case "camera y":
                    cameraPosition.y = value;
                    break;
                case "camera z":
                    cameraPosition.z = value;
                    break;
                case "camera look y":
                    cameraLookAtPosition.y = value;
                    break;
                case "bounding box":
                    // Rebuilds the cylinder as the constructor does, with the new width and
                    // unchanged height.
                    base.Size = new Mogre.Vector3(value, base.Size.y, value);

                    Collision collision = new MogreNewt.CollisionPrimitives.Cylinder(base.World, base.Size.x / 2.0f, base.Size.y,
                                                    new Quaternion(new Degree(90.0f), new Vector3(0, 0, 1)),
                                                    new Vector3(0.0f, base.Entity.BoundingBox.Center.y * Scale.y, 0.0f));
                    base.Body.Collision = collision;
                    collision.Dispose();
                    break;
                case "speed":
                    movementSpeed = value;
                    break;
                case "runAnimSpeed":
                    runAnimSpeed = value;
                    break;
            }
        }

        public override void ProcessEvent(string id, string param)
        {
            // Base handling runs first. Safe-zone events then pass their parameter to the game
            // state, which must be a GameStateTreeSuitEngine.
            base.ProcessEvent(id, param);

            switch (id)
            {
                case "EnterSafeZone":
                    ((GameStateTreeSuitEngine)gameState).EnteredSafeZone(param);
                    break;
                case "LeaveSafeZone":
                    ((GameStateTreeSuitEngine)gameState).LeftSafeZone(param);
                    break;
            }
        }
    }
}
