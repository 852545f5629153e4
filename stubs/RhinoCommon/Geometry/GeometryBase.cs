// Part of the stand-in for the CAD host's API (RhinoCommon): the geometry base with user strings, curves, dots and points.
using Rhino.Runtime;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : CommonObject
    {
        private protected readonly Dictionary<string, string> userStrings = new();

        /// <summary>Brings the object's data up to date before any access (a mesh refilled by native code reads it back).</summary>
        internal virtual void Sync() { }

        public string GetUserString(string key)
        {
            Sync();
            return userStrings.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Sets the value; a null value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            Sync();
            if (value == null) userStrings.Remove(key);
            else userStrings[key] = value;
            return true;
        }

        public void DeleteAllUserStrings()
        {
            Sync();
            userStrings.Clear();
        }
    }

    /// <summary>A curve the user hands in; here a straight one (LineCurve).</summary>
    public abstract class Curve : GeometryBase
    {
        private protected Line line;

        /// <summary>
        /// Parameter of the closest point; false when that point is farther than maximumDistance
        /// (maximumDistance &lt;= 0 means no limit).
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = Math.Clamp(line.ClosestParameter(testPoint), 0, 1);
            return maximumDistance <= 0 || line.PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }
    }

    /// <summary>A straight curve; its parameter is the line's (0 at From, 1 at To).</summary>
    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) => line = new Line(from, to);
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;

        public Point3d Location { get; set; }
    }
}
