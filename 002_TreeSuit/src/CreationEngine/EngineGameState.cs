using System;
using CreationEngine.Events;
using CreationEngine.States;
using Mogre;
using MogreNewt;
using MOIS;

namespace CreationEngine
{
    /// <summary>
    /// The state that plays a level ("GameState"). Enter builds the scene manager, camera,
    /// physics world, controls, debug data and event manager, then CreateScene, the level file
    /// (LevelFile, found in the resource groups) and CreateScene_Done, and hooks the frame loop:
    /// input; unless Paused physics, trigger volumes and time; UpdateCamera; then FrameStarted.
    /// Exit takes down all that Enter and the game made (scene manager, world, overlays), so the
    /// state can be entered again.
    /// </summary>
    public class EngineGameState : State
    {
        public const string SceneManagerName = "GameSceneManager";

        public static Random Rand = new Random();
        /// <summary>
        /// The physics step in seconds.
        /// </summary>
        public static float UpdateTime = 1 / 60f;

        private readonly EngineApp rootApp;
        private readonly EngineSound sound = new EngineSound();
        public RenderWindow mRenderWindow;
        protected SceneManager sceneMgr;
        protected Camera camera;
        protected Viewport viewport;
        public Controls controls;
        public DebugData debugData;
        protected LevelData levelData;
        private World world;
        private EventManager eventManager;
        private MaterialIDManager materialIDManager;
        private float totalElapsedTime;
        private bool entered;
        private bool showLines;
        private TextureFilterOptions textureFiltering = TextureFilterOptions.TFO_BILINEAR;
        private FrameListener.FrameStartedHandler frameHandler;

        public bool Paused { get; set; }
        public string LevelFile { get; set; }
        public KeyControl ControlToggleOverlay { get; private set; }
        public KeyControl ControlRenderingMode { get; private set; }
        public KeyControl ControlShowBoundingBoxes { get; private set; }
        public KeyControl ControlShowLines { get; private set; }
        public KeyControl ControlTextureSettings { get; private set; }

        public event FrameHandler FrameStarted;

        public EngineGameState(EngineApp rootApp)
            : base("GameState")
        {
            this.rootApp = rootApp;
            // Games make their state once the window exists; states read it before entering this one.
            mRenderWindow = rootApp.window;
            frameHandler = mRoot_FrameStarted;
        }

        public EngineApp RootApp { get { return rootApp; } }
        public EngineSound Sound { get { return sound; } }
        public SceneManager SceneMgr { get { return sceneMgr; } }
        public Camera Camera { get { return camera; } }
        public Viewport Viewport { get { return viewport; } }
        public World World { get { return world; } }
        public EventManager EventManager { get { return eventManager; } }
        public MaterialIDManager MaterialIDManager { get { return materialIDManager; } }
        public float TotalElapsedTime { get { return totalElapsedTime; } }

        /// <summary>
        /// Shows the event manager's hidden trigger boxes.
        /// </summary>
        public bool ShowLines
        {
            get { return showLines; }
            set
            {
                showLines = value;
                if (eventManager != null) eventManager.ShowHidden(value);
            }
        }

        public override void Init()
        {
        }

        public override void Enter()
        {
            mRenderWindow = rootApp.window;
            sceneMgr = rootApp.mRoot.CreateSceneManager(SceneType.ST_GENERIC, SceneManagerName);
            camera = sceneMgr.CreateCamera("GameCamera");
            camera.AutoAspectRatio = true;
            viewport = mRenderWindow.NumViewports > 0 ? mRenderWindow.GetViewport(0) : mRenderWindow.AddViewport(camera);
            viewport.Camera = camera;

            world = new World();
            UpdateTime = world.TimeStep;
            materialIDManager = new MaterialIDManager(world);

            controls = new Controls();
            ControlToggleOverlay = controls.Add("ToggleOverlay", KeyCode.KC_UNASSIGNED);
            ControlToggleOverlay.KeyDown += delegate { rootApp.ShowDebugOverlay = !rootApp.ShowDebugOverlay; };
            ControlRenderingMode = controls.Add("RenderingMode", KeyCode.KC_UNASSIGNED);
            ControlRenderingMode.KeyDown += delegate
            {
                camera.PolygonMode = camera.PolygonMode == PolygonMode.PM_SOLID ? PolygonMode.PM_WIREFRAME
                    : camera.PolygonMode == PolygonMode.PM_WIREFRAME ? PolygonMode.PM_POINTS : PolygonMode.PM_SOLID;
            };
            ControlShowBoundingBoxes = controls.Add("ShowBoundingBoxes", KeyCode.KC_UNASSIGNED);
            ControlShowBoundingBoxes.KeyDown += delegate { sceneMgr.ShowBoundingBoxes = !sceneMgr.ShowBoundingBoxes; };
            ControlShowLines = controls.Add("ShowLines", KeyCode.KC_UNASSIGNED);
            ControlShowLines.KeyDown += delegate { ShowLines = !ShowLines; };
            ControlTextureSettings = controls.Add("TextureSettings", KeyCode.KC_UNASSIGNED);
            ControlTextureSettings.KeyDown += delegate
            {
                textureFiltering = textureFiltering == TextureFilterOptions.TFO_ANISOTROPIC ? TextureFilterOptions.TFO_NONE : textureFiltering + 1;
                MaterialManager.Singleton.SetDefaultTextureFiltering(textureFiltering);
            };

            debugData = new DebugData(rootApp);
            eventManager = new EventManager(this);
            totalElapsedTime = 0;
            Paused = false;

            CreateScene();
            if (!string.IsNullOrEmpty(LevelFile))
            {
                if (levelData == null) levelData = new LevelData(this);
                levelData.Load(LevelFile);
            }
            CreateScene_Done(false);

            entered = true;
            rootApp.mRoot.FrameStarted += frameHandler;
        }

        private bool mRoot_FrameStarted(FrameEvent evt)
        {
            float elapsed = evt.timeSinceLastFrame;
            if (!entered) return true;
            controls.HandleInput(elapsed, rootApp.inputKeyboard, rootApp.inputMouse);
            if (!entered) return true;
            if (!Paused)
            {
                // A long frame (loading) is not made up for in physics steps.
                world.Update(System.Math.Min(elapsed, 0.1f));
                if (!entered) return true;
                eventManager.Update(elapsed);
                totalElapsedTime += elapsed;
            }
            if (!entered) return true;
            UpdateCamera(elapsed);
            if (FrameStarted != null) FrameStarted(elapsed);
            return true;
        }

        public void Pause()
        {
            Paused = true;
        }

        /// <summary>
        /// Called when a state pushed above this one pops: the game goes on.
        /// </summary>
        public override void Resume()
        {
            Paused = false;
        }

        /// <summary>
        /// Clears the scene ahead of a change of state.
        /// </summary>
        public void Destruct()
        {
            Clear();
        }

        /// <summary>
        /// Sequences given here report their EventReturn value to EventSequence_Returned.
        /// </summary>
        public void AddSequenceReturned(EventSequence seq)
        {
            seq.ReportsReturn = true;
        }

        public override void Exit()
        {
            entered = false;
            rootApp.mRoot.FrameStarted -= frameHandler;
            Clear();
            levelData = null;
            eventManager = null;
            materialIDManager = null;
            if (world != null)
            {
                world.Dispose();
                world = null;
            }
            DestroyOverlays();
            if (sceneMgr != null)
            {
                rootApp.mRoot.DestroySceneManager(sceneMgr);
                sceneMgr = null;
                camera = null;
            }
        }

        /// <summary>
        /// The overlays the game made go; no other state is entered at this point, so all are
        /// destroyed and the engine's debug panel is read again from its script.
        /// </summary>
        private void DestroyOverlays()
        {
            OverlayManager overlays = OverlayManager.Singleton;
            bool debugPanel = overlays.GetByName(EngineApp.DebugOverlayName) != null;
            overlays.DestroyAllOverlayElements();
            overlays.DestroyAll();
            if (debugPanel)
                rootApp.LoadDebugOverlay();
        }

        /// <summary>
        /// Empties the scene and the event manager; safe to run more than once.
        /// </summary>
        public virtual void Clear()
        {
            if (eventManager != null) eventManager.Clear();
            if (sceneMgr != null) sceneMgr.ClearScene();
        }

        /// <summary>
        /// Builds the game's scene, before the level file loads.
        /// </summary>
        public virtual void CreateScene()
        {
        }

        /// <summary>
        /// Runs after the level file has loaded; the game starts paused when pausedEvents.
        /// </summary>
        public virtual void CreateScene_Done(bool pausedEvents)
        {
            Paused = pausedEvents;
        }

        protected virtual void UpdateCamera(float elapsedTime)
        {
        }

        public virtual void EventSequence_Started(string callerID, string value)
        {
        }

        public virtual void EventSequence_Returned(string value)
        {
        }

        public virtual bool CanRunEvent(string eventID)
        {
            return true;
        }
    }
}
