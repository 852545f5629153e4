/*
 * Tests for solver components and their helpers. Each test builds a small mesh, runs a component
 * through Run with (input index, value) pairs, and compares its outputs with closed-form values.
 * The meshes are a structured box from ConstructStructuredTRfem or a hand-made triangulated strip
 * that carries boundary colours and per-face materials. Strip tests check one-dimensional
 * conduction, while the other tests cover input rejection, licence gates, edge-key symmetry, SVG
 * path parsing and the built-in test component.
 */
using Grasshopper2.Components;
using RenteTra;
using Rhino.Geometry;
using Xunit;
using BS = RenteTra.ColourIO.BS;

public class SolverJobsTests
{
    /// <summary>
    /// Sets inputs 0 and 1 to n, input 2 to nz and input 4 to 2. Solver_ChecksAheadOfGate assumes
    /// the default box has 27 vertices.
    /// </summary>
    internal static Mesh Box(int nz = 3, int n = 3) =>
        new ConstructStructuredTRfem().Run((0, n), (1, n), (2, nz), (4, 2)).Out<Mesh>(0);

    /// <summary>Triangulated strip x in [0, n], y in [0, 1]; vertex 2i + j sits at (i, j).</summary>
    internal static Mesh Strip(int n, Func<int, BS> status = null, int[] mats = null)
    {
        var m = new Mesh();
        for (int i = 0; i <= n; i++)
            for (int j = 0; j < 2; j++)
            {
                m.Vertices.Add(i, j, 0.0);
                // Status is looked up by column i, so both vertices at one x share it. A null
                // status leaves every vertex unset.
                m.VertexColors.Add(ColourIO.BoundaryStatusToColor(status?.Invoke(i) ?? BS.unset));
            }
        for (int i = 0; i < n; i++)
        {
            // Cell i gets faces 2i and 2i+1, both counterclockwise seen from +z, so material index
            // k applies to cell k / 2.
            m.Faces.AddFace(2 * i, 2 * i + 2, 2 * i + 3);
            m.Faces.AddFace(2 * i, 2 * i + 3, 2 * i + 1);
        }
        ColourIO.SetMaterialIndices(m, mats);
        return m;
    }

    /// <summary>
    /// For Strip(4) this holds x = 0 at the expected temperature 0 and x = 4 at 1.
    /// </summary>
    static BS Ends(int i) => i == 0 ? BS.cold : i == 4 ? BS.hot : BS.unset;

    static readonly double[] Iso = [0.1, 0.3, 0.5, 0.8];

    internal static void Near(double[] expected, IEnumerable<double> actual)
    {
        Assert.Equal(expected.Length, actual.Count());
        // Precision 9 rounds both values to nine decimals before comparing.
        Assert.All(expected.Zip(actual), p => Assert.Equal(p.First, p.Second, 9));
    }

    [Fact]
    public void Solver2D_UniformStripIsLinearWithFluxKOverL()
    {
        var c = new Solver2D().Run((0, Strip(4, Ends)), (1, new[] { 2.5 }), (2, Iso));
        Assert.Equal("", c.Errors());
        // Vertex v sits at x = v / 2 (integer division), so vertex 7 at x = 3 expects 0.75.
        Near(Enumerable.Range(0, 10).Select(v => v / 2 / 4.0).ToArray(), c.Outs<double>(0));
        // There is one value per face, each equal to k/L = 2.5 / 4 = 0.625.
        Near(Enumerable.Repeat(2.5 / 4, 8).ToArray(), c.Outs<double>(5));
        Near(Enumerable.Repeat(2.5 * 1 / 4, 4).ToArray(), c.Outs<double>(6));
    }

    [Fact]
    public void Solver2D_TwoMaterialsInSeriesArePiecewiseLinear()
    {
        var c = new Solver2D().Run((0, Strip(4, Ends, [0, 0, 0, 0, 1, 1, 1, 1])), (1, new[] { 1.0, 3.0 }), (2, Iso));
        // Two unit cells at k = 1 and two at k = 3 in series give a resistance of 2 + 2/3, so q =
        // 0.375.
        double q = 1 / (2 / 1.0 + 2 / 3.0);
        Assert.Equal("", c.Errors());
        // The temperature climbs q per unit to 0.75 at x = 2, then q/3 per unit to reach 1 at x =
        // 4.
        Near(Enumerable.Range(0, 10).Select(v => v / 2 <= 2 ? q * (v / 2) : 2 * q + q / 3 * (v / 2 - 2)).ToArray(), c.Outs<double>(0));
        Near(Enumerable.Repeat(q, 8).ToArray(), c.Outs<double>(5));
        Near(Enumerable.Repeat(q, 4).ToArray(), c.Outs<double>(6));
    }

    [Fact]
    public void Solver2D_RefusesQuads()
    {
        var m = Strip(1, i => i == 0 ? BS.cold : BS.hot);
        // Covers the single cell again with a quad, which Solver2D must reject.
        m.Faces.AddFace(0, 1, 3, 2);
        var c = new Solver2D().Run((0, m));
        Assert.StartsWith("Wrong input mesh: ", c.Errors());
        Assert.Empty(c.Outs<double>(0));
    }

    [Fact]
    public void G3_SolvesLinearFieldOnCube()
    {
        double[] v = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1];
        // Five tetrahedra fill the unit cube.
        int[] t = [0, 1, 3, 4, 1, 2, 3, 6, 1, 3, 4, 6, 1, 4, 5, 6, 3, 4, 6, 7];
        using var cube = new G3(v, t, new int[5], [1.0], [4, 5, 6, 7], [0, 1, 2, 3]);
        // Vertices 4–7 (z = 1) expect 20 and vertices 0–3 expect -13.1, with a linear field
        // between them.
        Near(Enumerable.Range(0, 8).Select(i => -13.1 + 33.1 * v[3 * i + 2]).ToArray(), cube.Solve());
        // Scaling a uniform conductivity must leave the fixed-boundary solution unchanged.
        cube.UpdateConductivities([2.0]);
        Near(Enumerable.Range(0, 8).Select(i => -13.1 + 33.1 * v[3 * i + 2]).ToArray(), cube.Solve());
    }

    [Fact]
    public void Solver_StopsAtLicenceGate()
    {
        var c = new Solver().Run((0, Box()));
        Assert.StartsWith("License issue: No licence", c.Errors());
        Assert.DoesNotContain("offline", c.Errors());
        Assert.Empty(c.Outs<double>(0));
    }

    [Fact]
    public void Solver_ChecksAheadOfGate()
    {
        // Conductivities at both extremes are rejected before the licence check is reached.
        Assert.StartsWith("Unrealistic conductivity: ", new Solver().Run((0, Box()), (1, new[] { 1e-9 })).Errors());
        Assert.StartsWith("Unrealistic conductivity: ", new Solver().Run((0, Box()), (1, new[] { 1e7 })).Errors());
        foreach (var gone in new[] { BS.hot, BS.cold })
        {
            var m = Box();
            // Repaints one boundary as interior, so the solve ends with no message and no output.
            m.VertexColors.SetColors(Enumerable.Range(0, 27).Select(i => ColourIO.GetBSFromColor(m.VertexColors[i]) == gone
                ? ColourIO.BoundaryStatusToColor(BS.interior) : m.VertexColors[i]).ToArray());
            var c = new Solver().Run((0, m));
            Assert.Empty(c.Messages);
            Assert.Empty(c.Outs<double>(0));
        }
    }

    [Fact]
    public void Isosurfaces_StopsAtLicenceCheck()
    {
        // Input 2 is a scalar per box vertex, rising from 0 to 1.
        var c = new MarchingCubes().Run((0, Box()), (2, Enumerable.Range(0, 27).Select(i => i / 26.0).ToArray()));
        Assert.Equal("License expired.: Your TRfem license has expired.", c.Errors());
        Assert.Empty(c.Outs<Mesh>(0));
    }

    [Fact]
    public void Isosurfaces_EdgeKeyIgnoresOrder() => Assert.Equal(new MidpointEdge(3, 8), new MidpointEdge(8, 3));

    [Fact]
    public void SolverIcon_SkipsNumbersAfterCloseAndSplitsJoinedArcFlags()
    {
        // "014" holds both arc flags and the end point's x.
        foreach (var d in new[] { "M0 0L4 0Z 2 2", "M0 0A1 1 0 014 4" })
            Assert.True(Task.Run(() => SvgIcon.FromXml($"<svg width='24' height='24'><path d='{d}'/></svg>")).Wait(5000), d);
    }

    [Fact]
    public void SolverTestsComponent_RunsOnlyWhenAsked()
    {
        var c = new SolverTestsComponent().Run();
        Assert.Equal((MessageLevel.Remark, "Tests"), (c.Messages.Single().Level, c.Messages.Single().Title));
        Assert.Equal((0, 0), (c.Out<int>(0), c.Out<int>(1)));
        // Setting input 0 runs all 14 tests, and output 1 stays 0.
        c.Run((0, true));
        Assert.Equal((14, 0), (c.Out<int>(0), c.Out<int>(1)));
        Assert.Equal(14, c.Outs<string>(2).Count(r => r.StartsWith("[PASS]")));
    }
}
