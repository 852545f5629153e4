/*
 * Classifies each vertex of a copied, sanitized input mesh by its distance to the cold and hot
 * marker meshes, and records the result as a vertex colour. Process reads the base mesh, both
 * marker twigs and a distance limit, then duplicates the mesh and sanitizes it through G2. For
 * each vertex it tests the closest point on every marker mesh against the limit. Cold is checked
 * first, so a later hot match can turn the colour into the combined hot-and-cold status; vertices
 * near neither kind stay unset.
 */
using Eto.Forms;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using GrasshopperIO;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;

using Rhino;

using Grasshopper2.UI;

namespace RenteTra;

[IoId("00000000-0419-6e08-7e0b-69562376d259")]
public sealed class ApplyBoundaryConditions3D : Component
{
    /// <inheritdoc />
    public ApplyBoundaryConditions3D()
        : base(new Nomen("ApplyBoundaryConditions 3D",
            "Apply BC 3D",
            "TRfem", "3D Boundary", 0, (Rank)173))
    {
    }

    /// <inheritdoc />
    public ApplyBoundaryConditions3D(IReader reader)
        : base(reader)
    {
    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddMesh("Mesh", "M", "A base Rhino mesh or TRmesh to apply boundary conditions to.");
        inputs.AddMesh("Cold meshes", "Mc", "Meshes marking the cold/outside", Access.Twig);
        inputs.AddMesh("Hot meshes", "Mh", "Meshes marking the hot/inside", Access.Twig);
        // Compared directly with the Euclidean distance from each vertex to the closest point on a
        // marker mesh; a vertex exactly at this distance still counts as within range.
        inputs.AddNumber("Max distance", "Md", "The maximal distance of influence");
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddMesh("TRmesh", "TRmesh", "A Rhino mesh or TRmesh with applied boundary conditions.");

    }

    /// <inheritdoc />
    protected override IIcon IconInternal => AbstractIcon.FromBitmap(
        Trinf.GetEmbeddedResourceAsBitmap(
            baseResourceName: "BoundaryConditions22"
        ));

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        access.GetItem(index: 0, out Mesh m);

        access.GetTwig(index: 1, out Twig<Mesh> coldmeshes);
        access.GetTwig(index: 2, out Twig<Mesh> hotmeshes);
        access.GetItem(index: 3, out double maxpointdist);

        // Sanitizing works on a duplicate, so the upstream mesh is not handed to G2.
        var mm = m.DuplicateMesh();

        Mesh? san;
        try
        {
            // A false return and a null result both become an exception carrying the status code;
            // native InvalidOperationExceptions are rewrapped with their message.
            if (!G2.TryGetSanitizedCopy(mm, out san, out var status) || san == null)
                throw new Exception($"Sanitizer error code {status}");
        }
        catch (InvalidOperationException ex)
        {
            throw new Exception($"Sanitizer native error: {ex.Message}");
        }

        // The colour list is sized to the vertex count so that every vertex can be written by
        // index in the loop below.
        san.VertexColors.Capacity = san.Vertices.Count;
        san.VertexColors.Count = san.Vertices.Count; 
        for (int vi = 0; vi < san.Vertices.Count; vi++)
        {
            Point3f vertex = san.Vertices[vi];
            // Every vertex is reset to unset first, so vertices far from all markers still get a
            // defined colour.
            san.VertexColors[vi] = ColourIO.BoundaryStatusToColor(ColourIO.BS.unset);
            bool coldset = false;
            // Go through the cold meshes
            foreach (var cm in coldmeshes.Items)
            {
                if (cm == null) continue;
                // everything further away than the maximal distance is discarded
                Point3d pcm = cm.ClosestPoint(vertex);
                if (pcm.DistanceTo(vertex) > maxpointdist) continue;
                else
                {
                    // Only the first cold mesh within range matters; the flag lets the hot loop
                    // promote the status instead of overwriting it.
                    coldset = true;
                    san.VertexColors[vi] = ColourIO.BoundaryStatusToColor(ColourIO.BS.cold);
                    break;
                }
            }
            // have to go through the hot ones in any case
            foreach (var hm in hotmeshes.Items)
            {
                if (hm == null) continue;
                Point3d phm = hm.ClosestPoint(vertex);
                if (phm.DistanceTo(vertex) > maxpointdist) continue;
                else
                {
                    // With Md = 0.1, a vertex 0.05 from a cold mesh and 0.08 from a hot one ends
                    // as hotAndCold; at 0.12 from the hot one it stays cold.
                    san.VertexColors[vi] = ColourIO.BoundaryStatusToColor(coldset ? ColourIO.BS.hotAndCold : ColourIO.BS.hot);
                    break;
                }
                
            }
            
        }

        access.SetItem(index: 0, san);
    }
}
