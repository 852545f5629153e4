// Part of the stand-in for the CAD host's API (RhinoCommon): polylines and their triangulation.
namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>At least four points, the last equal to the first.</summary>
        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

        /// <summary>
        /// Ear clipping in the best-fit plane. Face indices refer to the points without the closing
        /// duplicate and follow the polyline's orientation; null when the polyline is not closed,
        /// not planar enough to fit a plane, or not a simple polygon.
        /// </summary>
        public MeshFace[] TriangulateClosedPolyline()
        {
            if (!IsClosed) return null;
            var pts = GetRange(0, Count - 1);
            if (Plane.FitPlaneToPoints(pts, out var plane) != PlaneFitResult.Success) return null;
            var uv = pts.Select(p => { plane.RemapToPlaneSpace(p, out var q); return q; }).ToArray();

            static double Orient(Point3d a, Point3d b, Point3d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            double area = 0;
            for (int i = 0; i < uv.Length; i++) area += Orient(Point3d.Origin, uv[i], uv[(i + 1) % uv.Length]);
            if (area == 0) return null;
            double sign = Math.Sign(area);
            bool Inside(Point3d p, Point3d a, Point3d b, Point3d c) =>
                sign * Orient(a, b, p) >= 0 && sign * Orient(b, c, p) >= 0 && sign * Orient(c, a, p) >= 0;

            var idx = Enumerable.Range(0, uv.Length).ToList();
            var faces = new List<MeshFace>();
            while (idx.Count > 3)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count && !clipped; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    if (sign * Orient(uv[a], uv[b], uv[c]) <= 0) continue;
                    if (idx.Any(j => j != a && j != b && j != c && Inside(uv[j], uv[a], uv[b], uv[c]))) continue;
                    faces.Add(new MeshFace(a, b, c));
                    idx.RemoveAt(k);
                    clipped = true;
                }
                if (!clipped) return null;
            }
            faces.Add(new MeshFace(idx[0], idx[1], idx[2]));
            return faces.ToArray();
        }
    }
}
