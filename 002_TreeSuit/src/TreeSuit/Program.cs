/*
 * Entry point. It builds the GameApp with the config dialog on and the debug overlay off, sets
 * Mute when the first argument is "mute", and renders only if Initialize returns true.
 */
using System;
using System.Windows.Forms;

using Mogre;

namespace TreeSuit
{
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            GameApp rootApp = new GameApp();
            rootApp.ConfigDialog = true;
            rootApp.ShowDebugOverlay = false;

            if (args.Length >= 1 && args[0] == "mute")
                rootApp.Mute = true;

            try
            {
                if (rootApp.Initialize())
                {
                    rootApp.StartRendering();
                }
            }
            catch (Exception e)
            {
                // Any exception from setup or rendering is logged through CEDebug, and Main then
                // returns.
                CreationEngine.CEDebug.WriteLine(e);
            }
        }
    }
}
