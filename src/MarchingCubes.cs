/*
 * Extracts surfaces of constant temperature from a tetrahedral mesh carrying one temperature per
 * vertex, and estimates the heat flow through them. Process first checks the license and the
 * inputs. It then handles each isovalue in parallel, walking every tetrahedron: crossing points on
 * its six edges become a triangle or quad, which is oriented along the local heat flux −κ∇u, and
 * face area times normal flux is summed. The per-isovalue meshes are gathered in a concurrent bag,
 * sorted by isovalue and coloured from a gradient spanning the field's temperature range. The mean
 * of their fluxes is the thermal loss, and the temperature span divided by that loss is the
 * resistance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;
using Grasshopper2.Doc;
using Grasshopper2.Extensions;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Types.Colour;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.PlugIns;

namespace RenteTra
{
    /// <summary>
    /// Persistent identifier for this component type, so saved documents can find it again.
    /// </summary>
    [IoId("00000001-a5be-4da1-a7c8-0d3bbdfe4043")]
    public class MarchingCubes
        :
        Component,
        IPinCushion
    {
        public MarchingCubes()
            :
            base(new Nomen("TRfem - Isosurfaces", "Iso", "TRfem", "3D Results", 0, Rank.Advanced))
        {
        }

        /// <summary>
        /// Deserialisation constructor used when a document is read back; it adds no state of its
        /// own.
        /// </summary>
        public MarchingCubes(IReader reader)
            :
            base(reader)
        {
        }

        /// <summary>
        /// Input order matters: Process reads these by position, 0 mesh, 1 conductivities, 2
        /// temperatures, 3 isovalues, 4 opacity.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("TRmesh", "TRmesh", "The tetrahedral mesh", Access.Item, Requirement.Required);
            inputs.AddNumber("Conductivities", "λ", "Conductivities in W/(mK), to be indexed by the mesh's tet refs",
                    Access.List, Requirement.Required)
                .Set(new double[1] { 1 });
            inputs.AddNumber("Temperatures", "u", "The temperature scalar field in the units of the boundary values (Kelvin or Celsius)",
                    Access.List, Requirement.Required);
            // The default isovalues are 1/11 through 10/11, ten evenly spaced values strictly
            // between 0 and 1.
            inputs.AddNumber("Isovalues", "u0", "Values of temperature to query, in the units of the boundary values supplied to the solver, i.e., Kelvin or Celsius",
                    Access.List, Requirement.Required)
                .Set(Enumerable.Range(1, 10).Select(i => i / 11.0).ToArray());
            inputs.AddNumber("Opacity", "α", "Colour α  - 0 is transparent, 1 is opaque.",
                    Access.Item, Requirement.Required)
                .Set(new double[1] { 0.6 });
        }

        /// <summary>
        /// Output positions 0 to 2 match the SetTwig and SetItem indices at the end of Process.
        /// </summary>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddMesh("Isomesh with temp metadata", "M", "Mesh of iso temperatures, with colours and temperatures as metadata.", Access.List);
            outputs.AddNumber("Thermal loss", "G", "thermal loss of the object in Watt", Access.Item);
            outputs.AddNumber("Thermal resistance", "R", "Absolute thermal resistance of the object in Kelvin/Watt", Access.Item);
        }

        protected override IIcon IconInternal => AbstractIcon.FromResource("Iso2", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Advertising the display gradient pin lets a user attach a gradient, which Process reads
        /// as its colour map.
        /// </summary>
        public IEnumerable<Guid> SupportedPins
        {
            get
            {
                yield return DisplayGradientPin.Id;
            }
        }

        /// <summary>
        /// Metadata key under which each output mesh carries its isovalue.
        /// </summary>
        private static readonly MetaName tempName = new MetaName(["Temperature"]);

        protected override void Process(IDataAccess A)
        {
            // grad stays null when no gradient pin is attached; the fire gradient is used instead
            // further down.
            A.GetItem<Gradient>(DisplayGradientPin.Id, out Gradient? grad);
            var ct = A.Solution.Token;

            if (!NativeLicense.IsNativeLoaded)
            {
                A.AddError("Dll not found.", "Couldn't find poissonvol.dll, or one of its dependencies in the installation folder.");
                return;
            }

            var licinfo = NativeLicense.GetLicenseInfo();

            // Only these three status codes from the native license query stop the component; any
            // other code lets it run.
            bool expired = licinfo.Item1 == 17 || licinfo.Item1 == 20 || licinfo.Item1 == 21;

            if (expired)
            {
                A.AddError("License expired.", "Your TRfem license has expired.");
                return;
            }

            A.GetItem(0, out Mesh tetMesh);
            A.GetTwig(1, out Twig<double> kappaTwig);
            // Only non-null items are kept, so a null in the input shortens the array rather than
            // failing.
            double[] kappa = kappaTwig.NonNullItems.ToArray();
            A.GetTwig(2, out Twig<double> solutionTwig);
            double[] solution = solutionTwig.NonNullItems.ToArray();
            A.GetTwig(3, out Twig<double> isovaluesTwig);
            double[] isovalues = isovaluesTwig.NonNullItems.ToArray();

            MeshVertexList tetMeshVertices = tetMesh.Vertices;

            // Each mesh face is read as one tetrahedron by taking all four corner indices A, B, C,
            // D, so tetrahedron ti occupies entries 4·ti to 4·ti+3.
            int[] tetrahedra = tetMesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).ToArray();

            A.GetItem(4, out double α);

            // One material index per tetrahedron, each used to pick that tetrahedron's
            // conductivity from kappa.
            int[] tetrefs = tetMesh.GetMaterialIndices();

            // Empty inputs end the solution silently, with no error and no outputs.
            if (!tetMeshVertices.Any())
            {
                return;
            }

            if (!tetrahedra.Any())
            {
                return;
            }

            if (!kappa.Any())
            {
                return;
            }

            if (!solution.Any())
            {
                return;
            }

            if (!isovalues.Any())
            {
                return;
            }

            // Every corner index must address an existing vertex, since solution and the vertex
            // list are indexed by it.
            if (tetrahedra.Min() < 0 || tetrahedra.Max() >= tetMeshVertices.Count)
            {
                A.AddError("Wront tet", "There is a wrong tet index.");
                return;
            }

            // Exactly one material index per tetrahedron, e.g. 12 corner indices need 3 material
            // indices.
            if (tetrefs.Length * 4 != tetrahedra.Length)
            {
                A.AddError("Tet/tetrefs mismatch", "The number of tetrefs must be exactly equal to the number of tet indices divided by four");
                return;
            }

            if (tetrefs.Min() < 0 || tetrefs.Max() >= kappa.Length)
            {
                A.AddError("Tet/tetrefs mismatch", "The tetrefs must be indices into your supplied list of conductivities.");
                return;
            }

            // Conductivities must lie in [0.001, 1000] W/(mK); anything outside is rejected as
            // unrealistic.
            if (kappa.Min() < 0.001)
            {
                A.AddError("Unrealistic conductivity", "There is an unrealistically low conductivity in the kappa input parameter. Typical value is 0.02 W/mK for insulation and 2 W/mK for concrete.");
                return;
            }

            if (kappa.Max() > 1000)
            {
                A.AddError("Unrealistic conductivity", "There is an unrealistically high conductivity in the kappa input parameter. Typical value is 0.02 W/mK for insulation and 2 W/mK for concrete.");
                return;
            }

            // The field must give exactly one temperature per mesh vertex.
            if (solution.Length != tetMeshVertices.Count)
            {
                A.AddError("Error in solution", "Wrong number of solutions.");
                return;
            }

            double coldest = solution.Min();
            double hottest = solution.Max();

            // This fails only when every isovalue is at or beyond one end of the range. Single
            // out-of-range values pass here, then yield empty meshes that the filter after the
            // parallel query drops.
            if (isovalues.Max() <= coldest || isovalues.Min() >= hottest)
            {
                A.AddError("Error in solution", $"The supplied isovalues are outside the supplied temperature range [{coldest}, {hottest}].");
                return;
            }

            // A concurrent bag is needed because ForAll adds results from several threads at once;
            // its order is arbitrary, hence the later sort.
            ConcurrentBag<Tuple<Mesh, double, double>> isomeshes = [];

            // Each isovalue is independent: it builds its own mesh and edge dictionary and only
            // reads the shared arrays.
            isovalues.AsParallel().Select(isovalue =>
                 {
                     double thermalLoss = 0.0;

                     if (isovalue < coldest || isovalue > hottest)
                     {
                         return new Tuple<Mesh, double, double>(new Mesh(), isovalue, thermalLoss);
                     }

                     // Maps a tetrahedron edge to the isosurface vertex already made on it, so
                     // neighbouring tetrahedra sharing that edge reuse one vertex instead of
                     // duplicating it.
                     Dictionary<MidpointEdge, int> vertexIndices = [];

                     Mesh res = new Mesh();
                     res.Vertices.UseDoublePrecisionVertices = true;
                     // Need to use doubles since we are getting nonsense isosurfaces at 
                     // insane depths in a building's foundation otherwise.

                     Func<int, int, int?> facePoint = (A, B) =>
                     {
                         // Returns the index of the point where the isovalue crosses edge A–B, or
                         // null when the edge does not cross it. The crossing is found by linear
                         // interpolation of the edge's end temperatures.
                         double u0 = solution[A];
                         double u1 = solution[B];
                         // Both ends strictly above, or both at or below, means no crossing on
                         // this edge.
                         if ((u0 > isovalue) == (u1 > isovalue))
                         {
                             return null;
                         }

                         // When the isovalue lies between u0 and u1, a0 and a1 are the fractional
                         // distances from each end and sum to 1; e.g. u0=10, u1=20, isovalue 12
                         // gives a0=0.2, a1=0.8.
                         double normaliser = Math.Abs(u0 - u1);
                         double a0 = Math.Abs(isovalue - u0) / normaliser;
                         double a1 = Math.Abs(isovalue - u1) / normaliser;

                         // Crossings within 1e-7 of an edge end are dropped so near-degenerate
                         // slivers are not produced; this can leave a tetrahedron with fewer than
                         // three points.
                         if (a0 < 1E-07 || a1 < 1E-07 || a0 > (1 - 1E-07) || a1 > (1 - 1E-07))
                         {
                             return null;
                         }

                         MidpointEdge midEdge = new MidpointEdge(A, B);
                         if (vertexIndices.TryGetValue(midEdge, out int idx))
                         {
                             return idx;
                         }

                         // Linear interpolation between the two corners. With u0=10, u1=20 and
                         // isovalue 12 the weights are (12−20)/(10−20)=0.8 on A and
                         // (12−10)/(20−10)=0.2 on B, so the point lies a fifth of the way from A
                         // to B.
                         int vidx = res.Vertices.Add(
                             (isovalue - u1) / (u0 - u1) * tetMeshVertices[A].X
                            + (isovalue - u0) / (u1 - u0) * tetMeshVertices[B].X,
                             (isovalue - u1) / (u0 - u1) * tetMeshVertices[A].Y
                           + (isovalue - u0) / (u1 - u0) * tetMeshVertices[B].Y,
                             (isovalue - u1) / (u0 - u1) * tetMeshVertices[A].Z
                           + (isovalue - u0) / (u1 - u0) * tetMeshVertices[B].Z);
                         vertexIndices[midEdge] = vidx;

                         return vidx;
                     };


                     double area = 0;
                     double area2 = 0;
                     double thermalLoss0 = 0;
                     double thermalLoss1 = 0;

                     for (int ti = 0; ti < tetrahedra.Length / 4; ti++)
                     {
                         // Cancellation is polled only every 500 tetrahedra to keep the loop
                         // cheap; a break leaves a partial mesh, and Process returns before output
                         // once cancelled.
                         if (ti % 500 == 0 && ct.IsCancellationRequested)
                         {
                             break;
                         }

                         int P0 = tetrahedra[ti * 4 + 0];
                         int P1 = tetrahedra[ti * 4 + 1];
                         int P2 = tetrahedra[ti * 4 + 2];
                         int P3 = tetrahedra[ti * 4 + 3];

                         // Counts corners strictly above the isovalue: 1 or 3 gives a triangle, 2
                         // gives a quad, 0 or 4 no surface.
                         int count = Convert.ToInt32(solution[P0] > isovalue)
                                   + Convert.ToInt32(solution[P1] > isovalue)
                                   + Convert.ToInt32(solution[P2] > isovalue)
                                   + Convert.ToInt32(solution[P3] > isovalue);

                         if (count == 4 || count == 0)
                         {
                             // Nope, no intersection.
                             continue;
                         }

                         // The centroid and mean temperature centre the linear fit below, which
                         // keeps the matrix better conditioned for distant coordinates.
                         double mean = (solution[P0] + solution[P1] + solution[P2] + solution[P3]) / 4;
                         double meanX = (tetMeshVertices[P0].X + tetMeshVertices[P1].X + tetMeshVertices[P2].X + tetMeshVertices[P3].X) / 4;
                         double meanY = (tetMeshVertices[P0].Y + tetMeshVertices[P1].Y + tetMeshVertices[P2].Y + tetMeshVertices[P3].Y) / 4;
                         double meanZ = (tetMeshVertices[P0].Z + tetMeshVertices[P1].Z + tetMeshVertices[P2].Z + tetMeshVertices[P3].Z) / 4;

                         // Each row is one centred corner plus a 1, so solving this system for the
                         // vector of centred temperatures yields the linear field's gradient in
                         // its first three components and a constant in the fourth.
                         Transform t1 = new Transform
                         {
                             M00 = tetMeshVertices[P0].X - meanX,
                             M01 = tetMeshVertices[P0].Y - meanY,
                             M02 = tetMeshVertices[P0].Z - meanZ,
                             M03 = 1,
                             M10 = tetMeshVertices[P1].X - meanX,
                             M11 = tetMeshVertices[P1].Y - meanY,
                             M12 = tetMeshVertices[P1].Z - meanZ,
                             M13 = 1,
                             M20 = tetMeshVertices[P2].X - meanX,
                             M21 = tetMeshVertices[P2].Y - meanY,
                             M22 = tetMeshVertices[P2].Z - meanZ,
                             M23 = 1,
                             M30 = tetMeshVertices[P3].X - meanX,
                             M31 = tetMeshVertices[P3].Y - meanY,
                             M32 = tetMeshVertices[P3].Z - meanZ,
                             M33 = 1
                         };

                         // A flat or degenerate tetrahedron has a singular matrix and contributes
                         // no surface.
                         if (!t1.TryGetInverse(out Transform t2))
                         {
                             continue;
                         }

                         // The inverse's first three rows applied to the centred temperatures give
                         // ∇u; multiplying by −κ of this tetrahedron's material gives the heat
                         // flux vector used for orientation and loss.
                         Vector3d grad = -kappa[tetrefs[ti]]
                             * new Vector3d(t2.M00 * (solution[P0] - mean) + t2.M01 * (solution[P1] - mean) + t2.M02 * (solution[P2] - mean) + t2.M03 * (solution[P3] - mean),
                                   t2.M10 * (solution[P0] - mean) + t2.M11 * (solution[P1] - mean) + t2.M12 * (solution[P2] - mean) + t2.M13 * (solution[P3] - mean),
                                   t2.M20 * (solution[P0] - mean) + t2.M21 * (solution[P1] - mean) + t2.M22 * (solution[P2] - mean) + t2.M23 * (solution[P3] - mean));

                         List<int> verts = [];

                         // The six edges of the tetrahedron are tested in a fixed order; crossings
                         // are collected in that order, which is not yet a consistent winding.
                         int? f0 = facePoint(P0, P1);
                         if (f0 != null)
                         {
                             verts.Add(f0.Value);
                         }

                         int? f1 = facePoint(P0, P2);
                         if (f1 != null)
                         {
                             verts.Add(f1.Value);
                         }

                         int? f2 = facePoint(P0, P3);
                         if (f2 != null)
                         {
                             verts.Add(f2.Value);
                         }

                         int? f3 = facePoint(P1, P2);
                         if (f3 != null)
                         {
                             verts.Add(f3.Value);
                         }

                         int? f4 = facePoint(P1, P3);
                         if (f4 != null)
                         {
                             verts.Add(f4.Value);
                         }

                         int? f5 = facePoint(P2, P3);
                         if (f5 != null)
                         {
                             verts.Add(f5.Value);
                         }

                         // Tolerance drops can leave 0, 1 or 2 points, which form no face.
                         if (verts.Count != 3 && verts.Count != 4)
                         {
                             continue;
                         }

                         // Triangle case: half the cross product length is the area, and the
                         // winding is flipped when needed so the face normal points along the
                         // flux.
                         if (verts.Count == 3)
                         {
                             int iof = res.Faces.Count;

                             var p1   = res.Vertices[verts[0]];
                             var p2   = res.Vertices[verts[1]];
                             var p3   = res.Vertices[verts[2]];
                             var cx = Vector3d.CrossProduct(p2 - p1, p3 - p1);
                             var area3 = Math.Abs(cx.Length) / 2;
                             area += area3;
                             // Unitize fails on a zero-length normal, so a degenerate triangle
                             // adds no face and no loss.
                             if (cx.Unitize())
                             {
                                 if (cx * grad < 0)
                                 {
                                     res.Faces.SetFace(iof, verts[0], verts[2], verts[1]);
                                     cx *= -1;
                                 }
                                 else
                                 {
                                     res.Faces.SetFace(iof, verts[0], verts[1], verts[2]);
                                 }
                                 res.FaceNormals.AddFaceNormal(cx);
                                 // Area times normal flux is the heat flow through this triangle
                                 // in watts.
                                 thermalLoss0 += area3 * (cx * grad);
                             }
                         }                     
                         else if (verts.Count == 4)
                         {
                             // Quad case: the four edge crossings are not in polygon order, so
                             // they are projected onto a best-fit plane and sorted by angle around
                             // their centroid.
                             var h = Plane.FitPlaneToPoints(verts.Select(v => new Point3d(res.Vertices[v])), out Plane pl);
                             if (h == PlaneFitResult.Success)
                             {
                                 // The origin is moved to the centroid so the angles from Atan2
                                 // sweep around the quad's centre.
                                 pl.Origin = new Point3d(
                                     (res.Vertices[verts[0]].X
                                     + res.Vertices[verts[1]].X
                                     + res.Vertices[verts[2]].X
                                     + res.Vertices[verts[3]].X) / 4,
                                     (res.Vertices[verts[0]].Y
                                     + res.Vertices[verts[1]].Y
                                     + res.Vertices[verts[2]].Y
                                     + res.Vertices[verts[3]].Y) / 4,
                                     (res.Vertices[verts[0]].Z
                                     + res.Vertices[verts[1]].Z
                                     + res.Vertices[verts[2]].Z
                                     + res.Vertices[verts[3]].Z) / 4);

                                 var contor = verts.Select(v =>
                                 {
                                     pl.RemapToPlaneSpace(new Point3d(res.Vertices[v]), out Point3d p);
                                     double ang = Math.Atan2(p.Y, p.X);
                                     return new Tuple<double, double, double>(p.X, p.Y, ang);
                                 }).ToList();

                                 // Reorders the vertex indices by the same angles, so verts2
                                 // follows the contour counter-clockwise about the plane normal.
                                 var verts2 = verts
                                     .Select((value, index) =>
                                         new
                                         {
                                             value,
                                             index
                                         })
                                     .OrderBy(item => contor[item.index].Item3)
                                     .Select(item => item.value).ToList();

                                 // Redo contours in the correct order
                                 contor = contor.OrderBy(c => c.Item3).ToList();

                                 // Area as a fan of triangles from the centroid: each consecutive
                                 // pair adds |x1·y2 − y1·x2|/2. For a unit square centred on the
                                 // origin each of the four pairs adds 0.25, giving 1.
                                 double area4 = 0;
                                 for (int i = 0; i < contor.Count; i++)
                                 {
                                     double x1 = contor[i].Item1;
                                     double y1 = contor[i].Item2;
                                     double x2 = contor[(i + 1) % contor.Count].Item1;
                                     double y2 = contor[(i + 1) % contor.Count].Item2;
                                     var a = Math.Abs(x1 * y2 - y1 * x2) / 2;
                                     area4 += a;                                   
                                 }

                                 var n = pl.Normal;
                                
                                 // Reversing the normal also reverses the vertex order, so the
                                 // face winding stays consistent with the stored normal, which
                                 // points along the flux.
                                 if (n * grad < 0)
                                 {
                                     n.Reverse();
                                     verts2.Reverse();
                                 }

                                 thermalLoss1 += area4 * (n * grad);

                                
                                 res.Faces.AddFace(verts2[0], verts2[1], verts2[2], verts2[3]);
                                 res.FaceNormals.AddFaceNormal(n);
                                 area2 += area4;
                             }
                         }

                     }

                     // Heat flow through the whole isosurface is the sum over its triangles and
                     // quads.
                     thermalLoss = thermalLoss0 + thermalLoss1;
                     res.Normals.ComputeNormals();

                     // Surfaces that are empty, invalid, or carry no positive heat flow above
                     // 1e-15 are filtered out here before they reach the bag.
                     return new Tuple<Mesh, double, double>(res, isovalue, thermalLoss);
                 }).Where(m => m.Item1.Vertices.Count != 0 && m.Item1.IsValid && m.Item3 > 1E-15).ForAll(m => isomeshes.Add(m));

            if (ct.IsCancellationRequested)
            {
                return;
            }

            List<Tuple<Mesh, double, double>> sortedIsomesh = isomeshes.ToList();

            if (!sortedIsomesh.Any())
            {
                A.AddError("Inner error", "Did not find any isosurfaces.");
                return;
            }

            // Restores ascending isovalue order, which the concurrent bag does not keep.
            sortedIsomesh.Sort((x, y) => x.Item2.CompareTo(y.Item2));

            Gradient heat = grad ?? StandardGradients.Fire;
            // The gradient is mapped onto the field's temperature range and sampled at the raw
            // temperature, so the colours spread over the gradient whatever the units.
            heat.Remap(coldest, hottest);

            // Each mesh is output with its gradient colour at the given opacity, merged with its
            // isovalue under the temperature key.
            A.SetTwig(0, Garden.TwigFromPears(sortedIsomesh.Select(k =>
            {
                var data0 = new MetaData(
                [
                    (StandardNames.Display.Colour, heat.ColourAt(k.Item2).WithA((float)α))
                ]);
                var data1 = new MetaData(
                [
                    (tempName, k.Item2)
                ]);
                data0 += data1;

                return Garden.Pear(k.Item1, data0);
            })));

            // Thermal loss is averaged over all kept isosurfaces; every kept value exceeds 1e-15,
            // so U is positive.
            double U = sortedIsomesh.Average(k => k.Item3);
            A.SetItem(1, U);
            // Resistance is the full temperature span over the loss, e.g. a 20 K span and 40 W
            // gives 0.5 K/W.
            A.SetItem(2, (hottest - coldest) / U);

            // Records the total isosurface vertex count together with this component's type name
            // in Atoms.atoms.
            Atoms.atoms.Add(new Atom(sortedIsomesh.Sum(m => m.Item1.Vertices.Count), GetType().Name));

            if (ct.IsCancellationRequested)
            {
                return;
            }

            var a = NativeLicense.GetLicenseInfo();
        }
    }
}
