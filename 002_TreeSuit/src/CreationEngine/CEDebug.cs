using System;
using System.IO;

namespace CreationEngine
{
    /// <summary>
    /// The engine's log: lines go to the console, to the file Filename (appended, in the working
    /// folder unless the name holds a path), or to both.
    /// </summary>
    public static class CEDebug
    {
        public enum WriteModes { Console, File, Both }
        /// <summary>
        /// How much debugging help the game turns on; each level is checked on its own.
        /// </summary>
        public enum DebugStates { None, Full, Extended, PathAttributes }

        private static readonly object sync = new object();

        public static WriteModes WriteMode { get; set; }
        public static DebugStates DebugState { get; set; }
        public static string Filename { get; set; }

        static CEDebug()
        {
            Filename = "creationengine.log";
        }

        public static void WriteLine(object value)
        {
            string text = value == null ? "" : value.ToString();
            lock (sync)
            {
                if (WriteMode != WriteModes.File)
                    Console.WriteLine(text);
                if (WriteMode != WriteModes.Console && !string.IsNullOrEmpty(Filename))
                    File.AppendAllText(Filename, DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
            }
        }
    }
}
