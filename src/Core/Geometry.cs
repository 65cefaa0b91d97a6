using System;
using System.Collections.Generic;
using System.Globalization;

namespace LeMatrix.Core
{
    /// <summary>
    /// A point or direction in double precision, with Unity's axes (left-handed, y up).
    /// </summary>
    public struct V3
    {
        public double X, Y, Z;

        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static readonly V3 Zero = new V3(0, 0, 0);
        public static readonly V3 One = new V3(1, 1, 1);

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator -(V3 a) { return new V3(-a.X, -a.Y, -a.Z); }
        public static V3 operator *(V3 a, double k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
        public static V3 operator *(double k, V3 a) { return a * k; }

        public static double Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static double Distance(V3 a, V3 b) { return (a - b).Length; }
        /// <summary>Per-axis product, as a scale applies to a point.</summary>
        public static V3 Mul(V3 a, V3 b) { return new V3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }

        public double Length { get { return Math.Sqrt(Dot(this, this)); } }
        /// <summary>A zero vector stays zero.</summary>
        public V3 Normalized { get { double l = Length; return l < 1e-12 ? Zero : this * (1.0 / l); } }

        public static bool SameScale(V3 a, V3 b, double tol)
        {
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Z - b.Z) <= tol;
        }
        public static bool AllPositive(V3 a, double tol) { return a.X > tol && a.Y > tol && a.Z > tol; }
        public static bool IsOne(V3 a, double tol) { return SameScale(a, One, tol); }

        public override string ToString()
        {
            return X.ToString("0.###", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.###", CultureInfo.InvariantCulture)
                   + ", " + Z.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// An axis-aligned box. The default value is an empty box at the origin.
    /// </summary>
    public struct Box
    {
        public V3 Min, Max;

        public Box(V3 min, V3 max) { Min = min; Max = max; }

        public V3 Center { get { return (Min + Max) * 0.5; } }

        public bool Contains(V3 p, double pad = 0)
        {
            return p.X >= Min.X - pad && p.X <= Max.X + pad && p.Y >= Min.Y - pad && p.Y <= Max.Y + pad
                   && p.Z >= Min.Z - pad && p.Z <= Max.Z + pad;
        }

        /// <summary>True when b lies inside this box grown by tol on every side.</summary>
        public bool ContainsBox(Box b, double tol) { return Contains(b.Min, tol) && Contains(b.Max, tol); }

        /// <summary>True when the boxes overlap by more than threshold on every axis, so faces
        /// that only touch don't count.</summary>
        public static bool Overlapping(Box a, Box b, double threshold)
        {
            return Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > threshold
                   && Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > threshold
                   && Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > threshold;
        }

        public static Box Union(Box a, Box b)
        {
            return new Box(new V3(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                           new V3(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }

        public Box Expanded(double d) { return new Box(Min - new V3(d, d, d), Max + new V3(d, d, d)); }

        /// <summary>Whether the box's footprint meets the rectangle; edges that touch count.</summary>
        public bool OverlapsXZ(double minX, double maxX, double minZ, double maxZ)
        {
            return Min.X <= maxX && Max.X >= minX && Min.Z <= maxZ && Max.Z >= minZ;
        }

        /// <summary>The axis-aligned hull of the points.</summary>
        internal static Box Hull(IEnumerable<V3> points)
        {
            var min = new V3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new V3(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points)
            {
                min = new V3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = new V3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
            return new Box(min, max);
        }

        internal IEnumerable<V3> Corners()
        {
            for (int i = 0; i < 8; i++) yield return RoomMarks.Corner(this, i);
        }
    }

    /// <summary>
    /// A world position and rotation (unit quaternion), without scale.
    /// </summary>
    public struct Frame
    {
        public V3 Pos;
        public double Qx, Qy, Qz, Qw;

        public static readonly Frame Identity = new Frame { Qw = 1 };

        public static Frame FromQuaternion(V3 pos, double x, double y, double z, double w)
        {
            double n = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (n < 1e-12) return new Frame { Pos = pos, Qw = 1 };
            return new Frame { Pos = pos, Qx = x / n, Qy = y / n, Qz = z / n, Qw = w / n };
        }

        /// <summary>v turned by the quaternion (x, y, z, w).</summary>
        internal static V3 Rotate(double x, double y, double z, double w, V3 v)
        {
            var q = new V3(x, y, z);
            var t = V3.Cross(q, v) * 2.0;
            return v + t * w + V3.Cross(q, t);
        }

        public V3 ToLocal(V3 world) { return Rotate(-Qx, -Qy, -Qz, Qw, world - Pos); }
        public V3 ToWorld(V3 local) { return Pos + Rotate(Qx, Qy, Qz, Qw, local); }

        /// <summary>The world axis-aligned hull of a box given in this frame.</summary>
        public Box ToWorldAabb(Box local)
        {
            var corners = new List<V3>();
            foreach (var c in local.Corners()) corners.Add(ToWorld(c));
            return Box.Hull(corners);
        }

        /// <summary>Angle in degrees between the frame's up axis and world up.</summary>
        public double TiltDegrees()
        {
            var up = Rotate(Qx, Qy, Qz, Qw, new V3(0, 1, 0));
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, up.Y))) * 180.0 / Math.PI;
        }
    }

    /// <summary>Points p with Dot(Normal, p) + D >= 0 are on the plane's inner side.</summary>
    public struct Plane
    {
        public V3 Normal;
        public double D;

        public Plane(V3 normal, double d) { Normal = normal; D = d; }

        public double Side(V3 p) { return V3.Dot(Normal, p) + D; }
    }

    public static class Poly
    {
        /// <summary>The convex polygon cut to the plane's non-negative side (within eps).</summary>
        public static List<V3> Clip(List<V3> poly, Plane pl, double eps)
        {
            var result = new List<V3>();
            for (int i = 0; i < poly.Count; i++)
            {
                V3 a = poly[i], b = poly[(i + 1) % poly.Count];
                double sa = pl.Side(a), sb = pl.Side(b);
                if (sa >= -eps) result.Add(a);
                // An edge that crosses the plane adds the crossing point.
                if ((sa >= -eps) != (sb >= -eps)) result.Add(a + (b - a) * (sa / (sa - sb)));
            }
            return result;
        }
    }

    /// <summary>
    /// Turns in degrees about +y, Unity's way round: yaw 90 turns +z onto +x.
    /// </summary>
    public static class Yaw
    {
        public static double Heading(V3 fwd) { return Math.Atan2(fwd.X, fwd.Z) * 180.0 / Math.PI; }

        /// <summary>a - b wrapped into [-180, 180).</summary>
        public static double Diff(double a, double b)
        {
            double d = (a - b) % 360.0;
            if (d < -180.0) d += 360.0;
            if (d >= 180.0) d -= 360.0;
            return d;
        }

        public static V3 Rotate(V3 v, double yaw)
        {
            double r = yaw * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            return new V3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        }

        /// <summary>Snaps yaw to the root yaw plus a multiple of 90, in [0, 360), when it lies
        /// within tol degrees of one.</summary>
        public static bool SnapTo90(double yaw, double rootYaw, double tol, out double snapped)
        {
            double rel = Diff(yaw, rootYaw);
            double k = Math.Round(rel / 90.0);
            snapped = 0;
            if (Math.Abs(rel - k * 90.0) > tol) return false;
            snapped = (rootYaw + k * 90.0) % 360.0;
            if (snapped < 0) snapped += 360.0;
            return true;
        }

        /// <summary>Scale, then yaw, then position.</summary>
        public static V3 PlacePoint(V3 p, V3 scale, double yaw, V3 pos) { return pos + Rotate(V3.Mul(p, scale), yaw); }

        /// <summary>The axis-aligned hull of the placed box.</summary>
        public static Box PlaceBox(Box b, V3 scale, double yaw, V3 pos)
        {
            var corners = new List<V3>();
            foreach (var c in b.Corners()) corners.Add(PlacePoint(c, scale, yaw, pos));
            return Box.Hull(corners);
        }
    }

    /// <summary>Rotations given as quaternions (x, y, z, w).</summary>
    public static class Tilt
    {
        /// <summary>The rotation b as seen from a: conj(a) * b.</summary>
        public static void Relative(double ax, double ay, double az, double aw,
                                    double bx, double by, double bz, double bw,
                                    out double rx, out double ry, out double rz, out double rw)
        {
            ax = -ax; ay = -ay; az = -az;
            rw = aw * bw - ax * bx - ay * by - az * bz;
            rx = aw * bx + ax * bw + ay * bz - az * by;
            ry = aw * by - ax * bz + ay * bw + az * bx;
            rz = aw * bz + ax * by - ay * bx + az * bw;
        }

        /// <summary>True when the rotation keeps up within tolDeg degrees; yaw is where it turns +z.</summary>
        public static bool YawOnly(double x, double y, double z, double w, double tolDeg, out double yaw)
        {
            var f = Frame.FromQuaternion(V3.Zero, x, y, z, w);
            yaw = Yaw.Heading(Frame.Rotate(f.Qx, f.Qy, f.Qz, f.Qw, new V3(0, 0, 1)));
            return f.TiltDegrees() <= tolDeg;
        }
    }
}
