using System.IO;
using System.Windows.Forms;
using CreationEngine.ExampleApplication;
using CreationEngine.States;
using Mogre;
using MOIS;

namespace CreationEngine
{
    public delegate void FrameHandler(float elapsedTime);

    /// <summary>
    /// The application: the renderer's root, its window, keyboard and mouse, and the states. A game
    /// derives from it, adds its states in Init and starts one.
    /// </summary>
    public class EngineApp
    {
        public const string DebugOverlayName = "Core/DebugOverlay";

        public Root mRoot;
        public RenderWindow window;
        public InputManager inputManager;
        public Keyboard inputKeyboard;
        public Mouse inputMouse;
        protected EngineGameState gameState;

        private readonly StateManager stateMgr = new StateManager();
        private bool showDebugOverlay = true;
        private bool configDialog;
        private bool closing;

        public EngineApp()
        {
        }

        public EngineGameState GameState
        {
            get { return gameState; }
        }

        public StateManager StateMgr
        {
            get { return stateMgr; }
        }

        /// <summary>
        /// Whether the debug panel (Core/DebugOverlay) is shown.
        /// </summary>
        public bool ShowDebugOverlay
        {
            get { return showDebugOverlay; }
            set
            {
                showDebugOverlay = value;
                Overlay overlay = window == null ? null : OverlayManager.Singleton.GetByName(DebugOverlayName);
                if (overlay == null) return;
                if (value) overlay.Show();
                else overlay.Hide();
            }
        }

        /// <summary>
        /// Whether Initialize asks for the settings (ShowConfigDialog) rather than opening a
        /// default window.
        /// </summary>
        public bool ConfigDialog
        {
            get { return configDialog; }
            set { configDialog = value; }
        }

        /// <summary>
        /// Sets everything up and calls Init. Returns false when the config dialog was cancelled.
        /// Without resources.cfg in the current directory, the folder of the exe becomes current.
        /// </summary>
        public bool Initialize()
        {
            if (!File.Exists("resources.cfg"))
                Directory.SetCurrentDirectory(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));
            mRoot = new Root();
            AddResourceLocations("resources.cfg");
            if (configDialog && !ShowConfigDialog())
                return false;
            if (window == null)
                window = mRoot.CreateRenderWindow("CreationEngine", 800, 600, false);
            ResourceGroupManager.Singleton.InitialiseAllResourceGroups();
            LoadDebugOverlay();

            inputManager = InputManager.CreateInputSystem(window.Form);
            inputKeyboard = inputManager.CreateKeyboard();
            inputMouse = inputManager.CreateMouse();

            Init();
            return true;
        }

        /// <summary>
        /// Reads the debug panel from OgreDebugPanel.overlay unless it exists, shown as ShowDebugOverlay says.
        /// </summary>
        internal void LoadDebugOverlay()
        {
            if (OverlayManager.Singleton.GetByName(DebugOverlayName) == null)
                OverlayManager.Singleton.ParseScript(ResourceGroupManager.Singleton.OpenResource("OgreDebugPanel.overlay"), ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            ShowDebugOverlay = showDebugOverlay;
        }

        /// <summary>
        /// Reads an OGRE resources config: "[Group]" sections of "FileSystem=path" lines, paths
        /// relative to the current directory.
        /// </summary>
        protected void AddResourceLocations(string file)
        {
            string group = ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    group = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    ResourceGroupManager.Singleton.AddResourceLocation(line.Substring(split + 1).Trim(), line.Substring(0, split).Trim(), group);
                }
            }
        }

        /// <summary>
        /// Shows the settings dialog, which opens the window on OK. Returns false when cancelled.
        /// </summary>
        protected virtual bool ShowConfigDialog()
        {
            using (ConfigWindow dialog = new ConfigWindow(mRoot))
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                window = dialog.Window;
                return true;
            }
        }

        /// <summary>
        /// The game adds its states here and starts the first.
        /// </summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// Runs the frame loop until a frame handler returns false, SetClosing is called or the
        /// window is closed.
        /// </summary>
        public void StartRendering()
        {
            if (!closing)
                mRoot.StartRendering();
        }

        public void SetClosing()
        {
            closing = true;
            if (mRoot != null)
                mRoot.QueueEndRendering();
        }
    }
}
