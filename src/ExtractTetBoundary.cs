using System;
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

namespace RenteTra
{
    /// <summary>
    /// Grasshopper 2 component to extract boundary mesh from a mesh
    /// </summary>
    [IoId("00000001-09FD-4604-BF1E-A550ECA86239")]
    public sealed class ExtractTetBoundary : Component
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtractTetBoundary" /> class.
        /// </summary>
        public ExtractTetBoundary()
            : base(new Nomen("ExtractTetBoundary", "ExtractTetBoundary", "TRfem", "3D Mesh")) { }

        /// <summary>
        /// Initializes a new instance of a <see cref="ExtractTetBoundary" />, deserializing from the specified reader.
        /// </summary>
        /// <param name="reader">The reader</param>
        public ExtractTetBoundary(IReader reader)
            : base(reader) { }

        /// <summary>
        /// Prepares the inputs.
        /// </summary>
        /// <param name="inputs">The inputs to add.</param>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("TRmesh", "TRmesh", "The TRmesh to analyze", Access.Item);
        }

        /// <summary>
        /// Prepares the outputs.
        /// </summary>
        /// <param name="outputs">The outputs to add.</param>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddMesh("Boundary", "B", "The boundary mesh", Access.Item);
            outputs.AddInteger("numBoundaryFaces", "nb", "number of boundary faces", Access.Item);
            outputs.AddInteger("numInteriorFaces", "nint", "number of interior faces", Access.Item);
            outputs.AddInteger("numNonManifoldFaces", "nmfb", "number of non-manifold faces", Access.Item);
        }

        /// <summary>
        /// Processes the specified data access.
        /// </summary>
        /// <param name="access">The data access.</param>
        protected override void Process(IDataAccess access)
        {
            // A missing input leaves tetMesh null; the null check on the result below only covers
            // what ExtractBoundary returns, not what it is given.
            access.GetItem(0, out Rhino.Geometry.Mesh tetMesh);

            // Extract boundary
            Rhino.Geometry.Mesh boundaryMesh;
            int numBoundaryFaces, numInteriorFaces, numNonManifoldFaces;
            // Only InvalidOperationException becomes a component error; any other exception from
            // ExtractBoundary propagates out of Process.
            try
            {
                // The three counts come back through out parameters so one pass over the mesh
                // yields both the surface and its face statistics.
                boundaryMesh = MeshUtilities.ExtractBoundary(tetMesh, out numBoundaryFaces, out numInteriorFaces, out numNonManifoldFaces);
            }
            catch (InvalidOperationException ex)
            {
                access.AddError("ExtractTetBoundary error", ex.Message);
                return;
            }

            // A null boundary ends the solve with no outputs set and no message, unlike the
            // exception path, so downstream components see empty data.
            if (boundaryMesh == null) return;

            // Set outputs
            access.SetItem(0, boundaryMesh);
            // Output indices 1 to 3 follow the order of AddOutputs; reordering outputs there means
            // changing these indices too.
            access.SetItem(1, numBoundaryFaces);
            access.SetItem(2, numInteriorFaces);
            access.SetItem(3, numNonManifoldFaces);
        }

        /// <summary>
        /// Gets the icon.
        /// </summary>
        /// <return>Icon to load from resource</return>
        protected override IIcon IconInternal => AbstractIcon.FromResource("Ex", typeof(SignedDistanceField).Assembly);
    }
}
