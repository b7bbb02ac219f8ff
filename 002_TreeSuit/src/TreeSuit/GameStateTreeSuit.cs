/*
 * Runs one stealth level as a game state. Enter registers the level's resource folders before the
 * base state loads. CreateScene sets up the camera, shadows, key bindings, the suspicion HUD,
 * music and a full-screen black fade overlay. CreateScene_Done either shows the level's cutscenes
 * (the game stays paused until they are clicked through) or, on a restart, puts the player at the
 * last safe zone. Each frame, the fade runs first; once it reaches full black it hands control to
 * the dance state or to another state. Then enemies, animals, the player and suspicion are
 * updated, and full suspicion sends the game to TryAgainState. The flags fadingOut, nextState,
 * readyToDance, Paused and inDanceState connect the key handlers, GoToDanceState and the frame
 * handler.
 */
using System;
using System.Collections.Generic;
using Mogre;
using Math = System.Math;
using MOIS;
using CreationEngine;
using CreationEngine.Characters;
using TreeSuitEngine;

namespace TreeSuit
{
    public class GameStateTreeSuit : GameStateTreeSuitEngine
    {
        private string levelFolder = "", levelFileFolder = "";

        private int levelNumber = 0;

        private MaterialPtr matLifeBar;
        private TextureUnitState textureLifebar;
        private Overlay overlaySuspicion;
        private OverlayContainer suspicionContainer, suspicionPanel;
        
        /// <summary>
        /// Clearing this flag when the dance game ends shows again any conversation that was hidden
        /// before the dance state was pushed.
        /// </summary>
        public bool InDanceState
        {
            get { return inDanceState; }
            set 
            {
                inDanceState = value;
                if (!inDanceState) if (inConversation != null) ShowConversation();
            }
        }
        /// <summary>
        /// The level number picks the level file ("level3.xml" for 3), the resource subfolder and
        /// the music files, and level 5 starts with the overhead camera.
        /// </summary>
        public int LevelNumber
        {
            get { return levelNumber; }
            set { levelNumber = value; }
        }
        
        /// <summary>
        /// Seconds spent in the current fade, used directly as the fade overlay's alpha: it rises
        /// from 0 and the transition fires at 1, so a fade lasts about one second.
        /// </summary>
        float fadeValue = 0;
        private OverlayContainer overlayFadeoutContainer;
        private TextureUnitState overlayFadeoutContainerTexture;
        private Overlay overlayFadeout;

        /// <summary>
        /// Set so the first frame calls Player.UpdateCamera(-1) before any normal update.
        /// </summary>
        bool firstFrame = true;
        bool overheadView = false;
        /// <summary>
        /// When true, CreateScene_Done skips the cutscenes and resumes at LastSafezone. Exit resets
        /// it.
        /// </summary>
        public bool Restarted = false;

        private Overlay overlayCutscene;
        /// <summary>
        /// Holds one full-screen panel per cutscene entry, and currentScene indexes the one
        /// showing; mouse clicks step through them.
        /// </summary>
        private List<OverlayElement> cutsceneImages;
        private int currentScene;

        private LoadingScreen loadingScreen;
        private QualityTypes qualityType;

        /// <summary>
        /// Set by GoToDanceState and used up on the next unpaused frame, so the dance transition
        /// always starts from the frame handler.
        /// </summary>
        private bool readyToDance = false;
        /// <summary>
        /// The position the player is moved to just before the dance fade starts.
        /// </summary>
        public Vector3 InSafezonePlayerPos = Vector3.ZERO;
        public GameStateTreeSuit(GameApp rootApp)
            : base(rootApp)
        { loadingScreen = new LoadingScreen(); }
        
        public override void CreateScene()
        {
            CEDebug.WriteLine("Create scene");
            
            loadingScreen.SetText("Creating Scene");
            // The loading-screen text is updated around each stage so progress shows while the
            // base scene loads.
            base.CreateScene();
            loadingScreen.SetText("Loading Scene");

            camera.LookAt(new Vector3(0, 0, -300));
            camera.NearClipDistance = 5;
            sceneMgr.SetSkyBox(true, "TreeSuit/Skybox", 1000, true);
            
            // qualityType must be set before this runs: only High turns on stencil shadows, and
            // the O key can toggle them later.
            if (qualityType == QualityTypes.High) sceneMgr.ShadowTechnique = ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE;
            else sceneMgr.ShadowTechnique = ShadowTechnique.SHADOWTYPE_NONE;
            
            sceneMgr.ShadowColour = new ColourValue(0.8f, 0.8f, 0.8f);
            
            controls.Add("SwitchCameraMode", KeyCode.KC_C).KeyDown += new KeyControl.KeyEventHandler(GameState_KeyDownCameraMode);
            controls.Add("GoToDanceGame", KeyCode.KC_G).KeyDown += new KeyControl.KeyEventHandler(GameState_GoToGame);
            controls.Add("Menu", KeyCode.KC_ESCAPE).KeyDown += new KeyControl.KeyEventHandler(GameState_KeyDownQuit);
            // Left clicks advance the cutscenes; this handler removes itself after the last one.
            controls.Add(MouseButtonID.MB_Left).MouseDown += new MouseControl.MouseEventHandler(GameState_MouseDown);

            // Debug rendering keys are bound only in extended debug mode, while the overlay toggle
            // is always bound.
            if (CEDebug.DebugState == CEDebug.DebugStates.Extended)
            {
                ControlRenderingMode.Key = KeyCode.KC_R;
                ControlShowBoundingBoxes.Key = KeyCode.KC_B;
                ControlShowLines.Key = KeyCode.KC_F3;
                ControlTextureSettings.Key = KeyCode.KC_T;
            }
            ControlToggleOverlay.Key = KeyCode.KC_P;
            
            controls.Add("ChangeShadows", KeyCode.KC_O).KeyDown += new KeyControl.KeyEventHandler(GameState_KeyDownShadows);

            // Suspicion grows while this dictionary holds any entry.
            enemiesSeenPlayer = new Dictionary<Enemy, bool>();
            SuspicionLevel = 0;

            // The handler added here is removed in Exit; the removal works because delegates
            // compare equal by target and method.
            FrameStarted += new FrameHandler(GameState_FrameStarted);

            debugData.Load();

            loadingScreen.SetText("Creating HUD");
            CreateHUD();

            loadingScreen.SetText("Loading music");
            LoadLevelStuff();

            loadingScreen.SetText("Showing Overlay");
            // The fade overlay covers the whole screen in black, with ZOrder 500 so it sits above
            // the cutscenes (100) and the HUD (3).
            overlayFadeoutContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "Fadeout");
            overlayFadeoutContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            overlayFadeoutContainer.SetPosition(0, 0);
            overlayFadeoutContainer.SetDimensions(1, 1);
            overlayFadeoutContainer.MaterialName = "Examples/Black";

            overlayFadeout = OverlayManager.Singleton.Create("Fadeout/Overlay");
            overlayFadeout.Add2D(overlayFadeoutContainer);
            overlayFadeout.ZOrder = 500;

            overlayFadeoutContainerTexture = overlayFadeoutContainer.GetMaterial().GetTechnique(0).GetPass(0).GetTextureUnitState(0);
            // A manual alpha of 0 modulated with the texture alpha gives a fully transparent
            // result, so showing the overlay hides nothing until fadeValue rises.
            overlayFadeoutContainerTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, 0);

            overlayFadeout.Show();
            
            // From here on the viewport renders through the player's camera.
            camera = Player.Camera;
            viewport.Camera = camera;

            firstFrame = true;

            loadingScreen.SetText("Loading level");
        }

        private void GameState_KeyDownShadows(string name, KeyCode pressed)
        {
            // The toggle only switches between stencil-additive shadows and none; any other
            // technique is left unchanged.
            if (sceneMgr.ShadowTechnique == ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE) sceneMgr.ShadowTechnique = ShadowTechnique.SHADOWTYPE_NONE;
            else if (sceneMgr.ShadowTechnique == ShadowTechnique.SHADOWTYPE_NONE) sceneMgr.ShadowTechnique = ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE;

            debugData.SetInfo("ShadowType", sceneMgr.ShadowTechnique.ToString());
        }

        private void LoadLevelStuff()
        {
            // Music file names follow the level number, so level 3 loads "3_stealth.mp3" and
            // "3_dance.mp3".
            Sound.LoadMusic("Stealth", levelNumber + "_stealth.mp3", true);
            Sound.LoadMusic("Dance", levelNumber + "_dance.mp3", false);
            Sound.LoadMusic("Alarm", "alarm.mp3", true);

            Sound.LoadSound("cow1", "cow.wav", false);
            Sound.LoadSound("cow2", "cow2.wav", false);
            Sound.LoadSound("cow3", "cow3.wav", false);
            Sound.LoadSound("squirrel1", "squirrel.wav", false);
            Sound.LoadSound("squirrel2", "squirrel2.wav", false);
            Sound.LoadSound("squirrel3", "squirrel3.wav", false);

            // A single shadow-casting point light sits 250 units above the origin on its own child
            // node of the root.
            Light light = sceneMgr.CreateLight("Light1");
            SceneNode lightNode = sceneMgr.RootSceneNode.CreateChildSceneNode();
            light.Type = Light.LightTypes.LT_POINT;
            light.SetPosition(0, 250, 0);
            light.Visible = true;
            light.CastShadows = true;
            light.DiffuseColour = new ColourValue(0.5f, 0.5f, 0.5f);
            light.SpecularColour = new ColourValue(0.5f, 0.5f, 0.5f);
            lightNode.AttachObject(light);
        }

        private void debugData_ValueChanged(string name, float value)
        {
            switch (name)
            { 
                case "EnemySightAngle":
                    Enemy.EnemySightAngle = value;
                    break;
                case "EnemySightDistance":
                    Enemy.EnemySightDistance = value;
                    break;
            }
        }

        public override void CreateScene_Done(bool pausedEvents)
        {
            // The base scene must finish before the player's camera mode and the level data are
            // used below.
            base.CreateScene_Done(pausedEvents);
            readyToDance = false;
            loadingScreen.SetText("Loading Cutscenes");
            sceneMgr.AmbientLight = new ColourValue(0.7f, 0.7f, 0.7f);
            // overheadView is kept in step with the camera actually chosen, so the first press of
            // C switches to the other mode.
            overheadView = levelNumber == 5;
            if (levelNumber == 5) { Player.SetCameraOverhead(); }
            else
            {
                Player.SetCameraStandard();
            }
            // Safe zones are rebuilt for each load, and the level's start zone, if it has one, is
            // marked true.
            safeZones = new Dictionary<string, bool>();
            if (((LevelDataTreeSuit)levelData).StartSafeZone != null)
            {
                safeZones.Add(((LevelDataTreeSuit)levelData).StartSafeZone, true);
            }

            // Cutscenes are built only on a fresh start; a restart skips them and resumes play.
            if (!Restarted)
            {
                overlayCutscene = OverlayManager.Singleton.Create("Cutscene/Overlay");
                OverlayContainer o = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "CutsceneBackground");
                o.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
                o.SetPosition(0, 0);
                o.SetDimensions(1, 1);
                overlayCutscene.ZOrder = 100;
                overlayCutscene.Add2D(o);
                overlayCutscene.Show();
                int id = 0;
                cutsceneImages = new List<OverlayElement>();
                currentScene = 0;
                // While any cutscene exists, the game stays paused and the fade overlay is hidden,
                // since at ZOrder 500 it would cover the cutscene layer.
                if (((LevelDataTreeSuit)levelData).cutsceneData.Count > 0)
                {
                    Paused = true;
                    foreach (CutsceneInfo d in ((LevelDataTreeSuit)levelData).cutsceneData)
                    {
                        // The running id goes into every element and material name, so two entries
                        // that use the same image file still get distinct names.
                        OverlayContainer scene = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "Cutscene_" + d.File + "_" + id);
                        scene.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
                        scene.SetPosition(0, 0);
                        scene.SetDimensions(1, 1);
                        TextureManager.Singleton.Load(d.File, "General", TextureType.TEX_TYPE_2D, 0);
                        MaterialPtr CutsceneMaterial = MaterialManager.Singleton.Create(d.File + "_" + id + "_RenderTextureMaterial", ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
                        CutsceneMaterial.GetTechnique(0).GetPass(0).CreateTextureUnitState(d.File);
                        scene.MaterialName = CutsceneMaterial.Name;

                        OverlayContainer textContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "Cutscene_" + d.File + "_" + id + "_textcontainer");
                        textContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
                        textContainer.SetPosition(0.03f, 0.03f);
                        textContainer.SetDimensions(0.94f, 0.2f);
                        scene.AddChild(textContainer);

                        TextAreaOverlayElement text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", d.File + "_" + id + "/Text");
                        textContainer.AddChild(text);
                        text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                        text.SetPosition(0, 0);
                        text.Caption = d.Text;
                        // Text height scales with viewport height against a 600-pixel baseline,
                        // the same rule the HUD text uses.
                        text.CharHeight = 32 * viewport.ActualHeight / 600;
                        text.FontName = "Bullpen";
                        text.ColourBottom = new ColourValue(0.1f, 0.1f, 0.1f);
                        text.ColourTop = new ColourValue(0.1f, 0.1f, 0.1f);

                        o.AddChild(scene);

                        // Only the first cutscene starts visible; the click handler reveals the
                        // rest one at a time.
                        if (id > 0) scene.Hide();

                        cutsceneImages.Add(scene);

                        id++;
                    }
                    overlayFadeout.Hide();
                }
                else
                {
                    Paused = false;
                    debugData.Show();
                }
                // A fresh start forgets any earlier safe-zone positions.
                InSafezonePlayerPos = Vector3.ZERO;
                LastSafezone = Vector3.ZERO;
            }
            else
            {
                // Vector3.ZERO means no safe zone has been reached, so the player then keeps the
                // level's start position.
                if (LastSafezone != Vector3.ZERO) Player.Position = LastSafezone;
                
                Paused = false;
                debugData.Show();
            }
            PlayMusic("Stealth");
            loadingScreen.Finish();
        }

        protected override void PlayMusic(string id)
        {
            // Music is skipped while the app is muted.
            if (!((GameApp)RootApp).Mute)
            {
                Sound.PlayMusic(id);
            }
        }

        private void GameState_MouseDown(MouseButtonID pressed, float x, float y)
        {
            // Clicks are ignored while the dance game is on top.
            if (inDanceState) return;
            
            if (cutsceneImages.Count > 0)
            {
                cutsceneImages[currentScene].Hide();
                // With three cutscenes, the first two clicks show scenes 1 and 2, and the third
                // click makes currentScene 3, which is past the last index 2, so the sequence
                // ends.
                currentScene++;
                if (currentScene > cutsceneImages.Count - 1)
                {
                    // Unsubscribing stops later clicks from touching the cutscene list, and
                    // unpausing starts the stealth game.
                    controls[MouseButtonID.MB_Left].MouseDown -= new MouseControl.MouseEventHandler(GameState_MouseDown);
                    overlayCutscene.Hide();
                    Paused = false;
                    debugData.Show();
                }
                else cutsceneImages[currentScene].Show();
            }
        }

        public override void Enter()
        {
            loadingScreen.Start(mRenderWindow);
            loadingScreen.SetText("Initializing level resources");
            // For level 3, this looks up "level3.xml" in the General group, uses the folder that
            // holds it, and adds that folder's "3/" subfolder.
            LevelFile = "level" + levelNumber + ".xml"; 
            levelFileFolder = Functions.GetResourceDirectory("General", LevelFile);
            levelFolder = levelFileFolder + "" + levelNumber + @"/";
            CEDebug.WriteLine("Level: " + LevelFile + " in resource folder: " + levelFileFolder);
            ResourceGroupManager.Singleton.AddResourceLocation(levelFileFolder, "FileSystem", "TreeSuitLevel");
            ResourceGroupManager.Singleton.AddResourceLocation(levelFolder, "FileSystem", "TreeSuitLevel");
            // Both folders are registered and initialised in the level group before base.Enter, so
            // level loading can find the level's files.
            ResourceGroupManager.Singleton.InitialiseResourceGroup("TreeSuitLevel");
            loadingScreen.SetText("Loading CreationEngine");
            base.Enter();
        }

        public override void Exit()
        {
            Restarted = false;
            // Errors during resource cleanup are swallowed so that base.Exit always runs.
            try
            {
                FrameStarted -= new FrameHandler(GameState_FrameStarted);
                ResourceGroupManager.Singleton.RemoveResourceLocation(levelFileFolder, "TreeSuitLevel");
                ResourceGroupManager.Singleton.RemoveResourceLocation(levelFolder, "TreeSuitLevel");
                ResourceGroupManager.Singleton.UnloadResourceGroup("TreeSuitLevel");
                ResourceGroupManager.Singleton.DestroyResourceGroup("TreeSuitLevel");
                GC.Collect();
            }
            catch { }
            base.Exit();
        }

        public override void Clear()
        {
            inDanceState = false;
            if (cutsceneImages != null)
            {
                // Each cutscene panel's material was created for this level, so it is removed by
                // name.
                foreach (OverlayContainer c in cutsceneImages)
                {
                    MaterialManager.Singleton.Remove(c.MaterialName);
                }
                cutsceneImages.Clear();
            }

            if (debugData != null) { debugData.Save(); }
            // The six sounds loaded in LoadLevelStuff are unloaded here.
            Sound.UnloadSound("cow1");
            Sound.UnloadSound("cow2");
            Sound.UnloadSound("cow3");
            Sound.UnloadSound("squirrel1");
            Sound.UnloadSound("squirrel2");
            Sound.UnloadSound("squirrel3");
            base.Clear();
        }

        void GameState_FrameStarted(float elapsedTime)
        {
            if (firstFrame) { Player.UpdateCamera(-1); firstFrame = false; }

            // The fade is checked before the Paused test, so it keeps running after this state
            // pauses itself for a dance transition.
            if (fadingOut)
            {
                fadeValue += elapsedTime;
                
                if (fadeValue >= 1)
                {
                    fadeValue = 0;
                    fadingOut = false;
                    overlayFadeout.Hide();
                        // Any name starting with "DanceState" pushes the dance state on top and
                        // pauses this level so it can resume later. The boss variant also hides
                        // the suspicion bar and stops the music.
                        if (nextState.StartsWith("DanceState"))
                        {
                            DanceState d = (DanceState)FindByName("DanceState");
                            if (nextState == "DanceState_Boss")
                            {
                                overlaySuspicion.Hide();
                                Sound.StopMusic();
                                d.Boss = true;
                            }
                            else
                            {
                                d.Boss = false;
                            }
                            HideConversation();
                            inDanceState = true;
                            PushState(d);
                            this.Pause();
                        }
                        else
                        {
                            // Any other target tears this level down and replaces it.
                            Destruct();
                            ChangeState(FindByName(nextState));
                        }
                    // Returning here skips the rest of the frame after the transition.
                    return;
                }
                else
                {
                    overlayFadeoutContainerTexture.SetAlphaOperation(LayerBlendOperationEx.LBX_MODULATE, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_TEXTURE, fadeValue);
                }
            }

            if (Paused) { return; }

            // The player is placed at the recorded safe-zone position before the fade, and this
            // state pauses until the fade finishes.
            if (readyToDance)
            {
                readyToDance = false;
                Player.Position = InSafezonePlayerPos;
                fadingOut = true;
                this.Pause();
                overlayFadeout.Show();
            }

            debugData.Update(elapsedTime);
            if (enemiesSeenPlayer.Count > 0 && SuspicionLevel < 100)
            {
                // Suspicion rises by 2 per second while any enemy sees the player, so going from 0
                // to 100 takes 50 seconds. The clamp below trims an overshoot such as 99.9 + 0.2
                // back to 100.
                SuspicionLevel += elapsedTime * 2;
            }
            if (SuspicionLevel > 100) SuspicionLevel = 100;
            
            foreach (Enemy en in ((LevelDataTreeSuit)levelData).Enemies)
            {
                // Enemies update first, then animals, then the player.
                en.FrameStarted(elapsedTime);
            }
            foreach (AnimalCharacter ani in ((LevelDataTreeSuit)levelData).Animals)
            {
                ani.FrameStarted(elapsedTime);
            }
            Player.FrameStarted(elapsedTime);

            UpdateSuspicion();
        }

        public void UpdateSuspicion()
        {
            // The bar's width is the container width minus its 0.02 inset, scaled by suspicion:
            // with the 0.9 container, 50 gives 0.44 and 100 gives the full 0.88.
            suspicionPanel.Width = SuspicionLevel / 100 * (suspicionContainer.Width - 0.02f);
            // The colour goes from green to yellow to red: 0 gives (0,1), 50 gives (1,1), 75 gives
            // (1,0.5) and 100 gives (1,0).
            float red = Math.Min(SuspicionLevel, 50) / 50;
            float green = Math.Min(100 - SuspicionLevel, 50) / 50;
            ColourValue colour = new ColourValue(red, green, 0);
            // The change is made on the shared LifeBar material's texture unit, so every element
            // using that material shows the same colour.
            textureLifebar.SetColourOperationEx(LayerBlendOperationEx.LBX_BLEND_CURRENT_ALPHA, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_MANUAL, colour);

            if (SuspicionLevel >= 100)
            {
                // The last safe zone is cleared before the retry state, so a following restart
                // begins from the level's start.
                LastSafezone = Vector3.ZERO;
                Destruct();
                ChangeState(FindByName("TryAgainState"));
            }
        }
        
        protected override void GoToDanceState(string danceID, Vector3 playerPos)
        {
            // This only records the request; the frame handler moves the player and starts the
            // fade on the next unpaused frame.
            readyToDance = true;
            nextState = danceID;
            InSafezonePlayerPos = playerPos;
        }

        private void GameState_GoToGame(string name, KeyCode pressed)
        {
            if (inDanceState) return;
            // A key-driven way into the dance state from the player's current position.
            GoToDanceState("DanceState", Player.Position);
        }

        private void GameState_KeyDownCameraMode(string name, KeyCode pressed)
        {
            if (inDanceState) return;
            overheadView = !overheadView;
            if (overheadView) { Player.SetCameraOverhead(); }
            else 
            { 
                Player.SetCameraStandard();
            }
        }
        private void GameState_KeyDownQuit(string name, KeyCode pressed)
        {
            if (inDanceState) return;
            // Quitting fades to black before switching to MenuState. This state is not paused, so
            // the level keeps updating during the fade.
            fadingOut = true;
            overlayFadeout.Show();
            nextState = "MenuState";
        }

        private void CreateHUD()
        {
            //Suspicion bar
            suspicionContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "SuspicionBorder");
            CEDebug.WriteLine(OverlayManager.Singleton.ViewportHeight);
            suspicionContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            // The border spans 0.9 of the screen width starting at 0.05, and the bar is inset by
            // 0.01 on each side, giving a width of 0.88.
            suspicionContainer.SetPosition(0.05f, 0.01f);
            suspicionContainer.SetDimensions(0.9f, 0.1f);
            suspicionContainer.MaterialName = "TreeSuit/LifeBarBorder";

            suspicionPanel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "SuspicionBar");
            suspicionPanel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            suspicionPanel.SetPosition(0.06f, 0.025f);
            suspicionPanel.SetDimensions(0.88f, 0.08f);
            suspicionPanel.MaterialName = "TreeSuit/LifeBar";
            
            // The LifeBar texture unit is kept so UpdateSuspicion can recolour the bar each frame.
            matLifeBar = (MaterialPtr)MaterialManager.Singleton.GetByName("TreeSuit/LifeBar");

            textureLifebar = matLifeBar.GetTechnique(0).GetPass(0).GetTextureUnitState(0);

            overlaySuspicion = OverlayManager.Singleton.Create("Status/Overlay");
            // ZOrder 3 keeps the HUD below the cutscene and fade overlays.
            overlaySuspicion.ZOrder = 3;
            overlaySuspicion.Add2D(suspicionContainer);
            overlaySuspicion.Add2D(suspicionPanel);
            overlaySuspicion.Show();
            CreateConversationOverlay();
        }

        private void CreateConversationOverlay()
        {
            string mat = "Examples/Robin_TextBox";

            float xpos = 0, ypos = 0.8f;
            // The conversation box fills the bottom fifth of the screen and starts hidden.
            OverlayContainer conversationContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "ConversationOverlay/Container");
            conversationContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            conversationContainer.SetPosition(xpos, ypos);
            conversationContainer.SetDimensions(1, 0.2f);
            conversationContainer.MaterialName = mat;
            
            OverlayContainer textContainer = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", "ConversationOverlay/TextContainer");
            textContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            // The text inset scales with viewport height: 600 gives 0.005 and 1200 gives 0.01.
            textContainer.SetPosition(0.005f * viewport.ActualHeight / 600, 0.005f * viewport.ActualHeight / 600);
            textContainer.SetDimensions(0.94f, 0.2f);
            conversationContainer.AddChild(textContainer);

            TextAreaOverlayElement text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", "ConversationOverlay/Text");
            textContainer.AddChild(text);
            text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            text.SetPosition(10, 10);
            text.CharHeight = 32 * viewport.ActualHeight / 600;
            text.FontName = "Bullpen";
            text.ColourBottom = new ColourValue(0.9f, 0.9f, 0.9f);
            text.ColourTop = new ColourValue(0.9f, 0.9f, 0.9f);

            Overlay conversationOverlay = OverlayManager.Singleton.Create("ConversationOverlay/Overlay");
            conversationOverlay.Add2D(conversationContainer);
            conversationOverlay.Hide();
        }

        protected override void UpdateCamera(float elapsedTime)
        {
            // Player is checked for null because the camera can update before a player exists.
            if (Player != null)
            {
                Player.UpdateCamera(elapsedTime);
            }
            base.UpdateCamera(elapsedTime);
        }
        public QualityTypes QualityType
        {
            get { return qualityType; }
            set { qualityType = value; }
        }
        /// <summary>
        /// Records the current level as complete in the app's saved data.
        /// </summary>
        public void LevelComplete()
        {
            ((GameApp)RootApp).SavedData.LevelComplete(LevelNumber);
        }

        public enum QualityTypes { Low, High }
    }
}
