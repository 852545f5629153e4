/*
 * Solves steady-state heat conduction on a tetrahedral mesh stored as quad faces. Vertex colours
 * mark the hot and cold boundary vertices, and per-face material indices select conductivities.
 * The native solver object is kept between runs. BeforeProcess records which inputs are not yet
 * complete, and Process rebuilds the solver unless only the conductivities input changed, in which
 * case it updates the existing one. Raw results are rescaled into the boundary interval and output
 * both as a list and as an interpolating scalar field.
 */
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Extensions;
using Grasshopper2.Parameters;
using Grasshopper2.Types.Fields;
using Grasshopper2.UI;
using GrasshopperIO;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace RenteTra;
[IoId("00000001-7dc9-48ac-af34-b42e2734e02e")]
public class Solver : Component
{
  /// <summary>
  /// Guards _expirations and _solv, which persist across solutions and are used by both
  /// BeforeProcess and Process.
  /// </summary>
  private readonly object _lock = new object();
  private Expirations _expirations;
  private Grasshopper2.UI.Icon.IIcon icon = new SvgIcon("japan");

  /// <summary>
  /// Records, for one solution, which inputs are stale: an input counts as expired when its phase
  /// is anything other than Completed.
  /// </summary>
  class Expirations
  {
    public readonly SolutionId Id;
    public readonly bool[] Expired;

    public Expirations(SolutionId id, Solver cluster)
    {
      var ex = new bool[cluster.Parameters.InputCount];
      for (int i = 0; i < cluster.Parameters.InputCount; i++)
        ex[i] = cluster.Parameters.Input(i).Phase != Phase.Completed;

      Id = id;
      Expired = ex;
    }
  }
  public Solver()
        : base(new Nomen("TRfem - Solver", "Main solver component of TRfem. Solves the 3D form of the steady-state heat equation [div(kappa grad u) = 0] for isotropic but inhomogeneous materials.", "TRfem", "3D Solve", rank: Rank.Primary))
  {
  }

  public Solver(IReader reader) : base(reader)
  {
  }

  /// <summary>
  /// Returns the snapshot only when it was taken for the current solution and covers the same
  /// number of inputs; otherwise every input counts as expired, which forces a full rebuild.
  /// </summary>
  private bool[] GetExpirationCache(IDataAccess access)
  {
    var e = _expirations;
    if (e is not null && (e.Id != access.Solution.Id || e.Expired.Length != access.CountIn))
      e = null;

    return e?.Expired ?? ArrayEx.Create(true, access.CountIn);
  }


  protected override void AddInputs(InputAdder inputs)
  {
    inputs.AddMesh("TRmesh", "TRmesh", "A TRmesh - which is a Rhino quad mesh with boundary conditions encoded as vertex colors, and material indices");
    inputs.AddNumber("Conductivities", "λ", "Conductivities in W/(Km) , to be indexed by the tet refs", Access.List).Set(1.0);
    inputs.AddBoolean("Use strict checks", "s", "Use extra-strict mesh quality check").Set(false);
    inputs.AddInterval("Boundary temperatures", "bu", "Boundary temperature interval in K or degree Celsius").Set(new Rhino.Geometry.Interval(0.0, 1.0));
  }

  protected override void AddOutputs(OutputAdder outputs)
  {
    outputs.AddNumber("Temperatures", "u", "Scalar temperature values at the tet mesh vertices", Access.List);
    outputs.AddField("Temperature field", "uf", "The temperature field");
  }

  protected override Grasshopper2.UI.Icon.IIcon IconInternal => icon;

  /// <summary>
  /// Takes the snapshot under the same lock that Process uses; a cancelled solution throws here and
  /// leaves the previous snapshot in place.
  /// </summary>
  protected override void BeforeProcess(Solution solution)
  {
    lock (_lock)
    {
      solution.Token.ThrowIfCancellationRequested();
      _expirations = new Expirations(solution.Id, this);
    }
  }


  /// <summary>
  /// Owns copies of the mesh and of the first vertex-count solution values. The solutions array
  /// must hold at least that many entries, or Array.Copy throws.
  /// </summary>
  class TemperatureField : ScalarField
  {
    readonly Mesh trmesh;
    private readonly double[] vertexSolutions;

    public TemperatureField(Mesh m, double[] solutions)
    {
      trmesh = m.DuplicateMesh();
      vertexSolutions = new double[trmesh.Vertices.Count];
      Array.Copy(solutions, vertexSolutions, trmesh.Vertices.Count);
    }

    public override string Name => "TRfem_TemperatureField";

    /// <summary>
    /// Treats the four corners of the nearest face as a tetrahedron and returns the linear function
    /// that takes the solved values at those corners.
    /// </summary>
    public override double ScalarAt(Point3d point)
    {
      // Find the closest point on the mesh and its face
      MeshPoint mp = trmesh.ClosestMeshPoint(point, double.PositiveInfinity);
      // There is no distance limit, so a point outside the mesh is still assigned to its nearest
      // face and the value is extrapolated.
      int fi = mp.FaceIndex;

      // Get the indices of the vertices of the tetrahedron containing the point
      int v0i = trmesh.Faces[fi].A;
      int v1i = trmesh.Faces[fi].B;
      int v2i = trmesh.Faces[fi].C;
      int v3i = trmesh.Faces[fi].D;

      // Get the scalar field values at each vertex
      double f0 = vertexSolutions[v0i];
      double f1 = vertexSolutions[v1i];
      double f2 = vertexSolutions[v2i];
      double f3 = vertexSolutions[v3i];

      // Build the matrix of the tetrahedron's corner coordinates
      Transform matrix = new Transform();
      // Each row is [x, y, z, 1] for one corner, so M·c = f holds for the coefficients c of u =
      // a·x + b·y + c·z + d, and c is found by inverting M.
      matrix.M00 = trmesh.Vertices[v0i].X; matrix.M01 = trmesh.Vertices[v0i].Y; matrix.M02 = trmesh.Vertices[v0i].Z; matrix.M03 = 1.0;
      matrix.M10 = trmesh.Vertices[v1i].X; matrix.M11 = trmesh.Vertices[v1i].Y; matrix.M12 = trmesh.Vertices[v1i].Z; matrix.M13 = 1.0;
      matrix.M20 = trmesh.Vertices[v2i].X; matrix.M21 = trmesh.Vertices[v2i].Y; matrix.M22 = trmesh.Vertices[v2i].Z; matrix.M23 = 1.0;
      matrix.M30 = trmesh.Vertices[v3i].X; matrix.M31 = trmesh.Vertices[v3i].Y; matrix.M32 = trmesh.Vertices[v3i].Z; matrix.M33 = 1.0;
      // Four coplanar corners make M singular.
      if (!matrix.TryGetInverse(out Transform xform))
      {
        return double.NaN; // Handle singularity
      }

      // Calculate the coefficients of the linear interpolant
      double b0 = xform.M00 * f0 + xform.M01 * f1 + xform.M02 * f2 + xform.M03 * f3;
      double b1 = xform.M10 * f0 + xform.M11 * f1 + xform.M12 * f2 + xform.M13 * f3;
      double b2 = xform.M20 * f0 + xform.M21 * f1 + xform.M22 * f2 + xform.M23 * f3;
      double b3 = xform.M30 * f0 + xform.M31 * f1 + xform.M32 * f2 + xform.M33 * f3;

      // Evaluate the linear interpolant at the point
      return b0 * point.X + b1 * point.Y + b2 * point.Z + b3;
    }

    public override void Store(GrasshopperIO.IWriter writer)
    {

    }
  }

  /// <summary>
  /// Replaced on every rebuild and reused when only the conductivities changed.
  /// </summary>
  private G3 _solv;
  protected override void Process(IDataAccess access)
  {
    lock (_lock)
    {
      if (access.Solution.Token.IsCancellationRequested)
        return;

      var expirations = GetExpirationCache(access);
      string input_characters =
        (expirations[0] ? "e" : "f")
        + (expirations[1] ? "e" : "f")
        + (expirations[2] ? "e" : "f")
        + (expirations[3] ? "e" : "f");

      // The inputs are the mesh, conductivities, strictness and boundary interval, in that order.
      // Only "feff", meaning just the conductivities are expired, keeps the assembled solver;
      // every other pattern, including all fresh, rebuilds it.
      bool recalculateMatrix = input_characters != "feff";

      access.GetTwig(1, out Grasshopper2.Data.Twig<double> conductivitiesTwig);
      access.GetItem(2, out bool strict);
      access.GetItem(3, out Rhino.Geometry.Interval bv);


      double[] solutions;
      if (recalculateMatrix)
      {
        access.GetItem(0, out Mesh trmesh);

        var conductivities = conductivitiesTwig.NonNullItems.ToList();
        // An empty or all-null conductivity list falls back to a single value of 1.0.
        if (conductivities.Count == 0)
          conductivities = [1.0];

        var tetrefs = ColourIO.GetMaterialIndices(trmesh);
        // Missing or mismatched material indices become all zeros, which puts every face on the
        // first conductivity.
        if (tetrefs == null || tetrefs.Length != trmesh.Faces.Count)
          tetrefs = new int[trmesh.Faces.Count];

        // Only the hot and cold vertex lists are passed to the solver; vertices with other colours
        // are not included in either list.
        var hotVertexIndices = System.Linq.Enumerable.Range(0, trmesh.VertexColors.Count).Where(i => ColourIO.GetBSFromColor(trmesh.VertexColors[i]) == ColourIO.BS.hot).ToList();
        var coldVertexIndices = System.Linq.Enumerable.Range(0, trmesh.VertexColors.Count).Where(i => ColourIO.GetBSFromColor(trmesh.VertexColors[i]) == ColourIO.BS.cold).ToList();

        var vertsCollection = trmesh.Vertices;
        // Each face contributes its four indices A, B, C and D as one tetrahedron.
        var tetIndices = trmesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).ToArray();

        // Any of these empty cases ends the run without an error and without output.
        if (!vertsCollection.Any())
          return;
        if (!tetIndices.Any())
          return;
        if (!tetrefs.Any())
          return;
        if (!conductivities.Any())
          return;
        if (!hotVertexIndices.Any())
          return;
        if (!coldVertexIndices.Any()) 
          return;

        if (tetIndices.Min() < 0 || tetIndices.Max() >= vertsCollection.Count)
        {
          access.AddError("Wront tet", "There is a wrong tet index.");
          return;
        }

        if (tetrefs.Length * 4 != tetIndices.Length)
        {
          access.AddError("Tet/tetrefs mismatch", "The number of tetrefs must be exactly equal to the number of tet indices divided by four");
          return;
        }

        // With conductivities [0.02, 2.0], every material index must be 0 or 1.
        if (tetrefs.Min() < 0 || tetrefs.Max() >= conductivities.Count)
        {
          access.AddError("Tet/tetrefs mismatch", "The tetrefs must be indices into your supplied list of conductivities.");
          return;
        }


        if (conductivities.Min() < 1e-6)
        {
          access.AddError("Unrealistic conductivity", "There is an unrealistically low conductivity in the kappa input parameter. Typical value is 0.02 W/mK for insulation and 2 W/mK for concrete.");
          return;
        }
        if (conductivities.Max() > 1e6)
        {
          access.AddError("Unrealistic conductivity", "There is an unrealistically high conductivity in the kappa input parameter. Typical value is 0.02 W/mK for insulation and 2 W/mK for concrete.");
          return;
        }

        if (hotVertexIndices.Count == 0)
        {
          access.AddError("Boundary condition error", "No hot vertices provided.");
          return;
        }

        if (coldVertexIndices.Count == 0)
        {
          access.AddError("Boundary condition error", "No cold vertices provided.");
          return;
        }


        if (hotVertexIndices.Min() < 0 || hotVertexIndices.Max() >= vertsCollection.Count)
        {
          access.AddError("Boundary condition error", "Error, invalid hot vertex index");
          return;
        }

        if (coldVertexIndices.Min() < 0 || coldVertexIndices.Max() >= vertsCollection.Count)
        {
          access.AddError("Boundary condition error", "Error, invalid cold vertex index");
          return;
        }
        hotVertexIndices = hotVertexIndices.Distinct().ToList();
        coldVertexIndices = coldVertexIndices.Distinct().ToList();

        // The old solver is disposed before rebuilding. If any later step fails, _solv stays null,
        // and a following conductivities-only run reports the null solver instead of reusing it.
        if (_solv != null)
        {// This object is now scheduled to be reused, nulify it for now.
          _solv.Dispose(); _solv = null;
        }


        if (access.Solution.Token.IsCancellationRequested) return;
        if (!NativeLicense.IsNativeLoaded)
        {
          access.AddError("Dll problem", "Couldn't find poissonvol.dll/dylib, or one of its dependencies in the installation folder.");
          return;
        }

        if (access.Solution.Token.IsCancellationRequested) return;
        // The lease is read before the solver is built; the listed codes stop the run with the
        // lease's message, and the code is compared with the solver's own code after construction.
        var lease = NativeLicense.GetLicenseInfo();
        if (access.Solution.Token.IsCancellationRequested) return;
        if (lease.Code == 17 || lease.Code == 20 || lease.Code == 21)
        {
          access.AddError("License issue", lease.Message);
          return;
        }

        int numVertices = vertsCollection.Count;
        int ntet = tetrefs.Length;
        // Every vertex must belong to a tetrahedron; for example, 10 vertices of which 8 are
        // referenced stops here with both counts in the message.
        bool[] isVertexUsed = new bool[numVertices];
        for (int i = 0; i < numVertices; i++)
          isVertexUsed[i] = false;
        for (int i = 0; i < ntet; i++)
        {
          isVertexUsed[tetIndices[4 * i]] = true;
          isVertexUsed[tetIndices[4 * i + 1]] = true;
          isVertexUsed[tetIndices[4 * i + 2]] = true;
          isVertexUsed[tetIndices[4 * i + 3]] = true;
        }

        if (isVertexUsed.Any(b => !b))
        {
          access.AddError("Tet mesh topology error", $"Out of all {numVertices} vertices, only {isVertexUsed.Sum(b => Convert.ToInt32(b))} are used. This is not yet provided for in this TRfem.");
          return;
        }

        // The document tolerance is used when it is available, otherwise 1e-6.
        if (!access.GetTolerance(out double trustedTol))
          trustedTol = 1e-6; // Adjust tolerance as appropriate.

        if (access.Solution.Token.IsCancellationRequested) return;
        try
        {
          // Coordinates are flattened into x, y, z triples per vertex, alongside the four-per-tet
          // index array.
          _solv = new G3(vertsCollection.SelectMany(pp => new[] { pp.X, pp.Y, pp.Z }).ToArray(), tetIndices, tetrefs, conductivities.ToArray(), hotVertexIndices.ToArray(), coldVertexIndices.ToArray(), trustedTol);
        }
        catch (InvalidOperationException e)
        {
          access.AddError("Tet mesh error", e.Message);
          return;
        }

        if (access.Solution.Token.IsCancellationRequested) return;
        if (_solv.LicenseCode != lease.Code)
        {
          access.AddError("License issue", "License mismatch between solver and lease check");
          return;
        }

        if (access.Solution.Token.IsCancellationRequested) return;
        if (!_solv.IsValid)
        {
          access.AddError("Internal solver error", "Solver is invalid but I didn't receive a response why.");
          return;
        }
      }
      else
      {
        // Reuse needs a solver left by an earlier rebuild; a fresh component or a failed rebuild
        // has none.
        if (_solv == null)
        {
          access.AddError("Internal solver error", "Solver is null but we expected to reuse it.");
          return;
        }else
        {
          try
          {
						// The reused solver gets the same empty fallback and bounds as a rebuild.
						var conductivities = conductivitiesTwig.NonNullItems.DefaultIfEmpty(1.0).ToArray();
						if (conductivities.Min() < 1e-6 || conductivities.Max() > 1e6)
						{
							access.AddError("Unrealistic conductivity", "There is an unrealistic conductivity in the kappa input parameter. Typical value is 0.02 W/mK for insulation and 2 W/mK for concrete.");
							return;
						}
						int ret = _solv.UpdateConductivities(conductivities); // This takes no time at all, can ignore cancellation.
						if (ret != 0)
						{
							access.AddError("Internal solver error", $"UpdateConductivities error code {ret}");
							return;
						}
					}
          catch (Exception e)
          {
            access.AddError("Internal solver error", e.Message);
            return;
          }
        }
      }

      //// Final solver validity check
      if (_solv == null || !_solv.IsValid)
      {
        access.AddError("Internal solver error", "Solver is invalid but I didn't receive a response why.");
        return;
      }

      // Solve the problem
      try
      {
        solutions = _solv.Solve();
      }
      catch (InvalidOperationException e)
      {
        access.AddError("Solver error", e.Message);
        return;
      }


      // Rescale solutions to boundary temperature interval
      if (bv.IsValid)
      {
        // Maps raw values linearly onto the interval: u = -13.1 gives T0, u = 20.0 gives T1, and u
        // = 3.45 gives their midpoint. With an invalid interval no outputs are set.
        var rescaledSolutions = solutions.Select
          (u => bv.T0 + (bv.T1 - bv.T0) * (u + 13.1) / (13.1 + 20.0)).ToArray();
        access.SetTwig(0, rescaledSolutions);

        // The field receives its own duplicate of the input mesh along with the rescaled values.
        access.GetItem(0, out Mesh trmesh);
        access.SetItem(1, new TemperatureField(trmesh.DuplicateMesh(), rescaledSolutions));
      }

      //Atomise
      RenteTra.Atoms.atoms.Add(new Atom(solutions.Length, this.GetType().Name));
      var confirmation = NativeLicense.GetLicenseInfo();
    }
  }
}
