/*
 * Self-test harness for the 2D solver G2 and the 3D solver G3 that runs without a test framework.
 * RunAll sends fourteen named test methods through RunTest, which counts a returned string as a
 * pass and any exception as a fail, logging progress to standard error. Each test builds fresh
 * input from one of the two mesh generators at the bottom, so the tests share no state. They cover
 * construction, argument checks, result array sizes, conductivity updates and disposal.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteTra.Tests;

/// <summary>
/// Self-diagnostic tests for TRfem solver integrity.
/// </summary>
public static class SolverTests
{
    /// <summary>
    /// Runs all solver tests and returns results.
    /// </summary>
    /// <returns>Tuple of (pass count, fail count, test details)</returns>
    public static (int pass, int fail, string[] results) RunAll()
    {
        // Results are collected in call order, so the details array lists the tests in the order
        // they are added below.
        var testResults = new List<(bool pass, string name, string message)>();

        // G2 (2D solver) tests
        testResults.Add(RunTest("G2_Constructor_ValidMesh", G2_Constructor_ValidMesh));
        testResults.Add(RunTest("G2_Constructor_NullMesh_Throws", G2_Constructor_NullMesh_Throws));
        testResults.Add(RunTest("G2_Constructor_MismatchedTrefs_Throws", G2_Constructor_MismatchedTrefs_Throws));
        testResults.Add(RunTest("G2_Solve_ReturnsValidSolutions", G2_Solve_ReturnsValidSolutions));
        testResults.Add(RunTest("G2_Dispose_ReleasesHandle", G2_Dispose_ReleasesHandle));
        testResults.Add(RunTest("G2_DoubleDispose_Safe", G2_DoubleDispose_Safe));

        // G3 (3D solver) tests
        testResults.Add(RunTest("G3_Constructor_ValidTetMesh", G3_Constructor_ValidTetMesh));
        testResults.Add(RunTest("G3_Constructor_EmptyVertices_Throws", G3_Constructor_EmptyVertices_Throws));
        testResults.Add(RunTest("G3_Constructor_InvalidTetCount_Throws", G3_Constructor_InvalidTetCount_Throws));
        testResults.Add(RunTest("G3_Solve_ReturnsValidSolutions", G3_Solve_ReturnsValidSolutions));
        testResults.Add(RunTest("G3_UpdateConductivities_Works", G3_UpdateConductivities_Works));
        testResults.Add(RunTest("G3_Dispose_ReleasesHandle", G3_Dispose_ReleasesHandle));
        testResults.Add(RunTest("G3_DoubleDispose_Safe", G3_DoubleDispose_Safe));

        // Lifecycle tests
        testResults.Add(RunTest("G2_G3_BothImplementIDisposable", G2_G3_BothImplementIDisposable));

        // Pass and fail counts add up to the number of tests run, because RunTest returns one
        // flagged entry per test.
        int passed = testResults.Count(r => r.pass);
        int failed = testResults.Count(r => !r.pass);
        // A detail line reads like "[PASS] G2_DoubleDispose_Safe: Double Dispose is safe (no
        // exception)". For failures, the message part is the exception type and text.
        string[] details = testResults.Select(r => $"[{(r.pass ? "PASS" : "FAIL")}] {r.name}: {r.message}").ToArray();

        return (passed, failed, details);
    }

    /// <summary>
    /// Wraps a test method with error handling.
    /// </summary>
    static (bool pass, string name, string message) RunTest(string name, Func<string> test)
    {
        // A test passes only by returning, and its string becomes the message. Any exception,
        // including those the tests throw for wrong results, is caught below and recorded as a
        // fail, so the remaining tests still run.
        try
        {
            // The name is written and flushed before the test runs. If the process dies inside a
            // test, the last line on stderr names that test.
            Console.Error.Write($"  TEST {name} ...");
            Console.Error.Flush();
            string result = test();
            Console.Error.WriteLine($" PASS");
            Console.Error.Flush();
            return (true, name, result);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($" FAIL: {ex.GetType().Name}");
            Console.Error.Flush();
            return (false, name, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    // ===================================================================================
    // G2 TESTS (2D Solver)
    // ===================================================================================

    static string G2_Constructor_ValidMesh()
    {
        // Create simple 2D triangle mesh
        var mesh = CreateSimpleTriangleMesh();
        // A zero-filled array with one entry per face assigns every triangle to material 0,
        // matching the single conductivity used in the solve test.
        var trefs = new int[mesh.Faces.Count]; // All reference material 0

        using var solver = new G2(mesh, trefs, method: 0);
        
        if (!solver.IsValid)
            throw new Exception("Solver should be valid after construction");

        // With the grid generator, the expected counts are 9 vertices and 8 faces.
        if (solver.NVerts != mesh.Vertices.Count)
            throw new Exception($"NVerts mismatch: expected {mesh.Vertices.Count}, got {solver.NVerts}");

        if (solver.NFaces != mesh.Faces.Count)
            throw new Exception($"NFaces mismatch: expected {mesh.Faces.Count}, got {solver.NFaces}");

        return $"Created solver with {mesh.Vertices.Count} verts, {mesh.Faces.Count} faces";
    }

    static string G2_Constructor_NullMesh_Throws()
    {
        try
        {
            // If the constructor does not throw, the exception on the next line is not an
            // ArgumentNullException, so it escapes the catch and RunTest records a fail. Any other
            // exception type fails the same way.
            using var solver = new G2(null!, new int[0], method: 0);
            throw new Exception("Should have thrown ArgumentNullException");
        }
        catch (ArgumentNullException)
        {
            return "Correctly threw ArgumentNullException for null mesh";
        }
    }

    static string G2_Constructor_MismatchedTrefs_Throws()
    {
        var mesh = CreateSimpleTriangleMesh();
        // One entry too many: 9 material indices for 8 faces. The test passes only if G2 rejects
        // this with ArgumentOutOfRangeException.
        var wrongTrefs = new int[mesh.Faces.Count + 1]; // Wrong size

        try
        {
            using var solver = new G2(mesh, wrongTrefs, method: 0);
            throw new Exception("Should have thrown ArgumentOutOfRangeException");
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Correctly threw ArgumentOutOfRangeException for mismatched trefs";
        }
    }

    static string G2_Solve_ReturnsValidSolutions()
    {
        var mesh = CreateSimpleTriangleMesh();
        var trefs = new int[mesh.Faces.Count];
        // One conductivity, for material 0, which is the only material referenced by trefs.
        var conductivities = new[] { 1.0 };
        // Three isovalues, so three cumulative fluxes are expected back.
        var isovalues = new[] { 0.25, 0.5, 0.75 };

        using var solver = new G2(mesh, trefs, method: 0);
        var (solutions, isolines, heatFlux, heatFluxMesh, cumHeatFluxes) = solver.Solve(conductivities, isovalues);

        // Validate solutions array
        if (solutions == null || solutions.Length != solver.NVerts)
            throw new Exception($"Solutions array wrong size: expected {solver.NVerts}, got {solutions?.Length ?? 0}");

        // Validate heat flux array (3 components per face)
        if (heatFlux == null || heatFlux.Length != 3 * solver.NFaces)
            throw new Exception($"HeatFlux array wrong size");

        // Validate cumulative fluxes
        if (cumHeatFluxes == null || cumHeatFluxes.Length != isovalues.Length)
            throw new Exception($"CumHeatFluxes array wrong size");

        // For the grid mesh, the checks expect 9 solution values, 3 x 8 = 24 heat-flux components
        // and 3 cumulative fluxes. The message adds the solution's minimum and maximum to three
        // decimals.
        return $"Solutions: {solutions.Length} values, range [{solutions.Min():F3}, {solutions.Max():F3}]";
    }

    static string G2_Dispose_ReleasesHandle()
    {
        var mesh = CreateSimpleTriangleMesh();
        var trefs = new int[mesh.Faces.Count];

        // No using here: the test disposes explicitly and then reads Handle on the disposed
        // object.
        var solver = new G2(mesh, trefs, method: 0);
        solver.Dispose();

        // After dispose, handle should be null
        if (solver.Handle != null)
            throw new Exception("Handle should be null after Dispose");

        return "Handle correctly nulled after Dispose";
    }

    static string G2_DoubleDispose_Safe()
    {
        var mesh = CreateSimpleTriangleMesh();
        var trefs = new int[mesh.Faces.Count];

        var solver = new G2(mesh, trefs, method: 0);
        solver.Dispose();
        // The test passes as long as the second Dispose does not throw; no state is checked.
        solver.Dispose(); // Should not throw

        return "Double Dispose is safe (no exception)";
    }

    // ===================================================================================
    // G3 TESTS (3D Solver)
    // ===================================================================================

    static string G3_Constructor_ValidTetMesh()
    {
        // The generator returns flat arrays: 24 coordinates for 8 vertices, 20 indices for 5 tets,
        // 5 material indices, and four hot and four cold vertex indices.
        var (verts, tets, trefs, hotVertices, coldVertices) = CreateSimpleTetMesh();

        var materialConductivities = new[] { 1.0 };

        using var solver = new G3(verts, tets, trefs, materialConductivities, hotVertices, coldVertices);

        if (!solver.IsValid)
            throw new Exception("Solver should be valid after construction");

        // Counts follow the flat layouts of three doubles per vertex and four indices per tet, so
        // 24 / 3 = 8 and 20 / 4 = 5.
        if (solver.NVerts != verts.Length / 3)
            throw new Exception($"NVerts mismatch: expected {verts.Length / 3}, got {solver.NVerts}");

        if (solver.NTets != tets.Length / 4)
            throw new Exception($"NTets mismatch: expected {tets.Length / 4}, got {solver.NTets}");

        if (solver.NMaterials != materialConductivities.Length)
            throw new Exception($"NMaterials mismatch");

        return $"Created 3D solver with {verts.Length / 3} verts, {tets.Length / 4} tets";
    }

    static string G3_Constructor_EmptyVertices_Throws()
    {
        try
        {
            // Only the vertex array is empty. The catch filter also requires "Vertices" in the
            // message, so an ArgumentException about another argument is not caught and counts as
            // a fail.
            using var solver = new G3(
                Array.Empty<double>(),
                new int[] { 0, 0, 0, 0 },
                new int[] { 0 },
                new[] { 1.0 },
                new int[] { 0 },
                new int[] { 1 });
            throw new Exception("Should have thrown ArgumentException");
        }
        catch (ArgumentException ex) when (ex.Message.Contains("Vertices"))
        {
            return "Correctly threw ArgumentException for empty vertices";
        }
    }

    static string G3_Constructor_InvalidTetCount_Throws()
    {
        try
        {
            // Twelve coordinates give four vertices, but the 3-entry tet array leaves 3 % 4 = 3.
            // The catch filter requires "divisible by 4" in the message.
            using var solver = new G3(
                new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 },
                new[] { 0, 1, 2 }, // 3 vertices, but not divisible by 4
                new int[] { 0 },
                new[] { 1.0 },
                new int[] { 0 },
                new int[] { 1 });
            throw new Exception("Should have thrown ArgumentException");
        }
        catch (ArgumentException ex) when (ex.Message.Contains("divisible by 4"))
        {
            return "Correctly threw ArgumentException for invalid tet count";
        }
    }

    static string G3_Solve_ReturnsValidSolutions()
    {
        var (verts, tets, trefs, hotVertices, coldVertices) = CreateSimpleTetMesh();
        var materialConductivities = new[] { 1.0 };

        using var solver = new G3(verts, tets, trefs, materialConductivities, hotVertices, coldVertices);
        // G3.Solve takes no arguments; the conductivities and hot and cold vertices it works with
        // were given to the constructor.
        var solutions = solver.Solve();

        if (solutions == null || solutions.Length != solver.NVerts)
            throw new Exception($"Solutions array wrong size: expected {solver.NVerts}, got {solutions?.Length ?? 0}");

        return $"Solutions: {solutions.Length} values, range [{solutions.Min():F3}, {solutions.Max():F3}]";
    }

    static string G3_UpdateConductivities_Works()
    {
        var (verts, tets, trefs, hotVertices, coldVertices) = CreateSimpleTetMesh();
        var materialConductivities1 = new[] { 1.0 };
        var materialConductivities2 = new[] { 2.0 };

        using var solver = new G3(verts, tets, trefs, materialConductivities1, hotVertices, coldVertices);
        var solutions1 = solver.Solve();

        // The same instance is solved again with conductivity 2.0 instead of 1.0. The test passes
        // if every call returns, and it reports both maxima without comparing them.
        solver.UpdateConductivities(materialConductivities2);
        var solutions2 = solver.Solve();

        // Just verify the method runs without error
        return $"UpdateConductivities succeeded, solutions1.Max={solutions1.Max():F3}, solutions2.Max={solutions2.Max():F3}";
    }

    static string G3_Dispose_ReleasesHandle()
    {
        var (verts, tets, trefs, hotVertices, coldVertices) = CreateSimpleTetMesh();
        var materialConductivities = new[] { 1.0 };

        // Solve is called after Dispose. Only an ObjectDisposedException passes; a normal return
        // hits the throw below and fails.
        var solver = new G3(verts, tets, trefs, materialConductivities, hotVertices, coldVertices);
        solver.Dispose();

        try
        {
            // This should throw ObjectDisposedException
            var _ = solver.Solve();
            throw new Exception("Solve after Dispose should throw");
        }
        catch (ObjectDisposedException)
        {
            return "Correctly throws ObjectDisposedException after Dispose";
        }
    }

    static string G3_DoubleDispose_Safe()
    {
        var (verts, tets, trefs, hotVertices, coldVertices) = CreateSimpleTetMesh();
        var materialConductivities = new[] { 1.0 };

        var solver = new G3(verts, tets, trefs, materialConductivities, hotVertices, coldVertices);
        solver.Dispose();
        solver.Dispose(); // Should not throw

        return "Double Dispose is safe (no exception)";
    }

    // ===================================================================================
    // LIFECYCLE TESTS
    // ===================================================================================

    static string G2_G3_BothImplementIDisposable()
    {
        // Checked by reflection on the types, so no solver is constructed.
        if (!typeof(IDisposable).IsAssignableFrom(typeof(G2)))
            throw new Exception("G2 should implement IDisposable");

        if (!typeof(IDisposable).IsAssignableFrom(typeof(G3)))
            throw new Exception("G3 should implement IDisposable");

        return "Both G2 and G3 implement IDisposable";
    }

    // ===================================================================================
    // TEST MESH GENERATORS
    // ===================================================================================

    static Mesh CreateSimpleTriangleMesh()
    {
        // Builds a 3x3 grid of vertices at integer x and y from 0 to 2 in the z = 0 plane, indexed
        // row by row as y * 3 + x.
        var mesh = new Mesh();
        
        // Create a simple 2x2 grid of triangles
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                mesh.Vertices.Add((float)x, (float)y, 0f);
            }
        }

        for (int y = 0; y < 2; y++)
        {
            for (int x = 0; x < 2; x++)
            {
                // Each cell is split along its v0-v3 diagonal into two counter-clockwise
                // triangles. For the cell at x = 1, y = 1, the indices are v0 = 4, v1 = 5, v2 = 7
                // and v3 = 8, giving faces (4, 5, 8) and (4, 8, 7).
                int v0 = y * 3 + x;
                int v1 = v0 + 1;
                int v2 = v0 + 3;
                int v3 = v0 + 4;

                mesh.Faces.AddFace(v0, v1, v3);
                mesh.Faces.AddFace(v0, v3, v2);
            }
        }

        // Add color-based boundary statuses (making y=0 a cool boundary, y=2 a hot boundary)
        mesh.VertexColors.Clear();
        // The thresholds 0.5 and 1.5 fall between the integer rows, so the 3 vertices at y = 0 get
        // blue, the 3 at y = 2 red and the middle row white. Colours are added in vertex order,
        // one per vertex.
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var vert = mesh.Vertices[i];
            if (vert.Y < 0.5)
                mesh.VertexColors.Add(System.Drawing.Color.Blue); // Cool boundary
            else if (vert.Y > 1.5)
                mesh.VertexColors.Add(System.Drawing.Color.Red); // Hot boundary
            else
                mesh.VertexColors.Add(System.Drawing.Color.White); // Thermal bridge
        }

        // All faces wind counter-clockwise in the z = 0 plane, so the computed normals point along
        // +z.
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    static (double[] verts, int[] tets, int[] trefs, int[] hotVertices, int[] coldVertices) CreateSimpleTetMesh()
    {
        // Create a simple tetrahedral mesh: a unit cube split into five tetrahedra
        var verts = new double[]
        {
            0, 0, 0,  // 0
            1, 0, 0,  // 1
            1, 1, 0,  // 2
            0, 1, 0,  // 3
            0, 0, 1,  // 4
            1, 0, 1,  // 5
            1, 1, 1,  // 6
            0, 1, 1   // 7
        };

        // Five tetrahedra fill the cube: four corner tets at vertices 0, 2, 5 and 7, each of
        // volume 1/6, plus the central tet (1, 3, 4, 6) of volume 1/3, for a total of 4/6 + 1/3 =
        // 1.
        var tets = new int[]
        {
            // Cube tets
            0, 1, 3, 4,
            1, 2, 3, 6,
            1, 3, 4, 6,
            1, 4, 5, 6,
            3, 4, 6, 7
        };

        // One material index per tet, all 0, matching the single conductivity used in the G3
        // tests.
        var trefs = new int[5]; // All reference material 0

        // The top face (vertices 4 to 7) is hot and the bottom face (vertices 0 to 3) is cold.
        var hotVertices = new int[]
        {
            4, 5, 6, 7
        };

        // Cold vertices are the z = 0 corners and hot ones the z = 1 corners, so the two boundary
        // sets lie on opposite faces of the cube.
        var coldVertices = new int[]
        {
            0, 1, 2, 3
        };

        return (verts, tets, trefs, hotVertices, coldVertices);
    }
}
