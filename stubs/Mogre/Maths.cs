// Stand-in for the maths types of Mogre (the .NET wrapper of the OGRE renderer), which cannot be had
// here. Own code, written from what the project calls; the results are real.
using System;

namespace Mogre
{
    public partial class Math
    {
        public const float PI = (float)System.Math.PI;
        public const float HALF_PI = PI / 2;

        public static float Abs(float v) { return System.Math.Abs(v); }
        public static float Sqrt(float v) { return (float)System.Math.Sqrt(v); }
        public static float Sin(float r) { return (float)System.Math.Sin(r); }
        public static float Cos(float r) { return (float)System.Math.Cos(r); }
        public static Radian ASin(float v) { return new Radian((float)System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, v)))); }
        public static Radian ATan2(float y, float x) { return new Radian((float)System.Math.Atan2(y, x)); }
        public static float DegreesToRadians(float d) { return d * PI / 180f; }
        public static float RadiansToDegrees(float r) { return r * 180f / PI; }
    }

    public partial struct Degree
    {
        private readonly float deg;
        public Degree(float d) { deg = d; }
        public float ValueDegrees { get { return deg; } }
        public float ValueRadians { get { return Math.DegreesToRadians(deg); } }
    }

    public partial struct Radian
    {
        private readonly float rad;
        public Radian(float r) { rad = r; }
        public Radian(Degree d) { rad = d.ValueRadians; }
        public float ValueDegrees { get { return Math.RadiansToDegrees(rad); } }
        public float ValueRadians { get { return rad; } }
        public static implicit operator Radian(Degree d) { return new Radian(d); }
        public static implicit operator float(Radian r) { return r.rad; }
    }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 ZERO = new Vector3(0, 0, 0);
        public static readonly Vector3 UNIT_X = new Vector3(1, 0, 0);
        public static readonly Vector3 UNIT_Y = new Vector3(0, 1, 0);
        public static readonly Vector3 UNIT_Z = new Vector3(0, 0, 1);
        public static readonly Vector3 NEGATIVE_UNIT_Y = new Vector3(0, -1, 0);
        public static readonly Vector3 NEGATIVE_UNIT_Z = new Vector3(0, 0, -1);
        public static readonly Vector3 UNIT_SCALE = new Vector3(1, 1, 1);

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float SquaredLength { get { return x * x + y * y + z * z; } }
        public float Length { get { return Math.Sqrt(SquaredLength); } }
        public bool IsZeroLength { get { return SquaredLength < 1e-12f; } }

        public Vector3 NormalisedCopy
        {
            get { Vector3 v = this; v.Normalise(); return v; }
        }

        public float Normalise()
        {
            float len = Length;
            if (len > 1e-8f)
            {
                x /= len; y /= len; z /= len;
            }
            return len;
        }

        public float DotProduct(Vector3 v) { return x * v.x + y * v.y + z * v.z; }
        public float dotProduct(Vector3 v) { return DotProduct(v); }
        public Vector3 CrossProduct(Vector3 v) { return new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }

        public Quaternion GetRotationTo(Vector3 dest, Vector3 fallbackAxis)
        {
            Vector3 v0 = NormalisedCopy, v1 = dest.NormalisedCopy;
            float d = v0.DotProduct(v1);
            if (d >= 1f)
                return Quaternion.IDENTITY;
            if (d < 1e-6f - 1f)
            {
                Vector3 axis = fallbackAxis;
                if (axis == ZERO)
                {
                    axis = UNIT_X.CrossProduct(v0);
                    if (axis.IsZeroLength)
                        axis = UNIT_Y.CrossProduct(v0);
                    axis.Normalise();
                }
                return new Quaternion(new Radian(Math.PI), axis);
            }
            float s = Math.Sqrt((1 + d) * 2);
            Vector3 c = v0.CrossProduct(v1) / s;
            Quaternion q = new Quaternion(s * 0.5f, c.x, c.y, c.z);
            q.Normalise();
            return q;
        }

        public Quaternion GetRotationTo(Vector3 dest) { return GetRotationTo(dest, ZERO); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator *(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 && (Vector3)o == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public partial struct Quaternion
    {
        public float w, x, y, z;
        public static readonly Quaternion IDENTITY = new Quaternion(1, 0, 0, 0);
        public static readonly Quaternion ZERO = new Quaternion(0, 0, 0, 0);

        public Quaternion(float w, float x, float y, float z) { this.w = w; this.x = x; this.y = y; this.z = z; }

        public Quaternion(Radian angle, Vector3 axis)
        {
            float half = angle.ValueRadians * 0.5f, s = Math.Sin(half);
            w = Math.Cos(half); x = s * axis.x; y = s * axis.y; z = s * axis.z;
        }

        public Vector3 YAxis { get { return this * Vector3.UNIT_Y; } }
        public Vector3 ZAxis { get { return this * Vector3.UNIT_Z; } }
        private float Norm { get { return w * w + x * x + y * y + z * z; } }

        public float Normalise()
        {
            float len = Math.Sqrt(Norm);
            if (len > 0)
            {
                w /= len; x /= len; y /= len; z /= len;
            }
            return len;
        }

        public Quaternion Inverse()
        {
            float n = Norm;
            return n > 0 ? new Quaternion(w / n, -x / n, -y / n, -z / n) : ZERO;
        }

        public Matrix3 ToRotationMatrix()
        {
            float tx = x + x, ty = y + y, tz = z + z;
            float twx = tx * w, twy = ty * w, twz = tz * w;
            float txx = tx * x, txy = ty * x, txz = tz * x;
            float tyy = ty * y, tyz = tz * y, tzz = tz * z;
            return new Matrix3(
                1 - (tyy + tzz), txy - twz, txz + twy,
                txy + twz, 1 - (txx + tzz), tyz - twx,
                txz - twy, tyz + twx, 1 - (txx + tyy));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 qv = new Vector3(q.x, q.y, q.z);
            Vector3 uv = qv.CrossProduct(v), uuv = qv.CrossProduct(uv);
            return v + uv * (2 * q.w) + uuv * 2;
        }
    }

    public partial class Matrix3
    {
        private readonly float[,] m = new float[3, 3];

        public Matrix3() { }

        public Matrix3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
        {
            m[0, 0] = m00; m[0, 1] = m01; m[0, 2] = m02;
            m[1, 0] = m10; m[1, 1] = m11; m[1, 2] = m12;
            m[2, 0] = m20; m[2, 1] = m21; m[2, 2] = m22;
        }

        public float this[int row, int col] { get { return m[row, col]; } set { m[row, col] = value; } }

        /// <summary>
        /// Splits the rotation into angles about X, then Y, then Z (matrix = Rx * Ry * Rz). The first out
        /// parameter is the angle about X, the second about Y, the third about Z. False when the solution is
        /// not unique (Y at +-90 degrees).
        /// </summary>
        public bool ToEulerAnglesXYZ(out Radian yaw, out Radian pitch, out Radian roll)
        {
            pitch = Math.ASin(m[0, 2]);
            if (pitch.ValueRadians < Math.HALF_PI && pitch.ValueRadians > -Math.HALF_PI)
            {
                yaw = Math.ATan2(-m[1, 2], m[2, 2]);
                roll = Math.ATan2(-m[0, 1], m[0, 0]);
                return true;
            }
            roll = new Radian(0);
            float rmy = Math.ATan2(m[1, 0], m[1, 1]);
            yaw = new Radian(pitch.ValueRadians > 0 ? rmy : -rmy);
            return false;
        }
    }

    public partial struct ColourValue
    {
        public float r, g, b, a;
        public static readonly ColourValue White = new ColourValue(1, 1, 1);
        public static readonly ColourValue Black = new ColourValue(0, 0, 0);

        public ColourValue(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public ColourValue(float r, float g, float b) : this(r, g, b, 1f) { }
    }

    public partial class AxisAlignedBox
    {
        public Vector3 Minimum { get; set; }
        public Vector3 Maximum { get; set; }

        /// <summary>
        /// In OGRE this constructor makes a null box, which no ray intersects; here it is a
        /// zero-size box at the origin, so Ray.Intersects treats it as a point: a ray from (0,0,-5)
        /// along +Z passes the X and Y checks at 0 and gets t1 = t2 = 5, a hit at distance 5.
        /// </summary>
        public AxisAlignedBox() { }
        public AxisAlignedBox(Vector3 min, Vector3 max) { Minimum = min; Maximum = max; }
        public AxisAlignedBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
            : this(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ)) { }

        public Vector3 Size { get { return Maximum - Minimum; } }
        public Vector3 Center { get { return (Maximum + Minimum) * 0.5f; } }

    }

    public partial struct Ray
    {
        public Vector3 Origin;
        public Vector3 Direction;

        public Ray(Vector3 origin, Vector3 direction) { Origin = origin; Direction = direction; }

        public Vector3 GetPoint(float t) { return Origin + Direction * t; }

        /// <summary>
        /// True when the ray crosses the box; distance is the ray parameter where it enters (0 when the
        /// origin is inside).
        /// </summary>
        public bool Intersects(AxisAlignedBox box, out float distance)
        {
            float tmin = 0, tmax = float.MaxValue;
            float[] o = { Origin.x, Origin.y, Origin.z }, d = { Direction.x, Direction.y, Direction.z };
            float[] lo = { box.Minimum.x, box.Minimum.y, box.Minimum.z }, hi = { box.Maximum.x, box.Maximum.y, box.Maximum.z };
            distance = 0;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tmin = System.Math.Max(tmin, System.Math.Min(t1, t2));
                tmax = System.Math.Min(tmax, System.Math.Max(t1, t2));
                if (tmin > tmax)
                    return false;
            }
            distance = tmin;
            return true;
        }
    }
}
