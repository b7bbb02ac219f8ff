using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Mogre;
using MOIS;

namespace CreationEngine
{
    /// <summary>
    /// Values to tune while playing: each is bound to a key and grows by its step per second
    /// while the key is held (shrinks with left shift also held). Show writes the info lines and
    /// the values into the debug overlay's text; Load and Save keep the values in a file in the
    /// working folder.
    /// </summary>
    public class DebugData
    {
        public delegate void ValueChangedHandler(string name, float value);
        public event ValueChangedHandler ValueChanged;

        private class DebugValue
        {
            public KeyCode Key;
            public float Step;
            public float Value;
        }

        public const string TextElement = "Core/DebugText";
        public string Filename = "debugdata.txt";

        private readonly EngineApp rootApp;
        private readonly Dictionary<string, DebugValue> values = new Dictionary<string, DebugValue>();
        private readonly Dictionary<string, string> info = new Dictionary<string, string>();

        public DebugData(EngineApp rootApp)
        {
            this.rootApp = rootApp;
        }

        public void AddDebugValue(string name, KeyCode key, float step, float initialValue)
        {
            values[name] = new DebugValue { Key = key, Step = step, Value = initialValue };
        }

        public void SetInfo(string name, string value)
        {
            string old;
            if (info.TryGetValue(name, out old) && old == value) return;
            info[name] = value;
            Show();
        }

        public void Update(float elapsedTime)
        {
            Keyboard keyboard = rootApp.inputKeyboard;
            if (keyboard == null) return;
            float sign = keyboard.IsKeyDown(KeyCode.KC_LSHIFT) ? -1 : 1;
            bool changed = false;
            foreach (KeyValuePair<string, DebugValue> pair in new List<KeyValuePair<string, DebugValue>>(values))
            {
                if (!keyboard.IsKeyDown(pair.Value.Key)) continue;
                Set(pair.Key, pair.Value.Value + sign * pair.Value.Step * elapsedTime);
                changed = true;
            }
            if (changed) Show();
        }

        public void Show()
        {
            OverlayManager manager = OverlayManager.Singleton;
            if (!manager.HasOverlayElement(TextElement)) return;
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in info)
                text.Append(pair.Key).Append(": ").Append(pair.Value).Append('\n');
            foreach (KeyValuePair<string, DebugValue> pair in values)
                text.AppendFormat("{0} [{1}]: {2:0.##}\n", pair.Key, pair.Value.Key, pair.Value.Value);
            manager.GetOverlayElement(TextElement).Caption = text.ToString();
        }

        /// <summary>
        /// Sets the values that the file names; other names in it are kept for Save.
        /// </summary>
        public void Load()
        {
            foreach (KeyValuePair<string, float> pair in ReadFile())
                if (values.ContainsKey(pair.Key)) Set(pair.Key, pair.Value);
        }

        public void Save()
        {
            Dictionary<string, float> saved = ReadFile();
            foreach (KeyValuePair<string, DebugValue> pair in values)
                saved[pair.Key] = pair.Value.Value;
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, float> pair in saved)
                text.Append(pair.Key).Append('=').Append(pair.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(Filename, text.ToString());
        }

        /// <summary>
        /// The "name=value" lines of the file; other lines are skipped.
        /// </summary>
        private Dictionary<string, float> ReadFile()
        {
            Dictionary<string, float> saved = new Dictionary<string, float>();
            if (!File.Exists(Filename)) return saved;
            foreach (string line in File.ReadAllLines(Filename))
            {
                int split = line.LastIndexOf('=');
                float value;
                if (split > 0 && float.TryParse(line.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    saved[line.Substring(0, split)] = value;
            }
            return saved;
        }

        private void Set(string name, float value)
        {
            values[name].Value = value;
            if (ValueChanged != null) ValueChanged(name, value);
        }
    }
}
