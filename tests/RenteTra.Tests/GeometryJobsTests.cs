/*
 * Checks the geometry components through the Host helpers. Each test sets inputs by index, solves,
 * and compares outputs, stored material indices and error text with values worked out by hand from
 * small boxes, polylines and points. Box and Pl build the inputs, Q holds four probe points whose
 * distances to the closed box are known, and Comparison lets sequences of doubles match within a
 * tolerance. Several tests re-run one component with a single changed input, so the other inputs
 * carry over from the earlier run.
 */
using Grasshopper2.Types.Fields;
using GrasshopperIO;
using RenteTra;
using Rhino.Geometry;
using Xunit;

public class GeometryJobsTests
{
    // Closed 2x2x2 box about the origin, six outward quads; open drops the top.
    static Mesh Box(bool open = false)
    {
        var m = new Mesh();
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, each as -1 or 1, so vertex 0 is
        // (-1, -1, -1) and vertex 7 is (1, 1, 1).
        for (int i = 0; i < 8; i++) m.Vertices.Add(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1);
        // The first quad is the bottom at z = -1 and the last is the top at z = 1, which is the
        // one Take(5) leaves out for the open box.
        int[][] f = [[0, 2, 3, 1], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5], [4, 5, 7, 6]];
        foreach (var q in f.Take(open ? 5 : 6)) m.Faces.AddFace(q[0], q[1], q[2], q[3]);
        return m;
    }

    /// <summary>
    /// Turns flat x, y pairs into a polyline in the plane z = 0.
    /// </summary>
    static Polyline Pl(params double[] xy) => new(xy.Chunk(2).Select(p => new Point3d(p[0], p[1], 0)));

    /// <summary>
    /// Against the box these lie 1 inside, 3 outside, 0.5 inside and 0.05 outside, which gives the
    /// signed distances -1, 3, -0.5 and 0.05 used below.
    /// </summary>
    static readonly Point3d[] Q = [new(0, 0, 0), new(4, 0, 0), new(0, 0.5, 0), new(1.05, 0, 0)];

    [Fact]
    public void SignedDistanceField_SignsDistancesAndStoresRoundTrip()
    {
        var box = Box();
        var f = new SignedDistanceField().Run((0, box)).Out<Field>(0);
        // Moving the box after the field was made must not change the field, since the expected
        // values are those of the untranslated box.
        box.Transform(Transform.Translation(new Vector3d(10, 0, 0)));
        double[] want = [-1, 3, -0.5, 0.05];
        Assert.Equal(want, Q.Select(f.ScalarAt), new Comparison(1e-9));

        var store = new MemoryStore();
        // Storing the field and reading it back through SDF must give the same distances as the
        // live field.
        f.Store(store);
        Assert.Equal(want, Q.Select(new SDF(store).ScalarAt), new Comparison(1e-9));

        var c = new SignedDistanceField().Run((0, Box(open: true)));
        Assert.Equal("SDF error: The input mesh is not closed.", c.Errors());
        // On error the output holds no item at all.
        Assert.Empty(c.Outs<Field>(0));
    }

    [Fact]
    public void SignedDistanceValues_OneSignedValuePerPointWithTolerance()
    {
        // Input 2 is a tolerance. With 0.1, the point 0.05 outside counts as inside and its
        // distance turns negative; with 0 it stays 0.05. The re-run keeps the mesh and points and
        // changes only the tolerance.
        var c = new SignedDistanceValues().Run((0, Box()), (1, Q), (2, 0.1));
        Assert.Equal([-1, 3, -0.5, -0.05], c.Outs<double>(0), new Comparison(1e-9));
        Assert.Equal([-1, 3, -0.5, 0.05], c.Run((2, 0.0)).Outs<double>(0), new Comparison(1e-9));
    }

    [Fact]
    public void ApplyContainmentMaterial_DefaultsIndexFacesBySphere()
    {
        // With no inputs set, the component works on its default mesh of 7000 triangles, and
        // output 1 must match the indices stored on output 0.
        var c = new ApplyContainmentMaterial().Run();
        var m = c.Out<Mesh>(0);
        var inds = c.Outs<int>(1);
        Assert.Equal(7000, m.Faces.Count);
        Assert.Equal(inds, ColourIO.GetMaterialIndices(m));
        // s is the angle of one side of a 30-gon. In finds the side facing the point from the
        // middle angle of its sector and compares the point's projection onto that direction with
        // the apothem 0.4 cos(s/2). For example, (0.39, 0) has a = 0 and mid = s/2, and 0.39 cos
        // 6° ≈ 0.388 ≤ 0.398, so it is inside.
        double s = Math.PI / 15;
        // In the plane z = 0 each faceted sphere is the 30-gon of radius 0.4 with a corner at angle 0.
        bool In(double x, double y)
        {
            double a = Math.Atan2(y, x), mid = (Math.Floor(a / s) + 0.5) * s;
            return Math.Sqrt(x * x + y * y) * Math.Cos(a - mid) <= 0.4 * Math.Cos(s / 2) + 1e-12;
        }
        // Faces are triangles, so A, B and C are their corners; centroids are flattened to z = 0
        // to be tested against the cross-sections.
        int[][] abc = m.Faces.Select(f => new[] { f.A, f.B, f.C }).ToArray();
        var cen = abc.Select(t => new Point3d(t.Average(i => P(m, i).X), t.Average(i => P(m, i).Y), 0)).ToArray();
        // A centroid in the sphere at the origin wants index 0, one in the sphere centred at (2,
        // 0) wants 1, and any other wants -1.
        var want = cen.Select(p => In(p.X, p.Y) ? 0 : In(p.X - 2, p.Y) ? 1 : -1).ToArray();
        Assert.Equal(want, inds);
        Assert.Equal((322, 321), (want.Count(i => i == 0), want.Count(i => i == 1)));
        // Overlapping materials: the first containing mesh wins.
        Assert.Equal(cen.Select(p => p.X < 1 && p.Y < 1 ? 0 : -1), c.Run((1, new[] { Box(), Box() })).Outs<int>(1));

        // A single open mesh among the containers rejects the whole run.
        var bad = new ApplyContainmentMaterial().Run((1, new[] { Box(), Box(open: true) }));
        Assert.Equal("Not closed: One of the input meshes is not closed", bad.Errors());
        Assert.Empty(bad.Outs<Mesh>(0));
    }

    [Fact]
    public void PlanarMesher_TriangulatesOutlineAndKeepsCutsAsEdges()
    {
        // A closed 2 by 2 square, with a cut along x = 1 and one seed at its centre.
        var sq = Pl(0, 0, 2, 0, 2, 2, 0, 2, 0, 0);
        var c = new PlanarMesher().Run((0, sq), (1, new[] { Pl(1, 0, 1, 2) }), (2, new[] { new Point3d(1, 1, 0) }));
        var m0 = c.Out<Mesh>(0);
        // Output 0 ignores the cut. Its first four vertices are the outline corners without the
        // repeated closing point, and two triangles of total area 4 use just those vertices.
        Assert.Equal(sq.Take(4), Enumerable.Range(0, 4).Select(i => P(m0, i)));
        Assert.Equal(2, m0.Faces.Count);
        Assert.Equal(4, m0.Faces.Sum(f => Area(m0, f)), 9);
        Assert.Equal([0, 1, 2, 3], m0.Faces.SelectMany(f => new[] { f.A, f.B, f.C }).Distinct().Order());

        var m1 = c.Out<Mesh>(1);
        Assert.Equal(4, m1.Faces.Sum(f => Area(m1, f)), 9);
        // Every triangle edge with both ends on x = 1 is put in (lower, higher) index order, so an
        // edge shared by two triangles counts once. Their lengths add to 2, the whole cut, which
        // shows the cut runs along mesh edges.
        var cut = m1.Faces.SelectMany(f => new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) })
            .Where(e => m1.Vertices[e.Item1].X == 1 && m1.Vertices[e.Item2].X == 1)
            .Select(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))).Distinct();
        Assert.Equal(2, cut.Sum(e => (P(m1, e.Item1) - P(m1, e.Item2)).Length), 9);

        // Seeds: the first in a subregion gives its faces their index, a subregion without one -1;
        // TRmesh1 ignores the cut.
        int[] Sides(Mesh m, int left, int right) => m.Faces.Select(f => P(m, f.A).X + P(m, f.B).X + P(m, f.C).X < 3 ? left : right).ToArray();
        // Both seeds lie right of the cut, so only the first gives its index 0 there and the left
        // side gets -1. Output 0, with no cut, is one region and takes 0 throughout.
        c.Run((2, new[] { new Point3d(1.5, 1, 0), new Point3d(1.7, 1, 0) }));
        Assert.Equal(new int[2], c.Out<Mesh>(0).GetMaterialIndices());
        Assert.Equal(Sides(c.Out<Mesh>(1), -1, 0), c.Out<Mesh>(1).GetMaterialIndices());
        // With seeds right then left, the right side takes index 0 and the left side index 1.
        c.Run((2, new[] { new Point3d(1.5, 1, 0), new Point3d(0.5, 1, 0) }));
        Assert.Equal(Sides(c.Out<Mesh>(1), 1, 0), c.Out<Mesh>(1).GetMaterialIndices());

        // A cut ending on the outline of a turned plane leaves no triangle of zero area.
        Point3d T(double x, double y) => new(0.8 * x - 0.6 * y, 0.6 * x + 0.8 * y, 0);
        var turned = new PlanarMesher().Run((0, new Polyline([T(0, 0), T(4, 0), T(4, 2), T(2, 3), T(0, 2), T(0, 0)])),
            (1, new[] { new Polyline([T(2, 0), T(2, 3)]) }), (2, Array.Empty<Point3d>())).Out<Mesh>(1);
        // The pentagon has area 10. The cut from (2, 0) to the apex (2, 3) splits it into two
        // halves of area 5, each made of triangles of areas 3 and 2; rounding to six places
        // absorbs the rotation's error.
        Assert.Equal([2, 2, 3, 3], turned.Faces.Select(f => Math.Round(Area(turned, f), 6)).Order());

        // All four points lie on y = x, so no plane fits them.
        var bad = new PlanarMesher().Run((0, Pl(0, 0, 1, 1, 3, 3, 0, 0)), (1, new[] { Pl(1, 1, 2, 2) }), (2, new[] { new Point3d(1, 1, 0) }));
        Assert.Equal("Plane fitting failure: Could not fit a plane through those points.", bad.Errors());
        Assert.Empty(bad.Outs<Mesh>(0));
    }

    static Point3d P(Mesh m, int i) => m.Vertices[i];

    static double Area(Mesh m, MeshFace f) => Vector3d.CrossProduct(
        P(m, f.B) - P(m, f.A), P(m, f.C) - P(m, f.A)).Length / 2;

    /// <summary>
    /// Equality within tol is not transitive, so no hash could agree with it; the constant hash
    /// leaves every decision to Equals.
    /// </summary>
    sealed class Comparison(double tol) : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) <= tol;
        public int GetHashCode(double d) => 0;
    }
}
