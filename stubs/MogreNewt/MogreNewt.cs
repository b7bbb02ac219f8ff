// Stand-in for MogreNewt, the .NET wrapper of the Newton physics engine, which is not to be had here.
// Plain physics: the world steps at a fixed TimeStep (force callbacks, gravity, forces to velocity and
// position, Omega to orientation, damping). Shapes are boxes in world axes (a cylinder or a convex hull
// takes the box that holds it). A dynamic body (mass above 0) is pushed out of static ones (mass 0)
// along the axis of least overlap; material pairs with a ContactCallback hear of every overlapping pair
// and may let it pass through by returning 0.
using System;
using System.Collections.Generic;
using Mogre;
using Math = System.Math;

namespace MogreNewt
{
    public delegate void ForceCallbackHandler(Body body);

    public partial class World : IDisposable
    {
        internal List<Body> bodies = new List<Body>();
        internal Dictionary<long, MaterialPair> pairs = new Dictionary<long, MaterialPair>();
        internal int nextMaterialID = 1;
        private float pending;

        public World()
        {
            TimeStep = 1f / 60f;
            Gravity = new Vector3(0, -9.8f, 0);
            DefaultMaterialID = new MaterialID(this, 0);
        }

        public float TimeStep { get; set; }
        public Vector3 Gravity { get; set; }
        public MaterialID DefaultMaterialID { get; private set; }

        public void Update(float elapsed)
        {
            pending += elapsed;
            while (pending >= TimeStep)
            {
                pending -= TimeStep;
                Step(TimeStep);
            }
        }

        private void Step(float dt)
        {
            Body[] all = bodies.ToArray();
            foreach (Body b in all)
            {
                if (!b.disposed && b.Mass > 0)
                    b.Integrate(dt);
            }
            for (int i = 0; i < all.Length; i++)
            {
                for (int j = i + 1; j < all.Length; j++)
                {
                    Body a = all[i], b = all[j];
                    if ((a.Mass > 0 || b.Mass > 0) && !a.disposed && !b.disposed)
                        Collide(a, b);
                }
            }
            foreach (Body b in all)
            {
                if (!b.disposed)
                    b.UpdateNode();
            }
        }

        // Overlap of the two bodies' boxes on each axis, then the offset of a's centre from b's.
        private static float[] Overlap(Body a, Body b)
        {
            Vector3 aMin, aMax, bMin, bMax;
            if (!a.GetBox(out aMin, out aMax) || !b.GetBox(out bMin, out bMax))
                return null;
            Vector3 o = new Vector3(Math.Min(aMax.x, bMax.x) - Math.Max(aMin.x, bMin.x), Math.Min(aMax.y, bMax.y) - Math.Max(aMin.y, bMin.y),
                Math.Min(aMax.z, bMax.z) - Math.Max(aMin.z, bMin.z));
            Vector3 c = (aMin + aMax - bMin - bMax) * 0.5f;
            return new float[] { o.x, o.y, o.z, c.x, c.y, c.z };
        }

        private void Collide(Body a, Body b)
        {
            // Touching counts as a contact, so a body resting on another is reported every step.
            float[] o = Overlap(a, b);
            if (o == null || o[0] < -0.001f || o[1] < -0.001f || o[2] < -0.001f)
                return;
            MaterialPair pair;
            if (pairs.TryGetValue(MaterialPair.Key(a.MaterialGroupID, b.MaterialGroupID), out pair) && pair.callback != null)
            {
                ContactCallback cb = pair.callback;
                bool ordered = a.MaterialGroupID == pair.id0;
                cb.m_body0 = ordered ? a : b;
                cb.m_body1 = ordered ? b : a;
                if (cb.UserBegin() == 0 || cb.UserProcess() == 0)
                    return;
            }
            // Two dynamic bodies pass through each other here, as do two static ones, and only a
            // dynamic-static pair is separated; Newton resolves contacts between any pair that
            // involves a dynamic body.
            if (a.Mass > 0 && b.Mass > 0 || a.disposed || b.disposed)
                return;
            Body moving = a.Mass > 0 ? a : b;
            o = Overlap(moving, moving == a ? b : a);
            if (o == null || o[0] <= 0 || o[1] <= 0 || o[2] <= 0)
                return;
            int axis = o[0] < o[1] ? (o[0] < o[2] ? 0 : 2) : (o[1] < o[2] ? 1 : 2);
            float sign = o[axis + 3] < 0 ? -1 : 1;
            Vector3 dir = axis == 0 ? Vector3.UNIT_X : axis == 1 ? Vector3.UNIT_Y : Vector3.UNIT_Z;
            moving.position = moving.position + dir * (o[axis] * sign);
            float v = axis == 0 ? moving.velocity.x : axis == 1 ? moving.velocity.y : moving.velocity.z;
            if (v * sign < 0)
                moving.velocity = moving.velocity - dir * v;
        }

        public void Dispose()
        {
            foreach (Body b in bodies.ToArray())
                b.Dispose();
            pairs.Clear();
        }
    }

    public partial class MaterialID
    {
        public MaterialID(World world)
            : this(world, world.nextMaterialID++)
        {
        }

        internal MaterialID(World world, int id)
        {
            ID = id;
        }

        public int ID { get; private set; }
    }

    public partial class MaterialPair
    {
        internal MaterialID id0, id1;
        internal ContactCallback callback;

        public MaterialPair(World world, MaterialID mat1, MaterialID mat2)
        {
            id0 = mat1;
            id1 = mat2;
            world.pairs[Key(mat1, mat2)] = this;
        }

        internal static long Key(MaterialID a, MaterialID b)
        {
            int lo = Math.Min(a.ID, b.ID), hi = Math.Max(a.ID, b.ID);
            return ((long)lo << 32) | (uint)hi;
        }

        public int ContinuousCollisionMode { get; private set; }

        public void SetContactCallback(ContactCallback cb)
        {
            callback = cb;
        }

        public void SetContinuousCollisionMode(int state)
        {
            // The mode is only stored, and the stepping never reads it; in Newton the mode turns
            // continuous collision on or off for the pair.
            ContinuousCollisionMode = state;
        }
    }

    /// <summary>
    /// Told of each overlapping pair of bodies whose materials it was set for, once per step.
    /// </summary>
    public partial class ContactCallback
    {
        protected internal Body m_body0;
        protected internal Body m_body1;

        /// <summary>Returning 0 lets the pair pass through in this step.</summary>
        public virtual int UserBegin()
        {
            return 1;
        }

        /// <summary>Returning 0 lets the pair pass through in this step.</summary>
        public virtual int UserProcess()
        {
            return 1;
        }
    }

    /// <summary>
    /// A box in the body's space (centre, half size, orientation); a round one is a cylinder along its X axis.
    /// </summary>
    public partial class Collision : IDisposable
    {
        internal Vector3 offset = Vector3.ZERO;
        internal Quaternion orient = Quaternion.IDENTITY;
        internal Vector3 half = Vector3.ZERO;
        internal bool round, empty;

        /// <summary>
        /// Frees nothing here; MogreNewt's Collision releases its Newton collision object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public partial class Body : IDisposable
    {
        private World world;
        private Collision collision;
        private SceneNode node;
        internal Vector3 position = Vector3.ZERO, velocity = Vector3.ZERO;
        internal Quaternion orientation = Quaternion.IDENTITY;
        private Vector3 force = Vector3.ZERO;
        internal bool disposed;

        public event ForceCallbackHandler ForceCallback;

        public Body(World world, Collision col)
            : this(world, col, 0)
        {
        }

        public Body(World world, Collision col, int bodytype)
        {
            this.world = world;
            collision = col;
            Type = bodytype;
            MaterialGroupID = world.DefaultMaterialID;
            Omega = Vector3.ZERO;
            CenterOfMass = Vector3.ZERO;
            Intertia = Vector3.ZERO;
            LinearDamping = 0.1f;
            AngularDamping = new Vector3(0.1f, 0.1f, 0.1f);
            world.bodies.Add(this);
        }

        public World World { get { return world; } }
        public Collision Collision { get { return collision; } set { collision = value; } }
        /// <summary>
        /// Type, ContinuousCollisionMode and CenterOfMass are kept but never change how a body
        /// moves in this stub.
        /// </summary>
        public int Type { get; private set; }
        public object UserData { get; set; }
        public MaterialID MaterialGroupID { get; set; }
        public int ContinuousCollisionMode { get; set; }
        public bool IsGravityEnabled { get; set; }
        public float Mass { get; private set; }
        public Vector3 Intertia { get; private set; }
        public Vector3 CenterOfMass { get; set; }
        public float LinearDamping { get; set; }
        public Vector3 AngularDamping { get; set; }
        public Vector3 Omega { get; set; }
        public Vector3 Velocity { get { return velocity; } }
        public Vector3 Force { get { return force; } }
        public Vector3 Position { get { return position; } }
        public Quaternion Orientation { get { return orientation; } }

        public void SetVelocity(Vector3 v)
        {
            velocity = v;
        }

        public void SetMassMatrix(float mass, Vector3 inertia)
        {
            Mass = mass;
            Intertia = inertia;
        }

        public void AddForce(Vector3 f)
        {
            force = force + f;
        }

        public void SetPositionOrientation(Vector3 pos, Quaternion orient)
        {
            position = pos;
            orientation = orient;
            UpdateNode();
        }

        public void AttachNode(SceneNode node)
        {
            this.node = node;
        }

        internal void UpdateNode()
        {
            if (node != null)
            {
                node.Position = position;
                node.Orientation = orientation;
            }
        }

        /// <summary>
        /// Inertia and centre of mass are ignored, so forces never make torque and Omega only
        /// decays by damping; Newton uses both to turn the body under applied forces.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (ForceCallback != null)
                ForceCallback(this);
            if (IsGravityEnabled)
                force = force + world.Gravity * Mass;
            velocity = (velocity + force * (dt / Mass)) * Math.Max(0, 1 - LinearDamping * dt);
            position = position + velocity * dt;
            Vector3 w = Omega;
            Vector3 ad = AngularDamping;
            w = new Vector3(w.x * Math.Max(0, 1 - ad.x * dt), w.y * Math.Max(0, 1 - ad.y * dt), w.z * Math.Max(0, 1 - ad.z * dt));
            Omega = w;
            float speed = w.Length;
            if (speed > 0)
            {
                orientation = new Quaternion(new Radian(speed * dt), w / speed) * orientation;
                orientation.Normalise();
            }
            force = Vector3.ZERO;
        }

        /// <summary>The world-axis box that holds the body's shape; false for no shape.</summary>
        internal bool GetBox(out Vector3 min, out Vector3 max)
        {
            min = max = position;
            if (collision == null || collision.empty)
                return false;
            Quaternion r = orientation * collision.orient;
            Vector3 ax = r * Vector3.UNIT_X, ay = r * Vector3.UNIT_Y, az = r * Vector3.UNIT_Z;
            Vector3 h = collision.half;
            Vector3 ext;
            if (collision.round)
                ext = new Vector3(Round(ax.x, h), Round(ax.y, h), Round(ax.z, h));
            else
                ext = new Vector3(Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                    Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                    Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
            Vector3 centre = position + orientation * collision.offset;
            min = centre - ext;
            max = centre + ext;
            return true;
        }

        // Extent along one world axis of a cylinder whose axis has component a there.
        private static float Round(float a, Vector3 half)
        {
            return Math.Abs(a) * half.x + half.y * (float)Math.Sqrt(Math.Max(0, 1 - a * a));
        }

        public void Dispose()
        {
            disposed = true;
            world.bodies.Remove(this);
            node = null;
        }
    }

    public static partial class MomentOfInertia
    {
        public static Vector3 CalcBoxSolid(float mass, Vector3 size)
        {
            float k = mass / 12f;
            return new Vector3(k * (size.y * size.y + size.z * size.z), k * (size.x * size.x + size.z * size.z),
                k * (size.x * size.x + size.y * size.y));
        }
    }

    public partial class BasicRaycastInfo
    {
        public float mDistance;
        public Body mBody;
    }

    /// <summary>
    /// The bodies whose boxes the segment from start to end crosses, nearest first; mDistance is the
    /// fraction of the segment where it enters the box (0 when it starts inside).
    /// </summary>
    public partial class BasicRaycast
    {
        private List<BasicRaycastInfo> hits = new List<BasicRaycastInfo>();

        public BasicRaycast(World world, Vector3 start, Vector3 end)
        {
            float[] s = { start.x, start.y, start.z };
            float[] d = { end.x - start.x, end.y - start.y, end.z - start.z };
            foreach (Body b in world.bodies)
            {
                Vector3 min, max;
                if (!b.GetBox(out min, out max))
                    continue;
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float enter = 0, leave = 1;
                for (int i = 0; i < 3 && enter <= leave; i++)
                {
                    if (d[i] == 0)
                    {
                        if (s[i] < lo[i] || s[i] > hi[i])
                            enter = 2;
                        continue;
                    }
                    float t0 = (lo[i] - s[i]) / d[i], t1 = (hi[i] - s[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t0, t1));
                    leave = Math.Min(leave, Math.Max(t0, t1));
                }
                if (enter <= leave)
                    hits.Add(new BasicRaycastInfo { mBody = b, mDistance = enter });
            }
            hits.Sort(delegate(BasicRaycastInfo x, BasicRaycastInfo y) { return x.mDistance.CompareTo(y.mDistance); });
        }

        public int HitCount { get { return hits.Count; } }

        public BasicRaycastInfo GetInfoAt(int hitnum)
        {
            return hits[hitnum];
        }
    }
}

namespace MogreNewt.CollisionPrimitives
{
    public partial class Box : Collision
    {
        public Box(World world, Vector3 size, Quaternion orient, Vector3 pos)
        {
            half = size * 0.5f;
            this.orient = orient;
            offset = pos;
        }
    }

    /// <summary>A cylinder along its X axis, as Newton makes it.</summary>
    public partial class Cylinder : Collision
    {
        public Cylinder(World world, float radius, float height, Quaternion orient, Vector3 pos)
        {
            half = new Vector3(height / 2, radius, radius);
            round = true;
            this.orient = orient;
            offset = pos;
        }
    }

    /// <summary>The box that holds the entities attached to the node, scaled by the node's scale.</summary>
    public partial class ConvexHull : Collision
    {
        public ConvexHull(World world, SceneNode node)
        {
            Vector3 scale = node.GetScale();
            Vector3 min = Vector3.ZERO, max = Vector3.ZERO;
            bool any = false;
            for (ushort i = 0; i < node.NumAttachedObjects(); i++)
            {
                Entity e = node.GetAttachedObject(i) as Entity;
                if (e == null)
                    continue;
                Vector3 c = e.BoundingBox.Center * scale, h = e.BoundingBox.Size * scale * 0.5f;
                h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
                min = any ? new Vector3(Math.Min(min.x, c.x - h.x), Math.Min(min.y, c.y - h.y), Math.Min(min.z, c.z - h.z)) : c - h;
                max = any ? new Vector3(Math.Max(max.x, c.x + h.x), Math.Max(max.y, c.y + h.y), Math.Max(max.z, c.z + h.z)) : c + h;
                any = true;
            }
            empty = !any;
            offset = (min + max) * 0.5f;
            half = (max - min) * 0.5f;
        }
    }

    public partial class Null : Collision
    {
        public Null(World world)
        {
            empty = true;
        }
    }
}
