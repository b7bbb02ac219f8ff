using Mogre;
using MogreNewt;

namespace CreationEngine
{
    /// <summary>
    /// An entity named by the object's ID on a scene node "ID_Node", with a physics body attached
    /// to the node that moves it (no body for objects loaded without collision).
    /// </summary>
    public class CreationObject
    {
        protected EngineGameState gameState;
        public CollisionTypes collisionType;
        private readonly string id;
        private Entity entity;
        private SceneNode node;
        private Body body;
        private Vector3 size;

        /// <summary>
        /// Wraps what a level loader has made.
        /// </summary>
        public CreationObject(EngineGameState gameState, string id, Entity entity, SceneNode node, Body body)
        {
            this.gameState = gameState;
            this.id = id;
            this.entity = entity;
            this.node = node;
            this.body = body;
            size = entity.BoundingBox.Size * node.GetScale();
        }

        /// <summary>
        /// Makes the entity, its node at the origin and a body of the given shape and mass
        /// (0: static) whose Type is bodyType.
        /// </summary>
        protected CreationObject(EngineGameState gameState, string id, string mesh, string material, Vector3 scale,
            MaterialTypes materialType, CollisionTypes collisionType, float mass, int bodyType)
        {
            this.gameState = gameState;
            this.id = id;
            this.collisionType = collisionType;
            SceneManager sceneMgr = gameState.SceneMgr;
            entity = sceneMgr.CreateEntity(id, mesh);
            if (!string.IsNullOrEmpty(material)) entity.SetMaterialName(material);
            node = sceneMgr.RootSceneNode.CreateChildSceneNode(id + "_Node");
            node.AttachObject(entity);
            node.SetScale(scale);
            size = entity.BoundingBox.Size * scale;

            Collision collision = CreateCollision();
            body = new Body(gameState.World, collision, bodyType);
            collision.Dispose();
            body.AttachNode(node);
            body.SetPositionOrientation(Vector3.ZERO, Quaternion.IDENTITY);
            body.SetMassMatrix(mass, MomentOfInertia.CalcBoxSolid(mass, size));
            body.MaterialGroupID = gameState.MaterialIDManager.GetMaterialID(materialType);
            body.UserData = this;
        }

        protected Collision CreateCollision()
        {
            World world = gameState.World;
            Vector3 center = entity.BoundingBox.Center * node.GetScale();
            switch (collisionType)
            {
                case CollisionTypes.Cylinder:
                case CollisionTypes.Enemy:
                    return new MogreNewt.CollisionPrimitives.Cylinder(world, size.x / 2, size.y,
                        new Quaternion(new Degree(90), Vector3.UNIT_Z), center);
                case CollisionTypes.Convex:
                    return new MogreNewt.CollisionPrimitives.ConvexHull(world, node);
                default:
                    return new MogreNewt.CollisionPrimitives.Box(world, size, Quaternion.IDENTITY, center);
            }
        }

        public string ID
        {
            get { return id; }
        }

        /// <summary>
        /// Scaled size of the mesh's box until set; the collision shapes are built from it.
        /// </summary>
        public Vector3 Size
        {
            get { return size; }
            set { size = value; }
        }

        public SceneNode Node
        {
            get { return node; }
        }

        public Body Body
        {
            get { return body; }
        }

        public Entity Entity
        {
            get { return entity; }
        }

        public World World
        {
            get { return gameState.World; }
        }

        public Vector3 Position
        {
            get { return body != null ? body.Position : node.Position; }
            set
            {
                if (body != null) body.SetPositionOrientation(value, body.Orientation);
                node.Position = value;
            }
        }

        /// <summary>
        /// Position of the middle of the scaled mesh box (the node's origin may sit at the feet).
        /// </summary>
        public Vector3 PositionBiased
        {
            get { return Position + entity.BoundingBox.Center * Scale; }
            set { Position = value - entity.BoundingBox.Center * Scale; }
        }

        public Quaternion Orientation
        {
            get { return body != null ? body.Orientation : node.Orientation; }
        }

        public Vector3 Scale
        {
            get { return node.GetScale(); }
        }

        /// <summary>
        /// The player entering a sphere around this object (radius: the size's diagonal) fires
        /// its trigger events, leaving it the untrigger events.
        /// </summary>
        public void AddEventSphere()
        {
            gameState.EventManager.AddSphere(id, node, size.Length);
        }

        public void AddTriggerEvent(string eventID, string param)
        {
            gameState.EventManager.AddTriggerEvent(id, eventID, param);
        }

        /// <summary>
        /// Runs the event of that ID when the game state allows it.
        /// </summary>
        public virtual void ProcessEvent(string id, string param)
        {
            if (gameState.CanRunEvent(id))
            {
                gameState.EventManager.RunEvent(id, param);
            }
        }

        /// <summary>
        /// Removes the body, entity and node; safe after the scene was cleared and when run twice.
        /// </summary>
        public virtual void Dispose()
        {
            if (body != null)
            {
                body.Dispose();
                body = null;
            }
            SceneManager sceneMgr = gameState.SceneMgr;
            if (entity != null && sceneMgr != null && sceneMgr.HasEntity(id))
            {
                sceneMgr.DestroyEntity(entity);
            }
            if (node != null && sceneMgr != null && sceneMgr.HasSceneNode(node.Name))
            {
                node.DetachAllObjects();
                sceneMgr.DestroySceneNode(node.Name);
            }
            entity = null;
        }
    }
}
