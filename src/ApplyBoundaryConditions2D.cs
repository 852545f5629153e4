/*
 * Colours each vertex of a triangulated copy of the input mesh by its boundary status, judged by
 * how close it lies to the cold and hot curves. Process duplicates the mesh, turns quads into
 * triangles and passes it through G2.TryGetSanitizedCopy, throwing on failure. Every vertex starts
 * as unset. The cold curves are tested first, then the hot ones, so a vertex near both ends up
 * hot-and-cold. The coloured mesh is the only output, and the colour itself carries the status.
 */
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace RenteTra
{
    /// <summary>
    /// Applies boundary conditions to a mesh, based on a set to curves of cold boundary condition and a set to curves of hot boundary conditions.
    /// </summary>
    [IoIdAttribute("00000000-0419-6e08-7e0b-69562376d258")]
    public sealed class ApplyBoundaryConditions2D : Component
    {
        public ApplyBoundaryConditions2D()
            : base(new Nomen("ApplyBoundaryConditions 2D", "Apply BC 2D",
        "TRfem", "2D Boundary", null, Rank.Quinary, null))
        {
        }
        public ApplyBoundaryConditions2D(IReader reader)
            : base(reader) { }

        /// <summary>
        /// Input order fixes the indices 0 to 3 that Process reads.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("Mesh", "M", "A base Rhino mesh or TRmesh to apply boundary conditions to.");
            inputs.AddCurve("Cold curves", "Cc", "Curve or mesh marking the cold/outside", Grasshopper2.Parameters.Access.List);
            inputs.AddCurve("Hot curves", "Hc", "Curve or mesh marking the hot/inside", Grasshopper2.Parameters.Access.List);
            inputs.AddNumber("Max distance", "Md", "The maximal distance of influence");
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddMesh("TRmesh", "TRmesh", "A Rhino mesh or TRmesh with applied boundary conditions.");
        }

        protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("BoundaryConditions22"));

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out Mesh m);
            access.GetTwig<Curve>(1, out var cold_curves);
            access.GetTwig<Curve>(2, out var curves_hot);
            access.GetItem(3, out double maxdistance);



            // The duplicate leaves the input mesh unchanged before its quads are split into
            // triangles.
            var m2 = m.DuplicateMesh();
            m2.Faces.ConvertQuadsToTriangles();

            Mesh tetmesh;
            try
            {
                var isOk = G2.TryGetSanitizedCopy(m2, out tetmesh, out var code);

                // A false result or a null mesh becomes an exception carrying the returned code,
                // so no output is set.
                if (!isOk || tetmesh == null) throw new Exception("Sanitizer error code " + code);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the copy is rethrown as a plain Exception with
                // its message kept.
                throw new Exception("Sanitizer native error: " + ex.Message);
            }




            // Capacity and then Count are set so that every vertex has a colour slot before the
            // loop writes by index.
            tetmesh.VertexColors.Capacity = tetmesh.Vertices.Count;
            tetmesh.VertexColors.Count = tetmesh.Vertices.Count;
            for (int i = 0; i < tetmesh.Vertices.Count; i++)
            {
                var vertex = tetmesh.Vertices[i];
                tetmesh.VertexColors[i] = ColourIO.BoundaryStatusToColor(ColourIO.BS.unset);


                bool didwehit = false;
                // Only a hit matters, so the loop stops at the first cold curve within Md; with Md
                // zero or less, RhinoCommon applies no distance limit, so any curve counts.
                foreach (var curve in cold_curves.Items)
                {
                    var isok = curve.ClosestPoint(vertex, out var t, maxdistance);
                    if (isok)
                    {
                        didwehit = true;
                        tetmesh.VertexColors[i] = ColourIO.BoundaryStatusToColor(ColourIO.BS.cold);
                        break;
                    }
                }


                // The hot pass runs after the cold one and overwrites it: a vertex within Md of a
                // cold and a hot curve gets hotAndCold, one near only a hot curve gets hot.
                foreach (var curve in curves_hot.Items)
                {
                    var isok = curve.ClosestPoint(vertex, out var t, maxdistance);
                    if (isok)
                    {
                        tetmesh.VertexColors[i] = didwehit ? ColourIO.BoundaryStatusToColor(ColourIO.BS.hotAndCold) : ColourIO.BoundaryStatusToColor(ColourIO.BS.hot);
                        break;
                    }
                }
            }



            // The status is stored only in the vertex colours of the sanitized copy.
            access.SetItem(0, tetmesh);


        }
    }
}
