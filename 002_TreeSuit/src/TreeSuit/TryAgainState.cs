/*
 * Shows a full-screen try-again image and waits for the player's choice. Enter attaches the camera
 * made in Init to the main viewport and lays a black cover over the image. It also hooks a frame
 * handler that fades the cover out over two seconds and then hides it. A left click or Space calls
 * Continue, which flags the game state as restarted and switches to it; Escape switches to
 * MenuState. Exit unhooks the handler and destroys the overlays and material by the names Enter
 * gave them.
 */
using Mogre;

namespace TreeSuit
{
    public class TryAgainState : CreationEngine.States.State
    {
        private CreationEngine.EngineApp rootApp;
        private SceneManager sceneMgr;
        private Camera camera;
        private Viewport viewport;
        private OverlayContainer overlayContainerFadeout;
        private TextureUnitState overlayContainerFadeoutTexture;
        private CreationEngine.Controls controls;
        private Overlay overlay, overlayFadeout;
        private int level = 1;
        /// <summary>
        /// Opacity of the black cover: 1 is opaque, 0 is clear.
        /// </summary>
        private float fadeVal = 1;
        /// <summary>
        /// Set by Continue, so the frame handler stops fading once the switch to GameState has been
        /// requested.
        /// </summary>
        private bool leaving = false;

        public TryAgainState(CreationEngine.EngineApp rootApp)
            : base("TryAgainState")
        {
            this.rootApp = rootApp;
        }

        public override void Enter()
        {
            leaving = false;

            viewport = rootApp.GameState.mRenderWindow.GetViewport(0);
            // Init must have created the camera before this runs.
            viewport.Camera = camera;

            fadeVal = 1;

            overlayContainerFadeout = (Mogre.OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "FadeoutTryAgain");
            overlayContainerFadeout.MetricsMode = Mogre.GuiMetricsMode.GMM_RELATIVE;
            overlayContainerFadeout.SetPosition(0, 0);
            overlayContainerFadeout.SetDimensions(1, 1);
            overlayContainerFadeout.MaterialName = "Examples/Black";

            overlayFadeout = Mogre.OverlayManager.Singleton.Create("FadeoutTryAgain/Overlay");
            overlayFadeout.Add2D(overlayContainerFadeout);
            // ZOrder 500 keeps the cover above the try-again image at ZOrder 10.
            overlayFadeout.ZOrder = 500;
            this.overlayContainerFadeoutTexture = overlayContainerFadeout.GetMaterial().GetTechnique(0).GetPass(0).GetTextureUnitState(0);
            // Examples/Black is looked up by name, so this texture unit is shared with any panel
            // using that material, and CreditsState fades the same one. Forcing alpha 1 makes each
            // entry start fully black, whatever alpha an earlier fade left.
            this.overlayContainerFadeoutTexture.SetAlphaOperation(Mogre.LayerBlendOperationEx.LBX_MODULATE, Mogre.LayerBlendSource.LBS_MANUAL, Mogre.LayerBlendSource.LBS_TEXTURE, 1F);
            overlayFadeout.Show();



            string texture = "tryagain.jpg";

            Mogre.OverlayContainer tryagain = (Mogre.OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "TryAgain");
            tryagain.MetricsMode = Mogre.GuiMetricsMode.GMM_RELATIVE;
            tryagain.SetPosition(0, 0);
            tryagain.SetDimensions(1, 1);
            // The image gets an unlit material with no depth check, so it draws with its own
            // colors as a flat panel.
            Mogre.TextureManager.Singleton.Load(texture, "General", Mogre.TextureType.TEX_TYPE_2D, 0);
            Mogre.MaterialPtr TryAgain_RenderTextureMaterial = Mogre.MaterialManager.Singleton.Create("TryAgain_RenderTextureMaterial", Mogre.ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            TryAgain_RenderTextureMaterial.GetTechnique(0).GetPass(0).CreateTextureUnitState(texture);
            TryAgain_RenderTextureMaterial.GetTechnique(0).GetPass(0).LightingEnabled = false;
            TryAgain_RenderTextureMaterial.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
            tryagain.MaterialName = TryAgain_RenderTextureMaterial.Name;

            overlay = Mogre.OverlayManager.Singleton.Create("TryAgain/Overlay");
            overlay.ZOrder = 10;
            overlay.Add2D(tryagain);
            overlay.Show();

            controls = new CreationEngine.Controls();
            controls.Add(MOIS.MouseButtonID.MB_Left).MouseDown += new CreationEngine.MouseControl.MouseEventHandler(GameState_MouseDown);
            controls.Add("Menu", MOIS.KeyCode.KC_ESCAPE).KeyDown += new CreationEngine.KeyControl.KeyEventHandler(GameState_KeyDownQuit);
            controls.Add("Space", MOIS.KeyCode.KC_SPACE).KeyDown += new CreationEngine.KeyControl.KeyEventHandler(TryAgainState_KeyDown);

            rootApp.mRoot.FrameStarted += new Mogre.FrameListener.FrameStartedHandler(mRoot_FrameStarted);
        }

        private void Continue()
        {
            // Restarted is set before the change, so it is already in place when GameState is
            // entered.
            GameStateTreeSuit gameState = (GameStateTreeSuit)FindByName("GameState");
            gameState.Restarted = true;

            ChangeState(FindByName("GameState"));
            leaving = true;
        }

        private void TryAgainState_KeyDown(string name, MOIS.KeyCode pressed)
        {
            Continue();
        }

        private void GameState_KeyDownQuit(string name, MOIS.KeyCode pressed)
        {
            ChangeState(FindByName("MenuState"));
        }

		private bool mRoot_FrameStarted(FrameEvent evt)
		{
            // Input is read before the leaving check, so clicks and keys register even during the
            // fade.
            this.controls.HandleInput(evt.timeSinceLastFrame, rootApp.inputKeyboard, rootApp.inputMouse);

            if (leaving)
                return true;

            if (fadeVal > 0)
            {
                // Same rate as the credits fade: going from 1 to 0 takes two seconds.
                fadeVal -= evt.timeSinceLastFrame * 0.5F;
                if (fadeVal <= 0)
                {
                    fadeVal = 0;
                    // The whole overlay is hidden, because the black panel is the only thing in
                    // it.
                    overlayFadeout.Hide();
                }
                else
                {
                    // fadeVal multiplies the texture's alpha. At 0.25 the cover is drawn at a
                    // quarter of its alpha.
                    overlayContainerFadeoutTexture.SetAlphaOperation(Mogre.LayerBlendOperationEx.LBX_MODULATE, Mogre.LayerBlendSource.LBS_MANUAL, Mogre.LayerBlendSource.LBS_TEXTURE, fadeVal);
                }
            }

			return true;
		}

        private void GameState_MouseDown(MOIS.MouseButtonID pressed, float x, float y)
        {
            Continue();
        }

        public override void Exit()
        {
            // A new delegate for the same method and instance compares equal, so this removes the
            // handler added in Enter.
            rootApp.mRoot.FrameStarted -= new Mogre.FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            overlay.Hide();
            // Frees every name Enter created, so a later Enter can create them again.
            Mogre.MaterialManager.Singleton.Remove("TryAgain_RenderTextureMaterial");
            Mogre.OverlayManager.Singleton.DestroyOverlayElement("TryAgain");
            Mogre.OverlayManager.Singleton.Destroy("TryAgain/Overlay");

            Mogre.OverlayManager.Singleton.DestroyOverlayElement("FadeoutTryAgain");
            Mogre.OverlayManager.Singleton.Destroy("FadeoutTryAgain/Overlay");
        }

        public override void Resume()
        {
        }

        public override void Init()
        {
            // The scene manager and camera names are unique to this state, and Enter reuses this
            // camera on every entry.
            sceneMgr = rootApp.mRoot.CreateSceneManager(Mogre.SceneType.ST_GENERIC, "EmptySceneManagerTryAgain");
            this.camera = sceneMgr.CreateCamera("TryAgainCam");
            this.camera.AutoAspectRatio = true;
        }
    }
}
