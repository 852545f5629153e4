using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace RenteTra
{
    [IoIdAttribute("00000001-a5be-4da1-a7c8-0d4bbdfe4043")]
    public class PlanarMesher
        : Component
    {
        public PlanarMesher()
            : base(new Nomen("PlanarMesher", "Planar Mesher",
                   "TRfem", "2D Mesh", null, Rank.Quinary, null))
        {
        }

        protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("trmeshisosurface"));

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddPolyline("Encompassing curve","M", "A planar closed curve encompassing the entire region under consideration");
            inputs.AddPolyline("Optional cutting curves","C", "Optional curves that separate material regions from each other", Grasshopper2.Parameters.Access.List);
            inputs.AddPoint("Seed points", "S", "Optional points. If supplied, the material index of each face will be the the one of the point that is in the same subregion", Grasshopper2.Parameters.Access.List);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddMesh("TRmesh1", "TRmesh", "A triangle TRmesh attempted by splitting.");
            outputs.AddMesh("TRmesh2", "TRmesh", "A triangle TRmesh attempted by creating from tesselation.");
        }

        /// <summary>
        /// A closed polyline repeats its first point at the end. Dropping that point keeps the mesh
        /// vertices unique.
        /// </summary>
        static IEnumerable<Point3d> Points(Polyline pl)
        {
            if (pl.IsClosed)
            {
                for (int i = 0; i < (pl.Count - 1); i++)
                {
                    yield return pl[i];
                }
            }
            else
            {
                for (int i = 0; i < (pl.Count); i++)
                {
                    yield return pl[i];
                }
            }
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out Polyline polyline);
            access.GetTwig(1, out Grasshopper2.Data.Twig<Polyline> optional_lines);
            access.GetTwig(2, out Grasshopper2.Data.Twig<Rhino.Geometry.Point> seedpoints);

            // This lazy sequence is enumerated again on every use below. Each pass returns the
            // same points.
            var points = Points(polyline);
            var fit = Plane.FitPlaneToPoints(points, out var pl);
            if (fit != PlaneFitResult.Success)
            {
                access.AddError("Plane fitting failure", "Could not fit a plane through those points.");
                return;
            }

            // Face indices from the triangulation refer to the polyline's point order. The
            // vertices added below follow that same order, minus the duplicate closing point, so
            // the indices still match.
            var closedboundary = polyline.TriangulateClosedPolyline();



            var mes = new Mesh();
            mes.Vertices.AddVertices(points);
            mes.Faces.AddFaces(closedboundary);




            // The cutting curves act as edges in the tessellation, so faces follow the material
            // regions. The seed points are read but never applied here.
            var m = Mesh.CreateFromTessellation(points, optional_lines.Items.Select(c => Points(c)), pl, true);



            // Both attempts are output side by side. The first ignores the cutting curves
            // entirely.
            access.SetItem(0, mes);
            access.SetItem(1, m);
        }
    }
}
