/*
 * Checks the components that call into the native library, and two host commands, on small meshes.
 * The components cover boundary colouring near curves and meshes, a flux through two materials,
 * cuts by values or by a field, boundary extraction and element qualities. Expected values are
 * worked out from strips and boxes built by SolverJobsTests, from small hand-made meshes, and from
 * PlaneField, a scalar field whose zero level is z = 0.5. Command swaps Console.Out for a writer,
 * so the text each command prints can be searched.
 */
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Types.Fields;
using Grasshopper2.Types.Numeric;
using RenteTra;
using Rhino.Geometry;
using Xunit;
using BS = RenteTra.ColourIO.BS;

public class NativeToolsTests
{
    sealed class PlaneField : ScalarField
    {
        public override string Name => "z - 0.5";
        public override double ScalarAt(Point3d p) => p.Z - 0.5;
        /// <summary>
        /// The field is never stored in these tests, so Store writes nothing.
        /// </summary>
        public override void Store(GrasshopperIO.IWriter writer) { }
    }

    static Point3d P(double x, double y, double z = 0) => new(x, y, z);

    static Mesh Make(Point3d[] v, params int[][] faces)
    {
        var m = new Mesh();
        foreach (var p in v) m.Vertices.Add(p.X, p.Y, p.Z);
        // A three-index face repeats its last index as D, so the same helper makes triangles and
        // four-corner tetrahedra.
        foreach (var f in faces) m.Faces.AddFace(f[0], f[1], f[2], f[^1]);
        return m;
    }

    static Point3d V(Mesh m, int i) => m.Vertices[i];

    /// <summary>
    /// A quad face is read as a tetrahedron with a sixth of the absolute triple product as its
    /// volume. Area uses only A, B and C, which suits triangles.
    /// </summary>
    static double Volume(Mesh m) => m.Faces.Sum(f =>
        Math.Abs(Vector3d.CrossProduct(V(m, f.B) - V(m, f.A), V(m, f.C) - V(m, f.A)) * (V(m, f.D) - V(m, f.A))) / 6);

    static double Area(Mesh m) => m.Faces.Sum(f => Vector3d.CrossProduct(V(m, f.B) - V(m, f.A), V(m, f.C) - V(m, f.A)).Length / 2);

    // Strip x in 0..3: cold marker at x = 0.5, hot at x = 1.5, distance 0.6.
    static readonly BS[] Expected = [BS.cold, BS.hotAndCold, BS.hot, BS.unset];

    static void AssertColoured(Mesh input, Mesh output)
    {
        // Vertices 2k and 2k + 1 sit at x = k. So x = 0 is cold (0.5 from the cold line), x = 1 is
        // both (0.5 from each), x = 2 is hot, and x = 3 is unset, being at least 1.5 from both
        // lines. Materials must pass through unchanged.
        Assert.Equal(Enumerable.Range(0, 8).Select(v => ColourIO.BoundaryStatusToColor(Expected[v / 2]).ToArgb()),
            Enumerable.Range(0, 8).Select(v => output.VertexColors[v].ToArgb()));
        Assert.Equal(input.GetMaterialIndices(), output.GetMaterialIndices());
    }

    [Fact]
    public void ApplyBoundaryConditions2D_ColoursVerticesNearCurves()
    {
        var m = SolverJobsTests.Strip(3, mats: [0, 1, 2, 3, 4, 5]);
        // Input 1 holds the cold curves, input 2 the hot ones and input 3 the distance 0.6.
        var c = new ApplyBoundaryConditions2D().Run((0, m), (1, new Curve[] { new LineCurve(P(0.5, -1), P(0.5, 2)) }),
            (2, new Curve[] { new LineCurve(P(1.5, -1), P(1.5, 2)) }), (3, 0.6));
        AssertColoured(m, c.Out<Mesh>(0));
        // The output is triangulated; the caller's quad mesh stays as it was.
        var quad = Make([P(0, 0), P(1, 0), P(1, 1), P(0, 1)], [0, 1, 2, 3]);
        // A single quad comes out as two triangles, while the caller's mesh keeps its quad.
        Assert.Equal(2, c.Run((0, quad)).Out<Mesh>(0).Faces.TriangleCount);
        Assert.Equal(1, quad.Faces.QuadCount);
    }

    [Fact]
    public void ApplyBoundaryConditions3D_ColoursVerticesNearMeshes()
    {
        // Each wall lies in the plane x = const, covers the strip and is made of two triangles.
        static Mesh Wall(double x) => Make([P(x, -1, -1), P(x, 2, -1), P(x, 2, 1), P(x, -1, 1)], [0, 1, 2], [0, 2, 3]);
        var m = SolverJobsTests.Strip(3, mats: [5, 4, 3, 2, 1, 0]);
        var c = new ApplyBoundaryConditions3D().Run((0, m), (1, new[] { Wall(0.5) }), (2, new[] { Wall(1.5) }), (3, 0.6));
        AssertColoured(m, c.Out<Mesh>(0));

        // A TRmesh keeps its tets and materials, and the input stays as it was.
        var mats = Enumerable.Range(0, 48).Select(i => i % 5).ToArray();
        // A 3 × 3 × 3 TRmesh with materials cycling 0 to 4. The walls are at x = 0 and x = 1 with
        // distance 0.1, shorter than the grid step 0.5, so only vertices on those planes get a
        // status.
        var box = new ConstructStructuredTRfem().Run((0, 3), (1, 3), (2, 3), (5, mats)).Out<Mesh>(0);
        var faces = box.Faces.ToArray();
        var tr = c.Run((0, box), (1, new[] { Wall(0) }), (2, new[] { Wall(1) }), (3, 0.1)).Out<Mesh>(0);
        // The input's faces, the 48 tetrahedra and their materials all survive.
        Assert.Equal(faces, box.Faces);
        Assert.Equal(48, tr.Faces.Count(f => f.IsQuad));
        Assert.Equal(mats, tr.GetMaterialIndices());
        Assert.Equal(tr.Vertices.Select(p => p.X == 0 ? BS.cold : p.X == 1 ? BS.hot : BS.unset),
            Enumerable.Range(0, tr.Vertices.Count).Select(v => ColourIO.GetBSFromColor(tr.VertexColors[v])));
    }

    [Fact]
    public void Glaser_FluxThroughTwoMaterialsInSeries()
    {
        var m = SolverJobsTests.Strip(2, mats: [0, 0, 1, 1]);
        // Materials 0 and 1 get the values 1 and 3, and the line crosses both. The expected 1 /
        // (1/1 + 1/3) = 0.75 is their series combination.
        var c = new Glaser().Run((0, m), (1, new[] { 1.0, 3.0 }), (2, new Line(P(0, 0.5), P(2, 0.5))));
        Assert.Equal(1 / (1 / 1.0 + 1 / 3.0), c.Out<double>(0), 3);
        var cyl = c.Out<Mesh>(1);
        // Output 1 must give every vertex a colour.
        Assert.Equal(cyl.Vertices.Count, cyl.VertexColors.Count);
    }

    [Fact]
    public void CutWithValues_KeepsEachSideAndTheIsosurface()
    {
        var box = SolverJobsTests.Box(2, 2);
        // The values are z - 0.5, so the zero level is the plane z = 0.5 through the unit box.
        var z = box.Vertices.Select(p => p.Z - 0.5).ToArray();
        for (int type = 0; type < 3; type++)
        {
            // Type 0 keeps the part below (z 0 to 0.5, volume 0.5), type 1 the part above (z 0.5
            // to 1), and type 2 the whole box with volume 1. Output 1 is always the unit square at
            // the zero level.
            var c = new CutWithValues().Run((0, box), (1, new Interval(0.1, 1)), (2, z), (3, type));
            var cut = c.Out<Mesh>(0);
            Assert.Equal(type == 2 ? 1.0 : 0.5, Volume(cut), 9);
            Assert.Equal(type == 1 ? 0.5 : 0, cut.Vertices.Min(p => p.Z), 6);
            Assert.Equal(type == 0 ? 0.5 : 1, cut.Vertices.Max(p => p.Z), 6);
            Assert.Equal(1, Area(c.Out<Mesh>(1)), 9);
        }
        // A triangle strip with type 2 gives neither a message nor a mesh.
        var tri = SolverJobsTests.Strip(1);
        var t = new CutWithValues().Run((0, tri), (1, new Interval(0.1, 1)), (2, new double[4]), (3, 2));
        Assert.Empty(t.Messages);
        Assert.Empty(t.Outs<Mesh>(0));
    }

    [Fact]
    public void CutWithField_CutsAlongZeroLevelFaces()
    {
        // PlaneField gives the same zero level as the values above, so type 1 keeps the upper
        // half.
        var c = new CutWithField().Run((0, SolverJobsTests.Box(3, 2)), (1, new Interval(0.1, 1)), (2, new PlaneField()), (3, 1));
        var cut = c.Out<Mesh>(0);
        Assert.Equal(0.5, Volume(cut), 9);
        Assert.Equal(0.5, cut.Vertices.Min(p => p.Z), 6);
        Assert.Equal(1, cut.Vertices.Max(p => p.Z), 6);
        Assert.Equal(1, Area(c.Out<Mesh>(1)), 9);
    }

    [Fact]
    public void ExtractTetBoundary_CountsFacesOfOneCell()
    {
        var c = new ExtractTetBoundary().Run((0, SolverJobsTests.Box(2, 2)));
        // One cube cell of six tetrahedra has 12 boundary triangles covering its six square faces,
        // for a total area of 6. Outputs 1 to 3 report 12, 6 and 0.
        Assert.Equal((12, 6, 0), (c.Out<int>(1), c.Out<int>(2), c.Out<int>(3)));
        Assert.Equal(12, c.Out<Mesh>(0).Faces.TriangleCount);
        Assert.Equal(6, Area(c.Out<Mesh>(0)), 9);
    }

    [Fact]
    public void Qualities_OfTetsAndTriangles()
    {
        // The first tetrahedron is regular with edge 2√2, and the second is the unit corner
        // tetrahedron.
        var tets = Make([P(1, 1, 1), P(1, -1, -1), P(-1, 1, -1), P(-1, -1, 1), P(0, 0), P(1, 0), P(0, 1), P(0, 0, 1)], [0, 1, 2, 3], [4, 5, 6, 7]);
        var c = new Qualities().Run((0, tets));
        // a is the dihedral angle of a regular tetrahedron, about 70.5°. The corner tetrahedron
        // has three right dihedral angles along the axes and three of b, about 54.7°, along its
        // slanted face.
        double a = Math.Acos(1 / 3.0), b = Math.Acos(1 / Math.Sqrt(3)), h = Math.PI / 2;
        // Quality is 1 for the regular tetrahedron and √2 / 1.5^1.5 ≈ 0.770 for the corner one.
        SolverJobsTests.Near([1, Math.Sqrt(2) / Math.Pow(1.5, 1.5)], c.Outs<double>(0));
        SolverJobsTests.Near([a, a, a, a, a, a, h, h, h, b, b, b], c.Outs<Angle>(1).Select(x => x.Value));
        // Output 2 is 1 for the regular tetrahedron and (1 + √3)/2 ≈ 1.366 for the corner one.
        SolverJobsTests.Near([1, (1 + Math.Sqrt(3)) / 2], c.Outs<double>(2));

        // An equilateral triangle and a right isosceles one give qualities 1 and √3/2, but no
        // angles and nothing on output 2.
        var tris = Make([P(0, 0), P(1, 0), P(0.5, Math.Sqrt(0.75)), P(0, -1)], [0, 1, 2], [0, 3, 1]);
        c.Run((0, tris));
        SolverJobsTests.Near([1, Math.Sqrt(3) / 2], c.Outs<double>(0));
        Assert.Empty(c.Outs<Angle>(1));
        Assert.Empty(c.Outs<double>(2));
    }

    static (Rhino.Commands.Result, string) Command(string name)
    {
        // Host output goes to the console, so it is captured in a StringWriter; the finally block
        // puts the old writer back even if the command throws.
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { return (Rhino.Commands.Command.Run(name, typeof(TRfem).Assembly), w.ToString()); }
        finally { Console.SetOut(old); }
    }

    [Fact]
    public void LicenseStatusCommand_PrintsRefusal()
    {
        // The command succeeds while reporting that it is not licensed.
        var (r, text) = Command("TRfem_LicenseStatus");
        Assert.Equal(Rhino.Commands.Result.Success, r);
        Assert.Contains("No licence: this build has no licence server", text);
        Assert.Contains("Not licensed (code 20)", text);
        Assert.DoesNotContain("Couldn't access the license server.", text);
    }

    [Fact]
    public void NativeLoaderDiagnosticCommand_FindsAndLoadsLibrary()
    {
        var (r, text) = Command("TRfem_NativeLoaderDiagnostic");
        // The library is expected beside the test assembly. The diagnostic must find it, load it,
        // resolve sldmMalloc and make a P/Invoke call.
        var lib = Path.Combine(Path.GetDirectoryName(typeof(TRfem).Assembly.Location)!, "libpoissonvol.so");
        Assert.Equal(Rhino.Commands.Result.Success, r);
        Assert.Contains($"Path 1 (base): {lib}\n    Exists: True", text);
        Assert.Contains($"Attempting to load: {lib}\n  (Using .NET Core/5+ - NativeLibrary.Load)\n  [SUCCESS] Library loaded", text);
        Assert.Contains("[SUCCESS] Found symbol 'sldmMalloc'", text);
        Assert.Contains("[SUCCESS] P/Invoke call succeeded!", text);
    }
}
