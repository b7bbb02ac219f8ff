/*
 * Sets up the TreeSuit application and runs its dance minigame. GameApp takes the quality setting
 * and render window from a configuration dialog, loads saved data, then registers the game, menu,
 * dance, try-again, win and credits states with the state manager and starts at the menu.
 * DanceState shows a random arrow sequence that the player must key in before a timer runs out. A
 * FrameStarted handler drives it: it fades in, reads input, counts down and scores each attempt.
 * Normally a miss raises the shared suspicion level of GameStateTreeSuit; with Boss set before
 * entering, a brainwash bar is used instead, and the state ends by switching to TryAgainState or
 * WinState or by popping back.
 */
using System;
using System.Collections.Generic;

using Mogre;
using MOIS;

using CreationEngine;
using CreationEngine.States;
using CreationEngine.ExampleApplication;
using TreeSuitEngine;

namespace TreeSuit
{
    public class GameApp : CreationEngine.EngineApp
    {
        /// <summary>
        /// Filled in by Init with a new instance whose Load has run, before any game state is
        /// created.
        /// </summary>
        public SavedData SavedData = null;
        private bool mute = false;
        public bool Mute
        {
            get { return mute; }
            set { mute = value; }
        }

        /// <summary>
        /// Set only when the dialog closes with OK; Init reads its Quality, so Init needs a
        /// successful ShowConfigDialog first or it dereferences null.
        /// </summary>
        ConfigWindow.TreeSuitConfiguration configuration = null;

        public GameApp()
            : base()
        {
        }

        /// <summary>
        /// On OK, keeps the dialog's configuration and render window and returns true. On any other
        /// result it disposes the dialog and returns false.
        /// </summary>
        protected override bool ShowConfigDialog()
        {
            ConfigWindow dialog = new ConfigWindow(mRoot);

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                configuration = dialog.Configuration;
                window = dialog.Window;
                return true;
            }
            else
            {
                dialog.Dispose();
                return false;
            }
        }

        public override void Init()
        {
            try
            {
                // Logging is configured before anything else so that failures in the loading steps
                // below are written to treesuit.log.
                CEDebug.WriteMode = CEDebug.WriteModes.Both;
                CEDebug.DebugState = CEDebug.DebugStates.Full;
                CEDebug.Filename = "treesuit.log";

                // Load our data.
                SavedData = new SavedData();
                SavedData.Load();

                // Create Game State
                gameState = new GameStateTreeSuit(this);

                // Set Quality
                string qStr = configuration.Quality.Split(' ')[0];
                ((GameStateTreeSuit)gameState).QualityType = (GameStateTreeSuit.QualityTypes)Enum.Parse(typeof(GameStateTreeSuit.QualityTypes), qStr);

                // Add more states
                StateMgr.AddState(gameState);
                MenuState menuState = new MenuState(this);
                StateMgr.AddState(menuState);
                DanceState danceState = new DanceState(this, (GameStateTreeSuit)gameState);
                StateMgr.AddState(danceState);
                TryAgainState tryAgainState = new TryAgainState(this);
                StateMgr.AddState(tryAgainState);
                WinState winState = new WinState(this, (GameStateTreeSuit)gameState);
                StateMgr.AddState(winState);
                CreditsState creditsState = new CreditsState(this, (GameStateTreeSuit)gameState);
                StateMgr.AddState(creditsState);

                // Start the game at the menu state
                StateMgr.Start(menuState);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                if (OgreException.IsThrown)
                {
                    CEDebug.WriteLine(OgreException.LastException.FullDescription);
                    System.Windows.Forms.MessageBox.Show(OgreException.LastException.FullDescription, "An exception has occured!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                    throw;
            }
        }
    }

    /// <summary>
    /// Arrow-sequence minigame. Entered normally it is a suspicion check; with Boss set it is a
    /// dance-off with polaroid images and a brainwash bar. Exit clears Boss, so callers must set it
    /// again before each boss entry.
    /// </summary>
    public class DanceState : State
    {
        /// <summary>
        /// Read throughout Enter, the frame handler, Fail and Succeed to choose between boss and
        /// normal behaviour; Exit resets it to false.
        /// </summary>
        public bool Boss = false;

        /// <summary>
        /// Used only in the boost below brainwash level 25: with 2.0 the factor (25-b)/25*1+1 runs
        /// from 2 at b=0 down to 1 at b=25.
        /// </summary>
        private const float brainwashMultiply = 2.0f;

        private Overlay overlayBar;
        private OverlayContainer barContainer;
        private OverlayContainer barPanel;

        /// <summary>
        /// Seconds to wait after a sequence is completed before it is scored and the next one
        /// appears; see UpdateDancing.
        /// </summary>
        private float dancingPause = 0.5f;
        private GameOverlay treesuitPolaroid;
        private int treesuitPolaroidNumber;
        private GameOverlay bossPolaroid;
        private int bossPolaroidNumber;
        private GameOverlay background = null;
        private GameOverlay danceBox = null;
        private OverlayContainer overlayFadeout;
        private TextureUnitState overlayFadeoutTexture;
        private Overlay overlay = null;
        private EngineApp rootApp;
        private Controls controls;
        private int level = 1;
        private List<GameOverlay> overlays;
        /// <summary>
        /// Countdown for the current sequence, in seconds; NextDance refills it from maxTime, which
        /// is set per level in Enter.
        /// </summary>
        private float startTime = 10.0f;
        private float maxTime = 10.0f;
        /// <summary>
        /// Offset of the 8-entry window of danceString that moves are drawn from: 0 for level 1, 8
        /// for levels 2 and 3, 16 for levels 4 and 5.
        /// </summary>
        private int danceRange = 0;
        private float updateTime = 0.0f;
        /// <summary>
        /// True from the moment a sequence is finished until the pause after it has passed; while
        /// it is true the timeout branch cannot fire.
        /// </summary>
        private bool gotCorrectString = false;
        /// <summary>
        /// Twelve slots, which is the longest sequence in danceString; arrow i shows letter i of
        /// danceMove.
        /// </summary>
        private GameOverlay[] danceArrow = new GameOverlay[12];
        private string danceMove = "UDUD";
        private string[] danceString = new string[25];
        /// <summary>
        /// Index of the next letter the player must press. It equals danceMove.Length once the
        /// sequence is finished, which blocks further input until NextDance resets it.
        /// </summary>
        private int danceCount = 0;
        private GameStateTreeSuit gameState;
        private string winDir = Environment.GetEnvironmentVariable("windir");
        /// <summary>
        /// Boss-only meter from 0 to 100. Time and misses push it up, each scored sequence pushes
        /// it down by 10, and it starts at 50 in boss mode.
        /// </summary>
        private float brainwashLevel = 0.0f;
        private float brainwashIncrease = 0.0f;
        /// <summary>
        /// Fade-in timer; it drops by 0.5 per second, so a normal entry (1.0) fades for 2 seconds
        /// and a boss entry (3.0) for 6 seconds. Input is ignored while it is above zero.
        /// </summary>
        private float fadeVal = 1.0f;
        /// <summary>
        /// Set as soon as a state change has been requested, so the frame handler stops touching
        /// overlays that Exit is about to dispose.
        /// </summary>
        private bool leaving = false;

        private ColourValue white = new ColourValue(0.9f, 0.9f, 0.9f);
        private ColourValue red = new ColourValue(0.9f, 0.0f, 0.0f);

        private Camera camera;
        private Viewport viewport;
        private SceneManager sceneMgr;

        public DanceState(EngineApp app, GameStateTreeSuit gameState)
            : base("DanceState")
        {
            rootApp = app;
            this.gameState = gameState;
        }


        /// <summary>
        /// Builds every overlay, material, control and sound the minigame uses. Because the fade
        /// panel, the bar elements and the boss materials are created under fixed names and
        /// destroyed by Exit, each Enter must be followed by Exit before the next Enter.
        /// </summary>
        public override void Enter()
        {
            leaving = false;
            // Puts the camera created in Init on viewport 0; Succeed puts the game camera back
            // when a normal dance ends.
            viewport = rootApp.GameState.mRenderWindow.GetViewport(0);
            viewport.Camera = camera;

            if (Boss)
            {
                fadeVal = 3.0f;
                brainwashLevel = 50f;
            }
            else
                fadeVal = 1.0f;

            // Every per-round value is reset here because the same instance is entered again for
            // each encounter.
            danceCount = 0;
            gotCorrectString = false;
            updateTime = 0.0f;
            dancingPause = 0.5f;
            startTime = 10.0f;
            maxTime = 10.0f;
            danceRange = 0;
            overlays = new List<GameOverlay>();
            level = gameState.LevelNumber;
            if (Boss)
            {
                // Creates materials tdance1 to tdance5 from the player images. Correct switches
                // the polaroids between them by name, and Exit removes them.
                for (int i = 1; i <= 5; i++)
                {
                    TextureManager.Singleton.Load("tdance" + i + ".png", "General", TextureType.TEX_TYPE_2D);
                    MaterialPtr m = MaterialManager.Singleton.Create("tdance" + i, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
                    m.GetTechnique(0).GetPass(0).CreateTextureUnitState("tdance" + i + ".png");
                    m.GetTechnique(0).GetPass(0).LightingEnabled = false;
                    m.GetTechnique(0).GetPass(0).SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
                    m.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
                }
                // The boss image files depend on the level number, but the materials are always
                // named bdance1 to bdance5 so that Correct and Exit can find them.
                for (int i = 1; i <= 5; i++)
                {
                    TextureManager.Singleton.Load("b" + level + "dance" + i + ".png", "General", TextureType.TEX_TYPE_2D);
                    MaterialPtr m = MaterialManager.Singleton.Create("bdance" + i, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
                    m.GetTechnique(0).GetPass(0).CreateTextureUnitState("b" + level + "dance" + i + ".png");
                    m.GetTechnique(0).GetPass(0).LightingEnabled = false;
                    m.GetTechnique(0).GetPass(0).SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
                    m.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
                }
                TextureManager.Singleton.Load("tdancefail.png", "General", TextureType.TEX_TYPE_2D);
                MaterialPtr mp = MaterialManager.Singleton.Create("tdancefail", ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
                mp.GetTechnique(0).GetPass(0).CreateTextureUnitState("tdancefail.png");
                mp.GetTechnique(0).GetPass(0).LightingEnabled = false;
                mp.GetTechnique(0).GetPass(0).SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
                mp.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
                treesuitPolaroid = new GameOverlay(gameState.Viewport, "treesuit", 0.03f, 0.25f, 0.4f, 0.4f, "tdance1");
                bossPolaroid = new GameOverlay(gameState.Viewport, "suit", 0.57f, 0.25f, 0.4f, 0.4f, "bdance1");
                treesuitPolaroidNumber = 1;
                bossPolaroidNumber = 1;
                overlays.Add(treesuitPolaroid);
                overlays.Add(bossPolaroid);
                background = new GameOverlay(gameState.Viewport, "background", 0.0f, 0.0f, 1.0f, 1.0f, "Examples/Dance_Background" + gameState.LevelNumber);
            }
            else
                background = new GameOverlay(gameState.Viewport, "background", 0.0f, 0.0f, 1.0f, 1.0f, "Examples/Minigame_Background" + gameState.LevelNumber);

            danceBox = new GameOverlay(gameState.Viewport, "danceBox", 0.39f, 0.67f, 0.0f, 0.0f, "Examples/Ixvatec_TextBox");

            overlays.Add(background);
            overlays.Add(danceBox);
            // The frame handler is attached here and detached in Exit; it drives all timing and
            // scoring while the state is active.
            rootApp.mRoot.FrameStarted += new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            // Create playing controls
            controls = new Controls();
            // Each direction answers to both a WASD key and an arrow key, and the two share one
            // handler.
            controls.Add("UP", KeyCode.KC_W).KeyDown += new KeyControl.KeyEventHandler(GameState_UP);
            controls.Add("UP2", KeyCode.KC_UP).KeyDown += new KeyControl.KeyEventHandler(GameState_UP);
            controls.Add("DOWN", KeyCode.KC_S).KeyDown += new KeyControl.KeyEventHandler(GameState_DOWN);
            controls.Add("DOWN2", KeyCode.KC_DOWN).KeyDown += new KeyControl.KeyEventHandler(GameState_DOWN);
            controls.Add("LEFT", KeyCode.KC_A).KeyDown += new KeyControl.KeyEventHandler(GameState_LEFT);
            controls.Add("LEFT2", KeyCode.KC_LEFT).KeyDown += new KeyControl.KeyEventHandler(GameState_LEFT);
            controls.Add("RIGHT", KeyCode.KC_D).KeyDown += new KeyControl.KeyEventHandler(GameState_RIGHT);
            controls.Add("RIGHT2", KeyCode.KC_RIGHT).KeyDown += new KeyControl.KeyEventHandler(GameState_RIGHT);
            // J ends the dance at once through Succeed, the same as winning it.
            controls.Add("Leave", KeyCode.KC_J).KeyDown += new KeyControl.KeyEventHandler(GameState_Leave);
            controls.Add("Menu", KeyCode.KC_ESCAPE).KeyDown += new KeyControl.KeyEventHandler(GameState_KeyDownQuit);


            // Easiest d-dance levels feasible for each level.
            if (level == 1)
            {
                maxTime = 10.0f;
                danceRange = 0;
                brainwashIncrease = 1.75f;
            }
            if (level == 2)
            {
                maxTime = 10.0f;
                danceRange = 8;
                brainwashIncrease = 1.75f;
            }
            if (level == 3)
            {
                maxTime = 7.0f;
                danceRange = 8;
                brainwashIncrease = 1.75f;
            }
            if (level == 4)
            {
                maxTime = 7.0f;
                danceRange = 16;
                brainwashIncrease = 1.5f;
            }
            if (level == 5)
            {
                maxTime = 5.0f;
                danceRange = 16;
                brainwashIncrease = 1.5f;
            }


            // Available "Strings" for dances.
            // Each letter is a direction.
            danceString[0] = "UUDD";
            danceString[1] = "LRLR";
            danceString[2] = "DDUU";
            danceString[3] = "RLRL";
            danceString[4] = "URDD";
            danceString[5] = "ULDD";
            danceString[6] = "UUDDUU";
            danceString[7] = "UDLLRR";
            danceString[8] = "LDRRDL";
            danceString[9] = "URULUD";
            danceString[10] = "DLRULR";
            danceString[11] = "RUDLDU";
            danceString[12] = "URDLURDL";
            danceString[13] = "RLRLLRLR";
            danceString[14] = "RLUDRLUD";
            danceString[15] = "LRDULRDU";
            danceString[16] = "UUDDLRLR";
            danceString[17] = "DDRLDDLR";
            danceString[18] = "ULDRUDURDLUD";
            danceString[19] = "UUUDDDLLLRRR";
            danceString[20] = "DLUUUUDRUUUU";
            danceString[21] = "RLRLRLRLRLRL";
            danceString[22] = "URULURULURUL";
            danceString[23] = "LLLULLLRLLLD";


            // Get a random move.
            Random rand = new Random();
            // Random.Next's upper bound is exclusive, so level 4 with danceRange 16 draws an index
            // from 16 to 23.
            danceMove = danceString[rand.Next(danceRange, 8 + danceRange)];

            // Set-up the blank arrows
            for (int i = 0; i < danceArrow.Length; i++)
            {
                // Centres the row on x=0.5 with a 0.07 step. For a 4-letter move, start = 0.5 -
                // 0.07*2 = 0.36, so the arrows sit at 0.36, 0.43, 0.50 and 0.57.
                danceArrow[i] = new GameOverlay(gameState.Viewport, "danceArrow" + i, 0.5f - 0.07f * (danceMove.Length / 2f) + i * 0.07f, 0.83f, 0.066f, 0.066f, "Examples/Ixvatec_UParrow");
                danceArrow[i].setOrder(2);
                overlays.Add(danceArrow[i]);
            }

            if (Boss)
            {
                bossPolaroid.setOrder(2);
                treesuitPolaroid.setOrder(2);
                treesuitPolaroid.show();
                bossPolaroid.show();
            }

            background.setOrder(1);
            danceBox.setOrder(2);

            // Show them!
            background.show();
            danceBox.show();

            // Full-screen panel drawn above everything at ZOrder 500. In normal mode it is black
            // and fades out; in boss mode it shows the dance-off material until the fade timer
            // ends.
            overlayFadeout = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "FadeoutDance");
            overlayFadeout.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            overlayFadeout.SetPosition(0, 0);
            overlayFadeout.SetDimensions(1.0f, 1.0f);
            if (Boss)
                overlayFadeout.MaterialName = "TreeSuit/Danceoff";
            else
                overlayFadeout.MaterialName = "Examples/Black";
            overlay = OverlayManager.Singleton.Create("FadeoutDance/Overlay");
            overlay.Add2D(overlayFadeout);
            overlay.ZOrder = 500;
            // Load Sounds
            gameState.Sound.LoadSound("correct", "correct.wav", false);
            gameState.Sound.LoadSound("incorrect", "incorrect.wav", false);
            gameState.Sound.LoadSound("camera1", "camera.wav", false);
            gameState.Sound.LoadSound("camera2", "camera1.wav", false);
            gameState.Sound.LoadSound("camera3", "camera2.wav", false);

            if (!Boss)
            {
                // Only normal mode modulates alpha. Starting at a manual alpha of 1.0 keeps the
                // panel opaque until the frame handler lowers it along with fadeVal.
                overlayFadeoutTexture = overlayFadeout.GetMaterial().GetTechnique(0).GetPass(0).GetTextureUnitState(0);
                overlayFadeoutTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, 1.0f);
                }

            overlay.Show();
            if (Boss)
                CreateHUD();
        }

        /// <summary>
        /// Builds the boss bar: a border panel and an inner panel whose width UpdateBar scales with
        /// brainwashLevel. The element names are fixed and Exit destroys them.
        /// </summary>
        private void CreateHUD()
        {
            // Create the brainwash bar overlays
            barContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "BarBorder");
            barContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            barContainer.SetPosition(0.05f, 0.01f);
            barContainer.SetDimensions(0.9f, 0.1f);
            barContainer.MaterialName = "TreeSuit/DanceBarBorder";
            barPanel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "BarPanel");
            barPanel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            barPanel.SetPosition(0.06f, 0.025f);
            barPanel.SetDimensions(0.88f, 0.08f);
            barPanel.MaterialName = "TreeSuit/DanceBar";
            overlayBar = OverlayManager.Singleton.Create("Bar/Overlay");
            overlayBar.ZOrder = 3;
            overlayBar.Add2D(barContainer);
            overlayBar.Add2D(barPanel);
            overlayBar.Show();
        }

        /// <summary>
        /// Marks the sequence as done so the frame handler can start its scoring pause. In boss
        /// mode it also plays one of the three camera sounds and swaps each polaroid to a different
        /// image.
        /// </summary>
        private void Correct()
        {
            gotCorrectString = true;

            if (Boss)
            {
                // Next(1, 4) yields 1 to 3, matching the sounds camera1 to camera3 loaded in
                // Enter.
                int i = EngineGameState.Rand.Next(1, 4);
                gameState.Sound.PlaySound("camera" + i);
                // Retries until the number differs from the current image, so each success visibly
                // changes the picture among images 1 to 5.
                do
                {
                    i = EngineGameState.Rand.Next(1, 6);
                } while (i == treesuitPolaroidNumber);
                treesuitPolaroidNumber = i;
                treesuitPolaroid.changeMaterial("tdance" + i);
                do
                {
                    i = EngineGameState.Rand.Next(1, 6);
                } while (i == bossPolaroidNumber);
                bossPolaroidNumber = i;
                bossPolaroid.changeMaterial("bdance" + i);
                treesuitPolaroid.show();
                bossPolaroid.show();
            }
        }

        // Handle player input.
        private void GameState_UP(string name, MOIS.KeyCode pressed)
        {
            // Make sure the string and the move exist.
            if (!danceMove.Equals(""))
            {
                // If they still have not don't the string yet.
                if (!(danceCount == danceMove.Length))
                {
                    // If the users input matches the string.
                    if (danceMove.Substring(danceCount, 1).Equals("U"))
                    {
                        gameState.Sound.PlaySound("correct");
                        // Turns the arrow just matched green before danceCount moves on to the
                        // next letter.
                        danceArrow[danceCount].changeMaterial("Examples/Ixvatec_UParrowG");
                        danceCount++;
                        if (danceCount == danceMove.Length)
                        {
                            Correct();
                        }

                    }
                    else
                    {
                        // A wrong key does not reset danceCount, so the player stays on the same
                        // letter and can try again, at the cost of the penalty.
                        Fail();
                    }
                }
            }
        }
        /// <summary>
        /// Same matching rules as GameState_UP, for the letter D.
        /// </summary>
        private void GameState_DOWN(string name, MOIS.KeyCode pressed)
        {
            if (!danceMove.Equals(""))
            {
                if (!(danceCount == danceMove.Length))
                {
                    if (danceMove.Substring(danceCount, 1).Equals("D"))
                    {
                        gameState.Sound.PlaySound("correct");
                        danceArrow[danceCount].changeMaterial("Examples/Ixvatec_DOWNarrowG");
                        danceCount++;
                        if (danceCount == danceMove.Length)
                        {
                            Correct();
                        }
                    }
                    else
                    {
                        Fail();
                    }
                }
            }
        }
        /// <summary>
        /// Same matching rules as GameState_UP, for the letter L.
        /// </summary>
        private void GameState_LEFT(string name, MOIS.KeyCode pressed)
        {
            if (!danceMove.Equals(""))
            {
                if (!(danceCount == danceMove.Length))
                {
                    if (danceMove.Substring(danceCount, 1).Equals("L"))
                    {
                        gameState.Sound.PlaySound("correct");
                        danceArrow[danceCount].changeMaterial("Examples/Ixvatec_LEFTarrowG");
                        danceCount++;
                        if (danceCount == danceMove.Length)
                        {
                            Correct();
                        }
                    }
                    else
                    {
                        Fail();
                    }
                }
            }
        }
        /// <summary>
        /// Same matching rules as GameState_UP, for the letter R.
        /// </summary>
        private void GameState_RIGHT(string name, MOIS.KeyCode pressed)
        {
            if (!danceMove.Equals(""))
            {
                if (!(danceCount == danceMove.Length))
                {
                    if (danceMove.Substring(danceCount, 1).Equals("R"))
                    {
                        gameState.Sound.PlaySound("correct", 0.5f);
                        danceArrow[danceCount].changeMaterial("Examples/Ixvatec_RIGHTarrowG");
                        danceCount++;
                        if (danceCount == danceMove.Length)
                        {
                            Correct();
                        }
                    }
                    else
                    {
                        Fail();
                    }
                }
            }
        }
        private void GameState_Leave(string name, MOIS.KeyCode pressed)
        {
            Succeed();
        }

        // Shows an arrow for each letter of the current move and hides the rest.
        private void DanceArrows()
        {
            for (int i = 0; i < danceArrow.Length; i++)
            {
                if (i < danceMove.Length)
                {
                    string temp = danceMove.Substring(i, 1);
                    switch (temp)
                    {
                        case "U":
                            danceArrow[i].changeMaterial("Examples/Ixvatec_UParrow");
                            danceArrow[i].show();
                            break;
                        case "D":
                            danceArrow[i].changeMaterial("Examples/Ixvatec_DOWNarrow");
                            danceArrow[i].show();
                            break;
                        case "L":
                            danceArrow[i].changeMaterial("Examples/Ixvatec_LEFTarrow");
                            danceArrow[i].show();
                            break;
                        case "R":
                            danceArrow[i].changeMaterial("Examples/Ixvatec_RIGHTarrow");
                            danceArrow[i].show();
                            break;
                    }
                }
                else
                    danceArrow[i].hide();
            }
        }

        /// <summary>
        /// Escape goes straight to the menu state without changing suspicion or brainwash.
        /// </summary>
        private void GameState_KeyDownQuit(string name, MOIS.KeyCode pressed)
        {
            ChangeState(FindByName("MenuState"));
        }

        /// <summary>
        /// Applies the penalty for a wrong key or a timeout. It returns true only when the penalty
        /// reached 100 and the state has switched to TryAgainState, so callers know not to set up
        /// another round.
        /// </summary>
        private bool Fail()
        {
            gameState.Sound.PlaySound("incorrect", 0.5f);
            if (Boss)
            {
                // Shows the fail image of the player and hides the boss image until the next
                // Correct brings both back.
                treesuitPolaroid.changeMaterial("tdancefail");
                bossPolaroid.hide();
                brainwashLevel += 5;
                if (brainwashLevel >= 100)
                {
                    gameState.InDanceState = false;
                    ChangeState(FindByName("TryAgainState"));
                    leaving = true;
                    return true;
                }
            }
            else
            {
                // Each miss adds 10, so from 0 ten misses reach 100; UpdateSuspicion is called
                // right away so the game state reflects the new value.
                gameState.SuspicionLevel += 10;
                gameState.UpdateSuspicion();
                if (gameState.SuspicionLevel >= 100)
                {
                    // Clears the stored safe-zone position before the try-again screen.
                    gameState.LastSafezone = Vector3.ZERO;
                    gameState.InDanceState = false;
                    ChangeState(FindByName("TryAgainState"));
                    leaving = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends the minigame as a win. A boss win completes the level and opens WinState, with
        /// credits enabled when LevelNumber is 5 after LevelComplete. A normal win clears
        /// suspicion, restarts the Stealth music unless muted, and pops back to the game with its
        /// camera.
        /// </summary>
        private void Succeed()
        {
            if (Boss)
            {
                gameState.LevelComplete();
                WinState winState = (WinState)FindByName("WinState");
                winState.ShowCredits = (gameState.LevelNumber == 5);
                ChangeState(winState);
                leaving = true;
            }
            else
            {
                gameState.SuspicionLevel = 0.0f;
                if (!((GameApp)rootApp).Mute)
                {
                    gameState.Sound.StopMusic();
                    gameState.Sound.PlayMusic("Stealth");
                }
                gameState.InDanceState = false;
                PopState();
                leaving = true;
                viewport.Camera = gameState.Camera;
            }
        }

        /// <summary>
        /// Returns true while the post-success pause is still running. Once the time passed exceeds
        /// dancingPause it resets updateTime and returns false; the caller stores that result in
        /// gotCorrectString.
        /// </summary>
        private bool UpdateDancing(float time)
        {
            if (time > dancingPause)
            {
                updateTime = 0.0f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true on every frame so that Ogre keeps rendering.
        /// </summary>
        private bool mRoot_FrameStarted(FrameEvent evt)
        {
            GameState_FrameStarted(evt.timeSinceLastFrame);
            return true;
        }

        /// <summary>
        /// Per-frame loop. It fades in first, then reads input, checks for song end, raises
        /// brainwash in boss mode, counts the timer down, and scores a timeout or a finished
        /// sequence. Each step returns early once leaving is set.
        /// </summary>
        private void GameState_FrameStarted(float elapsedTime) {
            if (leaving)
                return;

            if (fadeVal > 0.0f)
            {  // While Fading In
                fadeVal -= elapsedTime * 0.5f;
                // Once the fade ends, the panel is hidden, boss music starts unless muted, and the
                // first move's arrows appear; play starts on the next frame.
                if (fadeVal <= 0.0f)
                {  // Fix all the values to their proper values
                    fadeVal = 0.0f;
                    overlayFadeout.Hide();

                    if (!((GameApp)gameState.RootApp).Mute && Boss)
                        gameState.Sound.PlayMusic("Dance", 1f);

                    DanceArrows();
                }
                else
                if (!Boss)
                    overlayFadeoutTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, fadeVal);
                // Returns during the fade so that no input is read and the timer does not run.
                return;
            }

            controls.HandleInput(elapsedTime, rootApp.inputKeyboard, rootApp.inputMouse);

            // Check if the song ended
            if (gameState.Sound.GetMusicPosition() >= gameState.Sound.GetMusicLength())
            {
                // Victory!
                Succeed();
                return;
            }

            if (Boss)
            {
                // Below 25 the rise is sped up. With brainwashIncrease 1.75 at b=0 the rate is
                // 1.75*2 = 3.5 per second, at b=12.5 it is 2.625, and from 25 up it is 1.75.
                if (brainwashLevel < 25)
                    brainwashLevel += elapsedTime * brainwashIncrease * ((25.0f-brainwashLevel)/25.0f * brainwashMultiply/2.0f+1.0f);
                else
                    brainwashLevel += elapsedTime * brainwashIncrease;
                UpdateBar();
            }

            // UpdateBar may have switched to TryAgainState just above, so stop before touching the
            // timer or overlays.
            if (leaving)
                return;

           rootApp.inputKeyboard.Capture();

            startTime -= elapsedTime;
            // Shows one decimal by truncation: startTime 7.36 gives 7 and (int)73.6 % 10 = 3, so
            // "Time Left: 7.3".
            danceBox.changeText("Time Left: " + (int)startTime + "." + ((int)(startTime * 10)) % 10);
            // "Red" means "Hurry!"
            if (startTime < 3)
                danceBox.changeColor(red);
            else
                danceBox.changeColor(white);
            // If the player is too slow.
            if (startTime <= 0.0f && !gotCorrectString)
            {
                if (!Fail())
                    {
                    NextDance();
                }
            }
            // If they completed a move.
            else if (gotCorrectString)
            {
                updateTime += elapsedTime;
                // While the pause runs, gotCorrectString stays true and the timer text is blank;
                // the first frame past dancingPause scores the sequence below.
                gotCorrectString = UpdateDancing(updateTime);
                danceBox.changeText("");
                // Check to see if it's the last successful one.
                if (!gotCorrectString)
                {
                    if (Boss)
                    {
                        // In boss mode each scored sequence lowers brainwash by 10, clamped at 0,
                        // and reaching 0 wins the dance-off.
                        brainwashLevel -= 10;
                        if (brainwashLevel < 0) brainwashLevel = 0;
                        if (brainwashLevel <= 0)
                        {
                            Succeed();
                            return;
                        }
                    }
                    else
                    {
                        // In normal mode each scored sequence lowers suspicion by 10, and reaching
                        // 0 or less wins the encounter.
                        gameState.SuspicionLevel -= 10;
                        gameState.UpdateSuspicion();
                        if (gameState.SuspicionLevel <= 0)
                        {
                            Succeed();
                            return;
                        }
                    }

                    NextDance();
                }
            }
        }
        /// <summary>
        /// Updates the bar length.
        /// </summary>
        public void UpdateBar()
        {
            // At 100 the bar stops changing and the state moves to TryAgainState. leaving stops
            // the width update here and the rest of the current frame.
            if (brainwashLevel >= 100)
            {
                ChangeState(FindByName("TryAgainState"));
                leaving = true;
            }
            if (!leaving)
                barPanel.Width = (brainwashLevel / 100) * (barContainer.Width - 0.02f);
        }
        /// <summary>
        /// Moves to the next mini-dance!
        /// </summary>
        private void NextDance()
        {
            Random r = new Random();
            string lastMove = danceMove;
            // Loops until a different string is drawn; each window holds eight distinct strings,
            // so this always ends.
            while (lastMove == danceMove)
            {
                lastMove = danceString[r.Next(danceRange, 8 + danceRange)];
            }
            danceMove = lastMove;
            danceCount = 0;
            DanceArrows();
            startTime = maxTime;
            for (int i = 0; i < danceMove.Length; i++)
            {
                danceArrow[i].changePosition(0.5f - 0.07f * (danceMove.Length / 2f) + i * 0.07f, 0.83f);
            }
        }

        /// <summary>
        /// Undoes Enter. It hides and disposes every overlay it made, removes the boss materials
        /// and sounds, detaches the frame handler and destroys the named overlay elements, so the
        /// same names can be created on the next Enter.
        /// </summary>
        public override void Exit() {
            leaving = true;
            overlay.Hide();

            if (Boss)
            {
                overlayBar.Hide();
                for (int i = 1; i <= 5; i++)
                {
                    MaterialManager.Singleton.Remove("tdance" + i);
                    MaterialManager.Singleton.Remove("bdance" + i);
                }
                MaterialManager.Singleton.Remove("tdancefail");
            }
            foreach (GameOverlay p in overlays)
            {
                p.hide();
                p.Dispose();
            }
            // Dispose of Sounds
            gameState.Sound.UnloadSound("correct");
            gameState.Sound.UnloadSound("incorrect");
            gameState.Sound.UnloadSound("camera1");
            gameState.Sound.UnloadSound("camera2");
            gameState.Sound.UnloadSound("camera3");

            // A new delegate for the same instance method compares equal to the one added in
            // Enter, so this detaches that handler.
            rootApp.mRoot.FrameStarted -= new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            if (Boss)
            {
                OverlayManager.Singleton.DestroyOverlayElement("BarBorder");
                OverlayManager.Singleton.DestroyOverlayElement("BarPanel");
                OverlayManager.Singleton.Destroy("Bar/Overlay");
            }
            OverlayManager.Singleton.DestroyOverlayElement("FadeoutDance");
            OverlayManager.Singleton.Destroy("FadeoutDance/Overlay");
            // Boss mode applies to one entry only; the next Enter is normal unless a caller sets
            // Boss again.
            Boss = false;
        }

        public override void Resume()
        {
        }

        /// <summary>
        /// Runs once per instance; the scene manager and camera made here are reused by every
        /// Enter, which only puts the camera on the viewport.
        /// </summary>
        public override void Init()
        {
            // Get a scene manager
            sceneMgr = rootApp.mRoot.CreateSceneManager(SceneType.ST_GENERIC, "EmptySceneManagerDance");

            camera = sceneMgr.CreateCamera("DanceCam");
            camera.AutoAspectRatio = true;
        }
    }
}
