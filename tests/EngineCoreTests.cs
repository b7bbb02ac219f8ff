/*
 * Tests the CreationEngine layer without the game. The areas covered are the state stack, app
 * startup from a resources.cfg written into a temporary folder, the config dialog, key, mouse and
 * pad controls, sound lengths and music playback, debug values, and resource lookups. Each test
 * instance gets its own temporary folder, with a sub folder, and its own resource group name, so
 * that files and groups in Ogre's process-wide resource manager never collide. WAV and MP3 files
 * are built byte by byte here, which keeps the sound tests free of asset files. Dispose deletes
 * the folder and everything written into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CreationEngine;
using CreationEngine.ExampleApplication;
using CreationEngine.States;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Mogre;
using MOIS;
using Xunit;

namespace Tests
{
    public class EngineCoreTests : IDisposable
    {
        private readonly string folder;
        private readonly string group;

        public EngineCoreTests()
        {
            // The "N" format gives 32 hex digits with no hyphens. That keeps the folder and group
            // names unique per test instance, which matters because groups added to the singleton
            // manager are not removed by Dispose.
            folder = Path.Combine(Path.GetTempPath(), "enginecore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            group = "EngineCore" + Guid.NewGuid().ToString("N");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Logs every lifecycle call as Name.Event and wraps State's ChangeState, PushState and
        /// PopState, so the test can start transitions as though from inside a state.
        /// </summary>
        private class LoggedState : State
        {
            private readonly List<string> log;

            public LoggedState(string name, List<string> log) : base(name)
            {
                this.log = log;
            }

            public override void Enter() { log.Add(Name + ".Enter"); }
            public override void Exit() { log.Add(Name + ".Exit"); }
            public override void Resume() { log.Add(Name + ".Resume"); }
            public override void Init() { log.Add(Name + ".Init"); }

            public void GoTo(string name) { ChangeState(name); }
            public void Push(string name) { PushState(FindByName(name)); }
            public void Pop() { PopState(); }
        }

        /// <summary>
        /// Init is logged when a state is added, and adding game a second time logs nothing.
        /// FindByName returns null for an unknown name. Pushing enters the new top without exiting
        /// the one below, and popping exits the top and calls Resume, not Enter, on the state
        /// beneath.
        /// </summary>
        [Fact]
        public void StateStackChangesPushesPopsAndReenters()
        {
            List<string> log = new List<string>();
            StateManager manager = new StateManager();
            LoggedState menu = new LoggedState("Menu", log), game = new LoggedState("Game", log), dance = new LoggedState("Dance", log);
            manager.AddState(menu);
            manager.AddState(game);
            manager.AddState(dance);
            manager.AddState(game);
            Assert.Equal(new[] { "Menu.Init", "Game.Init", "Dance.Init" }, log);
            Assert.Same(dance, manager.FindByName("Dance"));
            Assert.Null(manager.FindByName("Nothing"));

            log.Clear();
            manager.Start(menu);
            menu.GoTo("Game");
            game.Push("Dance");
            dance.Pop();
            Assert.Equal(new[] { "Menu.Enter", "Menu.Exit", "Game.Enter", "Dance.Enter", "Dance.Exit", "Game.Resume" }, log);
            Assert.Same(game, manager.Current);

            // A change exits the whole stack, top first, and enters even the state that just exited.
            log.Clear();
            game.Push("Dance");
            dance.GoTo("Game");
            Assert.Equal(new[] { "Dance.Enter", "Dance.Exit", "Game.Exit", "Game.Enter" }, log);
            Assert.Same(game, manager.Current);
        }

        /// <summary>
        /// Counts Init calls; the startup test expects Initialize to make exactly one.
        /// </summary>
        private class CountingApp : EngineApp
        {
            public int Inits;
            public override void Init() { Inits++; }
        }

        /// <summary>
        /// [General] points at sub, which holds the overlay script defining Core/DebugOverlay, and
        /// the test expects an Extra group to exist for the second section. The working directory
        /// is switched only around Initialize and restored in finally, so a failure there never
        /// leaves the process inside a folder that Dispose deletes.
        /// </summary>
        [Fact]
        public void AppStartsFromTheResourcesConfigAndRunsUntilClosing()
        {
            File.WriteAllText(Path.Combine(folder, "resources.cfg"), "# test\n[General]\nFileSystem=sub\n\n[Extra]\nFileSystem=.\n");
            File.WriteAllText(Path.Combine(folder, "sub", "OgreDebugPanel.overlay"),
                "Core/DebugOverlay\n{\n container Panel(Core/DebugPanel)\n {\n  element TextArea(Core/DebugText)\n  {\n  }\n }\n}\n");
            string current = Directory.GetCurrentDirectory();
            CountingApp app = new CountingApp { ShowDebugOverlay = false };
            try
            {
                Directory.SetCurrentDirectory(folder);
                Assert.True(app.Initialize());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            try
            {
                Assert.Equal(1, app.Inits);
                Assert.NotNull(app.inputKeyboard);
                Assert.NotNull(app.inputMouse);
                Assert.True(ResourceGroupManager.Singleton.ResourceGroupExists("Extra"));
                Overlay debug = OverlayManager.Singleton.GetByName("Core/DebugOverlay");
                Assert.False(debug.IsVisible);
                app.ShowDebugOverlay = true;
                Assert.True(debug.IsVisible);

                // The loading screen shows its text and goes away; its names are free again.
                LoadingScreen loading = new LoadingScreen();
                for (int i = 0; i < 2; i++)
                {
                    loading.Start(app.window);
                    loading.SetText("Level");
                    Assert.True(OverlayManager.Singleton.GetByName("CreationEngine/LoadingScreen/Overlay").IsVisible);
                    Assert.Contains("Level", OverlayManager.Singleton.GetOverlayElement("CreationEngine/LoadingScreen/Text").Caption);
                    loading.Finish();
                    Assert.Null(OverlayManager.Singleton.GetByName("CreationEngine/LoadingScreen/Overlay"));
                }

                int frames = 0;
                // The listener asks the app to close on the third frame. StartRendering must then
                // return with exactly three frames counted.
                app.mRoot.FrameStarted += evt => { if (++frames == 3) app.SetClosing(); return true; };
                app.StartRendering();
                Assert.Equal(3, frames);
            }
            finally
            {
                app.mRoot.Dispose();
            }
        }

        /// <summary>
        /// Handlers on Shown click the dialog's buttons, so ShowDialog returns with no user. Cancel
        /// must leave no window. OK after picking quality index 0 must give a setting whose first
        /// word is Low and an open render window. Both dialogs share one Root, which is disposed in
        /// finally.
        /// </summary>
        [Fact]
        public void ConfigWindowOpensTheRenderWindowOnOk()
        {
            Root root = new Root();
            try
            {
                using (ConfigWindow dialog = new ConfigWindow(root))
                {
                    dialog.Shown += (s, e) => dialog.cancelButton.PerformClick();
                    Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                    Assert.Null(dialog.Window);
                }
                using (ConfigWindow dialog = new ConfigWindow(root))
                {
                    dialog.Shown += (s, e) => { dialog.qualityBox.SelectedIndex = 0; dialog.okButton.PerformClick(); };
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                    Assert.Equal("Low", dialog.Configuration.Quality.Split(' ')[0]);
                    Assert.False(dialog.Window.IsClosed);
                }
            }
            finally
            {
                root.Dispose();
            }
        }

        /// <summary>
        /// Each call makes a new input system and keyboard with a null window handle, so no key
        /// state carries over from another test.
        /// </summary>
        private static Keyboard NewKeyboard()
        {
            return InputManager.CreateInputSystem(null).CreateKeyboard();
        }

        /// <summary>
        /// The first read with nothing pressed gives a baseline. Three reads while held raise a
        /// single KeyDown, and two reads after release raise a single KeyUp. The tap case needs the
        /// press to be kept until the next read. In the last case P is already held when the
        /// control first reads it and when it is rebound from KC_UNASSIGNED, and neither counts as
        /// a press.
        /// </summary>
        [Fact]
        public void KeyControlRaisesOneEventPerPressAndRelease()
        {
            Keyboard keyboard = NewKeyboard();
            Controls controls = new Controls();
            List<string> log = new List<string>();
            KeyControl jump = controls.Add("Jump", KeyCode.KC_SPACE);
            jump.KeyDown += (name, key) => log.Add("down " + name + " " + key);
            jump.KeyUp += (name, key) => log.Add("up " + name + " " + key);

            controls.HandleInput(0.1f, keyboard, null);
            keyboard.InjectKeyDown(KeyCode.KC_SPACE);
            for (int i = 0; i < 3; i++) controls.HandleInput(0.1f, keyboard, null);
            keyboard.InjectKeyUp(KeyCode.KC_SPACE);
            for (int i = 0; i < 2; i++) controls.HandleInput(0.1f, keyboard, null);
            Assert.Equal(new[] { "down Jump KC_SPACE", "up Jump KC_SPACE" }, log);

            // A tap between two frames is still one press and one release.
            log.Clear();
            keyboard.InjectKeyDown(KeyCode.KC_SPACE);
            keyboard.InjectKeyUp(KeyCode.KC_SPACE);
            for (int i = 0; i < 3; i++) controls.HandleInput(0.1f, keyboard, null);
            Assert.Equal(new[] { "down Jump KC_SPACE", "up Jump KC_SPACE" }, log);

            // A key held before its control is first read, or rebound, is no press.
            log.Clear();
            keyboard.InjectKeyDown(KeyCode.KC_P);
            Controls later = new Controls();
            KeyControl toggle = later.Add("Toggle", KeyCode.KC_UNASSIGNED);
            toggle.KeyDown += (name, key) => log.Add("down " + name);
            later.HandleInput(0.1f, keyboard, null);
            toggle.Key = KeyCode.KC_P;
            later.HandleInput(0.1f, keyboard, null);
            Assert.Empty(log);
        }

        /// <summary>
        /// Adding the same mouse button twice returns the same control, and the indexer finds it.
        /// Each event carries the pointer position at the read where it fires: down at 120,45 and
        /// up at 130,50. A pad button held over two reads raises one ButtonDown with the last mouse
        /// position. The finally resets the pad even if HandleInput throws.
        /// </summary>
        [Fact]
        public void MouseAndPadControlsCarryThePosition()
        {
            Mouse mouse = InputManager.CreateInputSystem(null).CreateMouse();
            Controls controls = new Controls();
            List<string> log = new List<string>();
            MouseControl left = controls.Add(MouseButtonID.MB_Left);
            Assert.Same(left, controls.Add(MouseButtonID.MB_Left));
            Assert.Same(left, controls[MouseButtonID.MB_Left]);
            left.MouseDown += (b, x, y) => log.Add("down " + b + " " + x + "," + y);
            left.MouseUp += (b, x, y) => log.Add("up " + b + " " + x + "," + y);
            controls.Add(Buttons.RightTrigger).ButtonDown += (b, x, y) => log.Add("pad " + b + " " + x + "," + y);

            controls.HandleInput(0.1f, null, mouse);
            mouse.InjectMove(120, 45);
            mouse.InjectButton(MouseButtonID.MB_Left, true);
            controls.HandleInput(0.1f, null, mouse);
            mouse.InjectMove(130, 50);
            controls.HandleInput(0.1f, null, mouse);
            mouse.InjectButton(MouseButtonID.MB_Left, false);
            controls.HandleInput(0.1f, null, mouse);
            try
            {
                GamePad.SetState(PlayerIndex.One, new GamePadState(true, new GamePadTriggers(0, 0), new[] { Buttons.RightTrigger }));
                controls.HandleInput(0.1f, null, mouse);
                controls.HandleInput(0.1f, null, mouse);
            }
            finally
            {
                GamePad.SetState(PlayerIndex.One, new GamePadState());
            }
            Assert.Equal(new[] { "down MB_Left 120,45", "up MB_Left 130,50", "pad RightTrigger 130,50" }, log);
        }

        private string MakeWav(string name, int milliseconds)
        {
            // 8 kHz, 8-bit mono: 8 bytes per millisecond of silence.
            int size = milliseconds * 8;
            string path = Path.Combine(folder, name);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // A 44-byte PCM header. The RIFF size is 36 plus the data. The fmt chunk is 16
                // bytes long and sets format 1, one channel, 8000 Hz, 8000 bytes/s, 1-byte blocks
                // and 8 bits. BinaryWriter writes each 4-char tag as 4 bytes. Data bytes of 128
                // are the midpoint of unsigned 8-bit samples. For example, 250 ms gives 2000 data
                // bytes and a RIFF size of 2036.
                w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(size);
                for (int i = 0; i < size; i++) w.Write((byte)128);
            }
            return path;
        }

        private string MakeMp3(string name, int frames)
        {
            // Silent MPEG-1 layer III frames, 32 kbit/s, 44.1 kHz mono: 104 bytes and 1152 samples each.
            string path = Path.Combine(folder, name);
            using (FileStream f = File.Create(path))
            {
                for (int i = 0; i < frames; i++)
                {
                    // Each frame is the four header bytes followed by zeros. Six frames last
                    // 6×1152/44100 s ≈ 156.7 ms, which the music test expects as 157.
                    byte[] frame = new byte[104];
                    frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x10; frame[3] = 0xC0;
                    f.Write(frame, 0, frame.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// Adds the location to this test's group and initialises the group again, so a second call
        /// extends the same group.
        /// </summary>
        private void AddGroup(string location)
        {
            ResourceGroupManager.Singleton.AddResourceLocation(location, "FileSystem", group);
            ResourceGroupManager.Singleton.InitialiseResourceGroup(group);
        }

        [Fact]
        public void SoundLengthsComeFromTheFiles()
        {
            // The expected length is rounded to the nearest millisecond, not truncated: 1044.9
            // gives 1045.
            Assert.Equal(250u, EngineSound.ReadLength(MakeWav("a.wav", 250)));
            // 40 frames of 1152 samples at 44.1 kHz: 1044.9 ms.
            Assert.Equal(1045u, EngineSound.ReadLength(MakeMp3("a.mp3", 40)));
        }

        /// <summary>
        /// Before any track plays, and again after stopping, the position must stay below the
        /// length. The 150 ms loop must have wrapped after 250 ms. The 157 ms one-shot track must
        /// stay at its end once finished. Unloading the current track clears CurrentMusic, and
        /// unloading unknown names does nothing. Playing an unloaded name throws
        /// KeyNotFoundException, and loading a missing file fails inside native code with
        /// SEHException.
        /// </summary>
        [Fact]
        public void MusicPlaysOneCurrentTrackThatLoopsOrEnds()
        {
            MakeWav("loop.wav", 150);
            MakeMp3("once.mp3", 6);
            AddGroup(folder);
            EngineSound sound = new EngineSound();
            sound.Initialize(5);
            Assert.True(sound.Initialized);

            // Nothing playing never ends, loaded or stopped.
            Assert.True(sound.GetMusicPosition() < sound.GetMusicLength());
            sound.LoadMusic("loop", "loop.wav", true);
            sound.LoadMusic("once", "once.mp3", false);
            sound.LoadSound("click", "loop.wav", false);
            sound.PlaySound("click", 0.5f);
            Assert.True(sound.GetMusicPosition() < sound.GetMusicLength());

            sound.PlayMusic("loop");
            Assert.Equal("loop", sound.CurrentMusic);
            Assert.Equal(150u, sound.GetMusicLength());
            Thread.Sleep(250);
            Assert.True(sound.GetMusicPosition() < 150);

            sound.PlayMusic("once", 1f);
            Assert.Equal("once", sound.CurrentMusic);
            Assert.Equal(157u, sound.GetMusicLength());
            Assert.True(sound.GetMusicPosition() < 100);
            Thread.Sleep(250);
            Assert.Equal(sound.GetMusicLength(), sound.GetMusicPosition());

            sound.StopMusic();
            Assert.Null(sound.CurrentMusic);
            Assert.True(sound.GetMusicPosition() < sound.GetMusicLength());

            sound.PlayMusic("loop");
            sound.UnloadMusic("loop");
            sound.UnloadMusic("unknown");
            sound.UnloadSound("unknown");
            Assert.Null(sound.CurrentMusic);
            Assert.Throws<KeyNotFoundException>(() => sound.PlayMusic("loop"));
            Assert.Throws<System.Runtime.InteropServices.SEHException>(() => sound.LoadMusic("missing", "missing.mp3", false));
        }

        /// <summary>
        /// The app gets only a keyboard and is never initialized. Across the four updates the test
        /// expects exactly three ValueChanged calls for speed, the last after left shift is held
        /// together with 5.
        /// </summary>
        [Fact]
        public void DebugValuesStepWhileHeldAndPersist()
        {
            EngineApp app = new EngineApp();
            app.inputKeyboard = NewKeyboard();
            string file = Path.Combine(folder, "debugdata.txt");
            DebugData data = new DebugData(app) { Filename = file };
            List<string> changes = new List<string>();
            data.ValueChanged += (name, value) => changes.Add(name + "=" + value);
            data.AddDebugValue("speed", KeyCode.KC_5, 2f, 1f);
            data.AddDebugValue("height", KeyCode.KC_6, 10f, 0f);

            data.Update(0.5f);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_5);
            app.inputKeyboard.Capture();
            data.Update(0.5f);
            data.Update(0.25f);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_LSHIFT);
            app.inputKeyboard.Capture();
            data.Update(0.25f);
            Assert.Equal(new[] { "speed=2", "speed=2.5", "speed=2" }, changes);

            // The file already holds an entry this DebugData does not know. After Save it must
            // still hold other=7 and also hold height=0. Loading into a new instance that knows
            // only speed must raise a single change, speed=2.
            File.WriteAllText(file, "other=7\n");
            data.Save();
            changes.Clear();
            DebugData loaded = new DebugData(app) { Filename = file };
            loaded.ValueChanged += (name, value) => changes.Add(name + "=" + value);
            loaded.AddDebugValue("speed", KeyCode.KC_5, 2f, 1f);
            loaded.Load();
            Assert.Equal(new[] { "speed=2" }, changes);
            Assert.Contains("other=7", File.ReadAllText(file));
            Assert.Contains("height=0", File.ReadAllText(file));
        }

        /// <summary>
        /// The file exists only in sub, though both folders are in the group. The result is sub
        /// with forward slashes and a trailing slash, and a missing file throws SEHException.
        /// DistanceWithoutY ignores y, so offsets of 3 and 4 give 5.
        /// </summary>
        [Fact]
        public void ResourceDirectoryIsTheLocationHoldingTheFile()
        {
            File.WriteAllText(Path.Combine(folder, "sub", "level1.xml"), "<level/>");
            AddGroup(folder);
            AddGroup(Path.Combine(folder, "sub"));
            Assert.Equal(Path.Combine(folder, "sub").Replace('\\', '/') + "/", Functions.GetResourceDirectory(group, "level1.xml"));
            Assert.Throws<System.Runtime.InteropServices.SEHException>(() => Functions.GetResourceDirectory(group, "level9.xml"));
            Assert.Equal(5f, Functions.DistanceWithoutY(new Vector3(0, 100, 0), new Vector3(3, -7, 4)));
        }
    }
}
