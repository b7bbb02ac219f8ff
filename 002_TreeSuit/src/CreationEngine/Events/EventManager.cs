using System.Collections.Generic;
using Mogre;
using MogreNewt;
using MOIS;

namespace CreationEngine.Events
{
    /// <summary>
    /// Trigger volumes (boxes, and spheres around objects), the events they fire and the event
    /// infos by ID. Each unpaused frame the player's box is tested against every volume: on
    /// entering, the volume's trigger events go to Player.ProcessEvent(event, param); on leaving,
    /// its untrigger events. Left clicks go on with sequences waiting for one.
    /// </summary>
    public class EventManager
    {
        /// <summary>
        /// Mesh of AddBox's boxes: a cube from -1 to 1, so a box spans position +- scale.
        /// </summary>
        public const string BoxMesh = "box.mesh";

        private class Volume
        {
            public SceneNode Node;
            public Entity Entity;
            public Vector3 Center, Half;
            public float Radius;
            public bool Hidden, Inside;
            public List<string[]> Enter = new List<string[]>(), Leave = new List<string[]>();
        }

        private readonly EngineGameState gameState;
        private readonly Dictionary<string, Volume> volumes = new Dictionary<string, Volume>();
        private readonly Dictionary<string, EventInfo> infos = new Dictionary<string, EventInfo>();
        private readonly List<EventSequence> running = new List<EventSequence>();

        public CreationObject Player { get; set; }

        public EventManager(EngineGameState gameState)
        {
            this.gameState = gameState;
            gameState.controls.Add(MouseButtonID.MB_Left).MouseDown += LeftClick;
        }

        public EngineGameState GameState
        {
            get { return gameState; }
        }

        /// <summary>
        /// Makes entity "id" on node "id_Node" (with a static body when collidable) and a
        /// trigger volume of its box; returns the id.
        /// </summary>
        public string AddBox(Vector3 position, Vector3 scale, string id, string material, bool visible, bool collidable)
        {
            SceneManager sceneMgr = gameState.SceneMgr;
            Entity entity = sceneMgr.CreateEntity(id, BoxMesh);
            if (!string.IsNullOrEmpty(material)) entity.SetMaterialName(material);
            SceneNode node = sceneMgr.RootSceneNode.CreateChildSceneNode(id + "_Node");
            node.AttachObject(entity);
            node.SetScale(scale);
            node.Position = position;
            entity.Visible = visible || gameState.ShowLines;
            if (collidable)
            {
                Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(gameState.World, node);
                Body body = new Body(gameState.World, collision);
                collision.Dispose();
                body.AttachNode(node);
                body.SetPositionOrientation(position, Quaternion.IDENTITY);
            }
            Vector3 half = entity.BoundingBox.Size * scale * 0.5f;
            volumes[id] = new Volume
            {
                Node = node, Entity = entity, Hidden = !visible,
                Center = entity.BoundingBox.Center * scale,
                Half = new Vector3(System.Math.Abs(half.x), System.Math.Abs(half.y), System.Math.Abs(half.z))
            };
            return id;
        }

        internal void AddSphere(string objectID, SceneNode node, float radius)
        {
            volumes[objectID] = new Volume { Node = node, Radius = radius };
        }

        public void AddTriggerEvent(string objectID, string eventID, string param)
        {
            GetVolume(objectID).Enter.Add(new[] { eventID, param });
        }

        public void AddUntriggerEvent(string objectID, string eventID, string param)
        {
            GetVolume(objectID).Leave.Add(new[] { eventID, param });
        }

        /// <summary>
        /// Events may be added to an object before its volume: the volume then comes with them.
        /// </summary>
        private Volume GetVolume(string objectID)
        {
            Volume volume;
            if (!volumes.TryGetValue(objectID, out volume)) volumes[objectID] = volume = new Volume();
            return volume;
        }

        public void AddEventInfo(EventInfo info)
        {
            infos[info.ID] = info;
        }

        public void RunEvent(string id, string param)
        {
            EventInfo info;
            if (infos.TryGetValue(id, out info)) info.Run(param);
        }

        internal void Started(EventSequence seq)
        {
            if (!running.Contains(seq)) running.Add(seq);
        }

        internal void Stopped(EventSequence seq)
        {
            running.Remove(seq);
        }

        private void LeftClick(MouseButtonID button, float x, float y)
        {
            if (gameState.Paused) return;
            foreach (EventSequence seq in running.ToArray())
            {
                seq.Click();
            }
        }

        public void Update(float elapsedTime)
        {
            if (Player == null || Player.Node == null) return;
            Vector3 p = Player.PositionBiased, half = Player.Size * 0.5f;
            foreach (Volume v in new List<Volume>(volumes.Values))
            {
                if (v.Node == null) continue;
                Vector3 c = v.Node.Position + v.Center;
                bool inside = v.Radius > 0 ? (p - c).Length <= v.Radius
                    : System.Math.Abs(p.x - c.x) <= v.Half.x + half.x && System.Math.Abs(p.y - c.y) <= v.Half.y + half.y
                    && System.Math.Abs(p.z - c.z) <= v.Half.z + half.z;
                if (inside == v.Inside) continue;
                v.Inside = inside;
                foreach (string[] e in (inside ? v.Enter : v.Leave).ToArray())
                {
                    if (Player == null) return;
                    Player.ProcessEvent(e[0], e[1]);
                }
            }
        }

        /// <summary>
        /// Shows or hides the boxes made invisible (EngineGameState.ShowLines).
        /// </summary>
        internal void ShowHidden(bool show)
        {
            foreach (Volume v in volumes.Values)
            {
                if (v.Hidden && v.Entity != null) v.Entity.Visible = show;
            }
        }

        public void Clear()
        {
            volumes.Clear();
            infos.Clear();
            running.Clear();
        }
    }
}
