// Stand-in for the gamepad part of Microsoft.Xna.Framework (XNA Game Studio), which is not to be had
// here. No pad is connected on these machines: GamePad.GetState returns a disconnected state unless a
// caller set one through GamePad.SetState (only tests do). SetVibration keeps the motor speeds set.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One, Two, Three, Four }
}

namespace Microsoft.Xna.Framework.Input
{
    public enum Buttons
    {
        DPadUp, DPadDown, DPadLeft, DPadRight, Start, Back, LeftStick, RightStick,
        LeftShoulder, RightShoulder, A, B, X, Y, LeftTrigger, RightTrigger
    }

    public partial struct GamePadTriggers
    {
        private float left, right;

        public GamePadTriggers(float left, float right)
        {
            this.left = left;
            this.right = right;
        }

        public float Left { get { return left; } }
        public float Right { get { return right; } }
    }

    public partial struct GamePadState
    {
        private bool connected;
        private GamePadTriggers triggers;
        private Buttons[] buttonsDown;

        public GamePadState(bool connected, GamePadTriggers triggers, Buttons[] buttonsDown)
        {
            this.connected = connected;
            this.triggers = triggers;
            this.buttonsDown = buttonsDown;
        }

        public bool IsConnected { get { return connected; } }
        public GamePadTriggers Triggers { get { return triggers; } }

        public bool IsButtonDown(Buttons button)
        {
            return connected && buttonsDown != null && System.Array.IndexOf(buttonsDown, button) >= 0;
        }
    }

    public static partial class GamePad
    {
        private static Dictionary<PlayerIndex, GamePadState> states = new Dictionary<PlayerIndex, GamePadState>();
        private static Dictionary<PlayerIndex, float[]> vibrations = new Dictionary<PlayerIndex, float[]>();

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            GamePadState state;
            states.TryGetValue(playerIndex, out state);
            return state;
        }

        /// <summary>Stand-in only: sets the state GetState returns (a test's virtual pad).</summary>
        public static void SetState(PlayerIndex playerIndex, GamePadState state)
        {
            states[playerIndex] = state;
        }

        public static bool SetVibration(PlayerIndex playerIndex, float leftMotor, float rightMotor)
        {
            vibrations[playerIndex] = new float[] { leftMotor, rightMotor };
            return GetState(playerIndex).IsConnected;
        }

        public static void GetVibration(PlayerIndex playerIndex, out float leftMotor, out float rightMotor)
        {
            float[] v;
            vibrations.TryGetValue(playerIndex, out v);
            leftMotor = v == null ? 0 : v[0];
            rightMotor = v == null ? 0 : v[1];
        }
    }
}
