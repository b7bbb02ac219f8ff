/*
 * Shows the end credits as a timed sequence driven by the frame loop. Init makes an empty scene
 * and camera, and Enter attaches that camera to the main viewport. Enter then builds a full-screen
 * black cover, starts an optional music track and builds a credits image four screens tall. Each
 * frame, mRoot_FrameStarted fades the black cover out over two seconds, waits half a second, then
 * scrolls the image upward until it is off screen and switches to MenuState. Escape switches at
 * once. Exit unhooks the frame handler and destroys the overlays and material that Enter created,
 * by the same names.
 */
namespace TreeSuit
{
    public class CreditsState : CreationEngine.States.State
    {
        private CreationEngine.EngineApp rootApp;
        private GameStateTreeSuit gameState;
        private Mogre.SceneManager sceneMgr;
        private Mogre.Camera camera;
        private Mogre.Viewport viewport;
        private Mogre.OverlayContainer overlayContainerFadeout;
        private Mogre.OverlayContainer overlayWhiteContainer;
        private Mogre.TextureUnitState overlayContainerFadeoutTexture;
        /// <summary>
        /// Opacity of the black cover, from 1 (opaque) down to 0. While it is above 0 it also holds
        /// back the wait and scroll phases.
        /// </summary>
        private float fadeVal;
        /// <summary>
        /// Seconds left to pause between the end of the fade and the start of scrolling.
        /// </summary>
        private float creditsWait;
        private CreationEngine.Controls controls;
        private Mogre.Overlay overlay;
        private Mogre.Overlay overlayFadeout;
        private Mogre.OverlayContainer overlayCredits;
        /// <summary>
        /// Vertical offset of the credits panel in relative screen units. It runs from 0 down to
        /// -4.
        /// </summary>
        private float creditsPosition = 0;
        /// <summary>
        /// Set once a state change is under way, so the frame handler stops animating.
        /// </summary>
        private bool leaving = false;
        private CreationEngine.LoadingScreen loadingScreen;

        public CreditsState(CreationEngine.EngineApp rootApp, GameStateTreeSuit gameState)
            : base("CreditsState")
        {
            this.rootApp = rootApp;
            this.gameState = gameState;
            loadingScreen = new CreationEngine.LoadingScreen();
        }

        public override void Enter()
        {
            // These are reset on each entry so the sequence starts again from the top every time
            // the state is entered.
            leaving = false;
            creditsPosition = 0;

            loadingScreen.Start(rootApp.window);

            viewport = rootApp.GameState.mRenderWindow.GetViewport(0);
            // The camera comes from Init, so Init must have run before Enter.
            viewport.Camera = camera;

            overlayContainerFadeout = (Mogre.OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "FadeoutCredits");
            overlayContainerFadeout.MetricsMode = Mogre.GuiMetricsMode.GMM_RELATIVE;
            overlayContainerFadeout.SetPosition(0, 0);
            overlayContainerFadeout.SetDimensions(1, 1);
            overlayContainerFadeout.MaterialName = "Examples/Black";
            // Keeps the texture unit whose alpha the frame handler lowers to fade the cover out.
            this.overlayContainerFadeoutTexture = overlayContainerFadeout.GetMaterial().GetTechnique(0).GetPass(0).GetTextureUnitState(0);

            overlayFadeout = Mogre.OverlayManager.Singleton.Create("FadeoutCredits/Overlay");
            overlayFadeout.Add2D(overlayContainerFadeout);
            // ZOrder 500 keeps the cover above the credits overlay (ZOrder 10) while it is opaque.
            overlayFadeout.ZOrder = 500;
            overlayFadeout.Show();
            // Renders a frame now, so the black cover is on screen while the music and the credits
            // texture load.
            rootApp.window.Update();

            loadingScreen.SetText("Music");
            // With Mute set, no track is loaded or played.
            if (!((GameApp)this.gameState.RootApp).Mute)
            {
                gameState.Sound.LoadMusic("Credits", "credits.mp3", false);
                gameState.Sound.PlayMusic("Credits");
            }

            fadeVal = 1;
            creditsWait = 0.5F;

            overlayWhiteContainer = (Mogre.OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "White");
            overlayWhiteContainer.MetricsMode = Mogre.GuiMetricsMode.GMM_RELATIVE;
            overlayWhiteContainer.SetPosition(0, 0);
            overlayWhiteContainer.SetDimensions(1, 1);
            overlayWhiteContainer.MaterialName = "Examples/White";
            // The white backdrop stays hidden until the fade ends. It sits in the fade overlay, so
            // lowering that overlay's ZOrder later puts it behind the credits.
            overlayWhiteContainer.Hide();

            overlayFadeout.Add2D(overlayWhiteContainer);

            loadingScreen.SetText("Credits");

            // Credits
            string textureName = "credits.jpg";

            overlayCredits = (Mogre.OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "Credits");
            overlayCredits.MetricsMode = Mogre.GuiMetricsMode.GMM_RELATIVE;
            overlayCredits.SetPosition(0, 0);
            // The panel is four screen heights tall, so it is fully past the top once its offset
            // reaches -4.
            overlayCredits.SetDimensions(1, 4);
            // Loads the image and wraps it in an unlit material with no depth check, so it is
            // drawn with its own colors as a flat 2D panel.
            Mogre.TextureManager.Singleton.Load(textureName, "General", Mogre.TextureType.TEX_TYPE_2D, 0);
            Mogre.MaterialPtr Credits_RenderTextureMaterial = Mogre.MaterialManager.Singleton.Create("Credits_RenderTextureMaterial", Mogre.ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            Credits_RenderTextureMaterial.GetTechnique(0).GetPass(0).CreateTextureUnitState(textureName);
            Credits_RenderTextureMaterial.GetTechnique(0).GetPass(0).LightingEnabled = false;
            Credits_RenderTextureMaterial.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
            overlayCredits.MaterialName = Credits_RenderTextureMaterial.Name;

            overlay = Mogre.OverlayManager.Singleton.Create("Credits/Overlay");
            overlay.ZOrder = 10;
            overlay.Add2D(overlayCredits);
            overlay.Show();

            controls = new CreationEngine.Controls();
            controls.Add("Menu", MOIS.KeyCode.KC_ESCAPE).KeyDown += new CreationEngine.KeyControl.KeyEventHandler(GameState_KeyDownQuit);

            rootApp.mRoot.FrameStarted += new Mogre.FrameListener.FrameStartedHandler(mRoot_FrameStarted);

            loadingScreen.Finish();
        }

        private bool mRoot_FrameStarted(Mogre.FrameEvent evt)
        {
            // Input is read before the leaving check, so Escape works in every phase.
            this.controls.HandleInput(evt.timeSinceLastFrame, rootApp.inputKeyboard, rootApp.inputMouse);

            if (leaving)
                return true;

            if (fadeVal > 0)
            {
                // At 0.5 per second of frame time, fadeVal goes from 1 to 0 in two seconds.
                fadeVal -= evt.timeSinceLastFrame * 0.5F;
                if (fadeVal <= 0)
                {
                    fadeVal = 0;

                    // Swaps black for white and drops the overlay to ZOrder 5, below the credits'
                    // 10, so the white panel becomes the backdrop the credits scroll over.
                    overlayContainerFadeout.Hide();
                    overlayWhiteContainer.Show();

                    overlayFadeout.ZOrder = 5;
                }
                else
                {
                    // Modulate multiplies the manual value fadeVal by the texture's alpha. At
                    // fadeVal 0.4 the black cover is drawn at 40% of its alpha.
                    overlayContainerFadeoutTexture.SetAlphaOperation(Mogre.LayerBlendOperationEx.LBX_MODULATE, Mogre.LayerBlendSource.LBS_MANUAL, Mogre.LayerBlendSource.LBS_TEXTURE, fadeVal);
                }
            }
            else if (creditsWait > 0)
            {
                creditsWait -= evt.timeSinceLastFrame;
            }
            else
            {
                // At 0.15 screen heights per second, going from 0 to -4 takes about 26.7 seconds.
                creditsPosition -= evt.timeSinceLastFrame * 0.15F;
                overlayCredits.SetPosition(0, creditsPosition);

                if (creditsPosition <= -4)
                {
                    ChangeState(FindByName("MenuState"));
                }
            }

            return true;
        }

        private void GameState_KeyDownQuit(string name, MOIS.KeyCode pressed)
        {
            // leaving is set after the change is requested, so later frames skip the animation.
            ChangeState(FindByName("MenuState"));
            leaving = true;
        }

        public override void Exit()
        {
            gameState.Sound.UnloadMusic("Credits");
            // A new delegate for the same method and instance compares equal to the one added in
            // Enter, so this removes that handler.
            rootApp.mRoot.FrameStarted -= new Mogre.FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            overlay.Hide();
            // Frees every name Enter created, so the next Enter can create them again without
            // clashing with a live name.
            Mogre.MaterialManager.Singleton.Remove("Credits_RenderTextureMaterial");
            Mogre.OverlayManager.Singleton.DestroyOverlayElement("Credits");
            Mogre.OverlayManager.Singleton.Destroy("Credits/Overlay");

            Mogre.OverlayManager.Singleton.DestroyOverlayElement("White");
            Mogre.OverlayManager.Singleton.DestroyOverlayElement("FadeoutCredits");
            Mogre.OverlayManager.Singleton.Destroy("FadeoutCredits/Overlay");
        }

        public override void Resume()
        {
        }

        public override void Init()
        {
            // The scene manager and camera names are unique to this state. Every Enter reuses the
            // camera made here.
            sceneMgr = rootApp.mRoot.CreateSceneManager(Mogre.SceneType.ST_GENERIC, "EmptySceneManagerCredits");
            this.camera = sceneMgr.CreateCamera("CreditsCam");
            this.camera.AutoAspectRatio = true;
        }
    }
}
