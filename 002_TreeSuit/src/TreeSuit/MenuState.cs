/*
 * Runs the game's main menu as a State. On Enter it builds Ogre overlays and MQuickGUI sheets for
 * the main screen, the level select screen and three tutorial pages, and on Exit it tears all of
 * them down. Init must run first, because Enter uses the scene manager, camera and viewport that
 * Init creates. Enter registers mRoot_FrameStarted, which each frame feeds OIS mouse and keyboard
 * input into the GUI manager, cycles the light backgrounds and slides the character image in. GUI
 * click and hover events come back through the handlers, which switch sheets, swap rollover images
 * or change state, finding widgets through the images dictionary by instance name.
 */
using System;
using System.Collections.Generic;
using MQuickGUI;
using MOIS;
using Mogre;
using CreationEngine.States;
using CreationEngine;

namespace TreeSuit
{
    class MenuState : State
    {
        /// <summary>
        /// Set by the quit click. mRoot_FrameStarted checks it at the start of the next frame, then
        /// drops the widgets and closes the app.
        /// </summary>
        private bool shutdown = false;
        /// <summary>
        /// Seconds since the last background swap. Once it passes animationWait (2 s),
        /// ChangeBackgroundImage runs and the timer restarts at 0, dropping any overshoot.
        /// </summary>
        private float animationTimer = 0;
        private float animationWait = 2;

        private EngineApp rootApp;
        private SceneManager sceneMgr;
        private Camera camera;
        private Viewport viewport;

        /// <summary>
        /// Names of the materials created by AddImageToContainer and for the splash.
        /// </summary>
        private List<string> materials = new List<string>();

        private GUIManager guiManager;
        private Sheet sheetMain;
        private Sheet sheetLevelSelect;
        private Sheet sheetTut1;
        private Overlay backgroundOverlayTutorial;
        private OverlayContainer backgroundContainerTut1;
        private Sheet sheetTut2;
        private OverlayContainer backgroundContainerTut2;
        private Sheet sheetTut3;
        private OverlayContainer backgroundContainerTut3;

        /// <summary>
        /// Buttons made by AddButton, kept so that RemoveButtons can unhook their click handler.
        /// </summary>
        private List<Button> buttons;
        /// <summary>
        /// GUI images keyed by the name passed to AddImage. Keys must be unique because
        /// Dictionary.Add throws on a duplicate, and the hover handlers look widgets up here by
        /// instance name.
        /// </summary>
        private Dictionary<string, Image> images;
        /// <summary>
        /// Panels cycled by ChangeBackgroundImage. This list, otherImages and levelImages hold the
        /// panels whose materials RemoveImages removes.
        /// </summary>
        private List<OverlayElement> backgroundImages;
        private List<OverlayElement> otherImages;
        private List<OverlayElement> levelImages;

        private OverlayContainer backgroundContainer;
        private OverlayContainer backgroundContainerTop;

        /// <summary>
        /// Index into backgroundImages of the panel now shown. Enter resets it to 0 to match the
        /// first light panel, which Enter shows.
        /// </summary>
        private int currentBackground = 0;
        /// <summary>
        /// Left button state from the previous frame, so the GUI gets one down event per press and
        /// one up event per release.
        /// </summary>
        private bool leftButtonDown = false;
        /// <summary>
        /// Seconds during which Escape is ignored. It is set to 1 on Enter and again after Escape
        /// returns to the main menu.
        /// </summary>
        float wait = 0;
        /// <summary>
        /// Counts down from treesuitMovementTime to 0 while the character image slides in.
        /// </summary>
        float treesuitMovementProgress = treesuitMovementTime;
        private const float treesuitMovementTime = 3;

        private Image treesuitImage;

        private OverlayContainer backgroundContainerLevel;
        private Overlay overlaySplash;
        private OverlayContainer overlayContainerSplash;
        /// <summary>
        /// Seconds the splash stays up, compared against elapsed time in SetLoadingText and in
        /// mRoot_FrameStarted.
        /// </summary>
        private int splashLength = 3;
        /// <summary>
        /// Time the splash was shown. DateTime.MinValue means no splash is pending, which both
        /// checks test first.
        /// </summary>
        private DateTime splashTime;

        /// <summary>
        /// A single highlight, moved over whichever level column the pointer enters. Clicking it
        /// selects the level under it.
        /// </summary>
        Image level_rollover;
        
        /// <summary>
        /// True once a click has started a state change. The frame handler then still feeds input
        /// but stops animating.
        /// </summary>
        private bool leaving = false;
        /// <summary>
        /// True until the first Exit, so the splash is created only on the first Enter.
        /// </summary>
        private bool firstTime = true;
        LoadingScreen loadingScreen;
        /// <summary>
        /// Static, so every MenuState shares one sound object and the music is loaded once.
        /// </summary>
        static EngineSound sound;

        public MenuState(EngineApp rootApp)
            : base("MenuState")
        {
            this.rootApp = rootApp;
            buttons = new List<Button>();
            images = new Dictionary<string, Image>();
            backgroundImages = new List<OverlayElement>();
            otherImages = new List<OverlayElement>();
            levelImages = new List<OverlayElement>();
            loadingScreen = new LoadingScreen();
            // Created only while the static is still null, so later instances reuse the first one.
            if (sound == null)
            {
                sound = new EngineSound();
            }
        }

        #region GUI creation

        /// <summary>
        /// Creates a button on the given sheet with screen-relative position and size, routes its
        /// clicks to b_OnMouseButtonDown and records it in buttons for removal.
        /// </summary>
        protected Button AddButton(Sheet sheet, string text, ColourValue color, Vector4 dimensions)
        {
            Button b = sheet.createButton(dimensions, QGuiMetricsMode.QGUI_GMM_RELATIVE, QGuiMetricsMode.QGUI_GMM_RELATIVE);
            b.setTextColor(color);
            b.setText(text);
            b.OnMouseButtonDown += new Widget.MouseButtonDownEventHandler(b_OnMouseButtonDown);
            buttons.Add(b);
            return b;
        }

        /// <summary>
        /// Creates a text label with relative metrics. Labels get no event handlers and are not
        /// tracked for removal.
        /// </summary>
        protected Label AddLabel(Sheet sheet, string text, ColourValue color, Vector4 dimensions)
        {
            Label l = sheet.createLabel(dimensions, QGuiMetricsMode.QGUI_GMM_RELATIVE, QGuiMetricsMode.QGUI_GMM_RELATIVE);
            l.setTextColor(color);
            l.setText(text);
            return l;
        }

        /// <summary>
        /// Uses the file name as the instance name. The main menu cases in the event handlers
        /// switch on that name.
        /// </summary>
        protected Image AddImage(Sheet sheet, string filename, Vector4 dimensions, bool visible)
        {
            return AddImage(sheet, filename, filename,  dimensions, visible);
        }

        /// <summary>
        /// Creates the image widget under name. It then adjusts the material found as name plus
        /// "_RenderTextureMaterial": lighting off, alpha blending on and depth check off, so that
        /// transparent parts of the image show what lies below. Every image gets click, enter and
        /// leave handlers. A hidden image stays registered in images so that a hover handler can
        /// show it later.
        /// </summary>
        protected Image AddImage(Sheet sheet,  string name, string  filename, Vector4 dimensions, bool visible)
        {
            // Updates the loading screen with the file being loaded. This also lets the splash
            // time out during a long load.
            SetLoadingText(filename);
            Image i = sheet.createImage(name, dimensions, filename,  true,  QGuiMetricsMode.QGUI_GMM_RELATIVE ,  QGuiMetricsMode.QGUI_GMM_RELATIVE ,  false);
            images.Add(name, i);
            MaterialPtr mat = (MaterialPtr)MaterialManager.Singleton.GetByName(name + "_RenderTextureMaterial");
            mat.GetTechnique(0).GetPass(0).LightingEnabled = false;
            mat.GetTechnique(0).GetPass(0).SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
            mat.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
            mat.Dispose();            
            i.OnMouseButtonDown += new Widget.MouseButtonDownEventHandler(b_OnMouseButtonDown);
            i.OnMouseEnter += new Widget.MouseEnterEventHandler(image_OnMouseEnter);
            i.OnMouseLeaves += new Widget.MouseLeavesEventHandler(image_OnMouseLeaves);
            if (!visible)
                i.hide();
            return i;
        }

        /// <summary>
        /// A panel marked toRotate goes into the top container hidden and joins the
        /// ChangeBackgroundImage cycle. Any other panel goes into the bottom container and stays
        /// shown. Either way it is tracked so that its material is removed on exit.
        /// </summary>
        protected OverlayContainer AddImageToBackground( string filename, bool toRotate)
        {
            OverlayContainer panel = AddImageToContainer(filename);
            if (toRotate)
            {
                backgroundContainerTop.AddChild(panel);
                backgroundImages.Add(panel);
                panel.Hide();
            }
            else
            {
                backgroundContainer.AddChild(panel);
                otherImages.Add(panel);
                panel.Show();
            }
            return panel;
        }

        /// <summary>
        /// Adds a full-screen panel to the level select background container, which is visible only
        /// while that screen is active.
        /// </summary>
        protected void AddImageToLevelBackground(string filename)
        {
            OverlayContainer panel = AddImageToContainer(filename);
            backgroundContainerLevel.AddChild(panel);
            panel.Show();
            levelImages.Add(panel);
        }

        /// <summary>
        /// Builds a full-screen panel named after the file, at position 0,0 with size 1,1 in
        /// relative metrics. It gets a new material, filename + "_RenderTextureMaterial", textured
        /// with that file. Ogre rejects a second overlay element or material with the same name, so
        /// this works a second time for the same file only after Exit and RemoveImages have removed
        /// the earlier ones.
        /// </summary>
        protected OverlayContainer AddImageToContainer(string filename)
        {
            SetLoadingText(filename);
            OverlayContainer panel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", filename);
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.SetPosition(0, 0);
            panel.SetDimensions(1, 1);
            // Loads the file as a 2D texture up front, so that the texture unit created below can
            // refer to it by name.
            TextureManager.Singleton.Load(filename, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME, TextureType.TEX_TYPE_2D, 0);
            MaterialPtr mat = MaterialManager.Singleton.Create(filename+ "_RenderTextureMaterial", ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            mat.GetTechnique(0).GetPass(0).CreateTextureUnitState(filename);
            mat.GetTechnique(0).GetPass(0).LightingEnabled = false;
            mat.GetTechnique(0).GetPass(0).SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
            mat.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
            panel.MaterialName = mat.Name;
            materials.Add(mat.Name);
            mat.Dispose();

            return panel;
        }

        /// <summary>
        /// Each handler is removed with a new delegate instance. This works because delegates
        /// compare equal when they wrap the same method on the same object.
        /// </summary>
        protected void RemoveButtons()
        {
            foreach (Button b in buttons)
            {
                b.OnMouseButtonDown -= new Widget.MouseButtonDownEventHandler(b_OnMouseButtonDown);
            }
            buttons.Clear();
        }

        /// <summary>
        /// Disposes the GUI images, then removes from MaterialManager the material of every panel
        /// in the three panel lists, and finally the splash material. Each panel's removal is
        /// wrapped on its own, so one failure is logged and the rest still run.
        /// </summary>
        protected void RemoveImages()
        {
            CEDebug.WriteLine("Removing images");
            foreach (Image i in images.Values)
            {
                i.Dispose();
            }
            images.Clear();
            OverlayContainer o1;

            foreach (OverlayElement o in backgroundImages)
            {
                o1 = (OverlayContainer)o;
                try
                {
                    MaterialManager.Singleton.Remove(o1.MaterialName);
                }
                catch (Exception e)
                {
                    CEDebug.WriteLine(e);
                }
            }
            backgroundImages.Clear();
            foreach (OverlayElement o in otherImages)
            {
                o1 = (OverlayContainer)o;
                try
                {
                    MaterialManager.Singleton.Remove(o1.MaterialName);
                }
                catch (Exception e)
                {
                    CEDebug.WriteLine(e);
                }
            }
            otherImages.Clear();
            foreach (OverlayElement o in levelImages)
            {
                o1 = (OverlayContainer)o;
                try
                {
                    MaterialManager.Singleton.Remove(o1.MaterialName);
                }
                catch (Exception e)
                {
                    CEDebug.WriteLine(e);
                }
            }
            levelImages.Clear();
            // Removed by name here because the splash panel is in none of the three lists.
            MaterialManager.Singleton.Remove("Splash" + "_RenderTextureMaterial");
        }


        #endregion GUI Creation

        /// <summary>
        /// Creates four overlays, each filling the screen. Ogre draws a higher ZOrder on top, so
        /// the rotating lights (ZOrder 2) cover the static background (ZOrder 1). The overlay and
        /// panel names are fixed, so this can run again only after Exit's DestroyAll has freed
        /// them.
        /// </summary>
        private void SetupBackground()
        {
            //////////////////////////Top///////////////////////////
            Overlay backgroundOverlay1 = OverlayManager.Singleton.Create("MenuBackground/Overlay");
            backgroundContainerTop = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "MenuBackgroundTop");
            backgroundContainerTop.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            backgroundContainerTop.SetPosition(0, 0);
            backgroundContainerTop.SetDimensions(1, 1);
            backgroundContainerTop.Colour = new ColourValue(1, 1, 1);
            backgroundOverlay1.ZOrder = 2;
            backgroundOverlay1.Add2D(backgroundContainerTop);
            backgroundOverlay1.Show();

            //////////////////////Bottom//////////////////////////
            Overlay backgroundOverlay2 = OverlayManager.Singleton.Create("MenuBackground/Overlay2");
            backgroundContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "MenuBackground");
            backgroundContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            backgroundContainer.SetPosition(0, 0);
            backgroundContainer.SetDimensions(1, 1);
            backgroundContainer.Colour = new ColourValue(1, 1, 1);
            backgroundOverlay2.ZOrder = 1;
            backgroundOverlay2.Add2D(backgroundContainer);
            backgroundOverlay2.Show();

            ////////////////////////Level/////////////////////////////
            Overlay backgroundOverlay3 = OverlayManager.Singleton.Create("MenuBackground/Overlay3");
            backgroundContainerLevel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "MenuBackgroundLevel");
            backgroundContainerLevel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            backgroundContainerLevel.SetPosition(0, 0);
            backgroundContainerLevel.SetDimensions(1, 1);
            backgroundContainerLevel.Colour = new ColourValue(1, 1, 1);
            // The level select background starts hidden. The play click and ShowPlay show it.
            backgroundContainerLevel.Hide();
            backgroundOverlay3.ZOrder = 1;
            backgroundOverlay3.Add2D(backgroundContainerLevel);
            backgroundOverlay3.Show();

            // The tutorial overlay starts empty. Enter attaches the three tutorial page panels to
            // it.
            backgroundOverlayTutorial = OverlayManager.Singleton.Create("MenuBackground/Overlay4");
            backgroundOverlayTutorial.ZOrder = 1;
            backgroundOverlayTutorial.Show();
        }

        /// <summary>
        /// Along with the loading text, this hides the splash once its time is up. The frame
        /// handler is subscribed only at the end of Enter, so during loading this is the only check
        /// that runs.
        /// </summary>
        private void SetLoadingText(string text)
        {
            // TimeSpan.Seconds is the seconds component of the elapsed span. With splashLength 3,
            // a call 3.4 s after the splash appeared gives 3 and hides it, while a call at 2.9 s
            // gives 2 and leaves it up.
            if (splashTime != DateTime.MinValue && DateTime.Now.Subtract(splashTime).Seconds >= splashLength)
            {
                overlayContainerSplash.Hide();
                overlaySplash.Hide();
                // MinValue marks the splash as done, so neither check fires again.
                splashTime = DateTime.MinValue;
            }
            loadingScreen.SetText(text);
        }

        #region Inherited methods

        /// <summary>
        /// Called when transitioning to this state
        /// </summary>
        public override void Enter()
        {
            // The splash panel, its material and its overlay are built only on the first entry,
            // because Exit clears firstTime.
            if (firstTime)
            {
                string splashFilename = "gcslogo.png";
                overlayContainerSplash = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "Splash");

                overlayContainerSplash.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
                overlayContainerSplash.SetPosition(0, 0);
                overlayContainerSplash.SetDimensions(1, 1);
                TextureManager.Singleton.Load(splashFilename, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME, TextureType.TEX_TYPE_2D, 0);
                MaterialPtr mat = MaterialManager.Singleton.Create("Splash" + "_RenderTextureMaterial", ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
                mat.GetTechnique(0).GetPass(0).CreateTextureUnitState(splashFilename);
                mat.GetTechnique(0).GetPass(0).LightingEnabled = false;
                mat.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
                overlayContainerSplash.MaterialName = mat.Name;
                materials.Add(mat.Name);
                mat.Dispose();

                overlaySplash = OverlayManager.Singleton.Create("Splash/Overlay");
                // ZOrder 560 keeps the splash above the menu overlays, whose ZOrder is 1 or 2.
                overlaySplash.ZOrder = 560;
                overlaySplash.Add2D(overlayContainerSplash);
                overlaySplash.Show();

                
                splashTime = DateTime.Now;
            }
            // The loading screen is shown on the render window. SetLoadingText updates it
            // throughout Enter until Finish at the end.
            loadingScreen.Start(rootApp.window);

            SetLoadingText("menu.mp3");
            // Because sound is static, this load runs only while the shared object is not yet
            // initialized.
            if (!sound.Initialized)
            {
                sound.Initialize(5);
                sound.LoadMusic("menu", "menu.mp3", true);
            }
            // The cast requires rootApp to be a GameApp. The SavedData lookups below rely on the
            // same cast.
            if (!((GameApp)rootApp).Mute)
            {
                sound.PlayMusic("menu");
            }
            // Resets per-entry state, so each visit replays the slide-in and starts the light
            // cycle at the first panel.
            treesuitMovementProgress = treesuitMovementTime;
            leaving = false;
            currentBackground = 0;
            CEDebug.WriteLine("Entering menu");
            SetupBackground();
            // Both multipliers divide the viewport height by 600. A viewport 900 pixels high
            // therefore scales every relative mouse move by 1.5 on both axes.
            widthMult = viewport.ActualHeight / 600f;
            heightMult = viewport.ActualHeight / 600f;
            // A new GUI manager, sized to the viewport, is made on every entry.
            guiManager = new GUIManager((uint)viewport.ActualWidth, (uint)viewport.ActualHeight);
            sheetMain = guiManager.createSheet();

            // The debug overlay is hidden while the menu is up. Exit shows Core/DebugOverlay only
            // if this flag is true by then.
            rootApp.ShowDebugOverlay = false;

            //background
            AddImageToBackground("background_menu.png", false);
            // Rotated panels come back hidden, so the first light is shown here to match
            // currentBackground 0.
            AddImageToBackground("lights1.png", true).Show();
            AddImageToBackground("lights2.png", true);
            AddImageToBackground("lights3.png", true);

            //treesuit
            treesuitImage = AddImage(sheetMain, "treesuit.png", new Vector4(0.5f, 0, 1.0f, 1), true);

            //buttons
            AddImage(sheetMain, "play.png", new Vector4(0.0f, 0.9f, .2f, 0.1f), true);
            // Each main menu button is a base image plus a rollover image at the same spot. Only
            // one of the pair is visible at a time, and the hover handlers swap them.
            AddImage(sheetMain, "play_rollover.png", new Vector4(0.0f, 0.9f, 0.2f, 0.1f), false);
            AddImage(sheetMain, "howtoplay.png", new Vector4(0.17f, 0.9f, 0.4f, 0.1f), true);
            AddImage(sheetMain, "howtoplay_rollover.png", new Vector4(0.17f, 0.9f, 0.4f, 0.1f), false);
            AddImage(sheetMain, "credits.png", new Vector4(0.47f, 0.9f, 0.4f, 0.1f), true);
            AddImage(sheetMain, "credits_rollover.png", new Vector4(0.47f, 0.9f, 0.4f, 0.1f), false);
            AddImage(sheetMain, "quit.png", new Vector4(0.8f, 0.9f, .2f, .1f), true);
            AddImage(sheetMain, "quit_rollover.png", new Vector4(0.8f, 0.9f, 0.2f, 0.1f), false);

            sheetLevelSelect = guiManager.createSheet();

            //background
            AddImageToLevelBackground("levels_bg.png");

            //buttons
            AddImage(sheetLevelSelect, "level1", "leveltrans.png",  new Vector4(0.03f, 0f, 0.185f, 1f), true);
            // All five level columns share one texture but need distinct names as dictionary keys.
            // b_OnMouseButtonDown maps the names level1 to level5 to level numbers.
            AddImage(sheetLevelSelect, "level2", "leveltrans.png",  new Vector4(0.215f, 0f, 0.185f, 1), true);
            AddImage(sheetLevelSelect, "level3", "leveltrans.png",  new Vector4(0.41f, 0f, 0.185f, 1f), true);
            AddImage(sheetLevelSelect, "level4", "leveltrans.png",  new Vector4(0.61f, 0f, 0.185f, 1f), true);
            AddImage(sheetLevelSelect, "level5", "leveltrans.png",  new Vector4(0.81f, 0f, 0.18f, 1f), true);
            AddImage(sheetLevelSelect, "back.png", new Vector4(0.0f, 0.92f, 1f, 0.08f), true);
            AddImage(sheetLevelSelect, "back_rollover.png", new Vector4(0.0f, 0.92f, 1f, 0.08f), false);
            // The four lock images cover the level strip from a different left edge (0.205, 0.4,
            // 0.6 or 0.8) to the right border. No click case matches their names, so a click
            // reported on one selects nothing.
            Image level_locked = AddImage(sheetLevelSelect, "2_3_4_5_locked", "level_locked.png",  new Vector4(0.205f, 0.0f, 0.795f, 0.92f), false);
            Image level_locked2 = AddImage(sheetLevelSelect, "3_4_5_locked", "level_locked.png",  new Vector4(0.4f, 0.0f, 0.6f, 0.92f), false);
            Image level_locked3 = AddImage(sheetLevelSelect, "4_5_locked", "level_locked.png",  new Vector4(0.6f, 0.0f, 0.4f, 0.92f), false);
            Image level_locked4 = AddImage(sheetLevelSelect, "5_locked", "level_locked.png",  new Vector4(0.8f, 0.0f, 0.2f, 0.92f), false);
            // highest_level is one more than the highest index set in SavedData.Levels, or 0 if
            // none is set. For example, Levels[1] true and Levels[2] to Levels[4] false gives 2.
            int highest_level = 0;
            if (((GameApp)rootApp).SavedData.Levels[4])
                highest_level = 5;
            else if (((GameApp)rootApp).SavedData.Levels[3])
                highest_level = 4;
            else if (((GameApp)rootApp).SavedData.Levels[2])
                highest_level = 3;
            else if (((GameApp)rootApp).SavedData.Levels[1])
                highest_level = 2;
            else if (((GameApp)rootApp).SavedData.Levels[0])
                highest_level = 1;
            // The cover shown starts at level highest_level + 2. With 2, level_locked3 covers
            // levels 4 and 5 and leaves 1 to 3 open. The values 4 and 5 match no case, so no cover
            // is shown for them.
            switch (highest_level)
            {
                case 0:
                    level_locked.show();
                    break;
                case 1:
                    level_locked2.show();
                    break;
                case 2:
                    level_locked3.show();
                    break;
                case 3:
                    level_locked4.show();
                    break;
            }

            // The highlight starts hidden, and image_OnMouseEnter positions and shows it.
            level_rollover = AddImage(sheetLevelSelect, "level_selected_rollover.png", new Vector4(0f, 0.0f, 0.19f, 0.93f), false);

            sheetTut1 = guiManager.createSheet();
            sheetTut2 = guiManager.createSheet();
            sheetTut3 = guiManager.createSheet();
            // The tutorial pages use AddImageToContainer directly. They are added to otherImages
            // so that RemoveImages still removes their materials, then attached to the tutorial
            // overlay and hidden until a how-to-play click.
            backgroundContainerTut1 = AddImageToContainer("tutorial1.jpg");
            backgroundContainerTut2 = AddImageToContainer("tutorial2.jpg");
            backgroundContainerTut3 = AddImageToContainer("tutorial3.jpg");
            otherImages.Add(backgroundContainerTut1);
            otherImages.Add(backgroundContainerTut2);
            otherImages.Add(backgroundContainerTut3);
            backgroundOverlayTutorial.Add2D(backgroundContainerTut1);
            backgroundOverlayTutorial.Add2D(backgroundContainerTut2);
            backgroundOverlayTutorial.Add2D(backgroundContainerTut3);
            backgroundContainerTut1.Hide();
            backgroundContainerTut2.Hide();
            backgroundContainerTut3.Hide();

            // Back and next widgets need distinct names per page because the click handler routes
            // on names. Back on page 1 and next on page 3 return to the main menu, and the other
            // buttons move one page.
            AddImage(sheetTut1,"tut1_back", "back_howto.jpg",new Vector4(0.075f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut1,"tut1_back_rollover","back_howto_rollover.jpg", new Vector4(0.075f, 0.925f, 0.15f, 0.075f), false);
            AddImage(sheetTut1,"tut1_next", "next.jpg",new Vector4(0.8f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut1, "tut1_next_rollover","next_rollover.jpg", new Vector4(0.8f, 0.925f, 0.15f, 0.075f), false);
            AddImage(sheetTut2, "tut2_back", "back_howto.jpg", new Vector4(0.075f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut2, "tut2_back_rollover", "back_howto_rollover.jpg", new Vector4(0.075f, 0.925f, 0.15f, 0.075f), false);
            AddImage(sheetTut2, "tut2_next", "next.jpg", new Vector4(0.8f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut2, "tut2_next_rollover", "next_rollover.jpg", new Vector4(0.8f, 0.925f, 0.15f, 0.075f), false);
            AddImage(sheetTut3, "tut3_back", "back_howto.jpg", new Vector4(0.075f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut3, "tut3_back_rollover", "back_howto_rollover.jpg", new Vector4(0.075f, 0.925f, 0.15f, 0.075f), false);
            AddImage(sheetTut3, "tut3_next", "next.jpg", new Vector4(0.8f, 0.925f, 0.15f, 0.075f), true);
            AddImage(sheetTut3, "tut3_next_rollover", "next_rollover.jpg", new Vector4(0.8f, 0.925f, 0.15f, 0.075f), false);

            // The main sheet is the first one shown. The 32 by 32 cursor is created after all the
            // sheets exist.
            guiManager.setActiveSheet(sheetMain);
            guiManager.createMouseCursor(new Vector2(32, 32));

            // Starts per-frame input and animation for this state. Exit unsubscribes the same
            // method.
            rootApp.mRoot.FrameStarted += new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            CEDebug.WriteLine("Done Entering menu");
            // Puts this state's camera on the viewport created in Init before the menu is drawn.
            viewport.Camera = camera;
            // Escape is ignored for the first second after entry.
            wait = 1;
            // Clears the mouse state captured before entry, so the first frame starts from empty
            // mouse state.
            rootApp.inputMouse.MouseState.Clear();
            // Cursor tracking starts at the viewport centre. mRoot_FrameStarted adds relative
            // moves to this point.
            mousePoint = new Vector2(viewport.ActualWidth / 2, viewport.ActualHeight / 2);
            leftButtonDown = false;
            loadingScreen.Finish();
        }

        #region Gui event handlers

        /// <summary>
        /// Routes clicks by instance name. A base image and its rollover share a branch because
        /// whichever is visible under the pointer reports the click. Clicks on widgets not named
        /// here leave levelSelected at -1 and do nothing.
        /// </summary>
        private void b_OnMouseButtonDown(object source, MouseEventArgs e)
        {
            CEDebug.WriteLine("Mouse button down");
            if (source is Image)
            {
                int levelSelected = -1;
                switch (((Image)source).getInstanceName())
                {
                    case "play_rollover.png":
                        //Switch to level select
                    case "play.png":
                        // The GUI pointer is parked at (0,0) before and after the sheet switch.
                        // The next frame sets the real position again from mousePoint.
                        guiManager.injectMousePosition(0, 0);

                        guiManager.setActiveSheet(sheetLevelSelect);
                        guiManager.injectMousePosition(0, 0);

                        // The level select screen hides both main background containers and shows
                        // its own.
                        backgroundContainer.Hide();
                        backgroundContainerTop.Hide();
                        backgroundContainerLevel.Show();
                        break;
                    case "credits_rollover.png":
                    case "credits.png":
                        // Sets leaving so the remaining frames of this state stop the background
                        // and character animation.
                        leaving = true;
                        ChangeState("CreditsState");
                        break;
                    case "quit_rollover.png":
                    case "quit.png":
                        // The frame handler acts on this at the start of the next frame.
                        shutdown = true;
                        break;
                    case "howtoplay_rollover.png":
                    case "howtoplay.png":
                        guiManager.injectMousePosition(0, 0);
                        // The tutorial starts at page 1, with every menu background container
                        // hidden and the first page panel shown.
                        guiManager.setActiveSheet(sheetTut1);
                        guiManager.injectMousePosition(0, 0);
                        backgroundContainer.Hide();
                        backgroundContainerTop.Hide();
                        backgroundContainerLevel.Hide();
                        backgroundContainerTut1.Show();
                        break;
                    case "back_rollover.png":
                    case "back.png":
                        GoBackToMainMenu();
                        break;
                    case "tut1_next":
                    case "tut1_next_rollover":
                        guiManager.injectMousePosition(0, 0);
                        guiManager.setActiveSheet(sheetTut2);
                        guiManager.injectMousePosition(0, 0);
                        backgroundContainerTut1.Hide();
                        backgroundContainerTut2.Show();
                        break;
                    case "tut1_back_rollover":
                    case "tut1_back":
                        GoBackToMainMenu();
                        break;
                    case "tut2_next":
                    case "tut2_next_rollover":
                        guiManager.injectMousePosition(0, 0);
                        guiManager.setActiveSheet(sheetTut3);
                        guiManager.injectMousePosition(0, 0);
                        backgroundContainerTut2.Hide();
                        backgroundContainerTut3.Show();
                        break;
                    case "tut2_back":
                    case "tut2_back_rollover":
                        guiManager.injectMousePosition(0, 0);
                        guiManager.setActiveSheet(sheetTut1);
                        guiManager.injectMousePosition(0, 0);
                        backgroundContainerTut2.Hide();
                        backgroundContainerTut1.Show();
                        break;
                    case "tut3_next":
                    case "tut3_next_rollover":
                        GoBackToMainMenu();
                        break;
                    case "tut3_back":
                    case "tut3_back_rollover":
                        guiManager.injectMousePosition(0, 0);
                        guiManager.setActiveSheet(sheetTut2);
                        guiManager.injectMousePosition(0, 0);
                        backgroundContainerTut3.Hide();
                        backgroundContainerTut2.Show();
                        break;
                    case "level_selected_rollover.png":
                        // The highlight lies on top of the hovered column, so the level comes from
                        // its x position. The positions 0.005, 0.205, 0.405, 0.605 and 0.805,
                        // divided by 0.2 and truncated, give 0 to 4, which become levels 1 to 5.
                        // For example, 0.405 / 0.2 = 2.025 gives level 3.
                        float posX = level_rollover.getPosition(QGuiMetricsMode.QGUI_GMM_RELATIVE).x;
                        levelSelected = (int)(posX / 0.2f) + 1;
                        break;
                    case "level1":
                        levelSelected = 1;
                        break;
                    case "level2":
                        levelSelected = 2;
                        break;
                    case "level3":
                        levelSelected = 3;
                        break;
                    case "level4":
                        levelSelected = 4;
                        break;
                    case "level5":
                        levelSelected = 5;
                        break;
                }
                if (levelSelected != -1)
                {
                    CEDebug.WriteLine("Loading level " + levelSelected);
                    // Finds the game state by name and casts it. The level number must be set
                    // before ChangeState hands control over.
                    GameStateTreeSuit gs = (GameStateTreeSuit)FindByName("GameState");
                    gs.LevelNumber = levelSelected;
                    CEDebug.WriteLine(gs.LevelNumber);
                    leaving = true;
                    ChangeState(gs);

                }

            }

        }

        /// <summary>
        /// Enter events come from base images, which swap to their rollover. Leave events then come
        /// from the rollover images, so each handler lists only one half of every pair. Entering a
        /// level column moves the single highlight to it.
        /// </summary>
        private void image_OnMouseEnter(object source, MouseEventArgs e)
        {
            if (source is Image)
            {
                switch (((Image)source).getInstanceName())
                {
                    case "play.png":
                        images["play.png"].hide();
                        images["play_rollover.png"].show();
                        break;
                    case "howtoplay.png":
                        images["howtoplay.png"].hide();
                        images["howtoplay_rollover.png"].show();
                        break;
                    case "credits.png":
                        images["credits.png"].hide();
                        images["credits_rollover.png"].show();
                        break;
                    case "quit.png":
                        images["quit.png"].hide();
                        images["quit_rollover.png"].show();
                        break;
                    case "back.png":
                        // Entering back also hides the level highlight, since no leave case hides
                        // it.
                        level_rollover.hide();
                        images["back.png"].hide();
                        images["back_rollover.png"].show();
                        break;
                    case "tut1_back":
                        //change image to rollover
                        images["tut1_back"].hide();
                        images["tut1_back_rollover"].show();
                        break;
                    case "tut1_next":
                        images["tut1_next"].hide();
                        images["tut1_next_rollover"].show();
                        break;
                    case "tut2_back":
                        images["tut2_back"].hide();
                        images["tut2_back_rollover"].show();
                        break;
                    case "tut2_next":
                        images["tut2_next"].hide();
                        images["tut2_next_rollover"].show();
                        break;
                    case "tut3_back":
                        images["tut3_back"].hide();
                        images["tut3_back_rollover"].show();
                        break;
                    case "tut3_next":
                        images["tut3_next"].hide();
                        images["tut3_next_rollover"].show();
                        break;
                    case "level1":
                        // Each highlight x is 0.005 past a multiple of 0.2. The
                        // level_selected_rollover.png click case relies on this to recover the
                        // level number.
                        level_rollover.setPosition(0.005f, 0f);
                        level_rollover.show();
                        break;
                    case "level2":
                        level_rollover.setPosition(0.205f, 0f);
                        level_rollover.show();
                        break;
                    case "level3":
                        level_rollover.setPosition(0.405f, 0f);
                        level_rollover.show();
                        break;
                    case "level4":
                        level_rollover.setPosition(0.605f, 0f);
                        level_rollover.show();
                        break;
                    case "level5":
                        level_rollover.setPosition(0.805f, 0f);
                        level_rollover.show();
                        break;
                }
            }
        }
        /// <summary>
        /// Restores the base image when the pointer leaves a visible rollover. The level highlight
        /// has no case here and stays until another column or back is entered.
        /// </summary>
        private void image_OnMouseLeaves(object source, MouseEventArgs e)
        {
            if (source is Image)
            {
                switch (((Image)source).getInstanceName())
                {
                    case "play_rollover.png":
                        images["play_rollover.png"].hide();
                        images["play.png"].show();
                        break;
                    case "howtoplay_rollover.png":
                        images["howtoplay_rollover.png"].hide();
                        images["howtoplay.png"].show();
                        break;
                    case "credits_rollover.png":
                        images["credits_rollover.png"].hide();
                        images["credits.png"].show();
                        break;
                    case "quit_rollover.png":
                        images["quit_rollover.png"].hide();
                        images["quit.png"].show();
                        break;
                    case "back_rollover.png":
                        images["back_rollover.png"].hide();
                        images["back.png"].show();
                        break;
                    case "tut1_back_rollover":
                        images["tut1_back_rollover"].hide();
                        images["tut1_back"].show();
                        break;
                    case "tut1_next_rollover":
                        images["tut1_next_rollover"].hide();
                        images["tut1_next"].show();
                        break;
                    case "tut2_back_rollover":
                        images["tut2_back_rollover"].hide();
                        images["tut2_back"].show();
                        break;
                    case "tut2_next_rollover":
                        images["tut2_next_rollover"].hide();
                        images["tut2_next"].show();
                        break;
                    case "tut3_back_rollover":
                        images["tut3_back_rollover"].hide();
                        images["tut3_back"].show();
                        break;
                    case "tut3_next_rollover":
                        images["tut3_next_rollover"].hide();
                        images["tut3_next"].show();
                        break;
                }


            }
        }
            
        #endregion

        /// <summary>
        /// Called when the state exits, like when going to another screen
        /// </summary>
        public override void Exit()
        {
            // The steps run in order. An exception skips the rest of the block and is only logged.
            try
            {
                // Cleared so that later entries skip building the splash.
                firstTime = false;
                // Unsubscribed first, so that no frame runs against the overlays destroyed below.
                rootApp.mRoot.FrameStarted -= new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
                sound.StopAllAudio();
                backgroundContainer.Hide();
                backgroundContainerTop.Hide();
                backgroundContainerLevel.Hide();
                RemoveButtons();
                RemoveImages();
                // Hides the GUI sheet and cursor once the images are gone.
                guiManager.getActiveSheet().hide();
                guiManager.getMouseCursor().hide();


                // Destroys every overlay element and overlay in OverlayManager, not only the
                // menu's. This frees the fixed names that SetupBackground and AddImageToContainer
                // use again on the next Enter.
                OverlayManager.Singleton.DestroyAllOverlayElements();
                OverlayManager.Singleton.DestroyAll();

                // The debug overlay was destroyed as well, so its script is parsed again and
                // Core/DebugOverlay exists for the lookup below.
                DataStreamPtr overlayBootstrap = ResourceGroupManager.Singleton.OpenResource("OgreDebugPanel.overlay");
                OverlayManager.Singleton.ParseScript(overlayBootstrap, "Bootstrap");


                if (rootApp.ShowDebugOverlay )
                {
                    Overlay debugPanel = OverlayManager.Singleton.GetByName("Core/DebugOverlay");
                    debugPanel.Show();
                }
            }
            catch (Exception e)
            {
                CEDebug.WriteLine("Error exiting: " + e);
            }



        }

        /// <summary>
        /// Resume does nothing.
        /// </summary>
        public override void Resume()
        {
        }

        //this is a one-time thing, if the app doesn't close in between levels, but will for the first load
        public override void Init()
        {
            //Create Scene manager
            sceneMgr = rootApp.mRoot.CreateSceneManager(SceneType.ST_GENERIC, "EmptySceneManager");

            //Create camera
            camera = sceneMgr.CreateCamera("MenuCam");
            // Init creates the scene manager, camera and viewport that Enter uses. Ogre rejects a
            // second scene manager with the fixed name EmptySceneManager, so running Init again
            // would fail. AutoAspectRatio makes the camera follow the viewport's proportions.
            camera.AutoAspectRatio = true;

            //Create viewport
            viewport = rootApp.window.AddViewport(camera);
        }

        /// <summary>
        /// The main loop where it all goes on. Returning false ends the application
        /// </summary>
        /// <param name="evt"></param>
        /// <returns></returns>
        private bool mRoot_FrameStarted(FrameEvent evt)
        {
            // A FrameStarted handler that returns false ends Ogre's render loop. The quit click
            // and Escape on the main sheet both take this path after dropping the GUI widgets and
            // materials.
            if (shutdown)
            {
                RemoveButtons();
                RemoveImages();
                rootApp.SetClosing();
                return false;
            }
            // Hides the splash once its time is up. Unlike SetLoadingText, it also redraws the
            // window at once.
            if (firstTime && splashTime != DateTime.MinValue && DateTime.Now.Subtract(splashTime).Seconds >= splashLength)
            {
                overlayContainerSplash.Hide();
                overlaySplash.Hide();
                rootApp.window.Update();
                splashTime = DateTime.MinValue;
            }
            // Input is captured once per frame, before any of it is read.
            rootApp.inputKeyboard.Capture();
            rootApp.inputMouse.Capture();
            // While wait counts down, only Escape is ignored. Mouse input below is still
            // processed.
            if (wait > 0)// hacky
            {
                wait -= evt.timeSinceLastFrame;
            }
            else if (rootApp.inputKeyboard.IsKeyDown(KeyCode.KC_ESCAPE))
            {
                // Escape on any other sheet returns to the main menu and restarts the one-second
                // wait, so that a key held across frames is not read as a quit. On the main sheet,
                // Escape closes the app.
                if (guiManager.getActiveSheet() != sheetMain)
                {
                    GoBackToMainMenu();
                    wait = 1;
                    return true;

                }
                else
                {
                    RemoveButtons();
                    RemoveImages();
                    rootApp.SetClosing();                    
                    return false;
                }
            }
            guiManager.injectTime(evt.timeSinceLastFrame);
            // Relative OIS moves are scaled and then truncated toward zero. At multiplier 1.5, a
            // move of 3 becomes 4 and a move of 1 stays 1.
            int xmove = (int)(rootApp.inputMouse.MouseState.X.rel * widthMult);
            int ymove = (int)(rootApp.inputMouse.MouseState.Y.rel * heightMult);
            guiManager.injectMouseMove(xmove, ymove);
            mousePoint.x += xmove;
            mousePoint.y += ymove;
            // Clamps the tracked point to the viewport before the absolute position goes to the
            // GUI. For example, x of -10 becomes 0, and width + 5 becomes width.
            if (mousePoint.x < 0) mousePoint.x = 0;
            else if (mousePoint.x > viewport.ActualWidth) mousePoint.x = viewport.ActualWidth;
            if (mousePoint.y < 0) mousePoint.y = 0;
            else if (mousePoint.y > viewport.ActualHeight) mousePoint.y = viewport.ActualHeight;
            guiManager.injectMousePosition((int)mousePoint.x, (int)mousePoint.y);
            // Edge detection sends the down event only on the frame the button is pressed and the
            // up event only on the frame it is released.
            if (rootApp.inputMouse.MouseState.ButtonDown(MouseButtonID.MB_Left))
            {
                if (!leftButtonDown)
                {
                    guiManager.injectMouseButtonDown(MouseButtonID.MB_Left);
                }
                leftButtonDown = true;
            }
            else
            {
                if (leftButtonDown)
                {
                    guiManager.injectMouseButtonUp(MouseButtonID.MB_Left);
                }
                leftButtonDown = false;
            }
            
            // After a state change has started, input is still fed but the animations below are
            // skipped.
            if (leaving)
                return true;

            //bg image switcher
            animationTimer += evt.timeSinceLastFrame;
            if (animationTimer > animationWait)
            {
                animationTimer = 0;
                ChangeBackgroundImage();
            }

            // Slide-in, where x = progress / 3 * 0.5. After 1.5 s the image is at 0.25 and after 3
            // s it is at 0. Once progress reaches 0 it is clamped there and no further updates
            // run.
            if (treesuitMovementProgress > 0)
            {
                treesuitMovementProgress -= evt.timeSinceLastFrame;
                if (treesuitMovementProgress < 0)
                    treesuitMovementProgress = 0;
                treesuitImage.setPosition(treesuitMovementProgress / treesuitMovementTime * 0.5f, 0);
            }
                return true;
        }

        #endregion

        /// <summary>
        /// Pointer position in viewport pixels. The GUI is fed relative moves and then this
        /// absolute position each frame.
        /// </summary>
        Vector2 mousePoint;
        /// <summary>
        /// Scale factors for relative mouse moves, set in Enter from the viewport height.
        /// </summary>
        float widthMult;
        float heightMult;

        /// <summary>
        /// Returns from level select or any tutorial page. It makes the main sheet active, shows
        /// both main background containers and hides every other background container.
        /// </summary>
        void GoBackToMainMenu()
        {
            guiManager.injectMousePosition(0, 0);
            guiManager.setActiveSheet(sheetMain);
            guiManager.injectMousePosition(0, 0);
            
            backgroundContainer.Show();
            backgroundContainerTop.Show();
            backgroundContainerLevel.Hide();
            backgroundContainerTut1.Hide();
            backgroundContainerTut2.Hide();
            backgroundContainerTut3.Hide();
        }

        /// <summary>
        /// Hides the current light and shows the next, wrapping to 0 after the last. With the three
        /// lights Enter adds, the index runs 0, 1, 2, 0.
        /// </summary>
        void ChangeBackgroundImage()
        {
            backgroundImages[currentBackground].Hide();
            currentBackground++;
            if (currentBackground > backgroundImages.Count - 1)
            {
                currentBackground = 0;
            }
            backgroundImages[currentBackground].Show();
        }

        


        /// <summary>
        /// Opens level select the same way the play click does. guiManager and the containers exist
        /// only after Enter, so this must be called after Enter.
        /// </summary>
        internal void ShowPlay()
        {
            guiManager.injectMousePosition(0, 0);

            guiManager.setActiveSheet(sheetLevelSelect);
            guiManager.injectMousePosition(0, 0);

            backgroundContainer.Hide();
            backgroundContainerTop.Hide();
            backgroundContainerLevel.Show();
        }
    }
}
