/*
 * Meshes a planar closed polyline in two ways and tags the faces of each result with material
 * indices taken from seed points. Points lists a polyline's vertices without the repeated closing
 * one, and Process uses that list for the plane fit and for both meshes. The first mesh
 * triangulates the encompassing polyline on its own. The second is tessellated with the cutting
 * curves as constraint edges. SetSeedMaterials then flood-fills faces into subregions separated by
 * the cutting curves and gives each subregion the index of its first seed. Both meshes are output.
 */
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
        /// A closed polyline repeats its first point at the end, so that point is dropped here. The
        /// vertex indices then match the face indices that TriangulateClosedPolyline returns.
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

        /// <summary>
        /// Gives each face the index, in the seed list, of the first seed point in its subregion, or
        /// -1 where its subregion holds no seed. A subregion is a set of faces joined across edges
        /// that do not lie on a cutting curve. Without seed points nothing changes.
        /// </summary>
        static void SetSeedMaterials(Mesh mesh, List<Point3d> seeds, IEnumerable<Polyline> cuts, double tolerance)
        {
            if (mesh == null || seeds.Count == 0) return;
            // The closest parameter is clamped to the segment, so a point only counts as near if
            // it lies within tolerance of the segment itself, not of its extension.
            bool Near(Line l, Point3d p) => l.PointAt(Math.Clamp(l.ClosestParameter(p), 0, 1)).DistanceTo(p) <= tolerance;
            // An edge lies on a cut only when both of its vertices are near the same segment of a
            // cutting curve.
            bool OnCut((int, int) e) => cuts.Any(c => Enumerable.Range(0, c.Count - 1).Select(i => new Line(c[i], c[i + 1]))
                .Any(l => Near(l, mesh.Vertices[e.Item1]) && Near(l, mesh.Vertices[e.Item2])));
            (int, int)[] Edges(MeshFace f) =>
                [(Math.Min(f.A, f.B), Math.Max(f.A, f.B)), (Math.Min(f.B, f.C), Math.Max(f.B, f.C)), (Math.Min(f.C, f.A), Math.Max(f.C, f.A))];

            // An interior edge lists its two faces, while a boundary edge lists one face.
            var facesOfEdge = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < mesh.Faces.Count; f++)
                foreach (var e in Edges(mesh.Faces[f]))
                {
                    if (!facesOfEdge.ContainsKey(e)) facesOfEdge[e] = new List<int>();
                    facesOfEdge[e].Add(f);
                }

            var region = Enumerable.Repeat(-1, mesh.Faces.Count).ToArray();
            int regions = 0;
            // Subregions are numbered from 0 in order of their lowest face index. A depth-first
            // fill crosses every edge that is not on a cut, so faces separated only by cutting
            // curves receive different numbers.
            for (int f = 0; f < region.Length; f++)
            {
                if (region[f] >= 0) continue;
                region[f] = regions;
                var stack = new Stack<int>();
                stack.Push(f);
                while (stack.Count > 0)
                    foreach (var e in Edges(mesh.Faces[stack.Pop()]).Where(e => !OnCut(e)))
                        foreach (var g in facesOfEdge[e].Where(g => region[g] < 0))
                        {
                            region[g] = regions;
                            stack.Push(g);
                        }
                regions++;
            }

            // Going backwards lets the first seed in a subregion win.
            var seedOfRegion = Enumerable.Repeat(-1, regions).ToArray();
            for (int s = seeds.Count - 1; s >= 0; s--)
            {
                // A maximum distance of 0 sets no limit in RhinoCommon, so a seed outside the mesh
                // still lands on its closest face.
                var mp = mesh.ClosestMeshPoint(seeds[s], 0);
                if (mp != null) seedOfRegion[region[mp.FaceIndex]] = s;
            }
            // For example, with seed 0 in subregion 1 and seed 1 in subregion 0, subregion 0's
            // faces get 1, subregion 1's faces get 0, and faces in any unseeded subregion get -1.
            ColourIO.SetMaterialIndices(mesh, region.Select(r => seedOfRegion[r]).ToArray());
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out Polyline polyline);
            access.GetTwig(1, out Grasshopper2.Data.Twig<Polyline> optional_lines);
            access.GetTwig(2, out Grasshopper2.Data.Twig<Rhino.Geometry.Point> seedpoints);

            var points = Points(polyline);
            // The plane comes from the encompassing curve's vertices and also orients the
            // tessellation.
            var fit = Plane.FitPlaneToPoints(points, out var pl);
            if (fit != PlaneFitResult.Success)
            {
                access.AddError("Plane fitting failure", "Could not fit a plane through those points.");
                return;
            }

            var closedboundary = polyline.TriangulateClosedPolyline();
            // A null triangulation stops Process before any output is set.
            if (closedboundary == null)
            {
                access.AddError("Triangulation failure", "Could not triangulate the encompassing curve; it must be closed.");
                return;
            }



            var mes = new Mesh();
            // The vertices are added in the same order that Points yields them, so the
            // triangulation's indices address the right points.
            mes.Vertices.AddVertices(points);
            mes.Faces.AddFaces(closedboundary);




            // The cutting curves act as edges in the tessellation, so faces follow the material
            // regions.
            var m = Mesh.CreateFromTessellation(points, optional_lines.Items.Select(c => Points(c)), pl, true);

            var seeds = seedpoints.Items.Select(p => p.Location).ToList();
            // The component tolerance decides how close edge vertices must lie to a cutting curve
            // for the edge to count as a cut.
            access.GetTolerance(out var tolerance);
            // No cuts are passed for the first mesh, so its subregions follow face connectivity
            // alone.
            SetSeedMaterials(mes, seeds, [], tolerance);
            SetSeedMaterials(m, seeds, optional_lines.Items, tolerance);



            access.SetItem(0, mes);
            access.SetItem(1, m);
        }
    }
}
