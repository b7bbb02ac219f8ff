/*
 * Drives the engine's game state on a real Mogre render window, a MOIS keyboard and mouse, and a
 * temporary resource folder. TestState, TestLevel, TestPlayer and LoggedEvent each add a line to
 * one shared Log list, so every test can assert the exact order of scene creation, collision and
 * object loading, event processing and event-sequence callbacks. Each test calls Enter, steps real
 * frames through Frames, and checks positions, flags or the log. The constructor must set up the
 * root, window, input and resources before the state is built, and Dispose exits the state only if
 * it is still entered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using CreationEngine;
using CreationEngine.Characters;
using CreationEngine.Events;
using Mogre;
using MogreNewt;
using MOIS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The game state, characters, level loading and events, on a real window and frame loop.
    /// </summary>
    [Collection("Mogre")]
    public class EngineGameTests : IDisposable
    {
        /// <summary>
        /// Written with single quotes so it fits in a verbatim string; the constructor turns them
        /// into double quotes before saving level.xml. The third object has no ID, and the Event
        /// holds a Custom child along with the built-in Position, Scale, WaitForClick and Return
        /// children.
        /// </summary>
        private const string Level = @"<Level>
  <ObjectList>
    <Object ID='rock' Mesh='thing.mesh' Material='Rock'>
      <Position x='10' y='0' z='-5'/><Scale x='2' y='3' z='4'/><Orientation w='0' x='0' y='1' z='0'/>
    </Object>
    <Object ID='nc_grass' Mesh='thing.mesh'/>
    <Object Mesh='thing.mesh'/>
  </ObjectList>
  <EventList>
    <Event ID='Hello' Param='p'>
      <Position x='100' y='0' z='0'/><Scale x='5' y='5' z='5'/>
      <Custom Name='c'/><WaitForClick/><Return Value='bye'/>
    </Event>
  </EventList>
  <Own/>
</Level>";

        /// <summary>
        /// A new GUID-named folder per test instance keeps parallel or repeated runs from sharing
        /// files; Dispose deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "enginegame_" + Guid.NewGuid().ToString("N"));
        private readonly EngineApp app = new EngineApp();
        private readonly TestState state;

        public EngineGameTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "box.mesh"), "");
            File.WriteAllText(Path.Combine(folder, "thing.mesh"), "");
            // Swaps every single quote for a double quote so the saved file uses ordinary XML
            // attribute quoting.
            File.WriteAllText(Path.Combine(folder, "level.xml"), Level.Replace('\'', '"'));
            app.mRoot = new Root();
            app.window = app.mRoot.CreateRenderWindow("EngineGameTests", 320, 240, false);
            app.inputManager = InputManager.CreateInputSystem(app.window.Form);
            app.inputKeyboard = app.inputManager.CreateKeyboard();
            app.inputMouse = app.inputManager.CreateMouse();
            // Registers the temp folder as a FileSystem location of the General group so the
            // meshes and level.xml resolve by name; the group is initialised only after the files
            // exist.
            ResourceGroupManager.Singleton.AddResourceLocation(folder, "FileSystem", "General");
            ResourceGroupManager.Singleton.InitialiseResourceGroup("General");
            // The state is built last because it takes the app, whose root, window and input
            // devices are all set by this point.
            state = new TestState(app);
        }

        public void Dispose()
        {
            // A test may already have called Exit; SceneMgr is non-null only while the state is
            // entered, so Exit is not run twice.
            if (state.SceneMgr != null) state.Exit();
            app.mRoot.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Records the scene lifecycle and event-sequence callbacks in Log, and lets a test block
        /// events through AllowEvents.
        /// </summary>
        private class TestState : EngineGameState
        {
            public readonly List<string> Log = new List<string>();
            public TestPlayer Player;
            public bool AllowEvents = true;

            public TestState(EngineApp app) : base(app) { }

            public override void CreateScene()
            {
                Log.Add("CreateScene");
                // Assigns the base class's levelData, which the level loading in Enter uses after
                // CreateScene returns, so the log shows CreateScene before any Collision entry.
                levelData = new TestLevel(this);
                Player = new TestPlayer(this);
            }

            public override void CreateScene_Done(bool pausedEvents)
            {
                Log.Add("Done");
                base.CreateScene_Done(pausedEvents);
            }

            public override void EventSequence_Started(string callerID, string value) { Log.Add("Started " + callerID + " " + value); }
            public override void EventSequence_Returned(string value) { Log.Add("Returned " + value); }
            /// <summary>
            /// Both this flag and the base check must pass, so setting AllowEvents to false blocks
            /// every event without changing EventManager.
            /// </summary>
            public override bool CanRunEvent(string eventID) { return AllowEvents && base.CanRunEvent(eventID); }
            /// <summary>
            /// Exposes the protected levelData field so tests can inspect the loaded objects.
            /// </summary>
            public LevelData Level { get { return levelData; } }
        }

        private class TestPlayer : Player
        {
            public TestPlayer(EngineGameState state)
                : base(state, "thing.mesh", null, Vector3.UNIT_SCALE, true, false, MovementControlTypes.None) { }

            /// <summary>
            /// Logs the id and param before calling the base, so "Process" entries come before any
            /// "Started" entry the base call produces.
            /// </summary>
            public override void ProcessEvent(string id, string param)
            {
                ((TestState)gameState).Log.Add("Process " + id + " " + param);
                base.ProcessEvent(id, param);
            }
        }

        /// <summary>
        /// Logs each loading hook in call order and skips collisions for names starting with "nc_".
        /// </summary>
        private class TestLevel : LevelData
        {
            private List<string> Log { get { return ((TestState)gameState).Log; } }

            public TestLevel(EngineGameState state) : base(state) { }

            protected override Body LoadCollision(string name, SceneNode node, Entity entity, ref bool shouldLoadCollisions)
            {
                Log.Add("Collision " + name);
                // Clears the ref flag before the base call, so "nc_grass" gets no body and
                // CollisionLoaded is never logged for it.
                if (name.StartsWith("nc_")) shouldLoadCollisions = false;
                return base.LoadCollision(name, node, entity, ref shouldLoadCollisions);
            }

            protected override void CollisionLoaded(string name, Entity entity, Body body) { Log.Add("Loaded " + name); }
            /// <summary>
            /// The trailing " no body" marks objects whose Body stayed null, which shows the "nc_"
            /// rule took effect.
            /// </summary>
            protected override void LoadObject(XmlNode n, CreationObject obj) { Log.Add("Object " + obj.ID + (obj.Body == null ? " no body" : "")); }
            /// <summary>
            /// Logs how many /Level/Own elements the whole document has; the sample level has one.
            /// </summary>
            protected override void Load(XmlDocument doc) { Log.Add("Load " + doc.SelectNodes("/Level/Own").Count); }

            protected override EventBase LoadEvent(string name, XmlNode eventNode)
            {
                Log.Add("Event " + name);
                // The logged name comes from the element's Name attribute, so the Custom element
                // in the sample level gives "Event Custom" and then "Go c <param>".
                return new LoggedEvent(Log, eventNode.Attributes["Name"].Value);
            }
        }

        /// <summary>
        /// Does no work except adding "Go &lt;name&gt; &lt;param&gt;" to the log it was given,
        /// which makes the order of events in a sequence visible.
        /// </summary>
        private class LoggedEvent : EventBase
        {
            private readonly List<string> log;
            private readonly string name;

            public LoggedEvent(List<string> log, string name) { this.log = log; this.name = name; }
            public override void Go(string param) { log.Add("Go " + name + " " + param); }
        }

        private void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The sleep lets real time pass between frames, because RenderOneFrame is called
                // without a time here and physics, movement and TotalElapsedTime only advance with
                // it.
                Thread.Sleep(30);
                app.mRoot.RenderOneFrame();
            }
        }

        private void Enter(string levelFile)
        {
            state.LevelFile = levelFile;
            state.Enter();
            // Gravity is turned off after Enter, because the player only exists once CreateScene
            // has run; this keeps a placed player from falling.
            state.Player.IsGravityEnabled = false;
            // Clears what Enter logged, so each test asserts only on entries made after it.
            state.Log.Clear();
        }

        [Fact]
        public void FrameLoopPausesPhysicsButRaisesFrameStartedAndKeysWork()
        {
            Enter(null);
            int frames = 0;
            state.FrameStarted += delegate { frames++; };
            state.Player.IsGravityEnabled = true;
            state.Player.Position = new Vector3(0, 50, 0);
            // While paused, FrameStarted still fires on every frame, but gravity and the
            // elapsed-time counter stay still: three frames raise the count to 3 while y stays 50
            // and the time stays 0.
            state.Pause();
            Frames(3);
            Assert.Equal(3, frames);
            Assert.Equal(50, state.Player.Position.y);
            Assert.Equal(0, state.TotalElapsedTime);

            state.Resume();
            Frames(3);
            Assert.True(state.Player.Position.y < 50);
            Assert.True(state.TotalElapsedTime > 0);

            // W walks forward (+Z); D turns right, towards -X.
            state.Player.IsGravityEnabled = false;
            Vector3 start = state.Player.Position;
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_W);
            Frames(4);
            Assert.True(state.Player.Position.z > start.z + 0.5f);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_D);
            Frames(6);
            Assert.True(state.Player.Direction.x < -0.1f);
            app.inputKeyboard.InjectKeyUp(KeyCode.KC_W);
            app.inputKeyboard.InjectKeyUp(KeyCode.KC_D);

            // The engine's controls have no key until one is set.
            state.ControlShowBoundingBoxes.Key = KeyCode.KC_B;
            state.ControlShowLines.Key = KeyCode.KC_L;
            state.ControlRenderingMode.Key = KeyCode.KC_R;
            // Lets one frame pass after the keys are bound and before they are pressed.
            Frames(1);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_B);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_L);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_R);
            Frames(1);
            Assert.True(state.SceneMgr.ShowBoundingBoxes);
            Assert.True(state.ShowLines);
            Assert.Equal(PolygonMode.PM_WIREFRAME, state.Camera.PolygonMode);

            // Exit takes down what Enter made, so the state enters again.
            OverlayManager.Singleton.Create("Game/Overlay");
            // Exit has to remove the scene manager and any overlay made while the state was
            // entered, or the second Enter below would collide with leftovers.
            state.Exit();
            Assert.False(app.mRoot.HasSceneManager(EngineGameState.SceneManagerName));
            Assert.Null(OverlayManager.Singleton.GetByName("Game/Overlay"));
            Frames(1);
            // 3 paused + 3 resumed + 4 walking + 6 turning + 1 + 1 control frames = 19; the frame
            // after Exit must not add one, so FrameStarted stops firing once the state has exited.
            Assert.Equal(3 + 3 + 4 + 6 + 2, frames);
            state.Clear();
            Enter(null);
            // Clear resets the state so a second Enter creates the player entity "Player" again.
            Assert.NotNull(state.SceneMgr.GetEntity("Player"));
        }

        [Fact]
        public void TriggerBoxReportsEnteringAndLeavingToThePlayer()
        {
            Enter(null);
            // AddBox returns the given name as the box ID and attaches the box under a node named
            // "<ID>_Node".
            string id = state.EventManager.AddBox(new Vector3(50, 0, 0), new Vector3(5, 5, 5), "Zone", "Red", true, false);
            Assert.Equal("Zone", id);
            Assert.Equal("Zone", state.SceneMgr.GetSceneNode("Zone_Node").GetAttachedObject(0).Name);
            state.EventManager.AddTriggerEvent(id, "In", "p1");
            state.EventManager.AddUntriggerEvent(id, "Out", "p2");
            Frames(2);
            // Nothing is logged while the player is outside the box.
            Assert.Empty(state.Log);

            // With the box centred at x 50 and sized 5, x 52 is inside it; after two frames the
            // trigger event runs once with its param.
            state.Player.Position = new Vector3(52, 0, 0);
            Frames(2);
            Assert.Equal(new[] { "Process In p1" }, state.Log);
            // x 80 is outside, so the untrigger event runs; the trigger does not run again.
            state.Player.Position = new Vector3(80, 0, 0);
            Frames(1);
            Assert.Equal(new[] { "Process In p1", "Process Out p2" }, state.Log);

            // Paused: no trigger checks.
            state.Pause();
            state.Player.Position = new Vector3(50, 0, 0);
            Frames(1);
            Assert.Equal(2, state.Log.Count);
        }

        [Fact]
        public void SequenceWaitsForClickAndReturns()
        {
            Enter(null);
            EventSequence seq = new EventSequence(state.EventManager);
            seq.AddEvent(new LoggedEvent(state.Log, "a"));
            seq.AddEvent(new EventWaitForClick());
            seq.AddEvent(new LoggedEvent(state.Log, "b"));
            seq.AddEvent(new EventReturn("done"));
            seq.AddEvent(new LoggedEvent(state.Log, "never"));
            EventInfo info = new EventInfo("Talk");
            info.AddSequence(seq);
            state.EventManager.AddEventInfo(info);
            state.AddSequenceReturned(seq);

            // With CanRunEvent false, the player still logs Process but no sequence starts.
            state.AllowEvents = false;
            state.Player.ProcessEvent("Talk", "x");
            Assert.Equal(new[] { "Process Talk x" }, state.Log);

            state.AllowEvents = true;
            state.Log.Clear();
            state.Player.ProcessEvent("Talk", "x");
            // The sequence runs "a", then stops at EventWaitForClick; Running stays true while it
            // waits.
            Frames(2);
            Assert.Equal(new[] { "Process Talk x", "Started Talk x", "Go a x" }, state.Log);
            Assert.True(seq.Running);

            // One frame with the left button down releases the wait, so "b" runs and EventReturn
            // ends the sequence with "done"; the event after the return never runs.
            app.inputMouse.InjectButton(MouseButtonID.MB_Left, true);
            Frames(1);
            app.inputMouse.InjectButton(MouseButtonID.MB_Left, false);
            // "Returned done" appears because AddSequenceReturned registered this sequence with
            // the state's EventSequence_Returned callback.
            Assert.Equal(new[] { "Process Talk x", "Started Talk x", "Go a x", "Go b x", "Returned done" }, state.Log);
            Assert.False(seq.Running);
        }

        [Fact]
        public void LevelLoadsObjectsEventsAndGameSectionsInOrder()
        {
            // Enter clears the log, so the test exits and enters again with a clean log to capture
            // the whole load order from CreateScene onwards.
            Enter("level.xml");
            state.Exit();
            state.Log.Clear();
            state.LevelFile = "level.xml";
            state.Enter();
            // Objects load in file order, each through Collision, then Loaded (when there is a
            // body), then Object; the unnamed third object is called "Object3". Events load next,
            // then Load, then Done.
            Assert.Equal(new[] { "CreateScene", "Collision rock", "Loaded rock", "Object rock", "Collision nc_grass",
                "Object nc_grass no body", "Collision Object3", "Loaded Object3", "Object Object3", "Event Custom", "Load 1", "Done" },
                state.Log);

            SceneNode node = state.SceneMgr.GetSceneNode("rock_Node");
            Assert.Equal(new Vector3(10, 0, -5), node.Position);
            Assert.Equal(new Vector3(2, 3, 4), node.GetScale());
            // Orientation w 0, y 1 is a 180° turn about Y, so +Z maps to -Z and adding UNIT_Z
            // gives roughly zero.
            Assert.True((node.Orientation * Vector3.UNIT_Z + Vector3.UNIT_Z).Length < 0.001f);
            Assert.Equal("Rock", state.SceneMgr.GetEntity("rock").MaterialName);
            Assert.Equal(3, state.Level.Objects.Count);
            // The loaded rock gets a body with mass 0.
            Assert.Equal(0, state.Level.Objects[0].Body.Mass);

            // The event's trigger box runs it with its Param; the sequence then waits for a click.
            state.Player.IsGravityEnabled = false;
            state.Log.Clear();
            state.Player.Position = new Vector3(100, 0, 0);
            Frames(2);
            // The level's event box sits at x 100, so placing the player there triggers Hello with
            // Param "p"; the Custom event runs, then the sequence waits at WaitForClick, so the
            // Return is never logged.
            Assert.Equal(new[] { "Process Hello p", "Started Hello p", "Go c p" }, state.Log);
        }
    }
}
