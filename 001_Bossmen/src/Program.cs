/*
 * Starts Bossmen. Main builds the application without the config dialog, starts rendering only if
 * Initialize succeeds, and logs any exception. Init sends the log to both the console and
 * bossmen.log, then registers and starts the single game state. The Tests assembly can see
 * internal members.
 */
using System;
using System.Runtime.CompilerServices;
using CreationEngine;

[assembly: InternalsVisibleTo("Tests")]

namespace Bossmen
{
    /// <summary>
    /// Bossmen's application: a default window and the game state, started at once.
    /// </summary>
    public class BossmenApp : EngineApp
    {
        public override void Init()
        {
            CEDebug.WriteMode = CEDebug.WriteModes.Both;
            CEDebug.Filename = "bossmen.log";
            gameState = new GameStateBossmen(this);
            StateMgr.AddState(gameState);
            StateMgr.Start(gameState);
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            BossmenApp app = new BossmenApp();
            app.ConfigDialog = false;
            try
            {
                if (app.Initialize())
                {
                    app.StartRendering();
                }
            }
            catch (Exception e)
            {
                // After logging the exception, Main returns and the program ends.
                CEDebug.WriteLine(e);
            }
        }
    }
}
