/*
 * Runs the Bossmen game inside xUnit the way its executable starts it. Each test's constructor
 * switches to the built game's folder and initializes a BossmenApp with no config dialog, and
 * Dispose undoes both. Tests move the game forward in one of two ways: whole frames through
 * Root.RenderOneFrame (Frames, FramesUntil) or bare physics world updates (Steps). Input comes
 * through the app's keyboard and mouse objects, or through GamePad.SetState. GamePad keeps its
 * states in static dictionaries, so Dispose resets player one's pad to a disconnected state before
 * the next test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bossmen;
using Bossmen.Levels.LaserBarf;
using Bossmen.Levels.Music;
using CreationEngine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Mogre;
using MOIS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Bossmen started as Program starts it (BossmenApp, default window, resources.cfg of the built
    /// game), played through its frame loop, keyboard, mouse and the gamepad stand-in.
    /// </summary>
    [Collection("Mogre")]
    public class BossmenTests : IDisposable
    {
        /// <summary>
        /// Saved before the constructor changes the working directory, so Dispose can put it back.
        /// </summary>
        readonly string oldFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own app and
        /// Root.
        /// </summary>
        readonly BossmenApp app = new BossmenApp();

        /// <summary>
        /// Cast from app.GameState on every access, so it always follows the object the app
        /// currently holds.
        /// </summary>
        GameStateBossmen State { get { return (GameStateBossmen)app.GameState; } }
        /// <summary>
        /// Read through State on each access. The replay test shows the player object is replaced
        /// after a death, so a test that needs the old one keeps it in a local.
        /// </summary>
        PlayerBossmen Player { get { return State.Player; } }
        // The player's pool is made first (20 shots), then the boss's.
        List<Laser> PlayerLasers { get { return State.Lasers.GetRange(0, 20); } }

        /// <summary>
        /// The game folder must be current before Initialize so that the built game's resources.cfg
        /// is the one used. ConfigDialog is off so no dialog blocks the run.
        /// </summary>
        public BossmenTests()
        {
            Directory.SetCurrentDirectory(GameFolder());
            app.ConfigDialog = false;
            Assert.True(app.Initialize());
        }

        public void Dispose()
        {
            // A default GamePadState is disconnected. Storing it clears any pad a test set,
            // because the GamePad dictionaries outlive this instance.
            GamePad.SetState(PlayerIndex.One, new GamePadState());
            // State.Exit is called only while the state still has a scene manager. After that the
            // Root is disposed and, last, the directory is restored.
            if (State.SceneMgr != null) State.Exit();
            app.mRoot.Dispose();
            Directory.SetCurrentDirectory(oldFolder);
        }

        /// <summary>
        /// Walks up from the test binary's folder through each parent until one holds
        /// 001_Bossmen/src/bin. It returns the folder of whichever Bossmen.exe GetFiles lists first
        /// anywhere below that bin folder. Path.GetDirectoryName gives null above the root, which
        /// ends the loop and leads to the DirectoryNotFoundException.
        /// </summary>
        static string GameFolder()
        {
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            {
                string bin = Path.Combine(d, "001_Bossmen", "src", "bin");
                if (Directory.Exists(bin))
                    return Path.GetDirectoryName(Directory.GetFiles(bin, "Bossmen.exe", SearchOption.AllDirectories)[0]);
            }
            throw new DirectoryNotFoundException("001_Bossmen/src/bin");
        }

        /// <summary>Frames of 1/60 s through the game's frame loop (at least one).</summary>
        void Frames(float seconds)
        {
            FramesUntil(() => false, seconds);
        }

        /// <summary>
        /// Renders 1/60 s frames until done is true or the float bound of max(1, seconds×60) is
        /// reached. For example, 0.5 s gives at most 30 frames, and 0 gives exactly one. done is
        /// checked before every frame and once more for the return value, so a side effect inside
        /// it runs on every check.
        /// </summary>
        bool FramesUntil(Func<bool> done, float seconds)
        {
            for (int i = 0; i < System.Math.Max(1, seconds * 60) && !done(); i++) app.mRoot.RenderOneFrame(1 / 60f);
            return done();
        }

        /// <summary>Physics steps alone, at the world's time step.</summary>
        void Steps(int n)
        {
            // Calls World.Update directly with the world's own time step, bypassing
            // Root.RenderOneFrame. Tests use it where exact step counts matter, such as wall
            // contacts or per-step movement.
            for (int i = 0; i < n; i++) State.World.Update(State.World.TimeStep);
        }

        /// <summary>
        /// Capture right after the injection brings the keyboard's state up to date before the next
        /// frame or step. A held key is written as Key(k, true), some frames or steps, then Key(k,
        /// false).
        /// </summary>
        void Key(KeyCode key, bool down)
        {
            if (down) app.inputKeyboard.InjectKeyDown(key);
            else app.inputKeyboard.InjectKeyUp(key);
            app.inputKeyboard.Capture();
        }

        /// <summary>
        /// ProjectPoint gives coordinates in the 0..1 range across the screen, as the start test
        /// checks for the boss. They are scaled here to viewport pixels. One frame after the press
        /// and one after the release let the game see a separate down and up. The assert fails the
        /// click if ProjectPoint returns false.
        /// </summary>
        void Click(MouseButtonID button, Vector3 at)
        {
            float x, y;
            Assert.True(State.Camera.ProjectPoint(at, out x, out y));
            app.inputMouse.InjectMove((int)(x * State.Viewport.ActualWidth), (int)(y * State.Viewport.ActualHeight));
            app.inputMouse.InjectButton(button, true);
            Frames(0);
            app.inputMouse.InjectButton(button, false);
            Frames(0);
        }

        /// <summary>
        /// Sets the level and then changes the state manager to the state that is already current.
        /// That re-entry is what brings the new level in: after GoToLevel(2), the tests find a
        /// BossMusic boss.
        /// </summary>
        void GoToLevel(int level)
        {
            State.Level = level;
            app.StateMgr.ChangeState(State);
            Frames(0.05f);
        }

        /// <summary>
        /// After 0.2 s of frames the level-one layout must hold. The player stands 200 units from
        /// the boss on the ground plane (checked to one decimal), and the boss projects strictly
        /// inside the screen.
        /// </summary>
        [Fact]
        public void StartShowsTheArenaThePlayerAndTheFirstBoss()
        {
            Frames(0.2f);
            Assert.Same(State, app.StateMgr.Current);
            Assert.IsType<BossLaserBarf>(State.Boss);
            foreach (string name in new[] { "Arena", "Player", "Boss" }) Assert.True(State.SceneMgr.HasEntity(name));
            Assert.Same(Player.Camera, app.window.GetViewport(0).Camera);
            Assert.Equal(GameStateBossmen.CameraStyles.Circular, Player.CameraStyle);
            Assert.Equal(200, Functions.DistanceWithoutY(Player.Position, State.Boss.Position), 1);
            Assert.True(Player.Grounded);
            float x, y;
            Assert.True(State.Camera.ProjectPoint(State.Boss.Position, out x, out y) && x > 0 && x < 1 && y > 0 && y < 1);
        }

        /// <summary>
        /// D raises the angle on the circle and S pushes the radius past its starting 200. A left
        /// click aimed at the boss must cost it one of its 20 health within a second, and the right
        /// button lifts the player.
        /// </summary>
        [Fact]
        public void KeysMoveJetpackLiftsAndTheLeftButtonFiresAtTheClickedPoint()
        {
            Frames(0.1f);
            float angle = Player.AngleOnCircle;
            Key(KeyCode.KC_D, true); Frames(0.3f); Key(KeyCode.KC_D, false);
            Assert.True(Player.AngleOnCircle > angle);
            Key(KeyCode.KC_S, true); Frames(0.3f); Key(KeyCode.KC_S, false);
            Assert.True(Player.RadiusOfCircle > 200);
            Click(MouseButtonID.MB_Left, State.Boss.Position);
            Assert.True(FramesUntil(() => State.Boss.Health == 19, 1));

            float y0 = Player.Position.y;
            app.inputMouse.InjectButton(MouseButtonID.MB_Right, true);
            Frames(0.3f);
            app.inputMouse.InjectButton(MouseButtonID.MB_Right, false);
            Assert.True(Player.Position.y > y0);
            Frames(0.5f);

            Player.MaxY = 60;
            float highest = 0;
            Key(KeyCode.KC_SPACE, true);
            // The condition records the running peak in highest on every check and is true only if
            // the player drops below zero. Unless that happens, the loop runs the full 2 s (120
            // frames) while tracking the peak.
            FramesUntil(() => (highest = System.Math.Max(highest, Player.Position.y)) < 0, 2);
            Key(KeyCode.KC_SPACE, false);
            // No lift above MaxY: only the speed it had carries it a little over.
            Assert.InRange(highest, Player.MaxY, Player.MaxY + 30);
            Assert.InRange(Player.Position.y, Player.MaxY - 30, Player.MaxY + 30);
        }

        /// <summary>
        /// SetState makes player one's pad connected, with both triggers at 1 and RightTrigger
        /// listed as down. GetVibration returns the last motor speeds given to SetVibration, or 0
        /// if none were set.
        /// </summary>
        [Fact]
        public void GamepadTriggersDriveTheJetpackAndFireAndItRumbles()
        {
            Frames(0.1f);
            GamePad.SetState(PlayerIndex.One, new GamePadState(true, new GamePadTriggers(1, 1), new[] { Buttons.RightTrigger }));
            Frames(0.5f);
            Assert.True(Player.Position.y > 10);
            Assert.Contains(PlayerLasers, l => l.Active);
            float left, right;
            GamePad.GetVibration(PlayerIndex.One, out left, out right);
            Assert.Equal(0.3f, right, 3);
            // One frame after a hit, both motors must run above 0.5, compared with 0.3 on the
            // right motor while only firing.
            Player.HitByLaser(1);
            Frames(0);
            GamePad.GetVibration(PlayerIndex.One, out left, out right);
            Assert.True(left > 0.5f && right > 0.5f);
        }

        /// <summary>
        /// The player starts with 35 health. Setting it to 4 and calling the boss's
        /// FrameStarted(4.1f) directly, outside the frame loop, must lead to a fatal hit within 2
        /// s. After that the test expects a death particle node, a hidden player entity, and,
        /// within 3 s, a new player object on level 1 with full health and the game unpaused.
        /// </summary>
        [Fact]
        public void BossLasersTakeHealthAndADeadPlayerPlaysTheLevelAgain()
        {
            Assert.Equal(35, Player.Health);
            PlayerBossmen first = Player;
            first.Health = 4;
            State.Boss.FrameStarted(4.1f);
            Assert.True(FramesUntil(() => first.Health == 0, 2));
            Assert.True(State.SceneMgr.HasSceneNode("Player_particle1_Node"));
            Frames(0.1f);
            Assert.False(State.SceneMgr.GetEntity("Player").Visible);
            Assert.True(FramesUntil(() => Player != first, 3));
            Assert.Equal(1, State.Level);
            Assert.Equal(35, Player.Health);
            Assert.False(State.Paused);
        }

        /// <summary>
        /// The cue times add up to 3.4, 3.7, 4.01, 4.11 and 4.46. At each point the boss material
        /// must match the cue, with no laser out for the first two cues and one from attack02 on.
        /// At 6.06 a second laser is out. Twenty hits of 1 kill the 20-health boss, and hits on the
        /// player are ignored while the win is pending. Level 2 with BossMusic and a fixed camera
        /// must follow within WinDelay + 1 seconds.
        /// </summary>
        [Fact]
        public void LaserBarfTurnsFiresWithCuesDiesAndLevelTwoFollows()
        {
            Boss boss = State.Boss;
            Steps(120);
            Assert.InRange(boss.IsFacingPlayer(0), -2, 2);
            string[] cues = { "Material01", "attack01", "attack02", "attack03", "Material01" };
            float[] times = { 3.4f, 0.3f, 0.31f, 0.1f, 0.35f };
            for (int i = 0; i < cues.Length; i++)
            {
                boss.FrameStarted(times[i]);
                Assert.Equal(cues[i], boss.Entity.MaterialName);
                Assert.Equal(i < 2 ? 0 : 1, State.Lasers.FindAll(l => l.Active).Count);
            }
            boss.FrameStarted(1.6f);
            Assert.Equal(2, State.Lasers.FindAll(l => l.Active).Count);

            for (int i = 0; i < 20; i++) boss.HitByLaser(1);
            Assert.True(boss.Dead);
            Assert.True(State.SceneMgr.HasSceneNode("Boss_explosion_Node"));
            Frames(0.1f);
            Player.HitByLaser(10);
            Assert.Equal(35, Player.Health);
            Assert.True(FramesUntil(() => State.Level == 2 && State.Boss is BossMusic, GameStateBossmen.WinDelay + 1));
            Assert.Equal(GameStateBossmen.CameraStyles.Fixed, Player.CameraStyle);
        }

        /// <summary>
        /// With no aberration, after 180 steps the boss faces the player at its 90 offset within
        /// ±2. With RotateAberration 30 the reading settles at 28 to 32.
        /// </summary>
        [Fact]
        public void MusicBossWobblesDropsNotesThatHurtAndComeBackAndTakesNoLaserHarm()
        {
            GoToLevel(2);
            BossMusic boss = (BossMusic)State.Boss;
            boss.RotateAberration = 0;
            Steps(180);
            Assert.InRange(boss.IsFacingPlayer(90), -2, 2);
            boss.RotateAberration = 30;
            Steps(60);
            Assert.InRange(boss.IsFacingPlayer(90), 28, 32);

            // One FrameStarted(1) plus a single step must release exactly one note.
            boss.FrameStarted(1);
            Steps(1);
            Note note = State.Notes.Find(n => n.Active);
            Assert.NotNull(note);
            Assert.Equal(1, State.Notes.FindAll(n => n.Active).Count);
            // Dropping the note onto the player and taking two steps must cost 3 health (35 to 32)
            // and deactivate the note. A 100-damage laser hit must then leave the music boss at 20
            // health.
            note.Drop(Player.Position, Quaternion.IDENTITY);
            Steps(2);
            Assert.Equal(32, Player.Health);
            Assert.False(note.Active);

            boss.HitByLaser(100);
            Assert.Equal(20, boss.Health);
            Assert.False(boss.Dead);
        }

        /// <summary>
        /// The laser is fired along +X from just above the ground. The first loop waits up to 60
        /// steps for the first wall contact, and the test then expects one contact per step: ten
        /// contacts still leave the shot active, and the eleventh ends it.
        /// </summary>
        [Fact]
        public void ALaserEndsOnItsEleventhTerrainContactAndNoCollisionPairsPassThrough()
        {
            Laser laser = PlayerLasers[0];
            laser.Fire(new Vector3(300, 0.5f, 300), Vector3.UNIT_X);
            int steps = 0;
            while (laser.NumWallHits == 0 && steps++ < 60) Steps(1);
            Steps(9);
            Assert.True(laser.Active);
            Assert.Equal(10, laser.NumWallHits);
            Steps(1);
            Assert.False(laser.Active);
            Assert.Equal(11, laser.NumWallHits);

            // A boss's shot passes through its own boss even where that body is static.
            Boss boss = State.Boss;
            // A zero mass matrix makes the boss body static. Index 20 is the first boss shot in
            // the pool. Starting 20 units on the −Z side and flying +Z, it must be more than 20
            // units beyond the boss centre after 5 steps, so it went through its own boss.
            boss.Body.SetMassMatrix(0, Vector3.ZERO);
            Laser shot = State.Lasers[20];
            shot.Fire(boss.Position - new Vector3(0, 0, 20), Vector3.UNIT_Z);
            Steps(5);
            Assert.True(shot.Active);
            Assert.True(State.SceneMgr.GetSceneNode("BossLaser0_Node").Position.z > boss.Position.z + 20);
        }

        /// <summary>
        /// A 2.9 hit takes 35 to 33, so only 2 counts. In the same way, 19.9 against the boss's 20
        /// does not kill it. The next 5 kills it, and health stops at 0 rather than going negative.
        /// One more hit on the dead boss leaves its entity hidden.
        /// </summary>
        [Fact]
        public void HealthAndDeath()
        {
            Player.HitByLaser(2.9f);
            Assert.Equal(33, Player.Health);
            Player.resetHealth(0);
            Frames(0.1f);
            Assert.True(State.SceneMgr.GetEntity("Player").Visible);
            Boss boss = State.Boss;
            Assert.Equal(20, boss.Health);
            boss.HitByLaser(19.9f);
            Assert.False(boss.Dead);
            boss.HitByLaser(5);
            Assert.True(boss.Dead);
            Assert.Equal(0, boss.Health);
            boss.HitByLaser(5);
            Assert.False(State.SceneMgr.GetEntity("Boss").Visible);
        }

        /// <summary>
        /// Both shots start at the midpoint between player and boss. Shots fired back toward their
        /// own shooter do nothing over 30 steps. The crossed pair must cost the player 4 (35 to 31)
        /// and the boss 1 (20 to 19). Indices 1 and 21 are used because 0 and 20 may still be
        /// active.
        /// </summary>
        [Fact]
        public void DamageBySide()
        {
            Boss boss = State.Boss;
            Vector3 between = (Player.Position + boss.Position) * 0.5f;
            PlayerLasers[0].Fire(between, (Player.Position - between).NormalisedCopy);
            State.Lasers[20].Fire(between, (boss.Position - between).NormalisedCopy);
            Steps(30);
            Assert.Equal(35, Player.Health);
            Assert.Equal(20, boss.Health);
            PlayerLasers[1].Fire(between, (boss.Position - between).NormalisedCopy);
            State.Lasers[21].Fire(between, (Player.Position - between).NormalisedCopy);
            Steps(30);
            Assert.Equal(31, Player.Health);
            Assert.Equal(19, boss.Health);
        }

        /// <summary>
        /// Twenty clicks at a point 60 above the boss must activate all 20 player lasers. The 21st
        /// click reuses the first entry, which is shown by its wall-hit count going from 5 back to
        /// 0. The pool stays at 40 entries: 20 for the player and 20 for the boss.
        /// </summary>
        [Fact]
        public void TheLaserPoolReusesTheOldestShot()
        {
            Frames(0.1f);
            Vector3 sky = State.Boss.Position + new Vector3(0, 60, 0);
            for (int i = 0; i < 20; i++) Click(MouseButtonID.MB_Left, sky);
            Assert.All(PlayerLasers, l => Assert.True(l.Active));
            PlayerLasers[0].NumWallHits = 5;
            Click(MouseButtonID.MB_Left, sky);
            Assert.Equal(0, PlayerLasers[0].NumWallHits);
            Assert.Equal(40, State.Lasers.Count);
            PlayerLasers[0].HitSomething(false);
            Assert.False(PlayerLasers[0].Active);
        }

        /// <summary>
        /// Ten steps with A lower the angle by 10/200 = 0.05 rad, an arc of one unit per step at
        /// radius 200. Starting at a radius limit, ten more steps outward or inward may overshoot
        /// it by exactly one unit.
        /// </summary>
        [Fact]
        public void CircularStyleAngleAndRadiusLimits()
        {
            Frames(0.1f);
            float angle = Player.AngleOnCircle;
            Key(KeyCode.KC_A, true); Steps(10); Key(KeyCode.KC_A, false);
            Assert.Equal(angle - 10 / 200f, Player.AngleOnCircle, 4);
            Player.RadiusOfCircle = Player.MaxRadius;
            Key(KeyCode.KC_S, true); Steps(10); Key(KeyCode.KC_S, false);
            Assert.Equal(Player.MaxRadius + 1, Player.RadiusOfCircle);
            Player.RadiusOfCircle = Player.MinRadius;
            Key(KeyCode.KC_W, true); Steps(10); Key(KeyCode.KC_W, false);
            Assert.Equal(Player.MinRadius - 1, Player.RadiusOfCircle);
            // One strafe step tilts the player by 0.1 rad; released, it levels again.
            Key(KeyCode.KC_D, true); Steps(1); Key(KeyCode.KC_D, false); Steps(3);
            Assert.Equal(1, Player.Orientation.YAxis.y, 4);
        }

        /// <summary>
        /// Level 2 uses the fixed style. With MaxX 5 above and MinZ 5 below the start, 60 steps
        /// holding A and S must stop within one unit past each bound. Ten steps of D must then
        /// carry x more than one unit back inside, so the bound does not hold the player in place.
        /// </summary>
        [Fact]
        public void FixedStyleBoundsHold()
        {
            GoToLevel(2);
            Player.MaxX = Player.Position.x + 5;
            Player.MinZ = Player.Position.z - 5;
            Key(KeyCode.KC_A, true); Key(KeyCode.KC_S, true);
            Steps(60);
            Assert.InRange(Player.Position.x, Player.MaxX, Player.MaxX + 1);
            Assert.InRange(Player.Position.z, Player.MinZ - 1, Player.MinZ);
            Key(KeyCode.KC_A, false); Key(KeyCode.KC_D, true);
            Steps(10);
            Key(KeyCode.KC_D, false); Key(KeyCode.KC_S, false);
            Assert.True(Player.Position.x < Player.MaxX - 1);
        }
    }
}
