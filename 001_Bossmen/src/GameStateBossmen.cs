/*
 * Builds and runs one Bossmen level. CreateScene sets up the physics materials, the terrain, the
 * player and the boss for the current level, and GameState_FrameStarted updates them and every
 * pooled laser and note each frame. Clear disposes the player, the boss and the terrain bodies
 * before the base state clears. A restart goes through the restart flag: PlayerDied or the end of
 * the win countdown sets it, and the next frame hands this same state to ChangeState. The level
 * field lives on this state object, so it is kept across that call, and CreateScene reads it to
 * choose the boss.
 */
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

        /// <summary>
        /// Levels run 1 to NumLevels and then wrap back to 1 in GameState_FrameStarted.
        /// </summary>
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

        /// <summary>
        /// Lasers and notes add themselves to these lists in their constructors and remove
        /// themselves in Dispose.
        /// </summary>
        internal readonly List<Laser> Lasers = new List<Laser>();
        internal readonly List<Note> Notes = new List<Note>();
        internal MaterialID PlayerLaserMaterial, BossLaserMaterial, NoteMaterial, TerrainMaterial;

        /// <summary>
        /// The terrain bodies are kept only so that Clear can dispose them.
        /// </summary>
        readonly List<Body> terrain = new List<Body>();
        /// <summary>
        /// Seconds left before the next level; above 0 only while the countdown after the boss's
        /// death runs.
        /// </summary>
        float winTimer;
        bool restart;
        /// <summary>
        /// Set by CreateScene so that UpdateCamera passes -1 instead of the elapsed time once.
        /// </summary>
        bool firstFrame;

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

            // This must come before CreateTerrain, which gives each terrain body TerrainMaterial.
            CreateMaterials();
            // A box 100 high centred at y -50, so the ground's top is at height 0.
            CreateTerrain("Arena", new Vector3(ArenaSize, 100, ArenaSize), new Vector3(0, -50, 0));

            player = new PlayerBossmen(this, "hero.mesh", "Bossmen/Hero", new Vector3(5, 5, 5), true, false, CharacterBase.MovementControlTypes.Strafe);
            camera = player.Camera;
            viewport.Camera = camera;
            if (level == 1)
            {
                boss = new BossLaserBarf(this);
                // Half the height puts the bottom of each character on the ground at 0.
                boss.Position = new Vector3(0, boss.Size.y / 2, 0);
                player.Position = new Vector3(0, player.Size.y / 2, 0);
                player.CameraStyle = CameraStyles.Circular;
                player.CenterOfCircle = boss.Position;
                player.CameraLookAtPosition = boss.Position;
            }
            else
            {
                // The stage is 10 high and centred at y 5, so its top is at 10, just under the
                // boss at y 11.
                CreateTerrain("Stage", new Vector3(60, 10, 60), new Vector3(0, 5, 200));
                boss = new BossMusic(this, new Vector3(0, 11, 200));
                player.Position = new Vector3(0, player.Size.y / 2, -100);
                player.CameraStyle = CameraStyles.Fixed;
                camera.Position = new Vector3(0, 300, -600);
                camera.LookAt(new Vector3(0, 0, 50));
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
                // Starting j at i pairs each material with itself and with each later one exactly
                // once: 3 materials give 6 pairs.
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
        /// A static terrain box: the arena's ground (top at height 0) or the music boss's stage.
        /// </summary>
        void CreateTerrain(string name, Vector3 size, Vector3 position)
        {
            Entity entity = sceneMgr.CreateEntity(name, "arena.mesh");
            entity.SetMaterialName("Bossmen/Arena");
            SceneNode node = sceneMgr.RootSceneNode.CreateChildSceneNode(name + "_Node");
            node.AttachObject(entity);
            Vector3 meshSize = entity.BoundingBox.Size;
            // The mesh is stretched to the wanted size on each axis: for example, a mesh 10 wide
            // scaled by 300 gives the arena's 3000.
            node.SetScale(size.x / meshSize.x, size.y / meshSize.y, size.z / meshSize.z);
            // The hull is built from the node after scaling, so the collision matches the
            // stretched mesh.
            Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(World, node);
            Body body = new Body(World, collision, (int)CollisionIdentifiers.TERRAIN);
            collision.Dispose();
            body.MaterialGroupID = TerrainMaterial;
            body.AttachNode(node);
            // Placed after AttachNode, so the node follows the body to this position.
            body.SetPositionOrientation(position, Quaternion.IDENTITY);
            terrain.Add(body);
        }

        public override void Clear()
        {
            // Nulling the player and the boss stops the frame update, which returns when the
            // player is null, and keeps a second Clear from disposing them again.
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
            foreach (Body body in terrain)
                body.Dispose();
            terrain.Clear();
            base.Clear();
        }

        /// <summary>
        /// The player died: the level starts again on the next frame.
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
            // A restart is handled before anything else, and the early return means nothing from
            // the old scene is updated on that frame.
            if (restart)
            {
                restart = false;
                ChangeState(this);
                return;
            }
            if (player == null || Paused)
                return;
            player.FrameStarted(elapsedTime);
            boss.FrameStarted(elapsedTime);
            // Iterating over copies keeps these loops unaffected if lasers or notes are added to
            // or removed from the lists during the updates.
            foreach (Laser laser in Lasers.ToArray())
                laser.FrameStarted(elapsedTime);
            foreach (Note note in Notes.ToArray())
                note.FrameStarted(elapsedTime);

            // The countdown starts on the first frame the boss is dead and is not decremented on
            // that frame. It then runs WinDelay seconds, for example 3 seconds, before restart is
            // set.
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
                    // Moves to the next level with wrap-around: 1 % 2 + 1 gives 2, and 2 % 2 + 1
                    // gives 1.
                    level = level % NumLevels + 1;
                    restart = true;
                }
            }

            debugData.SetInfo("Level", level.ToString());
            debugData.SetInfo("Health", player.Health.ToString());
            debugData.SetInfo("Boss", boss.Health.ToString());
        }
    }
}
