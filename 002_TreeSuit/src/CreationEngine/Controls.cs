using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MOIS;

namespace CreationEngine
{
    /// <summary>
    /// A state's input bindings. HandleInput reads the devices once per frame and raises each
    /// control's event once on the press and once on the release. A key or button already held
    /// when its control is first read counts as no press.
    /// </summary>
    public class Controls
    {
        private readonly List<KeyControl> keys = new List<KeyControl>();
        private readonly Dictionary<MouseButtonID, MouseControl> mouseButtons = new Dictionary<MouseButtonID, MouseControl>();
        private readonly List<ControllerControl> buttons = new List<ControllerControl>();

        public Controls()
        {
        }

        public KeyControl Add(string name, KeyCode key)
        {
            KeyControl control = new KeyControl(name, key);
            keys.Add(control);
            return control;
        }

        /// <summary>
        /// One control per mouse button: adding a button again returns its control.
        /// </summary>
        public MouseControl Add(MouseButtonID button)
        {
            MouseControl control;
            if (!mouseButtons.TryGetValue(button, out control))
                mouseButtons[button] = control = new MouseControl(button);
            return control;
        }

        public ControllerControl Add(Buttons button)
        {
            ControllerControl control = new ControllerControl(button);
            buttons.Add(control);
            return control;
        }

        public MouseControl this[MouseButtonID button]
        {
            get { return mouseButtons[button]; }
        }

        public void HandleInput(float elapsedTime, Keyboard keyboard, Mouse mouse)
        {
            // Handlers may add or remove controls (or change state), so copies are walked.
            if (keyboard != null)
            {
                keyboard.Capture();
                foreach (KeyControl control in keys.ToArray())
                    control.Update(keyboard.IsKeyDown(control.Key));
            }
            float x = 0, y = 0;
            if (mouse != null)
            {
                mouse.Capture();
                MouseState state = mouse.MouseState;
                x = state.X.abs;
                y = state.Y.abs;
                foreach (MouseControl control in new List<MouseControl>(mouseButtons.Values))
                    control.Update(state.ButtonDown(control.Button), x, y);
            }
            if (buttons.Count > 0)
            {
                GamePadState pad = GamePad.GetState(PlayerIndex.One);
                // A pad has no pointer: its events carry the mouse position to aim at.
                foreach (ControllerControl control in buttons.ToArray())
                    control.Update(pad.IsConnected && pad.IsButtonDown(control.Button), x, y);
            }
        }
    }

    /// <summary>
    /// Remembers whether its input was down at the last read, to find presses and releases.
    /// </summary>
    public abstract class InputControl
    {
        private bool read;
        private bool down;

        /// <summary>
        /// Returns +1 on a press, -1 on a release, 0 otherwise.
        /// </summary>
        protected int Edge(bool isDown)
        {
            int edge = read && isDown != down ? (isDown ? 1 : -1) : 0;
            read = true;
            down = isDown;
            return edge;
        }

        protected void Forget()
        {
            read = false;
        }
    }

    public class KeyControl : InputControl
    {
        public delegate void KeyEventHandler(string name, KeyCode pressed);
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        private readonly string name;
        private KeyCode key;

        public KeyControl(string name, KeyCode key)
        {
            this.name = name;
            this.key = key;
        }

        public string Name
        {
            get { return name; }
        }

        public KeyCode Key
        {
            get { return key; }
            set { key = value; Forget(); }
        }

        internal void Update(bool isDown)
        {
            int edge = Edge(isDown);
            if (edge > 0 && KeyDown != null) KeyDown(name, key);
            else if (edge < 0 && KeyUp != null) KeyUp(name, key);
        }
    }

    public class MouseControl : InputControl
    {
        /// <summary>
        /// x and y are the absolute position of the mouse in the window.
        /// </summary>
        public delegate void MouseEventHandler(MouseButtonID pressed, float x, float y);
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseUp;

        public readonly MouseButtonID Button;

        public MouseControl(MouseButtonID button)
        {
            Button = button;
        }

        internal void Update(bool isDown, float x, float y)
        {
            int edge = Edge(isDown);
            if (edge > 0 && MouseDown != null) MouseDown(Button, x, y);
            else if (edge < 0 && MouseUp != null) MouseUp(Button, x, y);
        }
    }

    public class ControllerControl : InputControl
    {
        public delegate void ControllerEventHandler(Buttons pressed, float x, float y);
        public event ControllerEventHandler ButtonDown;

        public readonly Buttons Button;

        public ControllerControl(Buttons button)
        {
            Button = button;
        }

        internal void Update(bool isDown, float x, float y)
        {
            if (Edge(isDown) > 0 && ButtonDown != null) ButtonDown(Button, x, y);
        }
    }
}
