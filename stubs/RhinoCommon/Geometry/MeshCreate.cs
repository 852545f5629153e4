// Part of the stand-in for the CAD host's API (RhinoCommon): meshes made from planes, spheres, cylinders and tessellations.
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;
using NetTopologySuite.Triangulate.QuadEdge;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        /// <summary>A grid of xCount by yCount quads over the intervals, facing along the plane's normal.</summary>
        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
        {
            xCount = Math.Max(xCount, 1);
            yCount = Math.Max(yCount, 1);
            var m = new Mesh();
            for (int j = 0; j <= yCount; j++)
                for (int i = 0; i <= xCount; i++)
                    m.vertices.Add(plane.PointAt(xInterval.ParameterAt((double)i / xCount), yInterval.ParameterAt((double)j / yCount)));
            int V(int i, int j) => j * (xCount + 1) + i;
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                    m.faces.Add(new MeshFace(V(i, j), V(i + 1, j), V(i + 1, j + 1), V(i, j + 1)));
            return m;
        }

        /// <summary>
        /// A closed, outward-facing sphere: xCount segments around, yCount from pole to pole, one
        /// vertex per pole and a welded seam; triangles at the poles, quads between.
        /// </summary>
        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            xCount = Math.Max(xCount, 3);
            yCount = Math.Max(yCount, 2);
            var pl = sphere.EquatorialPlane;
            double r = sphere.Radius;
            var m = new Mesh();
            m.vertices.Add(pl.PointAt(0, 0, -r));
            for (int j = 1; j < yCount; j++)
            {
                double phi = -Math.PI / 2 + Math.PI * j / yCount;
                for (int i = 0; i < xCount; i++)
                {
                    double theta = 2 * Math.PI * i / xCount;
                    m.vertices.Add(pl.PointAt(r * Math.Cos(phi) * Math.Cos(theta), r * Math.Cos(phi) * Math.Sin(theta), r * Math.Sin(phi)));
                }
            }
            m.vertices.Add(pl.PointAt(0, 0, r));
            int north = m.vertices.Count - 1;
            int V(int ring, int i) => 1 + (ring - 1) * xCount + i % xCount;
            for (int i = 0; i < xCount; i++)
            {
                m.faces.Add(new MeshFace(0, V(1, i + 1), V(1, i)));
                for (int j = 1; j < yCount - 1; j++)
                    m.faces.Add(new MeshFace(V(j, i), V(j, i + 1), V(j + 1, i + 1), V(j + 1, i)));
                m.faces.Add(new MeshFace(V(yCount - 1, i), V(yCount - 1, i + 1), north));
            }
            return m;
        }

        /// <summary>The outward-facing side of a cylinder: vertical segments along its axis, around segments about it, seam welded, no caps.</summary>
        public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around)
        {
            vertical = Math.Max(vertical, 1);
            around = Math.Max(around, 3);
            var pl = cylinder.BaseCircle.Plane;
            double r = cylinder.BaseCircle.Radius;
            var m = new Mesh();
            for (int k = 0; k <= vertical; k++)
                for (int i = 0; i < around; i++)
                {
                    double theta = 2 * Math.PI * i / around;
                    m.vertices.Add(pl.PointAt(r * Math.Cos(theta), r * Math.Sin(theta), cylinder.Height * k / vertical));
                }
            int V(int k, int i) => k * around + i % around;
            for (int k = 0; k < vertical; k++)
                for (int i = 0; i < around; i++)
                    m.faces.Add(new MeshFace(V(k, i), V(k, i + 1), V(k + 1, i + 1), V(k + 1, i)));
            return m;
        }

        /// <summary>
        /// Conforming Delaunay triangulation (NetTopologySuite) in the plane's coordinates: the points
        /// are sites, the edge polylines constraints. The triangles cover the convex hull and face
        /// along the plane's normal; points the builder adds become vertices only when
        /// allowNewVertices, otherwise their triangles are left out. Null when nothing is triangulated.
        /// </summary>
        public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
        {
            var factory = new GeometryFactory();
            var given = new Dictionary<Coordinate, Point3d>();
            Coordinate To2d(Point3d p)
            {
                plane.RemapToPlaneSpace(p, out var q);
                var c = new Coordinate(q.X, q.Y);
                given.TryAdd(c, p);
                return c;
            }
            var sites = points.Select(To2d).ToArray();
            var lines = edges.Select(e => e.Select(To2d).ToArray()).Where(e => e.Length >= 2).ToArray();
            var builder = new ConformingDelaunayTriangulationBuilder();
            builder.SetSites(factory.CreateMultiPointFromCoords(sites));
            if (lines.Length > 0) builder.Constraints = factory.CreateMultiLineString(lines.Select(e => factory.CreateLineString(e)).ToArray());
            GeometryCollection triangles;
            try { triangles = builder.GetTriangles(factory); }
            catch (ConstraintEnforcementException) { return null; }
            catch (LocateFailureException) { return null; }

            var at = new List<Coordinate>();
            var index = new Dictionary<Coordinate, int>();
            int Index(Coordinate c)
            {
                if (!index.TryGetValue(c, out int i)) { at.Add(c); index[c] = i = at.Count - 1; }
                return i;
            }
            foreach (var c in given.Keys) Index(c);
            double Turn(int a, int b, int c) => (at[b].X - at[a].X) * (at[c].Y - at[a].Y) - (at[b].Y - at[a].Y) * (at[c].X - at[a].X);
            int[] Ccw(int a, int b, int c) => Turn(a, b, c) >= 0 ? new[] { a, b, c } : new[] { a, c, b };
            var tris = new List<int[]>();
            foreach (var triangle in triangles.Geometries.OfType<Polygon>())
            {
                var r = triangle.ExteriorRing.Coordinates;
                if (!allowNewVertices && r.Take(3).Any(c => !given.ContainsKey(c))) continue;
                tris.Add(Ccw(Index(r[0]), Index(r[1]), Index(r[2])));
            }

            // The builder keeps a Delaunay edge that only touches a constraint's diametral circle
            // (cocircular points), so a constraint piece can be missing: one flip across its quad mends it.
            foreach (var line in lines)
                for (int k = 0; k + 1 < line.Length; k++)
                {
                    Coordinate p = line[k], q = line[k + 1];
                    double dx = q.X - p.X, dy = q.Y - p.Y, len2 = dx * dx + dy * dy;
                    var on = Enumerable.Range(0, at.Count)
                        .Select(i => (i, t: ((at[i].X - p.X) * dx + (at[i].Y - p.Y) * dy) / len2, off: Math.Abs((at[i].X - p.X) * dy - (at[i].Y - p.Y) * dx)))
                        .Where(x => x.off <= 1e-12 * len2 && x.t >= -1e-12 && x.t <= 1 + 1e-12)
                        .OrderBy(x => x.t).Select(x => x.i).ToList();
                    for (int j = 0; j + 1 < on.Count; j++)
                    {
                        int u = on[j], v = on[j + 1];
                        if (tris.Any(t => t.Contains(u) && t.Contains(v))) continue;
                        foreach (var t1 in tris.Where(t => t.Contains(u)).ToList())
                        {
                            var ab = t1.Where(i => i != u).ToArray();
                            int i2 = tris.FindIndex(t => t != t1 && t.Contains(ab[0]) && t.Contains(ab[1]) && t.Contains(v));
                            if (i2 < 0 || Turn(u, v, ab[0]) * Turn(u, v, ab[1]) >= 0) continue;
                            tris[tris.IndexOf(t1)] = Ccw(u, ab[0], v);
                            tris[i2] = Ccw(u, v, ab[1]);
                            break;
                        }
                    }
                }

            // A point a hair off a constraint leaves a triangle whose area is zero within rounding.
            double Length2(int a, int b) => (at[b].X - at[a].X) * (at[b].X - at[a].X) + (at[b].Y - at[a].Y) * (at[b].Y - at[a].Y);
            tris.RemoveAll(t => Math.Abs(Turn(t[0], t[1], t[2])) <= 1e-12 * (Length2(t[0], t[1]) + Length2(t[0], t[2])));

            if (tris.Count == 0) return null;
            var m = new Mesh();
            m.vertices.AddRange(at.Select(c => given.TryGetValue(c, out var p) ? p : plane.PointAt(c.X, c.Y)));
            m.faces.AddRange(tris.Select(t => new MeshFace(t[0], t[1], t[2])));
            m.Compact();
            return m;
        }
    }
}
