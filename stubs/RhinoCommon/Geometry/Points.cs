// Part of the stand-in for the CAD host's API (RhinoCommon): points and vectors.
using System.Runtime.InteropServices;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        /// <summary>
        /// X, Y and Z are public fields in this stub, while RhinoCommon's Point3d exposes them as
        /// properties.
        /// </summary>
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

        /// <summary>The marker of a point that has no value.</summary>
        public static Point3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public static Point3d Origin => new(0, 0, 0);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static implicit operator Point3d(Point3f p) => new(p);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    /// <summary>Three floats x, y, z: code reinterprets bytes as Point3f[].</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point3f
    {
        public float X, Y, Z;

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3f operator -(Point3f a, Point3f b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero or non-finite vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);
        public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new(v.X / t, v.Y / t, v.Z / t);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3f
    {
        public float X, Y, Z;

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
}
