// Stand-in for Mogre's scene side (the OGRE renderer's .NET wrapper cannot be had here): scene managers
// with nodes, entities, cameras, lights, particle systems, manual objects and ray queries, all by unique
// name. Meshes are blank placeholder files, so every entity has the same fixed bounding box and every
// animation name asked of it exists.
using System.Collections.Generic;
using System.Linq;

namespace Mogre
{
    public enum SceneType { ST_GENERIC = 1 }
    public enum ShadowTechnique { SHADOWTYPE_NONE, SHADOWTYPE_STENCIL_MODULATIVE, SHADOWTYPE_STENCIL_ADDITIVE }
    public enum PolygonMode { PM_POINTS = 1, PM_WIREFRAME = 2, PM_SOLID = 3 }

    public partial class RenderOperation
    {
        public enum OperationTypes { OT_LINE_LIST = 2, OT_TRIANGLE_STRIP = 5 }
    }

    public partial class SceneManager
    {
        private readonly Dictionary<string, SceneNode> nodes = new Dictionary<string, SceneNode>();
        private readonly Dictionary<string, Entity> entities = new Dictionary<string, Entity>();
        private readonly Dictionary<string, Camera> cameras = new Dictionary<string, Camera>();
        private readonly Dictionary<string, Light> lights = new Dictionary<string, Light>();
        private readonly Dictionary<string, ParticleSystem> particles = new Dictionary<string, ParticleSystem>();
        private readonly Dictionary<string, ManualObject> manuals = new Dictionary<string, ManualObject>();
        private int unnamed;

        internal SceneManager(string name)
        {
            Name = name;
            RootSceneNode = new SceneNode(this, "Ogre/SceneRoot");
            AmbientLight = ColourValue.Black;
        }

        public string Name { get; private set; }
        public SceneNode RootSceneNode { get; private set; }
        public ShadowTechnique ShadowTechnique { get; set; }
        public ColourValue ShadowColour { get; set; }
        public ColourValue AmbientLight { get; set; }
        public bool ShowBoundingBoxes { get; set; }
        public string SkyBoxMaterial { get; private set; }
        public IEnumerable<Entity> Entities { get { return entities.Values; } }

        public Entity CreateEntity(string entityName, string meshName)
        {
            OgreException.CheckUnique(entities, entityName, "entity");
            ResourceGroupManager.Singleton.FindFile(meshName, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME);
            return OgreException.Add(entities, entityName, new Entity(entityName), "entity");
        }

        public Entity GetEntity(string name) { return OgreException.Find(entities, name, "entity"); }
        public bool HasEntity(string name) { return name != null && entities.ContainsKey(name); }
        public void DestroyEntity(Entity ent) { DestroyEntity(ent.Name); }

        public void DestroyEntity(string name) { Detach(OgreException.Find(entities, name, "entity")); entities.Remove(name); }

        public SceneNode CreateSceneNode(string name) { return OgreException.Add(nodes, name, new SceneNode(this, name), "scene node"); }
        public SceneNode CreateSceneNode() { return CreateSceneNode("Unnamed_" + ++unnamed); }
        public SceneNode GetSceneNode(string name) { return OgreException.Find(nodes, name, "scene node"); }
        public bool HasSceneNode(string name) { return name != null && nodes.ContainsKey(name); }

        /// <summary>Takes the node out of the tree, detaching its objects; its children lose their parent.</summary>
        public void DestroySceneNode(string name)
        {
            SceneNode n = OgreException.Find(nodes, name, "scene node");
            nodes.Remove(name);
            if (n.Parent != null)
                n.Parent.RemoveChild(n);
            n.DetachAllObjects();
            foreach (SceneNode c in n.Children.ToList())
                n.RemoveChild(c);
        }

        public void DestroySceneNode(SceneNode node) { DestroySceneNode(node.Name); }

        public Camera CreateCamera(string name) { return OgreException.Add(cameras, name, new Camera(name, this), "camera"); }
        public bool HasCamera(string name) { return name != null && cameras.ContainsKey(name); }
        public void DestroyCamera(Camera cam) { Detach(OgreException.Find(cameras, cam.Name, "camera")); cameras.Remove(cam.Name); }

        public Light CreateLight(string name) { return OgreException.Add(lights, name, new Light(name), "light"); }
        public void DestroyLight(string name) { Detach(OgreException.Find(lights, name, "light")); lights.Remove(name); }

        /// <summary>The template must be declared in a .particle script of an initialised group.</summary>
        public ParticleSystem CreateParticleSystem(string name, string templateName)
        {
            OgreException.CheckUnique(particles, name, "particle system");
            int[] t;
            if (!ResourceGroupManager.Singleton.ParticleTemplates.TryGetValue(templateName ?? "", out t))
                OgreException.Throw("Cannot find required template '" + templateName + "'");
            return OgreException.Add(particles, name, new ParticleSystem(name, templateName, t[0], t[1]), "particle system");
        }

        public void DestroyParticleSystem(string name) { Detach(OgreException.Find(particles, name, "particle system")); particles.Remove(name); }

        public ManualObject CreateManualObject(string name) { return OgreException.Add(manuals, name, new ManualObject(name), "manual object"); }

        public RaySceneQuery CreateRayQuery(Ray ray) { return new RaySceneQuery(this, ray); }

        /// <summary>The stand-in keeps no list of its queries, so there is nothing to free.</summary>
        public void DestroyQuery(RaySceneQuery query) { }

        /// <summary>Throws when the material isn't declared, as OGRE does.</summary>
        public void SetSkyBox(bool enable, string materialName, float distance, bool drawFirst)
        {
            if (enable && MaterialManager.Singleton.GetByName(materialName) == null)
                OgreException.Throw("Sky box material '" + materialName + "' not found.");
            SkyBoxMaterial = enable ? materialName : null;
        }

        /// <summary>Destroys every node but the root, every entity, light, particle system and manual object; cameras stay.</summary>
        public void ClearScene()
        {
            foreach (string n in nodes.Keys.ToList())
                DestroySceneNode(n);
            RootSceneNode.DetachAllObjects();
            entities.Clear();
            lights.Clear();
            particles.Clear();
            manuals.Clear();
        }

        private static void Detach(MovableObject o)
        {
            if (o.ParentSceneNode != null)
                o.ParentSceneNode.DetachObject(o);
        }
    }

    public partial class SceneNode
    {
        private readonly List<MovableObject> objects = new List<MovableObject>();
        internal readonly List<SceneNode> Children = new List<SceneNode>();
        private Vector3 scale = Vector3.UNIT_SCALE;

        internal SceneNode(SceneManager creator, string name)
        {
            Creator = creator;
            Name = name;
            Orientation = Quaternion.IDENTITY;
        }

        public string Name { get; private set; }
        public SceneManager Creator { get; private set; }
        public SceneNode Parent { get; private set; }
        public Vector3 Position { get; set; }
        public Quaternion Orientation { get; set; }

        public bool IsInSceneGraph
        {
            get
            {
                SceneNode n = this;
                while (n.Parent != null)
                    n = n.Parent;
                return n == Creator.RootSceneNode;
            }
        }

        public void SetScale(Vector3 s) { scale = s; }
        public void SetScale(float x, float y, float z) { scale = new Vector3(x, y, z); }
        public Vector3 GetScale() { return scale; }
        public void Scale(Vector3 s) { scale = scale * s; }
        public void Yaw(Radian angle) { Orientation = Orientation * new Quaternion(angle, Vector3.UNIT_Y); }

        public Quaternion _getDerivedOrientation() { return Parent == null ? Orientation : Parent._getDerivedOrientation() * Orientation; }
        public Vector3 _getDerivedScale() { return Parent == null ? scale : Parent._getDerivedScale() * scale; }
        public Vector3 _getDerivedPosition() { return Parent == null ? Position : Parent.ToWorld(Position); }

        internal Vector3 ToWorld(Vector3 local) { return _getDerivedOrientation() * (_getDerivedScale() * local) + _getDerivedPosition(); }

        public SceneNode CreateChildSceneNode(string name, Vector3 translate)
        {
            SceneNode n = Creator.CreateSceneNode(name);
            n.Position = translate;
            AddChild(n);
            return n;
        }

        public SceneNode CreateChildSceneNode(string name) { return CreateChildSceneNode(name, Vector3.ZERO); }

        public SceneNode CreateChildSceneNode()
        {
            SceneNode n = Creator.CreateSceneNode();
            AddChild(n);
            return n;
        }

        public void AddChild(SceneNode child)
        {
            if (child.Parent != null)
                OgreException.Throw("Node '" + child.Name + "' already was a child of '" + child.Parent.Name + "'.");
            Children.Add(child);
            child.Parent = this;
        }

        public void RemoveChild(SceneNode child)
        {
            if (Children.Remove(child))
                child.Parent = null;
        }

        public void AttachObject(MovableObject obj)
        {
            if (obj.ParentSceneNode != null)
                OgreException.Throw("Object '" + obj.Name + "' already attached to a SceneNode.");
            objects.Add(obj);
            obj.ParentSceneNode = this;
        }

        public void DetachObject(MovableObject obj)
        {
            if (!objects.Remove(obj))
                OgreException.Throw("Object '" + obj.Name + "' is not attached to node '" + Name + "'.");
            obj.ParentSceneNode = null;
        }

        public void DetachAllObjects()
        {
            foreach (MovableObject o in objects)
                o.ParentSceneNode = null;
            objects.Clear();
        }

        public ushort NumAttachedObjects() { return (ushort)objects.Count; }

        public MovableObject GetAttachedObject(ushort index)
        {
            if (index >= objects.Count)
                OgreException.Throw("Object index out of bounds.");
            return objects[index];
        }

        public void SetVisible(bool visible, bool cascade)
        {
            foreach (MovableObject o in objects)
                o.Visible = visible;
            if (cascade)
            {
                foreach (SceneNode c in Children)
                    c.SetVisible(visible, true);
            }
        }

        public void SetVisible(bool visible) { SetVisible(visible, true); }
    }

    public abstract partial class MovableObject
    {
        protected MovableObject(string name)
        {
            Name = name;
            Visible = true;
            CastShadows = true;
        }

        public string Name { get; private set; }
        public abstract string MovableType { get; }
        public SceneNode ParentSceneNode { get; internal set; }
        public bool Visible { get; set; }
        public bool CastShadows { get; set; }
        public bool IsInScene { get { return ParentSceneNode != null && ParentSceneNode.IsInSceneGraph; } }
    }

    public partial class AnimationState
    {
        private float time;

        internal AnimationState(string name)
        {
            AnimationName = name;
            Loop = true;
            Weight = 1;
            Length = 1;
        }

        public string AnimationName { get; private set; }
        public bool Loop { get; set; }
        public bool Enabled { get; set; }
        public float Weight { get; set; }
        /// <summary>
        /// Every state is one unit long in this stub, whatever its name; in OGRE the length comes
        /// from the named animation in the skeleton or mesh.
        /// </summary>
        public float Length { get; private set; }

        /// <summary>Wraps into [0, Length) when looping, else clamps to [0, Length].</summary>
        public float TimePosition
        {
            get { return time; }
            set
            {
                if (Loop)
                {
                    time = value % Length;
                    if (time < 0)
                        time += Length;
                }
                else
                    time = System.Math.Max(0, System.Math.Min(Length, value));
            }
        }

        public void AddTime(float offset) { TimePosition = time + offset; }
    }

    public partial class AnimationStateSet
    {
        internal readonly Dictionary<string, AnimationState> States = new Dictionary<string, AnimationState>();

        /// <summary>
        /// An unknown name makes and keeps a new state here, so no lookup ever fails. OGRE's
        /// AnimationStateSet throws an item identity exception for a name it does not hold.
        /// </summary>
        public AnimationState GetAnimationState(string name)
        {
            AnimationState s;
            if (!States.TryGetValue(name, out s))
                States[name] = s = new AnimationState(name);
            return s;
        }
    }

    public partial class Entity : MovableObject
    {
        private readonly AnimationStateSet animations = new AnimationStateSet();

        internal Entity(string name) : base(name) { }

        public override string MovableType { get { return "Entity"; } }
        public string MaterialName { get; private set; }
        public AnimationStateSet AllAnimationStates { get { return animations; } }

        /// <summary>
        /// OGRE returns the bounds of the loaded mesh; this stub returns the same two-unit cube for
        /// every entity.
        /// </summary>
        public AxisAlignedBox BoundingBox { get { return new AxisAlignedBox(-1, -1, -1, 1, 1, 1); } }

        /// <summary>
        /// The name is stored without any lookup, so an undeclared material is neither reported nor
        /// replaced here.
        /// </summary>
        public void SetMaterialName(string name) { MaterialName = name; }

        public AnimationState GetAnimationState(string name) { return animations.GetAnimationState(name); }

        /// <summary>The fixed box scaled by the node's scale and moved to its position (rotation ignored).</summary>
        public AxisAlignedBox GetWorldBoundingBox(bool derive)
        {
            AxisAlignedBox b = BoundingBox;
            if (ParentSceneNode == null)
                return b;
            Vector3 s = ParentSceneNode._getDerivedScale(), p = ParentSceneNode._getDerivedPosition();
            s = new Vector3(System.Math.Abs(s.x), System.Math.Abs(s.y), System.Math.Abs(s.z));
            return new AxisAlignedBox(p + b.Minimum * s, p + b.Maximum * s);
        }

        public AxisAlignedBox GetWorldBoundingBox() { return GetWorldBoundingBox(false); }
    }

    public partial class Camera : MovableObject
    {
        private float aspect = 4f / 3f;

        internal Camera(string name, SceneManager sm) : base(name)
        {
            SceneManager = sm;
            Orientation = Quaternion.IDENTITY;
            NearClipDistance = 100;
            FarClipDistance = 100000;
            FOVy = new Radian(Math.PI / 4);
            PolygonMode = PolygonMode.PM_SOLID;
        }

        public override string MovableType { get { return "Camera"; } }
        public SceneManager SceneManager { get; private set; }
        public Viewport Viewport { get; internal set; }
        public Vector3 Position { get; set; }
        public Quaternion Orientation { get; set; }
        public float NearClipDistance { get; set; }
        public float FarClipDistance { get; set; }
        public bool AutoAspectRatio { get; set; }
        public Radian FOVy { get; set; }
        public PolygonMode PolygonMode { get; set; }

        public float AspectRatio
        {
            get { return AutoAspectRatio && Viewport != null && Viewport.ActualHeight > 0 ? (float)Viewport.ActualWidth / Viewport.ActualHeight : aspect; }
            set { aspect = value; }
        }

        public Quaternion DerivedOrientation
        {
            get { return ParentSceneNode == null ? Orientation : ParentSceneNode._getDerivedOrientation() * Orientation; }
        }

        public Vector3 DerivedPosition { get { return ParentSceneNode == null ? Position : ParentSceneNode.ToWorld(Position); } }

        /// <summary>The local -Z axis; setting it keeps the camera upright (yaw fixed to Y).</summary>
        public Vector3 Direction
        {
            get { return Orientation * Vector3.NEGATIVE_UNIT_Z; }
            set
            {
                if (value.IsZeroLength)
                    return;
                Radian yaw = Math.ATan2(-value.x, -value.z), pitch = Math.ATan2(value.y, Math.Sqrt(value.x * value.x + value.z * value.z));
                Quaternion world = new Quaternion(yaw, Vector3.UNIT_Y) * new Quaternion(pitch, Vector3.UNIT_X);
                Orientation = ParentSceneNode == null ? world : ParentSceneNode._getDerivedOrientation().Inverse() * world;
            }
        }

        public void SetPosition(float x, float y, float z) { Position = new Vector3(x, y, z); }
        public void LookAt(Vector3 target) { Direction = target - DerivedPosition; }

        /// <summary>The ray from the near plane through the viewport point (x, y in 0..1, top-left origin).</summary>
        public Ray GetCameraToViewportRay(float screenX, float screenY)
        {
            float t = (float)System.Math.Tan(FOVy.ValueRadians / 2);
            Vector3 d = new Vector3((2 * screenX - 1) * t * AspectRatio, (1 - 2 * screenY) * t, -1);
            Quaternion q = DerivedOrientation;
            return new Ray(DerivedPosition + q * (d * NearClipDistance), (q * d).NormalisedCopy);
        }

        /// <summary>
        /// Projects a world point into viewport coordinates (0..1, top-left origin); false when the point
        /// is not in front of the camera.
        /// </summary>
        public bool ProjectPoint(Vector3 world, out float x, out float y)
        {
            Vector3 v = DerivedOrientation.Inverse() * (world - DerivedPosition);
            x = y = 0;
            if (v.z > -1e-4f)
                return false;
            float t = (float)System.Math.Tan(FOVy.ValueRadians / 2);
            x = (v.x / (-v.z * t * AspectRatio) + 1) / 2;
            y = (1 - v.y / (-v.z * t)) / 2;
            return true;
        }
    }

    public partial class Light : MovableObject
    {
        public enum LightTypes { LT_POINT, LT_DIRECTIONAL, LT_SPOTLIGHT }

        internal Light(string name) : base(name) { DiffuseColour = ColourValue.White; }

        public override string MovableType { get { return "Light"; } }
        public LightTypes Type { get; set; }
        public Vector3 Position { get; set; }
        public ColourValue DiffuseColour { get; set; }
        public ColourValue SpecularColour { get; set; }

        public void SetPosition(float x, float y, float z) { Position = new Vector3(x, y, z); }
    }

    public partial class ParticleEmitter
    {
        public float EmissionRate { get; set; }
        public float ParticleVelocity { get; set; }
        public Vector3 Direction { get; set; }
    }

    public partial class ParticleAffector
    {
        internal readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();

        /// <summary>
        /// Every name is stored and true is returned. OGRE's StringInterface returns false for a
        /// parameter the affector does not define, and stores nothing.
        /// </summary>
        public bool SetParameter(string name, string value)
        {
            Parameters[name] = value;
            return true;
        }

    }

    public partial class ParticleSystem : MovableObject
    {
        private readonly ParticleEmitter[] emitters;
        private readonly ParticleAffector[] affectors;

        internal ParticleSystem(string name, string templateName, int numEmitters, int numAffectors) : base(name)
        {
            TemplateName = templateName;
            // Only the emitter and affector counts come from the template. The emitters get
            // default fields instead of the rates, velocities and directions OGRE would read from
            // the script.
            emitters = Enumerable.Range(0, numEmitters).Select(i => new ParticleEmitter { Direction = Vector3.UNIT_X }).ToArray();
            affectors = Enumerable.Range(0, numAffectors).Select(i => new ParticleAffector()).ToArray();
            DefaultWidth = DefaultHeight = 10;
        }

        public override string MovableType { get { return "ParticleSystem"; } }
        public string TemplateName { get; private set; }
        public float DefaultWidth { get; set; }
        public float DefaultHeight { get; set; }

        public ParticleEmitter GetEmitter(ushort index)
        {
            if (index >= emitters.Length)
                OgreException.Throw("Emitter index out of bounds in ParticleSystem '" + Name + "'.");
            return emitters[index];
        }

        public ParticleAffector GetAffector(ushort index)
        {
            if (index >= affectors.Length)
                OgreException.Throw("Affector index out of bounds in ParticleSystem '" + Name + "'.");
            return affectors[index];
        }
    }

    public partial class ManualObject : MovableObject
    {
        private bool building;

        internal ManualObject(string name) : base(name) { }

        public override string MovableType { get { return "ManualObject"; } }
        public int VertexCount { get; private set; }

        /// <summary>
        /// The material and operation type are ignored, and no geometry is built; only the
        /// begin/end pairing is checked. OGRE records each section with its material and operation
        /// type.
        /// </summary>
        public void Begin(string materialName, RenderOperation.OperationTypes opType)
        {
            if (building)
                OgreException.Throw("You cannot call begin() again until after you call end()");
            building = true;
        }

        public void Position(Vector3 pos)
        {
            if (!building)
                OgreException.Throw("You must call begin() before this method");
            // Only the vertex count moves; the position itself is dropped, where OGRE stores it in
            // the section's vertex data.
            VertexCount++;
        }

        public void End()
        {
            if (!building)
                OgreException.Throw("You cannot call end() until after you call begin()");
            building = false;
        }

        public void Clear() { building = false; VertexCount = 0; }
    }

    public partial class RaySceneQueryResultEntry
    {
        public float distance;
        public MovableObject movable;
    }

    public partial class RaySceneQueryResult : List<RaySceneQueryResultEntry>
    {
    }

    public partial class RaySceneQuery
    {
        private readonly SceneManager creator;

        internal RaySceneQuery(SceneManager creator, Ray ray)
        {
            this.creator = creator;
            Ray = ray;
        }

        public Ray Ray { get; set; }

        /// <summary>The entities in the scene whose world boxes the ray crosses, nearest first.</summary>
        public RaySceneQueryResult Execute()
        {
            RaySceneQueryResult result = new RaySceneQueryResult();
            foreach (Entity e in creator.Entities.Where(en => en.IsInScene))
            {
                float d;
                if (Ray.Intersects(e.GetWorldBoundingBox(), out d))
                    result.Add(new RaySceneQueryResultEntry { distance = d, movable = e });
            }
            result.Sort((a, b) => a.distance.CompareTo(b.distance));
            return result;
        }
    }
}
