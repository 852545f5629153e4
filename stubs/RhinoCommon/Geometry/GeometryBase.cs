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

    public abstract class Curve : GeometryBase
    {
        /// <summary>The curve's vertices; the curve runs straight between them, parameter i at vertex i.</summary>
        private protected abstract IReadOnlyList<Point3d> Points { get; }

        /// <summary>
        /// Parameter of the closest point; false when that point is farther than maximumDistance
        /// (maximumDistance &lt;= 0 means no limit).
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = 0;
            double best = double.PositiveInfinity;
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                var segment = new Line(Points[i], Points[i + 1]);
                double s = Math.Clamp(segment.ClosestParameter(testPoint), 0, 1);
                double d = segment.PointAt(s).DistanceTo(testPoint);
                if (d < best) { best = d; t = i + s; }
            }
            return best < double.PositiveInfinity && (maximumDistance <= 0 || best <= maximumDistance);
        }
    }

    public class PolylineCurve : Curve
    {
        private readonly Point3d[] points;

        public PolylineCurve(IEnumerable<Point3d> points) => this.points = points.ToArray();

        private protected override IReadOnlyList<Point3d> Points => points;
    }

    /// <summary>A straight curve; its parameter is the line's (0 at From, 1 at To).</summary>
    public class LineCurve : Curve
    {
        private readonly Point3d[] points;

        public LineCurve(Line line) : this(line.From, line.To) { }
        public LineCurve(Point3d from, Point3d to) => points = new[] { from, to };

        private protected override IReadOnlyList<Point3d> Points => points;
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        public string Text { get; set; }
        public Point3d Point { get; set; }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;

        public Point3d Location { get; set; }
    }
}
