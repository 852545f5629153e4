/*
 * Solves steady-state heat conduction on a planar triangle mesh and derives visual and numeric
 * results from the per-vertex temperatures. BeforeProcess records which inputs have not yet
 * completed for the current solution. Process reads the mesh, the material indices stored on it
 * and the per-material conductivities, validates them, builds a G2 solver and calls Solve with the
 * isovalues. The returned temperatures drive a gradient-coloured copy of the mesh and a
 * PlanarTemperatureField. The isocurves, the heat-flux mesh, the per-face flux magnitudes and the
 * per-isocurve flux sums are passed straight on. BeforeProcess and Process take the same lock
 * around the shared expirations, solver and working mesh.
 */
using Eto.Forms;
using Grasshopper2.Components;
using Grasshopper2.Types.Colour;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Doc;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using GrasshopperIO;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;
using Grasshopper2.Types.Fields;
using Grasshopper2.Extensions;

using Grasshopper2.UI;
using Plane = Rhino.Geometry.Plane;

using rh = Rhino;

namespace RenteTra;

[IoId("00000000-3959-1ca0-413a-9ecc9aac7e14")]
public class Solver2D : Component, IPinCushion
{
    /// <summary>
    /// Internal class to use inside Solver2D
    /// </summary>
    private class Expirations(SolutionId id, Solver2D cluster)
    {
        public readonly SolutionId Id = id;

        public readonly bool[] Expired =
            Enumerable.Range(0, cluster.Parameters.InputCount)
            .Select(i => ((IDocumentObject)cluster.Parameters.Input(i)).Phase != Phase.Completed)
            .ToArray();
    }

    /// <summary>
    /// Replaced in every BeforeProcess and read through GetExpirationCache.
    /// </summary>
    private Expirations? _expirations;

    // not null if the solver has been initialized for a specific mesh and set of boundary conditions
    private G2? _solv;

    /// <summary>
    /// The double-precision working copy of the most recent input mesh; the solver, the colour
    /// output and the field are all built from it.
    /// </summary>
    private rh.Geometry.Mesh? mm;

    private readonly object _lock = new();

    public Solver2D()
        : base(new Nomen("TRfem - Solver 2D",
            "Surface mesh solver component of TRfem. Solves the surface mesh form of the steady-state heat equation [div(kappa grad u) = 0] for isotropic but inhomogeneous materials.",
            "TRfem", "2D Solve"))
    {
    }

    public Solver2D(IReader reader)
        : base(reader)
    {
    }

    /// <summary>
    /// Returns the cached flags only if they belong to the current solution and match its input
    /// count; otherwise every input is reported as expired, so a stale id gives [true, true, true,
    /// true] for four inputs.
    /// </summary>
    Boolean[] GetExpirationCache(IDataAccess access)
    {
        var val = _expirations;
        if (val != null)
        {
            if (val.Id != access.Solution.Id ||
                val.Expired.Length != access.CountIn)
                val = null;
        }
        
        return val?.Expired ?? ArrayEx.Create(true, access.CountIn);
    }

    static readonly MetaName tempName = new("Temperature");

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddMesh("Mesh", "M", "A planar TRmesh, i.e. a Rhino triangle mesh with boundary conditions and optional material indices");
        ((Parameter<double>)inputs.AddNumber("Conductivities", "λ", "Conductivities in W/(Km) , to be indexed by the material indices", Access.Twig))
            .Set(new[] { 1.0 });
        // Default isovalues 0, 1/15, …, 14/15: fifteen evenly spaced levels from 0 up to just
        // below 1.
        var isovalue = Enumerable.Range(0, 15).Select(i => i / 15.0).ToArray();
        ((Parameter<double>)inputs.AddNumber("Isovalues", "I", "Isovalues", Access.Twig)).Set(isovalue);
        ((Parameter<double>)inputs.AddNumber("Opacity", "α", "Colour α  - 0 is transparent, 1 is opaque.")).Set(new[] { 0.6 });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Temperatures", "u", "Scalar temperature values at the tet mesh vertices", Access.Twig);
        outputs.AddMesh("False-colour mesh", "M", "Mesh with applied vertex colours, according to the gradient");
        outputs.AddLine("Isocurves", "I", "Isocurves", Access.Twig);
        outputs.AddField("Temperature field", "F",
            "A planar temperature field, evaluating to the same value on lines orthogonal to the mesh");

        outputs.AddMesh("Heat flux vis", "H", "A mesh visualizing the strength of the heat flux");
        outputs.AddNumber("Heat flux magnitudes per face", "HM", "Magnitudes of the heat flux vectors, per face", Access.Twig);
        outputs.AddNumber("Cumulative heat fluxes in each isovalue polyline", "CHF", 
            "The aggregated fluxes through each isocurve. These should all give the same value.", Access.Twig); 
        
    }

    // IGH standard icon setup
    protected override IIcon IconInternal => AbstractIcon.FromBitmap(
        Trinf.GetEmbeddedResourceAsBitmap(
            baseResourceName: "iso3"
        ));

/// <summary>
/// Declares the display gradient pin; Process reads it and falls back to the Fire gradient when it
/// yields null.
/// </summary>
public IEnumerable<Guid> SupportedPins
{
    get
    {
        yield return DisplayGradientPin.Id;
    }
}

protected override void BeforeProcess(Solution solution)
{
    lock (_lock)
    {
        // A cancelled solution throws here, before the expiration snapshot is replaced.
        solution.Token.ThrowIfCancellationRequested();
        _expirations = new Expirations(solution.Id, this);
    }
}

    /// <summary>
    /// Calculate magnitudes of vectors, assuming the triples are stored consecutively in the sequence
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    public static IEnumerable<double> Magnitudes(IEnumerable<double> src)
        => src
        .Select((v, idx) => (v, idx)) // first pass - attach index positions [initial sequence passed once only]
        .GroupBy(t => t.idx / 3) // second pass - group the indexed values, by original index [sequence passed twice]
        .Select(g => Math.Sqrt(
            g.ElementAt(0).v * g.ElementAt(0).v +
            g.ElementAt(1).v * g.ElementAt(1).v +
            g.ElementAt(2).v * g.ElementAt(2).v)); // third pass - calculate magntitudes


    protected override void Process(IDataAccess a)
    {
        a.GetItem(pin: DisplayGradientPin.Id, out Gradient? gradient);

        lock (_lock)
        {
            if (a.Solution.Token.IsCancellationRequested) return;

            var expirationCache = GetExpirationCache(a);
            // Encodes the four flags as e (expired) or f, one per input in order; "feff" means
            // that only input 1, the conductivities, has expired.
            string exp = (expirationCache[0] ? "e" : "f") + (expirationCache[1] ? "e" : "f") + (expirationCache[2] ? "e" : "f") + (expirationCache[3] ? "e" : "f");
            var onlyConductivitiesChanged = exp == "feff";

            a.GetItem(index: 0, out rh.Geometry.Mesh? mOriginal);
            // Only pure triangle meshes are accepted; the degeneracy test and the field below use
            // corners A, B and C only.
            if(mOriginal.Faces.QuadCount > 0)
            {
                a.AddError("Wrong input mesh", "The input mesh needs to be a pure triangle mesh with vertex colors");
                return;
            }

            a.GetTwig(index: 1, out Twig<double> conductivities);

            // Handle ref indexes possibly different from actual face count
            var trefs = ColourIO.GetMaterialIndices(mOriginal);
            // On a length mismatch the indices fall back to all zeros, so every face uses the
            // first conductivity.
            if (trefs.Length != mOriginal.Faces.Count)
            {
                a.AddWarning("Trefs mismatch", "The length of the t refs input parameter doesn't match that of the mesh faces");
                trefs = new int[mOriginal.Faces.Count];
            }
            var m = trefs.Min();
            var M = trefs.Max(); 
            var conds = conductivities.Items.ToArray();
            // Every index must address a conductivity: with conductivities [1.0, 0.2], indices 0
            // and 1 pass, while 2 or -1 throws.
            if (m < 0 || M >= conds.Length) throw new Exception("The trefs aren't indices into the conductivities");

             a.GetTwig(index: 2, out Twig<double> isovalues);
             a.GetItem(index: 3, out double opacity);

             mm = mOriginal.DuplicateMesh();
             // Double-precision vertices are switched on in the copy before the solver and the
             // field are built from it.
             mm.Vertices.UseDoublePrecisionVertices = true;
            
             // A single face with area below 1e-8 aborts the whole solution.
             if (mm.Faces.Any((f) => new Triangle3d(mm.Vertices[f.A], mm.Vertices[f.B], mm.Vertices[f.C]).Area < 1e-8))
                 throw new Exception("There is a degenerate face. Refusing to work.");

               try
                {
                     // A new solver is built on every run from the working mesh, the material
                     // indices and 3; constructor failures of type InvalidOperationException
                     // become component errors.
                     _solv = new G2(mm, trefs, 3);
                }
                catch (System.InvalidOperationException errr)
                {
                    a.AddError("Solver 2D error", errr.Message);
                    return;
                }

            (double[] solutions, Line[] isocurves, double[] fluxes, rh.Geometry.Mesh heatFluxVis, double[] pfluxes) result;

            try
            {
                // The tuple from Solve is unpacked in order into vertex temperatures, isocurve
                // lines, flux components, a flux mesh and per-isocurve flux sums.
                result = _solv!.Solve(
                    conductivities: conds,
                    isovalues: isovalues.Items.ToArray());
            }
            catch (System.InvalidOperationException err)
            {
                a.AddError("Solver 2D error", err.Message); return;
            }

            var (solutions, isocurves, fluxes, heatFluxVis, pfluxes) = result;
            a.SetTwig(index: 0, values: solutions);

            // False-colour the sensor-mesh according to data gradient
            var gd = gradient ?? StandardGradients.Fire;
            var mmClone = mm.DuplicateMesh();
            var cols = new System.Drawing.Color[mm.Vertices.Count];
             // Each vertex temperature is used directly as a gradient position, so solutions needs
             // at least one value per vertex of mm.
             for (var i = 0; i < mm.Vertices.Count; i++)
             {
                 var s = solutions[i];
                 cols[i] = gd.ColourAt(s).ToGdi();
             }
             mmClone.VertexColors.SetColors(cols);
            a.SetItem(index: 1, mmClone);

             a.SetTwig(index: 2, values: isocurves);

             a.SetItem(index: 3, new PlanarTemperatureField(mm, solutions));

            a.SetItem(index: 4, heatFluxVis);

            // fluxes is read as consecutive x, y, z triples; for example, (3, 4, 0) yields a
            // magnitude of 5.
            var hm = Magnitudes(fluxes).ToArray();
            a.SetTwig(index: 5, values: hm);

            a.SetTwig(index: 6, values: pfluxes);
        }
    }

    /// <summary>
    /// Implements a planar field based on the solutions for a given 2D mesh
    /// </summary>
    private class PlanarTemperatureField : ScalarField
    {
        /// <summary>
        /// The field keeps its own copies of the mesh and the temperatures, so it does not depend
        /// on mm after construction.
        /// </summary>
        private readonly Mesh trmesh;
        private readonly double[] vertexSolutions;

        public override string Name => "TRfem_PlanarTemperatureField";

        public PlanarTemperatureField(Mesh m, double[] solutions)
        {
            trmesh = m.DuplicateMesh();
            vertexSolutions = new double[trmesh.Vertices.Count];
            // Only the first vertex-count values are copied; Array.Copy throws if solutions is
            // shorter than that.
            Array.Copy(solutions,vertexSolutions,trmesh.Vertices.Count);
        }

        /// <summary>
        /// Projects the query point onto the nearest face with no distance limit and interpolates
        /// that face's three vertex temperatures with barycentric weights, so a point off the mesh
        /// plane gets the value at its projection.
        /// </summary>
        public override double ScalarAt(Point3d point)
        {
            // Find the closest projection point
            var mp = trmesh.ClosestMeshPoint(point,double.PositiveInfinity)!;
            var face_index = mp.FaceIndex;
            var indexa = trmesh.Faces[face_index].A;
            var indexb = trmesh.Faces[face_index].B;
            var indexc = trmesh.Faces[face_index].C;

            // Solution values at the vertices of the projected face
            var sola = vertexSolutions[indexa];
            var solb = vertexSolutions[indexb];
            var solc = vertexSolutions[indexc];

            // Vertex coordinates
            var a = (Point3d)trmesh.Vertices[indexa];
            var b = (Point3d)trmesh.Vertices[indexb];
            var c = (Point3d)trmesh.Vertices[indexc];

            var ab = b - a;  // vector from vertex a to vertex b
            var ac = c - a;  // vector from vertex a to vertex c
            var ap = mp.Point - a;  // vector from vertex a to the projected point

            // Compute the barycentric weights via the dot products. http://gamedev.stackexchange.com/questions/23743/whats-the-most-efficient-way-to-find-barycentric-coordinates
            double d00 = ab * ab;
            double d01 = ab * ac;
            double d11 = ac * ac;
            double d20 = ap * ab;
            double d21 = ap * ac;
            // This is the Gram determinant of ab and ac; it is zero for collinear corners, in
            // which case the field returns NaN.
            double denom = d00 * d11 - d01 * d01;

            if (Math.Abs(denom) < 1e-16) return double.NaN;

            // v weights b, w weights c, and u = 1 − v − w weights a; at the midpoint of ab this
            // gives v = 0.5, w = 0 and u = 0.5, the average of sola and solb.
            var v = (d11 * d20 - d01 * d21) / denom;
            var w = (d00 * d21 - d01 * d20) / denom;
            var u = 1.0d - v - w;

            // Interpolate the solution value
            return u * sola + v* solb + w * solc;

        }

        /// <summary>
        /// Nothing is written, so the field carries no serialized state.
        /// </summary>
        public override void Store(IWriter writer)
        {
        }
    }
}
