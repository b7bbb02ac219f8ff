/*
 * Shows a full-screen win image under a black panel whose alpha falls from 1 to 0 over two
 * seconds, while a per-frame handler polls input through this state's own controls. Init makes a
 * camera in an empty scene manager once. Each Enter points viewport 0 at that camera and builds
 * both overlays and a material under fixed names, and Exit tears them all down so the next Enter
 * can make them again. Space or a left click leads to CreditsState or to MenuState's play screen;
 * Escape always leads to MenuState.
 */
using Mogre;

namespace TreeSuit
{
    /// <summary>
    /// Screen shown after a won boss dance: fades in from black over a full-screen image; a left
    /// click or Space goes on to the credits (after the last level) or to the level select, and
    /// Escape returns to the menu.
    /// </summary>
    public class WinState : CreationEngine.States.State
    {
        /// <summary>
        /// Read when leaving by click or Space: true goes to CreditsState instead of the menu;
        /// Escape ignores it.
        /// </summary>
        public bool ShowCredits = false;

        private CreationEngine.EngineApp rootApp;
        private SceneManager sceneMgr;
        private Camera camera;
        private OverlayContainer overlayContainerFadeout;
        private TextureUnitState overlayContainerFadeoutTexture;
        private CreationEngine.Controls controls;
        private Overlay overlay, overlayFadeout;
        /// <summary>
        /// Alpha of the black panel: 1 hides the image fully and 0 shows it; Enter resets it to 1
        /// so every visit fades in again.
        /// </summary>
        private float fadeVal = 1;
        /// <summary>
        /// Set once input has picked the next state; the frame handler then stops touching the fade
        /// overlay.
        /// </summary>
        private bool leaving = false;

        public WinState(CreationEngine.EngineApp rootApp, GameStateTreeSuit gameState)
            : base("WinState")
        {
            this.rootApp = rootApp;
        }

        public override void Enter()
        {
            leaving = false;
            fadeVal = 1;
            rootApp.GameState.mRenderWindow.GetViewport(0).Camera = camera;

            // The overlay names here are fixed, so Exit must destroy each element and overlay
            // before Enter runs again, as Ogre refuses a second element or overlay with a name
            // already in use.
            overlayContainerFadeout = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "FadeoutWin");
            overlayContainerFadeout.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            overlayContainerFadeout.SetPosition(0, 0);
            overlayContainerFadeout.SetDimensions(1, 1);
            overlayContainerFadeout.MaterialName = "Examples/Black";
            overlayFadeout = OverlayManager.Singleton.Create("FadeoutWin/Overlay");
            overlayFadeout.Add2D(overlayContainerFadeout);
            overlayFadeout.ZOrder = 500;
            overlayContainerFadeoutTexture = overlayContainerFadeout.GetMaterial().GetTechnique(0).GetPass(0).GetTextureUnitState(0);
            // Alpha becomes the manual value times the texture's alpha; each frame passes a new
            // manual value, so at 1 the panel is fully opaque.
            overlayContainerFadeoutTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, 1F);
            overlayFadeout.Show();

            string texture = "win.jpg";
            OverlayContainer win = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "Win");
            win.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            win.SetPosition(0, 0);
            win.SetDimensions(1, 1);
            TextureManager.Singleton.Load(texture, "General", TextureType.TEX_TYPE_2D, 0);
            MaterialPtr material = MaterialManager.Singleton.Create("Win_RenderTextureMaterial", ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            material.GetTechnique(0).GetPass(0).CreateTextureUnitState(texture);
            material.GetTechnique(0).GetPass(0).LightingEnabled = false;
            material.GetTechnique(0).GetPass(0).DepthCheckEnabled = false;
            win.MaterialName = material.Name;

            overlay = OverlayManager.Singleton.Create("Win/Overlay");
            overlay.ZOrder = 10;
            overlay.Add2D(win);
            overlay.Show();

            controls = new CreationEngine.Controls();
            controls.Add(MOIS.MouseButtonID.MB_Left).MouseDown += new CreationEngine.MouseControl.MouseEventHandler(WinState_MouseDown);
            controls.Add("Menu", MOIS.KeyCode.KC_ESCAPE).KeyDown += new CreationEngine.KeyControl.KeyEventHandler(WinState_KeyDownQuit);
            controls.Add("Space", MOIS.KeyCode.KC_SPACE).KeyDown += new CreationEngine.KeyControl.KeyEventHandler(WinState_KeyDown);

            // Exit removes this with a new delegate, which still matches because C# delegate
            // equality compares target and method.
            rootApp.mRoot.FrameStarted += new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
        }

        /// <summary>
        /// The level select is shown after the menu has entered, since Enter builds its sheets and
        /// reads the saved progress that opens the next level.
        /// </summary>
        private void Continue()
        {
            leaving = true;
            if (ShowCredits)
            {
                ChangeState(FindByName("CreditsState"));
                return;
            }
            MenuState menu = (MenuState)FindByName("MenuState");
            ChangeState(menu);
            menu.ShowPlay();
        }

        private void WinState_MouseDown(MOIS.MouseButtonID pressed, float x, float y)
        {
            Continue();
        }

        private void WinState_KeyDown(string name, MOIS.KeyCode pressed)
        {
            Continue();
        }

        private void WinState_KeyDownQuit(string name, MOIS.KeyCode pressed)
        {
            leaving = true;
            ChangeState(FindByName("MenuState"));
        }

        private bool mRoot_FrameStarted(FrameEvent evt)
        {
            controls.HandleInput(evt.timeSinceLastFrame, rootApp.inputKeyboard, rootApp.inputMouse);
            // HandleInput can call Continue, which exits this state and destroys the overlays, so
            // leaving makes the rest of this frame skip them; after the fade ends there is nothing
            // left to do.
            if (leaving || fadeVal <= 0)
                return true;

            // Half a unit per second: starting from 1, the fade takes two seconds, about 120
            // frames at 60 frames per second.
            fadeVal -= evt.timeSinceLastFrame * 0.5F;
            if (fadeVal <= 0)
                overlayFadeout.Hide();
            else
                overlayContainerFadeoutTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, fadeVal);
            return true;
        }

        public override void Exit()
        {
            // The handler is removed first so that no later frame reads the overlays destroyed
            // below.
            rootApp.mRoot.FrameStarted -= new FrameListener.FrameStartedHandler(mRoot_FrameStarted);
            overlay.Hide();
            // Removing the material lets the next Enter create it again under the same name.
            MaterialManager.Singleton.Remove("Win_RenderTextureMaterial");
            OverlayManager.Singleton.DestroyOverlayElement("Win");
            OverlayManager.Singleton.Destroy("Win/Overlay");
            OverlayManager.Singleton.DestroyOverlayElement("FadeoutWin");
            OverlayManager.Singleton.Destroy("FadeoutWin/Overlay");
        }

        public override void Resume()
        {
        }

        public override void Init()
        {
            // Nothing but the camera is ever put in this scene manager, so the viewport renders no
            // scene behind the overlays.
            sceneMgr = rootApp.mRoot.CreateSceneManager(SceneType.ST_GENERIC, "EmptySceneManagerWin");
            camera = sceneMgr.CreateCamera("WinCam");
            camera.AutoAspectRatio = true;
        }
    }
}
