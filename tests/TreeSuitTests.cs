/*
 * Plays the TreeSuit game from start to finish through its menu, level, dance, win, try-again and
 * credits states, using the shipped media from a temp working folder where save.xml is written.
 * Start answers the config dialog from an Application.Idle handler, and frames are stepped with
 * chosen times, so timed fades, dance timeouts and suspicion growth can be asserted exactly. Input
 * goes through MOIS injection: Key, Click and MenuClick press, step and release. A reflection
 * accessor reads the protected level data. Tests assert on overlay visibility, material names, the
 * current state's name, suspicion values and the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CreationEngine.ExampleApplication;
using Mogre;
using MOIS;
using TreeSuit;
using TreeSuitEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TreeSuit through GameApp's states as Program joins them, with the shipped media, in a fresh
    /// working folder (for save.xml), frames stepped with chosen times.
    /// </summary>
    [Collection("Mogre")]
    public class TreeSuitTests : IDisposable
    {
        /// <summary>
        /// Resolves the media folder four directories above the test assembly's location.
        /// </summary>
        private static readonly string Media = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(
            new Uri(typeof(TreeSuitTests).Assembly.CodeBase).LocalPath), "../../../../002_TreeSuit/media"));
        private readonly string folder = Path.Combine(Path.GetTempPath(), "treesuit_" + Guid.NewGuid().ToString("N"));
        private readonly string oldFolder = Environment.CurrentDirectory;
        private GameApp app;

        public TreeSuitTests()
        {
            Directory.CreateDirectory(folder);
            // Copies resources.cfg but changes the relative "FileSystem=media" entries to the
            // absolute media path, because the working directory moves to the temp folder next.
            File.WriteAllLines(Path.Combine(folder, "resources.cfg"), File.ReadAllLines(Path.Combine(Media, "resources.cfg"))
                .Select(l => l.Replace("FileSystem=media", "FileSystem=" + Media)));
            // The game reads resources.cfg and writes save.xml in the current directory, so every
            // test starts with no saved progress; Dispose restores the old directory.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldFolder;
            if (app != null && app.mRoot != null) app.mRoot.Dispose();
            Directory.Delete(folder, true);
        }

        // Program's start; the config dialog is answered through its own buttons.
        private bool Start(bool ok = true, int quality = 0, bool mute = true)
        {
            if (app != null && app.mRoot != null) app.mRoot.Dispose();
            // ConfigDialog shows the config window; Mute defaults to true so most tests play
            // silently.
            app = new GameApp { ConfigDialog = true, ShowDebugOverlay = false, Mute = mute };
            // Declared first and assigned afterwards so the delegate can unsubscribe itself.
            EventHandler idle = null;
            idle = delegate
            {
                ConfigWindow w = Application.OpenForms.OfType<ConfigWindow>().FirstOrDefault(f => f.Visible);
                if (w == null) return;
                // Unsubscribes before clicking, so the dialog is answered only once even if more
                // idle events fire.
                Application.Idle -= idle;
                w.qualityBox.SelectedIndex = quality;
                (ok ? w.okButton : w.cancelButton).PerformClick();
            };
            Application.Idle += idle;
            // Initialize returns false when the dialog is cancelled, and then no window is made.
            return app.Initialize();
        }

        private GameStateTreeSuit Game { get { return (GameStateTreeSuit)app.GameState; } }
        private LevelDataTreeSuit Level
        {
            // levelData is a non-public instance field of EngineGameState, so it is read through
            // reflection.
            get { return (LevelDataTreeSuit)typeof(CreationEngine.EngineGameState).GetField("levelData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }
        private string Current { get { return app.StateMgr.Current.Name; } }
        private static OverlayElement El(string name) { return OverlayManager.Singleton.GetOverlayElement(name); }
        private static bool Shown(string overlay) { return OverlayManager.Singleton.GetByName(overlay).IsVisible; }

        /// <summary>
        /// Returns the result of the last RenderOneFrame, which becomes false once the game asks to
        /// stop, for example after Quit or Escape on the menu.
        /// </summary>
        private bool Frame(float seconds = 0.02f, int count = 1)
        {
            bool going = true;
            for (int i = 0; i < count; i++) going = app.mRoot.RenderOneFrame(seconds);
            return going;
        }

        /// <summary>
        /// The key is held for one frame of the given length, then released and followed by one
        /// default frame, so the game sees both the press and the release.
        /// </summary>
        private void Key(KeyCode key, float seconds = 0.02f)
        {
            app.inputKeyboard.InjectKeyDown(key);
            Frame(seconds);
            app.inputKeyboard.InjectKeyUp(key);
            Frame();
        }

        private bool Click()
        {
            app.inputMouse.InjectButton(MouseButtonID.MB_Left, true);
            Frame();
            app.inputMouse.InjectButton(MouseButtonID.MB_Left, false);
            return Frame();
        }

        // The menu's cursor follows relative moves: it is pinned to the corner, then moved.
        private void MenuHover(float x, float y)
        {
            app.inputMouse.InjectMove(10000, 10000);
            Frame();
            app.inputMouse.InjectMove(0, 0);
            Frame();
            // x and y are fractions of the window, so 0.5 moves the cursor half the width or
            // height from the corner.
            app.inputMouse.InjectMove((int)(x * app.window.Width), (int)(y * app.window.Height));
            Frame();
        }

        private bool MenuClick(float x, float y) { MenuHover(x, y); return Click(); }

        // An MQuickGUI image of the newest menu by its name.
        private static OverlayElement Image(string name)
        {
            // Searches from the highest QuickGUI number down, so the newest menu's image wins;
            // returns null when no sheet 0–4 has the name.
            for (int n = 300; n >= 0; n--)
                for (int s = 0; s < 5; s++)
                    if (OverlayManager.Singleton.HasOverlayElement("QuickGUI" + n + "/Sheet" + s + "/Image/" + name))
                        return El("QuickGUI" + n + "/Sheet" + s + "/Image/" + name);
            return null;
        }

        // Menu to level select to the level, cutscenes clicked through.
        private void PlayLevel(int level)
        {
            MenuClick(0.05f, 0.95f);
            // Level buttons sit at x 0.1 + 0.2 × (level − 1): level 1 at 0.1, level 3 at 0.5,
            // level 5 at 0.9.
            MenuClick(0.1f + 0.2f * (level - 1), 0.5f);
            Assert.Equal("GameState", Current);
            Assert.Equal(level, Game.LevelNumber);
            while (Game.Paused) Click();
            Frame();
        }

        /// <summary>
        /// y is fixed at 2; two frames let the zone and sight checks run at the new spot.
        /// </summary>
        private void MovePlayer(float x, float z) { Game.Player.Position = new Vector3(x, 2, z); Frame(0.02f, 2); }

        // Fades from the level into the dance and past the dance's own fade.
        private void EnterDance(bool boss)
        {
            // Three 0.6 s frames let the level fade out into DanceState.
            Frame(0.6f, 3);
            Assert.Equal("DanceState", Current);
            // A boss dance waits longer before its first arrows appear (two 3.1 s frames instead
            // of two 1.1 s frames).
            Frame(boss ? 3.1f : 1.1f, 2);
            Frame();
            Assert.True(Shown("danceArrow0/Overlay"));
        }

        // The move the arrows show, keyed in (or a wrong first key); scored after the half second pause.
        private void Dance(bool right = true)
        {
            // Reads up to 12 shown arrows and maps each material name containing UP, DOWN or LEFT
            // to that arrow key, and anything else to RIGHT.
            for (int i = 0; i < 12 && Shown("danceArrow" + i + "/Overlay"); i++)
            {
                string m = El("danceArrow" + i).MaterialName;
                KeyCode k = m.Contains("UP") ? KeyCode.KC_UP : m.Contains("DOWN") ? KeyCode.KC_DOWN : m.Contains("LEFT") ? KeyCode.KC_LEFT : KeyCode.KC_RIGHT;
                // A wrong move turns UP into DOWN and any other arrow into UP, then stops after
                // that one key.
                if (!right) k = k == KeyCode.KC_UP ? KeyCode.KC_DOWN : KeyCode.KC_UP;
                Key(k);
                if (!right) return;
            }
            // The 0.6 s frame passes the half-second pause after the move, so the result is
            // scored.
            Frame(0.6f);
            Frame();
        }

        /// <summary>
        /// Reads the bar panel's width as a percentage of 0.88: a width of 0.44 gives 50.
        /// </summary>
        private float Bar { get { return El("BarPanel").Width / 0.88f * 100; } }

        [Theory]
        [InlineData(0, ShadowTechnique.SHADOWTYPE_NONE)]
        [InlineData(1, ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE)]
        public void StartDialogQualitySplashMenuAndMute(int quality, ShadowTechnique shadows)
        {
            // Cancelling the dialog makes Initialize return false and leaves no window.
            Assert.False(Start(false));
            Assert.Null(app.window);
            Assert.True(Start(true, quality, quality == 0));
            Assert.Equal("MenuState", Current);
            Assert.True(Shown("Splash/Overlay"));
            // A real 3.1 s sleep, not a stepped frame, passes before the splash is checked as
            // hidden.
            System.Threading.Thread.Sleep(3100);
            Frame();
            Assert.False(Shown("Splash/Overlay"));
            PlayLevel(1);
            Assert.Equal(shadows, Game.SceneMgr.ShadowTechnique);
            // Quality 0 is paired with mute here, so no music plays; quality 1 plays "Stealth".
            Assert.Equal(quality == 0 ? null : "Stealth", Game.Sound.CurrentMusic);
        }

        [Fact]
        public void MenuLightsTreeSuitRolloverQuitAndEscape()
        {
            Start();
            Assert.True(El("lights1.png").IsVisible);
            Frame(1.5f);
            // After 1.5 s the title image's Left equals 0.25 to two decimals.
            Assert.Equal(0.25f, Image("treesuit.png").Left, 2);
            Frame(0.7f);
            Assert.False(El("lights1.png").IsVisible);
            Assert.True(El("lights2.png").IsVisible);
            MenuHover(0.05f, 0.95f);
            Assert.True(Image("play_rollover.png").IsVisible);
            Assert.False(Image("play.png").IsVisible);
            // The button at (0.9, 0.95) quits, so the next frame returns false.
            Assert.False(MenuClick(0.9f, 0.95f));

            Start();
            Frame(1.1f);
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_ESCAPE);
            // After the menu's first 1.1 s, Escape makes the frame return false.
            Assert.False(Frame());
        }

        [Fact]
        public void HowToPlayPagesAndEscape()
        {
            Start();
            MenuClick(0.3f, 0.95f);
            Assert.True(El("tutorial1.jpg").IsVisible);
            // Next is at (0.85, 0.96) and back is at (0.1, 0.96) on the how-to-play pages.
            MenuClick(0.85f, 0.96f);
            Assert.True(El("tutorial2.jpg").IsVisible);
            MenuClick(0.85f, 0.96f);
            Assert.True(El("tutorial3.jpg").IsVisible);
            MenuClick(0.1f, 0.96f);
            Assert.True(El("tutorial2.jpg").IsVisible);
            Frame(1.1f);
            // Escape leaves the tutorial page that is showing and returns to the menu background.
            Key(KeyCode.KC_ESCAPE);
            Assert.False(El("tutorial2.jpg").IsVisible);
            Assert.True(El("MenuBackground").IsVisible);
        }

        [Fact]
        public void LevelSelectLocksFromSaveAndBack()
        {
            Start();
            MenuClick(0.05f, 0.95f);
            // With no save, levels 2–5 show as locked and clicking level 3 at (0.5, 0.5) stays in
            // MenuState.
            Assert.True(Image("2_3_4_5_locked").IsVisible);
            MenuClick(0.5f, 0.5f);
            Assert.Equal("MenuState", Current);
            MenuClick(0.5f, 0.96f);
            Assert.True(El("MenuBackground").IsVisible);

            // Writes save.xml with level 1 done; a fresh Start reads it, so only levels 3–5 stay
            // locked and level 2 at x 0.3 starts.
            new SavedData().LevelComplete(1);
            Start();
            MenuClick(0.05f, 0.95f);
            Assert.False(Image("2_3_4_5_locked").IsVisible);
            Assert.True(Image("3_4_5_locked").IsVisible);
            MenuClick(0.3f, 0.5f);
            Assert.Equal(2, Game.LevelNumber);
        }

        [Fact]
        public void EveryLevelIsWalkedStraightToItsBossUnseen()
        {
            SavedData saved = new SavedData();
            // Completing levels 1–4 unlocks all five.
            for (int i = 1; i <= 4; i++) saved.LevelComplete(i);
            Start();
            for (int level = 1; level <= 5; level++)
            {
                PlayLevel(level);
                // Moves the cow named cow1 to (-250, 3, 0) before walking level 1.
                if (level == 1) Level.Objects.First(o => o.ID == "cow1").Position = new Vector3(-250, 3, 0);
                app.inputKeyboard.InjectKeyDown(KeyCode.KC_W);
                // Up to 300 frames of 0.05 s (15 s) of holding W, stopping once the level hands
                // over to the dance; suspicion must stay 0 the whole way.
                for (int i = 0; i < 300 && Current == "GameState"; i++)
                {
                    Frame(0.05f);
                    Assert.Equal(0, Game.SuspicionLevel);
                }
                app.inputKeyboard.InjectKeyUp(KeyCode.KC_W);
                // Walking straight forward ends in the boss dance for every level; Escape then
                // returns to the menu for the next PlayLevel.
                Assert.True(((DanceState)app.StateMgr.Current).Boss);
                Frame(3.1f, 2);
                Frame();
                Key(KeyCode.KC_ESCAPE);
            }
        }

        [Fact]
        public void CreditsScrollBackToMenuOrEscape()
        {
            Start();
            MenuClick(0.7f, 0.95f);
            Assert.Equal("CreditsState", Current);
            // The White overlay shows 2.1 s into the credits.
            Frame(2.1f);
            Assert.True(El("White").IsVisible);
            Frame(0.6f);
            // After 13 more seconds the credits have scrolled to a Top of about -1.95; 14 s more
            // ends them in MenuState.
            Frame(13);
            Assert.Equal(-1.95f, El("Credits").Top, 1);
            Frame(14);
            Assert.Equal("MenuState", Current);
            MenuClick(0.7f, 0.95f);
            // Escape during the credits returns to the menu at once.
            Key(KeyCode.KC_ESCAPE);
            Assert.Equal("MenuState", Current);
        }

        [Fact]
        public void LevelCutscenesKeysAndBackToMenuTwice()
        {
            Start();
            MenuClick(0.05f, 0.95f);
            MenuClick(0.1f, 0.5f);
            Assert.True(Game.Paused);
            // Level 1 has two cutscenes: the game stays paused after the first click and resumes
            // after the second.
            Click();
            Assert.True(Game.Paused);
            Click();
            Assert.False(Game.Paused);

            Key(KeyCode.KC_1, 0.5f);
            // Holding 1 for 0.5 s puts the camera at y 61 (36 + 25).
            Assert.Equal(36 + 25, Game.Player.CameraPosition.y, 0);
            float z = Game.Player.Position.z;
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_W);
            // Twenty 0.05 s frames (1 s) of W give the running distance; the next second with
            // shift held gives the walking distance, which must be under half of it.
            Frame(0.05f, 20);
            float run = Game.Player.Position.z - z;
            app.inputKeyboard.InjectKeyDown(KeyCode.KC_LSHIFT);
            Frame(0.05f, 20);
            float walk = Game.Player.Position.z - z - run;
            app.inputKeyboard.InjectKeyUp(KeyCode.KC_LSHIFT);
            app.inputKeyboard.InjectKeyUp(KeyCode.KC_W);
            Assert.True(run > 15 && walk > 2 && walk < run / 2, run + " " + walk);

            // C sets the camera height to 163, O turns on stencil shadows and shows them in the
            // debug text, and P shows the debug overlay.
            Key(KeyCode.KC_C);
            Assert.Equal(163, Game.Player.CameraPosition.y);
            Key(KeyCode.KC_O);
            Assert.Equal(ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE, Game.SceneMgr.ShadowTechnique);
            Assert.Contains("ShadowType: SHADOWTYPE_STENCIL_ADDITIVE", El("Core/DebugText").Caption);
            Key(KeyCode.KC_P);
            Assert.True(Shown("Core/DebugOverlay"));
            Assert.Contains("camera y", El("Core/DebugText").Caption);

            // Escape from the level needs two 0.6 s frames to reach the menu, and the level can
            // then be played again.
            Key(KeyCode.KC_ESCAPE);
            Frame(0.6f, 2);
            Assert.Equal("MenuState", Current);
            PlayLevel(1);
        }

        [Fact]
        public void EnemySeesPlayerInConeAndSightThenTryAgain()
        {
            Start(mute: false);
            PlayLevel(1);
            MovePlayer(-40, 150);
            Frame(0.1f, 6);
            Assert.Equal(0, Game.SuspicionLevel);
            // After the first sighting suspicion reads 33, and each further enemy adds 10.
            float[] expected = { 33, 43, 53 };
            for (int i = 0; i < 3; i++)
            {
                Enemy e = Level.Enemies[i];
                // Puts the player 30 units along the enemy's facing direction, in its cone of
                // sight.
                Vector3 p = e.Position + e.Direction * 30;
                MovePlayer(p.x, p.z);
                Assert.Equal(expected[i], Game.SuspicionLevel, 0);
            }
            Assert.Equal("Alarm", Game.Sound.CurrentMusic);
            // One more second while still seen raises suspicion from 53 to 55; twenty-five seconds
            // more end in TryAgainState.
            Frame(1);
            Assert.Equal(55, Game.SuspicionLevel, 0);
            Frame(0.5f, 50);
            Assert.Equal("TryAgainState", Current);
        }

        [Fact]
        public void SafeZonesClaimRespawnAndDance()
        {
            Start();
            PlayLevel(1);
            // Reaching the zone at z 120 turns SafeZone_2 blue and makes it the last safe zone.
            MovePlayer(0, 120);
            Assert.Equal("TreeSuit/BlueSafeZoneMaterial", Game.SceneMgr.GetEntity("SafeZone_2").MaterialName);
            Assert.Equal(120, Game.LastSafezone.z);
            MovePlayer(0, 60);
            // Entering the zone again with suspicion above zero starts a dance, and J ends it back
            // in an unpaused level with suspicion 0.
            Game.SuspicionLevel = 20;
            MovePlayer(0, 120);
            EnterDance(false);
            Assert.True(Game.Paused);
            Key(KeyCode.KC_J);
            Assert.Equal("GameState", Current);
            Assert.False(Game.Paused);
            Assert.Equal(0, Game.SuspicionLevel);
        }

        [Fact]
        public void DanceMovesMissesTimeoutsAndEnds()
        {
            Start();
            PlayLevel(1);
            MovePlayer(0, 60);
            Game.SuspicionLevel = 20;
            // G starts a dance from inside the level.
            Key(KeyCode.KC_G);
            EnterDance(false);
            // A wrong move adds 10: 20 becomes 30.
            Dance(false);
            Assert.Equal(30, Game.SuspicionLevel, 0);
            // After 7.5 s the dance text's green drops to 0; 2.6 s later the move times out and
            // adds another 10.
            Frame(7.5f);
            Assert.Equal(0, ((TextAreaOverlayElement)El("danceBox/Text")).Colour.g, 1);
            Frame(2.6f);
            Assert.Equal(40, Game.SuspicionLevel, 0);
            // A correct move takes off 10; three more correct moves end the dance and the player
            // stays at z 60.
            Dance();
            Assert.Equal(30, Game.SuspicionLevel, 0);
            Dance();
            Dance();
            Dance();
            Assert.Equal("GameState", Current);
            Assert.False(Game.Paused);
            Assert.Equal(60, Game.Player.Position.z, 0);

            // At 95, one wrong move ends in TryAgainState.
            Game.SuspicionLevel = 95;
            Key(KeyCode.KC_G);
            EnterDance(false);
            Dance(false);
            Assert.Equal("TryAgainState", Current);
        }

        [Fact]
        public void BossDancePolaroidsBarSaveWinAndTryAgain()
        {
            Start();
            PlayLevel(1);
            MovePlayer(0, 240);
            EnterDance(true);
            Assert.Equal("tdance1", El("treesuit").MaterialName);
            // The boss bar starts between 50 and 62 percent.
            float bar = Bar;
            Assert.InRange(bar, 50, 62);
            Dance(false);
            // A wrong move raises the bar by about 5 and shows tdancefail; a correct move lowers
            // it by 7 to 10 and changes the pose.
            Assert.InRange(Bar - bar, 4.9f, 5.5f);
            Assert.Equal("tdancefail", El("treesuit").MaterialName);
            bar = Bar;
            Dance();
            Assert.NotEqual("tdance1", El("treesuit").MaterialName);
            Assert.InRange(bar - Bar, 7, 10);
            while (Current == "DanceState") Dance();
            Assert.Equal("WinState", Current);
            // Winning writes a Level1 element into save.xml.
            Assert.Contains("<Level1>", File.ReadAllText("save.xml"));

            Key(KeyCode.KC_ESCAPE);
            PlayLevel(1);
            MovePlayer(0, 240);
            EnterDance(true);
            // Thirty seconds with no input lose the boss dance.
            Frame(1, 30);
            Assert.Equal("TryAgainState", Current);
        }

        [Fact]
        public void BossDanceWonWhenTheSongEnds()
        {
            Start(mute: false);
            PlayLevel(1);
            MovePlayer(0, 240);
            Frame(0.6f, 2);
            // Swaps in alarm.mp3 as the dance music before the dance starts.
            Game.Sound.LoadMusic("Dance", "alarm.mp3", false);
            Frame(3.1f, 2);
            Assert.Equal("Dance", Game.Sound.CurrentMusic);
            // GetMusicLength is treated as milliseconds here; sleeping past it ends the song, and
            // the boss dance counts as won.
            System.Threading.Thread.Sleep((int)Game.Sound.GetMusicLength() + 100);
            Frame();
            Assert.Equal("WinState", Current);
        }

        [Fact]
        public void WinGoesToLevelSelectOrCreditsAndEscapeToMenu()
        {
            Start();
            PlayLevel(1);
            MovePlayer(0, 240);
            EnterDance(true);
            // J wins the boss dance at once.
            Key(KeyCode.KC_J);
            Assert.Equal("WinState", Current);
            Click();
            Assert.Equal("MenuState", Current);
            Assert.True(El("MenuBackgroundLevel").IsVisible);
            Assert.True(Image("3_4_5_locked").IsVisible);

            // Writes through the app's own SavedData so the restart reads levels 2–4 as done and
            // level 5 can be picked.
            for (int i = 2; i <= 4; i++) app.SavedData.LevelComplete(i);
            Start();
            PlayLevel(5);
            MovePlayer(0, 280);
            EnterDance(true);
            Key(KeyCode.KC_J);
            // After the last level, Space in WinState goes to the credits instead of level select.
            Key(KeyCode.KC_SPACE);
            Assert.Equal("CreditsState", Current);
            Key(KeyCode.KC_ESCAPE);
            Assert.Equal("MenuState", Current);
        }

        [Fact]
        public void TryAgainFromLastSafeZoneWithoutCutscenesOrToMenu()
        {
            Start();
            PlayLevel(1);
            MovePlayer(0, 120);
            MovePlayer(0, 240);
            EnterDance(true);
            // Losing the boss dance sends play to TryAgainState; a click restarts at the last safe
            // zone, z 120, with no cutscene pause.
            Frame(1, 30);
            Assert.Equal("TryAgainState", Current);
            Click();
            Assert.Equal("GameState", Current);
            Assert.False(Game.Paused);
            Assert.Equal(120, Game.Player.Position.z, 0);
            // Suspicion at 100 goes to TryAgainState again, and Escape there leads to the menu.
            Game.SuspicionLevel = 100;
            Frame(0.02f, 2);
            Assert.Equal("TryAgainState", Current);
            Key(KeyCode.KC_ESCAPE);
            Assert.Equal("MenuState", Current);
        }

        [Fact]
        public void AnimalsWanderAndSoundOnTouchAtMostEveryTwoSeconds()
        {
            Start();
            PlayLevel(1);
            List<AnimalCharacter> animals = Level.Animals;
            // Moves the player to (60, -60) before the cow's position is read.
            MovePlayer(60, -60);
            Entity cow = Game.SceneMgr.GetEntity("cow1");
            Vector3 start = cow.ParentSceneNode.Position;
            Frame(0.05f, 60);
            // In 3 s the cow has moved more than one unit with its walk animation fully weighted.
            Assert.True((cow.ParentSceneNode.Position - start).Length > 1);
            Assert.Equal(1, cow.GetAnimationState("walk").Weight);

            animals[0].PlayerContact();
            Game.Sound.UnloadSound("cow1");
            Game.Sound.UnloadSound("cow2");
            Game.Sound.UnloadSound("cow3");
            // The sounds are unloaded after the first contact; a second contact right away does
            // not throw, so it plays no sound.
            animals[0].PlayerContact();
            Frame(0.05f, 10);
            Assert.Equal(1, cow.GetAnimationState("idle").Weight);
            // Ten plus thirty-two frames of 0.05 s is 2.1 s, past the two-second limit.
            Frame(0.05f, 32);
            Game.Player.Position = cow.ParentSceneNode.Position;
            // Touching the cow now tries to play an unloaded sound, which throws
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => Frame(0.02f, 3));
        }

        [Fact]
        public void ConversationLinesOnePerClickThenHidden()
        {
            Start();
            PlayLevel(1);
            // Walking to z 90 shows the first conversation line; each click shows the next line,
            // and after the last one the overlay hides.
            MovePlayer(0, 90);
            Assert.True(Shown("ConversationOverlay/Overlay"));
            Assert.Equal("A sign: Beware of the farmers.", El("ConversationOverlay/Text").Caption);
            Click();
            Assert.Equal("They only see what is in front of them.", El("ConversationOverlay/Text").Caption);
            Click();
            Assert.False(Shown("ConversationOverlay/Overlay"));
        }

        [Fact]
        public void SavedProgressLoadsOnlyTrueHashesAndSavesEveryLevel()
        {
            // A fresh folder has no save, so every level reads false.
            SavedData data = new SavedData();
            data.Load();
            Assert.DoesNotContain(true, data.Levels);
            data.LevelComplete(3);
            data = new SavedData();
            data.Load();
            Assert.Equal(new[] { false, false, true, false, false }, data.Levels);
            // Changes the Level2 element's content and writes the file back as Unicode; Level2
            // still reads false afterwards.
            File.WriteAllText("save.xml", File.ReadAllText("save.xml").Replace("<Level2 />", "<Level2>x</Level2>"), System.Text.Encoding.Unicode);
            data = new SavedData();
            data.Load();
            Assert.Equal(new[] { false, false, true, false, false }, data.Levels);
            // Start loads the save into app.SavedData, so level 3 (index 2) reads true.
            Start();
            Assert.True(app.SavedData.Levels[2]);
        }

        [Fact]
        public void SuspicionAndSafeZoneRules()
        {
            Start();
            PlayLevel(1);
            // Being seen twice by the same enemy still gives 33.
            Game.SeenBy(Level.Enemies[2]);
            Game.SeenBy(Level.Enemies[2]);
            Assert.Equal(33, Game.SuspicionLevel);
            // Values set outside 0–100 are clamped to 0 and 100.
            Game.SuspicionLevel = -5;
            Assert.Equal(0, Game.SuspicionLevel);
            Game.SuspicionLevel = 120;
            Assert.Equal(100, Game.SuspicionLevel);
            // At 100, UpdateSuspicion goes to TryAgainState and resets the last safe zone to zero.
            Game.LastSafezone = Vector3.UNIT_Z;
            Game.UpdateSuspicion();
            Assert.Equal("TryAgainState", Current);
            Assert.Equal(Vector3.ZERO, Game.LastSafezone);
            Frame();
            Click();
            Game.SuspicionLevel = 10;
            // Entering SafeZone_2 with suspicion 10 turns it red.
            Game.EnteredSafeZone("SafeZone_2");
            Assert.Equal("TreeSuit/RedSafeZoneMaterial", Game.SceneMgr.GetEntity("SafeZone_2").MaterialName);
            // Entering SafeZone_Finish with suspicion 10 leaves the game in GameState after 1.8 s.
            Game.EnteredSafeZone("SafeZone_Finish");
            Frame(0.6f, 3);
            Assert.Equal("GameState", Current);
            Game.SuspicionLevel = 0;
            // At suspicion 0 the player counts as inside SafeZone_2 until leaving it.
            Game.EnteredSafeZone("SafeZone_2");
            Assert.True(Game.Player.InSafeZone);
            Game.LeftSafeZone("SafeZone_2");
            Assert.False(Game.Player.InSafeZone);
            // Entering SafeZone_Start sets the last safe zone to z 0 but does not mark the player
            // as inside.
            Game.EnteredSafeZone("SafeZone_Start");
            Assert.Equal(0, Game.LastSafezone.z);
            Assert.False(Game.Player.InSafeZone);
            // Entering SafeZone_2 again with suspicion 10 marks the player inside and sets the
            // last safe zone to z 120.
            Game.SuspicionLevel = 10;
            Game.EnteredSafeZone("SafeZone_2");
            Assert.True(Game.Player.InSafeZone);
            Assert.Equal(120, Game.LastSafezone.z);
        }
    }
}
