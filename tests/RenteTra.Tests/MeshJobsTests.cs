/*
 * Checks the mesh components that build, inspect, filter and recolour TRmeshes. These are meshes
 * whose quad faces hold tetrahedra (A, B, C, D), with a boundary status coded in each vertex
 * colour and a material index per face. Structured boxes from ConstructStructuredTRfem feed most
 * tests; St decodes the statuses and Vol sums tetrahedron volumes. Counts, volumes, colours and
 * material lists are then compared with values worked out from the grid sizes. Error and warning
 * texts are compared whole, and a failed solve leaves its output empty.
 */
using System.Drawing;
using Grasshopper2.Extensions;
using Grasshopper2.Types.Colour;
using RenteTra;
using Rhino.Geometry;
using Xunit;

public class MeshJobsTests
{
    /// <summary>
    /// 48 is the tetrahedron count of a 3 by 3 by 3 vertex grid: 2 × 2 × 2 cells of six each. The
    /// indices cycle 0, 1, 2.
    /// </summary>
    static readonly int[] Mi48 = Enumerable.Range(0, 48).Select(i => i % 3).ToArray();

    /// <summary>
    /// Builds an n × n × n vertex box with bc as the direction (input 4) and mi as the
    /// per-tetrahedron materials (input 5), passing an empty list when none are given.
    /// </summary>
    static Mesh Box(int n, int bc = 0, int[] mi = null) =>
        new ConstructStructuredTRfem().Run((0, n), (1, n), (2, n), (4, bc), (5, mi ?? [])).Out<Mesh>(0);

    static int[] St(Mesh m) => Enumerable.Range(0, m.Vertices.Count).Select(i => ColourIO.ColorToBoundaryStatus(m.VertexColors[i])).ToArray();

    /// <summary>
    /// Each face's four corners span a tetrahedron whose volume is a sixth of the absolute triple
    /// product.
    /// </summary>
    static double Vol(Mesh m) => m.Faces.Sum(f =>
    {
        var (a, b, c, d) = (m.Vertices[f.A], m.Vertices[f.B], m.Vertices[f.C], m.Vertices[f.D]);
        return Math.Abs(Vector3d.CrossProduct(b - a, c - a) * (d - a)) / 6;
    });

    [Fact]
    public void BoxMesh_CountsColoursPerDirectionAndMaterials()
    {
        // A grid of 3 × 4 × 5 gives 60 vertices and 2 × 3 × 4 = 24 cells of six tetrahedra,
        // filling the unit cube.
        int[] n = [3, 4, 5];
        for (int bc = 0; bc < 4; bc++)
        {
            var m = new ConstructStructuredTRfem().Run((0, 3), (1, 4), (2, 5), (4, bc)).Out<Mesh>(0);
            Assert.Equal(60, m.Vertices.Count);
            Assert.Equal(6 * 2 * 3 * 4, m.Faces.Count);
            Assert.Equal(1, Vol(m), 6);
            var st = St(m);
            for (int i = 0; i < 60; i++)
            {
                var p = m.Vertices[i];
                // The grid spacings are 1/2, 1/3 and 1/4, so scaling each coordinate and rounding
                // recovers the vertex's grid index k.
                int[] k = [(int)Math.Round(p.X * 2), (int)Math.Round(p.Y * 3), (int)Math.Round(p.Z * 4)];
                var low = k.Zip(n, (a, c) => a <= (c - 1) / 2).All(x => x);
                var high = k.Zip(n, (a, c) => a >= (c - 1) / 2).All(x => x);
                // Directions 0 to 2 give status 1 on the lowest layer, 3 on the highest and 5
                // elsewhere. Direction 3 gives 3 where every index is at least the middle (c - 1)
                // / 2 and one is at its maximum, 1 where every index is at most the middle and one
                // is 0, and 5 otherwise. For example, k = (0, 1, 2) gives 1, while k = (0, 3, 0)
                // fits neither and gives 5.
                int want = bc < 3
                    ? (k[bc] == 0 ? 1 : k[bc] == n[bc] - 1 ? 3 : 5)
                    : (high && k.Zip(n, (a, c) => a == c - 1).Any(x => x) ? 3 : low && k.Contains(0) ? 1 : 5);
                Assert.Equal(want, st[i]);
            }
        }
        // Indices are 0 for tetrahedra 0 to 19, 1 for 20 to 39 and 2 for the last eight; they must
        // come back unchanged and without a warning.
        var mi = Enumerable.Range(0, 48).Select(i => i / 20).ToArray();
        var c = new ConstructStructuredTRfem().Run((0, 3), (1, 3), (2, 3), (5, mi));
        Assert.Equal(mi, c.Out<Mesh>(0).GetMaterialIndices());
        Assert.Equal("", c.Warnings());
    }

    [Fact]
    public void BoxMesh_RefusesTooFewVerticesAndBadDirection()
    {
        // nx = 1 alone is refused, with ny and nz left unset.
        var c = new ConstructStructuredTRfem().Run((0, 1));
        Assert.Equal("Too few vertices: All of nx, ny, nz need to be at least 2.", c.Errors());
        Assert.Empty(c.Outs<Mesh>(0));
        // The same component is re-run with nx = 3, so only the direction changes between -1 and
        // 4.
        foreach (var bc in new[] { -1, 4 })
            Assert.Equal("No useful direction: The direction must be at least 0 and at most 3.", c.Run((0, 3), (4, bc)).Errors());
    }

    [Fact]
    public void LMesh_CutsNotchAndColoursIt()
    {
        // 5 × 5 × 2 vertices give 16 cells and 96 tetrahedra. The corner point (0.6, 0.6) takes
        // out the 2 × 2 cells with x and y from 0.5 to 1, which removes 24 tetrahedra and the 8
        // vertices with x and y above 0.6.
        var m = new ConstructStructuredL().Run((0, 5), (1, 5), (2, 2), (4, new Point3d(0.6, 0.6, 0))).Out<Mesh>(0);
        Assert.Equal(96 - 24, m.Faces.Count);
        Assert.Equal(42, m.Vertices.Count);
        // Every one of the 42 remaining vertices is still used by some tetrahedron.
        Assert.Equal(42, m.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().Count());
        // The cube loses a quarter of its volume: 1 - 0.25.
        Assert.Equal(0.75, Vol(m), 6);
        Assert.DoesNotContain(m.Vertices, p => p.X > 0.6 && p.Y > 0.6);
        var st = St(m);
        for (int i = 0; i < 42; i++)
        {
            var p = m.Vertices[i];
            // Vertices with x and y both at least 0.5 lie on the notch and get 3, those on x = 0
            // or y = 0 get 1, and the rest get 5; the 0.49 and 0.01 bounds absorb rounding.
            Assert.Equal(p.X > 0.49 && p.Y > 0.49 ? 3 : p.X < 0.01 || p.Y < 0.01 ? 1 : 5, st[i]);
        }
    }

    [Fact]
    public void FromLists_DefaultsGiveFiveTetsColouredByNakedFlag()
    {
        // With no inputs, the component builds five tetrahedra on eight vertices, all with
        // material 0. Vertex 0 gets 1, vertex 7 gets 3 and the six others get 4; with input 5 set
        // to false, those six get -1 instead.
        var c = new ConstructTRfemFromLists().Run();
        var m = c.Out<Mesh>(0);
        Assert.Equal(5, m.Faces.Count);
        Assert.Equal(new int[5], m.GetMaterialIndices());
        Assert.Equal([1, 4, 4, 4, 4, 4, 4, 3], St(m));
        Assert.Equal([1, -1, -1, -1, -1, -1, -1, 3], St(c.Run((5, false)).Out<Mesh>(0)));
    }

    [Fact]
    public void FromLists_ColoursNakedInteriorAndBothListsAndKeepsMaterials()
    {
        var b = Box(3);
        var m = new ConstructTRfemFromLists().Run((0, b.Vertices.ToArray()), (1, b.Faces.ToArray()),
            (2, new[] { 0, 26 }), (3, new[] { 26 }), (4, Mi48)).Out<Mesh>(0);
        Assert.Equal(Mi48, m.GetMaterialIndices());
        // Vertex 0 is in the first list only and gets 1, while vertex 26 is in both lists and gets
        // 2. The centre (0.5, 0.5, 0.5) is the only inner vertex and gets 5, and every other
        // vertex gets 4.
        var want = Enumerable.Range(0, 27).Select(i => i == 0 ? 1 : i == 26 ? 2 : m.Vertices[i].Equals(new Point3f(0.5f, 0.5f, 0.5f)) ? 5 : 4);
        Assert.Equal(want, St(m));
    }

    [Fact]
    public void FromLists_RefusesWrongTetIndex()
    {
        // The default vertex list has eight entries, so index 8 is one past the end and -1 is
        // below the start; both are refused.
        foreach (var f in new[] { new MeshFace(0, 1, 3, 8), new MeshFace(-1, 1, 3, 7) })
        {
            var c = new ConstructTRfemFromLists().Run((1, new[] { f }));
            Assert.Equal("The 'Tetrahedra' input contains an invalid vector.: There is a wrong tet index.", c.Errors());
            Assert.Empty(c.Outs<Mesh>(0));
        }
    }

    [Fact]
    public void Deconstruct_CountsLabelAndOverlapWarning()
    {
        // Box(3) in direction 0 has nine vertices on each of x = 0 and x = 1, and outputs 5, 6 and
        // 7 give nine, nine and zero.
        var d = new Deconstruct().Run((0, Box(3, 0, Mi48)));
        Assert.Equal([9, 9, 0], new[] { 5, 6, 7 }.Select(i => d.Out<int>(i)));
        Assert.Equal(27, d.Outs<Point3d>(0).Count);
        Assert.Equal(Mi48, d.Outs<int>(3));
        Assert.Equal([0, 1, 2], d.Outs<int>(4));
        Assert.Equal("Valid TRmesh with boundary conditions, 3 materials", d.Label);
        Assert.Equal("", d.Warnings());
        // Adding vertex 7 to the first list puts it in both lists, which raises the overlap
        // warning. The counts become one, none and the six unlisted vertices.
        d.Run((0, new ConstructTRfemFromLists().Run((2, new[] { 0, 7 })).Out<Mesh>(0)));
        Assert.Equal([1, 0, 6], new[] { 5, 6, 7 }.Select(i => d.Out<int>(i)));
        Assert.Equal("Valid TRmesh without boundary conditions, 1 materials", d.Label);
        Assert.Equal("Overlapping boundary status: This TRmesh contains vertices that are both cold and hot at the same time.", d.Warnings());
    }

    [Fact]
    public void Filter_KeepsTetsOfListedMaterials()
    {
        var b = Box(3, 0, Mi48);
        // Tetrahedra with material 1, every third one, are dropped. The remaining 32 stay in their
        // original order with the same corner positions and materials.
        var m = new Filter().Run((0, b), (1, new[] { 0, 2 })).Out<Mesh>(0);
        var kept = Enumerable.Range(0, 48).Where(i => Mi48[i] != 1).ToArray();
        Assert.Equal(32, m.Faces.Count);
        for (int k = 0; k < 32; k++)
            for (int j = 0; j < 4; j++)
                Assert.Equal(b.Vertices[b.Faces[kept[k]][j]], m.Vertices[m.Faces[k][j]]);
        Assert.Equal(kept.Select(i => Mi48[i]), m.GetMaterialIndices());
    }

    [Fact]
    public void Remap_AppliesRulesOnceWithoutChaining()
    {
        var b = Box(3, 0, Mi48);
        // Rules are read as pairs (0 → 1, 1 → 2) and each index is mapped once, so 0 becomes 1
        // rather than 2, 1 becomes 2, and 2, having no rule, stays 2.
        var r = new RemapMaterialIndices().Run((0, b), (1, new[] { 0, 1, 1, 2 }));
        var want = Mi48.Select(i => i == 0 ? 1 : 2).ToArray();
        Assert.Equal(want, r.Outs<int>(1));
        Assert.Equal(want, r.Out<Mesh>(0).GetMaterialIndices());
        // The input mesh keeps its own indices.
        Assert.Equal(Mi48, b.GetMaterialIndices());
    }

    [Fact]
    public void Remap_RefusesOddAmbiguousAndUnknownRules()
    {
        var b = Box(3, 0, Mi48);
        // An odd rule count, a source index mapped twice, and a source the mesh does not use are
        // each refused.
        foreach (var (rule, text) in new (int[], string)[] {
            ([0], "We need an even number of remapping rules"),
            ([0, 1, 0, 2], "Ambiguous remapping rule for source index 0"),
            ([5, 1], "Material index 5 occurs as a rule but is not a material index of the input mesh") })
        {
            var c = new RemapMaterialIndices().Run((0, b), (1, rule));
            Assert.Equal("Wrong input: " + text, c.Errors());
            Assert.Empty(c.Outs<Mesh>(0));
        }
    }

    [Fact]
    public void Diagnose_ColoursEachFaceOwnVerticesByMaterial()
    {
        // Box(2) has six tetrahedra, one per listed material.
        int[] mi = [0, 1, 2, 3, 9, 11];
        var b = Box(2, 0, mi);
        var m = new DiagnoseMaterialIndices().Run((0, b), (1, 0.5)).Out<Mesh>(0);
        // Output vertices are not shared: there are four per tetrahedron, 24 in all. Each has its
        // face's corner position and the colour DistinctColorGenerator gives its material at 0.5,
        // the value of input 1.
        Assert.Equal(24, m.Vertices.Count);
        Assert.Equal(24, m.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().Count());
        for (int f = 0; f < 6; f++)
            for (int j = 0; j < 4; j++)
            {
                Assert.Equal(b.Vertices[b.Faces[f][j]], m.Vertices[m.Faces[f][j]]);
                Assert.Equal(DiagnoseMaterialIndices.DistinctColorGenerator.GetColor(mi[f], 0.5).ToArgb(), m.VertexColors[m.Faces[f][j]].ToArgb());
            }
        // The output carries no stored material list.
        Assert.Null(m.GetUserString("TRmesh_mi"));
    }

    [Fact]
    public void StatusColour_RoundTripsEveryStatus()
    {
        // Each status goes to a colour and back through the two components unchanged.
        foreach (var bs in Enum.GetValues<ColourIO.BS>())
        {
            var col = new BoundaryStatusToColor().Run((0, (int)bs)).Out<Colour>(0);
            Assert.Equal(ColourIO.BoundaryStatusToColor(bs).ToArgb(), col.ToGdi().ToArgb());
            Assert.Equal(bs, new ColorToBoundaryStatus().Run((0, col)).Out<ColourIO.BS>(0));
        }
    }

    [Fact]
    public void Dalvibex_KeepsFacesWithinTolOfEachPlane()
    {
        // Faces 0 to 3 lie within 0.5 of the planes x = 0, x = 1000, z = 0 and z = 1000, which
        // bound the vertices in x and z. Face 4 reaches x = 1, and the quad face 5 reaches x = 5.
        var m = new Mesh();
        double[][] v = [[0.5, 0, 10], [0, 100, 10], [0, 0, 20], [1000, 0, 10], [1000, 100, 10], [1000, 0, 20], [10, 0, 0], [20, 0, 0],
            [10, 100, 0], [10, 0, 1000], [20, 0, 1000], [10, 100, 1000], [1, 0, 10], [5, 0, 20], [0, 100, 20]];
        foreach (var p in v) m.Vertices.Add(p[0], p[1], p[2]);
        MeshFace[] f = [new(0, 1, 2), new(3, 4, 5), new(6, 7, 8), new(9, 10, 11), new(12, 1, 2), new(0, 1, 14, 13)];
        m.Faces.AddFaces(f);
        var o = new Dalvibex().Run((0, m)).Outs<Mesh>(0);
        Assert.Equal(4, o.Count);
        for (int i = 0; i < 4; i++)
        {
            // The four kept faces come out one per mesh, in face order, and each mesh keeps all 15
            // vertices.
            Assert.Equal([f[i]], o[i].Faces);
            Assert.Equal(15, o[i].Vertices.Count);
        }
    }

    [Fact]
    public void License_RefusesShortKeyAndThrowsOnLinux()
    {
        // A key must have 40 characters; with no key, the component reports that this platform is
        // not supported.
        Assert.Equal("License key error: You provided a license key but it's only 3 characters long. We need 40.", new TRfemLicense().Run((0, "abc")).Errors());
        Assert.Equal("PlatformNotSupportedException: Only Windows and macOS are supported.", new TRfemLicense().Run().Errors());
    }

    [Fact]
    public void ColourIO_DecodesRedByteAndFallsBackToZeroMaterials()
    {
        // Alpha 7, green 11 and blue 13 stay fixed, so only the red byte varies. Each red maps to
        // the listed status, the last to -1, and all four decoders agree.
        int[] reds = [39, 245, 255, 135, 50, 40], want = [1, 2, 3, 4, 5, -1];
        for (int i = 0; i < 6; i++)
        {
            var c = Color.FromArgb(7, reds[i], 11, 13);
            Assert.Equal(want[i], (int)ColourIO.GetBSFromColor(c));
            Assert.Equal(want[i], (int)ColourIO.GetBSFromColor((Colour)c));
            Assert.Equal(want[i], ColourIO.ColorToBoundaryStatus(c));
            Assert.Equal(want[i], ColourIO.ColorToBoundaryStatus(c.ToEto()));
        }
        // A mesh without stored indices reads as material 0 on all six faces.
        var m = Box(2);
        Assert.Equal(new int[6], m.GetMaterialIndices());
        // Any int, including -1 and int.MaxValue, round-trips.
        ColourIO.SetMaterialIndices(m, [4, -1, 7, 0, 2, int.MaxValue]);
        Assert.Equal([4, -1, 7, 0, 2, int.MaxValue], m.GetMaterialIndices());
        // A list whose length differs from the face count reads back as all zeros, whether set
        // directly or stored as the TRmesh_mi user string.
        ColourIO.SetMaterialIndices(m, [1, 2]);
        Assert.Equal(new int[6], m.GetMaterialIndices());
        m.SetUserString("TRmesh_mi", ColourIO.ToBase64([1, 2, 3]));
        Assert.Equal(new int[6], m.GetMaterialIndices());
    }
}
