/*
 * Breaks a TRmesh into vertices, faces and per-face material indices, and reads vertex colours as
 * boundary statuses when there is one colour per vertex. With such colours, Process outputs points
 * tagged with their display colour, the colours themselves and counts of cold, hot and Neumann
 * vertices; otherwise it outputs plain points. It then outputs the faces, the material indices and
 * the distinct indices. Finally it writes a label on face consistency, boundary conditions and
 * material count. The solution's cancellation token is checked between steps, so a cancelled run
 * stops with only the outputs set so far.
 */
using System;
using System.Reflection;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;
using Grasshopper2.Parameters;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;
using static Grasshopper2.Data.Garden;
using System.Linq;
using System.Diagnostics;
using Grasshopper2.Types.Colour;
using Grasshopper2.Extensions;
using static Grasshopper2.Extensions.VectorExtensionMethods;

namespace RenteTra
{
    [IoId("00000001-cc9e-40fb-b37d-bfb824958259")]
    public sealed class Deconstruct : Component
    {
        public Deconstruct() : base(new("Deconstruct TRMesh", "Extract the vertices and tets of a TR tet mesh.", "TRfem", "3D Mesh", 0, Rank.Obscure))
        {
        }

        public Deconstruct(IReader reader) : base(reader)
        {
        }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("TRmesh", "TRmesh", "TRMesh to decompose.");
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddPoint("Vertices", "Vx", "Vertex locations.",Access.List);
            outputs.AddColour("Colour-coded vertex boundary status", "Bs", "Vertex boundary status (1=cold,2=hotAndCold,3=hot,4=neumann,5=interior)",Access.List);
            outputs.AddMeshFacet("Tetrahedra","Ts","Mesh tets.",Access.List);
            outputs.AddInteger("Material indices", "R", "A per-tet list of indices into a list of materials",Access.List);
            outputs.AddInteger("Distinct materials", "Mc", "Occuring material indices",Access.List);
            outputs.AddInteger("Number of cold vertices", "Nc", "The number of cold vertices");
            outputs.AddInteger("Number of hot vertices", "Nc", "The number of hot vertices");
            outputs.AddInteger("Number of adiabatic vertices", "Nc", "The number of adiabatic vertices");
        }

        protected override IIcon IconInternal => AbstractIcon.FromResource("DeconstructMesh", Assembly.GetExecutingAssembly());
        
        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out Mesh mesh);
            var cts = access.Solution.Token;
            if (cts.IsCancellationRequested) return;
            bool hasColdAndHot = false;
            int[]? materialIndices;
            // Colours count as boundary statuses only when their number equals the vertex count;
            // otherwise outputs 1, 5, 6 and 7 stay unset and the label reports no boundary
            // conditions.
            if (mesh.VertexColors.Count == mesh.Vertices.Count)
            {
                Colour[] colours = new Colour[mesh.Vertices.Count];
                // Copies each vertex colour into a Grasshopper Colour so the same values serve the
                // status lookup, the point metadata and output 1.
                for(var index = 0; index<colours.Length;index++) colours[index] = mesh.VertexColors[index];
                var statuses = colours.Select(c => ColourIO.ColorToBoundaryStatus(c.ToEto())).ToArray();
                if (statuses.Any(s => s == (int)ColourIO.BS.hotAndCold)) access.AddWarning("Overlapping boundary status", "This TRmesh contains vertices that are both cold and hot at the same time.");
                // Boundary conditions count as present only when at least one cold and at least
                // one hot vertex exist; a vertex with the hotAndCold status counts as neither.
                hasColdAndHot = statuses.Any(s => s == (int)ColourIO.BS.cold) && statuses.Any(s => s == (int)ColourIO.BS.hot);
                // Each point is paired with metadata holding its vertex colour as its display
                // colour, so the point carries its status colour with it.
                access.SetTwig(0, TwigFromPears(Enumerable.Range(0,mesh.Vertices.Count).Select(i =>
                {
                    var metaData = new MetaData((StandardNames.Display.Colour, colours[i]));
                    return Pear(mesh.Vertices[i].To3d(), metaData);
                })));
                if (cts.IsCancellationRequested) return;
                access.SetTwig(1, colours);
                if (cts.IsCancellationRequested) return;
                access.SetItem(5, statuses.Where(s => s == (int)ColourIO.BS.cold).Count());
                if (cts.IsCancellationRequested) return;
                access.SetItem(6, statuses.Where(s => s == (int)ColourIO.BS.hot).Count());
                if (cts.IsCancellationRequested) return;
                access.SetItem(7, statuses.Where(s => s == (int)ColourIO.BS.boundaryNeumann).Count());
            }
            else
            {
                access.SetTwig(0,mesh.Vertices.ToPoint3dArray());
            }
            if (cts.IsCancellationRequested) return;

            access.SetTwig(2, mesh.Faces.ToArray());
            if (cts.IsCancellationRequested) return;
            materialIndices = ColourIO.GetMaterialIndices(mesh);
            access.SetTwig(3, materialIndices);
            access.SetTwig(4, materialIndices.Distinct().ToArray());
            // Valid means the faces are all quads or all triangles; a mesh that mixes both is
            // labelled Invalid.
            var isValid = mesh.Faces.QuadCount == 0 || mesh.Faces.TriangleCount == 0;
            // Example: an all-quad mesh with cold and hot vertices and material indices {0,0,2}
            // gives "Valid TRmesh with boundary conditions, 2 materials".
            Label = $"{(isValid ? "Valid" : "Invalid")} TRmesh {(hasColdAndHot ? "with" : "without")} boundary conditions, {materialIndices.Distinct().Count()} materials";
        }
    }
}
