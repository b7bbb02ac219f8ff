using System;
using System.Collections.Generic;
using Mogre;
using MogreNewt;
using MOIS;
using CreationEngine;
using CreationEngine.Characters;
using Bossmen.Levels.LaserBarf;
using Bossmen.Levels.Music;

namespace Bossmen
{
    /// <summary>
    /// Bossmen's level: the arena, the player and the level's boss (1: LaserBarf, circled by the
    /// player; 2: the music boss, seen by a fixed camera). A dead boss leads to the next level, a
    /// dead player to the same level again.
    /// </summary>
    public class GameStateBossmen : EngineGameState
    {
        public enum CameraStyles { Fixed, Circular }

        /// <summary>
        /// Body types, for the contact callbacks to tell the bodies apart.
        /// </summary>
        public enum CollisionIdentifiers { LASER, TERRAIN, NOTE }

        public const int NumLevels = 2;
        /// <summary>
        /// Width of the square arena; shots and notes that get this far are ended.
        /// </summary>
        public const float ArenaSize = 3000;
        /// <summary>
        /// Seconds between the boss's death and the next level.
        /// </summary>
        public const float WinDelay = 3;

        int level = 1;
        public int Level
        {
            get { return level; }
            set { level = value; }
        }

        PlayerBossmen player;
        public PlayerBossmen Player
        {
            get { return player; }
        }

        Boss boss;
        public Boss Boss
        {
            get { return boss; }
        }

        internal readonly List<Laser> Lasers = new List<Laser>();
        internal readonly List<Note> Notes = new List<Note>();
        internal MaterialID PlayerLaserMaterial, BossLaserMaterial, NoteMaterial, TerrainMaterial;

        Body ground;
        float winTimer;
        bool restart;
        bool firstFrame;
        float traceT;

        public GameStateBossmen(EngineApp app)
            : base(app)
        {
            FrameStarted += new FrameHandler(GameState_FrameStarted);
        }

        public override void CreateScene()
        {
            base.CreateScene();
            CEDebug.WriteLine("Level " + level);
            Sound.LoadSound("HeroHurt", "herohurt.wav", false);
            controls.Add("Quit", KeyCode.KC_ESCAPE).KeyDown += new KeyControl.KeyEventHandler(GameState_KeyDownQuit);
            sceneMgr.AmbientLight = new ColourValue(0.5f, 0.5f, 0.5f);

            CreateMaterials();
            CreateArena();

            player = new PlayerBossmen(this, "hero.mesh", "Bossmen/Hero", new Vector3(5, 5, 5), true, false, CharacterBase.MovementControlTypes.Strafe);
            camera = player.Camera;
            viewport.Camera = camera;
            if (level == 1)
            {
                boss = new BossLaserBarf(this);
                boss.Position = new Vector3(0, boss.Size.y / 2, 0);
                player.Position = new Vector3(0, player.Size.y / 2, 0);
                player.CameraStyle = CameraStyles.Circular;
                player.CenterOfCircle = boss.Position;
                player.CameraLookAtPosition = boss.Position;
            }
            else
            {
                boss = new BossMusic(this, new Vector3(0, 1, 300));
                player.Position = new Vector3(0, player.Size.y / 2, -300);
                player.CameraStyle = CameraStyles.Fixed;
                camera.Position = new Vector3(0, 400, -900);
                camera.LookAt(new Vector3(0, 0, 0));
            }
            winTimer = 0;
            restart = false;
            firstFrame = true;
        }

        /// <summary>
        /// Which materials touch through which callbacks: shots end on the terrain, notes on the
        /// terrain and the player; shots pass through each other, the notes and their own side's
        /// character (hits on the other side's are found by the shots themselves).
        /// </summary>
        void CreateMaterials()
        {
            PlayerLaserMaterial = new MaterialID(World);
            BossLaserMaterial = new MaterialID(World);
            NoteMaterial = new MaterialID(World);
            TerrainMaterial = new MaterialID(World);
            MaterialID playerMaterial = MaterialIDManager.GetMaterialID(MaterialTypes.Player);
            MaterialID bossMaterial = MaterialIDManager.GetMaterialID(MaterialTypes.Enemy);

            Projectile_Terrain_Callback projectileTerrain = new Projectile_Terrain_Callback();
            new MaterialPair(World, PlayerLaserMaterial, TerrainMaterial).SetContactCallback(projectileTerrain);
            new MaterialPair(World, BossLaserMaterial, TerrainMaterial).SetContactCallback(projectileTerrain);
            NoteCallback noteCallback = new NoteCallback();
            new MaterialPair(World, NoteMaterial, TerrainMaterial).SetContactCallback(noteCallback);
            new MaterialPair(World, NoteMaterial, playerMaterial).SetContactCallback(noteCallback);

            NoCollisionCallback noCollision = new NoCollisionCallback();
            MaterialID[] shots = { PlayerLaserMaterial, BossLaserMaterial, NoteMaterial };
            for (int i = 0; i < shots.Length; i++)
            {
                for (int j = i; j < shots.Length; j++)
                {
                    new MaterialPair(World, shots[i], shots[j]).SetContactCallback(noCollision);
                }
            }
            new MaterialPair(World, PlayerLaserMaterial, playerMaterial).SetContactCallback(noCollision);
            new MaterialPair(World, PlayerLaserMaterial, bossMaterial).SetContactCallback(noCollision);
            new MaterialPair(World, BossLaserMaterial, playerMaterial).SetContactCallback(noCollision);
            new MaterialPair(World, BossLaserMaterial, bossMaterial).SetContactCallback(noCollision);
            new MaterialPair(World, NoteMaterial, bossMaterial).SetContactCallback(noCollision);
        }

        /// <summary>
        /// A static box whose top is at height 0.
        /// </summary>
        void CreateArena()
        {
            Entity entity = sceneMgr.CreateEntity("Arena", "arena.mesh");
            entity.SetMaterialName("Bossmen/Arena");
            SceneNode node = sceneMgr.RootSceneNode.CreateChildSceneNode("Arena_Node");
            node.AttachObject(entity);
            Vector3 size = entity.BoundingBox.Size;
            node.SetScale(ArenaSize / size.x, 100 / size.y, ArenaSize / size.z);
            Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(World, node);
            ground = new Body(World, collision, (int)CollisionIdentifiers.TERRAIN);
            collision.Dispose();
            ground.MaterialGroupID = TerrainMaterial;
            ground.AttachNode(node);
            ground.SetPositionOrientation(new Vector3(0, -50, 0), Quaternion.IDENTITY);
        }

        public override void Clear()
        {
            if (player != null)
            {
                player.Dispose();
                player = null;
            }
            if (boss != null)
            {
                boss.Dispose();
                boss = null;
            }
            if (ground != null)
            {
                ground.Dispose();
                ground = null;
            }
            base.Clear();
        }

        /// <summary>
        /// The player died: the level again.
        /// </summary>
        public void PlayerDied()
        {
            CEDebug.WriteLine("Player died");
            restart = true;
        }

        protected override void UpdateCamera(float elapsedTime)
        {
            if (player != null)
            {
                player.UpdateCamera(firstFrame ? -1 : elapsedTime);
                firstFrame = false;
            }
            base.UpdateCamera(elapsedTime);
        }

        void GameState_FrameStarted(float elapsedTime)
        {
            if (player == null || Paused)
                return;
            player.FrameStarted(elapsedTime);
            boss.FrameStarted(elapsedTime);
            foreach (Laser laser in Lasers.ToArray())
                laser.FrameStarted(elapsedTime);
            foreach (Note note in Notes.ToArray())
                note.FrameStarted(elapsedTime);

            if (boss.Dead && winTimer <= 0)
            {
                CEDebug.WriteLine("Boss dead");
                player.StartPause();
                winTimer = WinDelay;
            }
            else if (winTimer > 0)
            {
                winTimer -= elapsedTime;
                if (winTimer <= 0)
                {
                    level = level % NumLevels + 1;
                    restart = true;
                }
            }

            traceT += elapsedTime; if (traceT > 0.5f) { traceT = 0; CEDebug.WriteLine("TRACE p=" + player.Position + " cam=" + camera.Position + " b=" + boss.Position + " bdir=" + boss.Direction + " ph=" + player.Health + " bh=" + boss.Health + " active=" + Lasers.FindAll(l => l.Active).Count + " notes=" + Notes.FindAll(n => n.Active).Count); }
            debugData.SetInfo("Level", level.ToString());
            debugData.SetInfo("Health", player.Health.ToString());
            debugData.SetInfo("Boss", boss.Health.ToString());
            debugData.Show();

            if (restart)
            {
                restart = false;
                ChangeState(this);
            }
        }

        void GameState_KeyDownQuit(string name, KeyCode pressed)
        {
            RootApp.SetClosing();
        }
    }
}
