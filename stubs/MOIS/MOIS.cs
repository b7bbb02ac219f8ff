// Stand-in for MOIS, the .NET wrapper of OIS (Object Oriented Input System). The native library is not
// to be had here, so keyboard and mouse are read from a Windows Forms control's events instead.
// Capture() takes a snapshot the game reads until the next Capture(); a key or button pressed and
// released between two captures still shows as down in one snapshot.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MOIS
{
    /// <summary>
    /// Members here are numbered in declaration order from 0, so KC_ESCAPE is 1 and KC_0 is 2. In
    /// OIS the values are keyboard scan codes, with KC_1 at 2 and KC_0 after KC_9, so casts to int
    /// differ.
    /// </summary>
    public enum KeyCode
    {
        KC_UNASSIGNED, KC_ESCAPE,
        KC_0, KC_1, KC_2, KC_3, KC_4, KC_5, KC_6, KC_7, KC_8, KC_9,
        KC_A, KC_B, KC_C, KC_D, KC_E, KC_F, KC_G, KC_H, KC_I, KC_J, KC_K, KC_L, KC_M,
        KC_N, KC_O, KC_P, KC_Q, KC_R, KC_S, KC_T, KC_U, KC_V, KC_W, KC_X, KC_Y, KC_Z,
        KC_F1, KC_F2, KC_F3, KC_F4, KC_F5, KC_F6, KC_F7, KC_F8, KC_F9, KC_F10, KC_F11, KC_F12,
        KC_NUMPAD0, KC_NUMPAD1, KC_NUMPAD2, KC_NUMPAD3, KC_NUMPAD4,
        KC_NUMPAD5, KC_NUMPAD6, KC_NUMPAD7, KC_NUMPAD8, KC_NUMPAD9,
        KC_MINUS, KC_EQUALS, KC_BACK, KC_TAB, KC_RETURN, KC_SPACE, KC_COMMA, KC_PERIOD,
        KC_LSHIFT, KC_RSHIFT, KC_LCONTROL, KC_RCONTROL, KC_LMENU, KC_RMENU,
        KC_UP, KC_DOWN, KC_LEFT, KC_RIGHT, KC_HOME, KC_END, KC_PGUP, KC_PGDOWN, KC_INSERT, KC_DELETE,
        KC_ADD, KC_SUBTRACT, KC_MULTIPLY, KC_DIVIDE
    }

    /// <summary>
    /// OIS also has MB_Button3 to MB_Button7; this stub has only these three buttons.
    /// </summary>
    public enum MouseButtonID { MB_Left, MB_Right, MB_Middle }

    public partial class InputManager
    {
        private Control window;

        private InputManager(Control window)
        {
            this.window = window;
        }

        public static InputManager CreateInputSystem(Control window)
        {
            return new InputManager(window);
        }

        public Keyboard CreateKeyboard()
        {
            return new Keyboard(window);
        }

        public Mouse CreateMouse()
        {
            return new Mouse(window);
        }
    }

    public partial class Keyboard
    {
        private static Dictionary<Keys, KeyCode> map;
        private Control window;
        private HashSet<KeyCode> down = new HashSet<KeyCode>();
        private HashSet<KeyCode> pressedSinceCapture = new HashSet<KeyCode>();
        private HashSet<KeyCode> snapshot = new HashSet<KeyCode>();

        static Keyboard()
        {
            map = new Dictionary<Keys, KeyCode>();
            for (int i = 0; i < 26; i++)
                map[Keys.A + i] = KeyCode.KC_A + i;
            for (int i = 0; i < 10; i++)
            {
                map[Keys.D0 + i] = KeyCode.KC_0 + i;
                map[Keys.NumPad0 + i] = KeyCode.KC_NUMPAD0 + i;
            }
            for (int i = 0; i < 12; i++)
                map[Keys.F1 + i] = KeyCode.KC_F1 + i;
            string pairs = "Escape ESCAPE OemMinus MINUS Oemplus EQUALS Back BACK Tab TAB Return RETURN Space SPACE "
                + "Oemcomma COMMA OemPeriod PERIOD ShiftKey LSHIFT LShiftKey LSHIFT RShiftKey RSHIFT ControlKey LCONTROL "
                + "LControlKey LCONTROL RControlKey RCONTROL Menu LMENU LMenu LMENU RMenu RMENU Up UP Down DOWN Left LEFT "
                + "Right RIGHT Home HOME End END PageUp PGUP PageDown PGDOWN Insert INSERT Delete DELETE Add ADD "
                + "Subtract SUBTRACT Multiply MULTIPLY Divide DIVIDE";
            string[] w = pairs.Split(' ');
            for (int i = 0; i < w.Length; i += 2)
                map[(Keys)Enum.Parse(typeof(Keys), w[i])] = (KeyCode)Enum.Parse(typeof(KeyCode), "KC_" + w[i + 1]);
        }

        internal Keyboard(Control window)
        {
            this.window = window;
            if (window == null)
                return;
            Form form = window as Form;
            if (form != null)
                form.KeyPreview = true;
            window.KeyDown += window_KeyDown;
            window.KeyUp += window_KeyUp;
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            KeyCode code;
            if (map.TryGetValue(e.KeyCode, out code))
                InjectKeyDown(code);
        }

        private void window_KeyUp(object sender, KeyEventArgs e)
        {
            KeyCode code;
            if (map.TryGetValue(e.KeyCode, out code))
                InjectKeyUp(code);
        }

        public void InjectKeyDown(KeyCode key)
        {
            down.Add(key);
            pressedSinceCapture.Add(key);
        }

        public void InjectKeyUp(KeyCode key)
        {
            down.Remove(key);
        }

        public void Capture()
        {
            snapshot = new HashSet<KeyCode>(down);
            snapshot.UnionWith(pressedSinceCapture);
            pressedSinceCapture.Clear();
        }

        public bool IsKeyDown(KeyCode key)
        {
            return snapshot.Contains(key);
        }
    }

    public partial class Axis
    {
        public int abs;
        public int rel;

        public void Clear()
        {
            abs = rel = 0;
        }
    }

    public partial class MouseState
    {
        private Axis x = new Axis(), y = new Axis(), z = new Axis();
        internal int buttons;

        public Axis X { get { return x; } }
        public Axis Y { get { return y; } }
        public Axis Z { get { return z; } }
        /// <summary>
        /// Capture overwrites Width and Height with the control's client size each time, whereas in
        /// OIS the application sets them and they only bound the absolute axes.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }

        public bool ButtonDown(MouseButtonID button)
        {
            return (buttons & (1 << (int)button)) != 0;
        }

        public void Clear()
        {
            x.Clear();
            y.Clear();
            z.Clear();
            buttons = 0;
        }
    }

    public partial class Mouse
    {
        private Control window;
        private MouseState state = new MouseState();
        private int liveX, liveY, liveZ, lastX, lastY, lastZ, liveButtons, pressedSinceCapture;
        private bool moved;

        internal Mouse(Control window)
        {
            this.window = window;
            if (window == null)
                return;
            window.MouseMove += window_MouseMove;
            window.MouseDown += window_MouseDown;
            window.MouseUp += window_MouseUp;
            window.MouseWheel += window_MouseWheel;
        }

        public MouseState MouseState { get { return state; } }

        private static bool Map(MouseButtons b, out MouseButtonID id)
        {
            id = b == MouseButtons.Right ? MouseButtonID.MB_Right : b == MouseButtons.Middle ? MouseButtonID.MB_Middle : MouseButtonID.MB_Left;
            return b == MouseButtons.Left || b == MouseButtons.Right || b == MouseButtons.Middle;
        }

        private void window_MouseMove(object sender, MouseEventArgs e)
        {
            InjectMove(e.X, e.Y);
        }

        private void window_MouseDown(object sender, MouseEventArgs e)
        {
            MouseButtonID id;
            InjectMove(e.X, e.Y);
            if (Map(e.Button, out id))
                InjectButton(id, true);
        }

        private void window_MouseUp(object sender, MouseEventArgs e)
        {
            MouseButtonID id;
            if (Map(e.Button, out id))
                InjectButton(id, false);
        }

        private void window_MouseWheel(object sender, MouseEventArgs e)
        {
            liveZ += e.Delta;
        }

        public void InjectMove(int x, int y)
        {
            // The first position seen is where the pointer was, not a move from the corner.
            if (!moved)
            {
                lastX = x;
                lastY = y;
                moved = true;
            }
            liveX = x;
            liveY = y;
        }

        public void InjectButton(MouseButtonID button, bool down)
        {
            int bit = 1 << (int)button;
            if (down)
            {
                liveButtons |= bit;
                pressedSinceCapture |= bit;
            }
            else
            {
                liveButtons &= ~bit;
            }
        }

        public void Capture()
        {
            // Absolute coordinates are the last pointer position the control reported, not clipped
            // to Width and Height as OIS clips them.
            state.X.abs = liveX;
            state.Y.abs = liveY;
            state.Z.abs = liveZ;
            state.X.rel = liveX - lastX;
            state.Y.rel = liveY - lastY;
            state.Z.rel = liveZ - lastZ;
            lastX = liveX;
            lastY = liveY;
            lastZ = liveZ;
            state.buttons = liveButtons | pressedSinceCapture;
            pressedSinceCapture = 0;
            if (window != null)
            {
                state.Width = window.ClientSize.Width;
                state.Height = window.ClientSize.Height;
            }
        }
    }
}
