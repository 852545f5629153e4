/*
 * Assigns a material index to each face of a mesh by testing whether the face centroid lies inside
 * one of a list of closed material meshes. The default inputs are a flat 2 by 1.36 triangulated
 * grid and two spheres of radius 0.4 centred at (0,0,0) and (2,0,0), so the component produces
 * output straight away. Process checks that every material mesh is closed. It then averages the
 * three or four corners of each face and takes the index of the first mesh that contains that
 * point, or -1 if none does. The indices are written into a copy of the mesh through ColourIO and
 * are also output as a plain integer list.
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

[IoId("00000001-6370-49fe-81ae-3ef3dc150528")]
public class ApplyContainmentMaterial : Component
{
    /// <inheritdoc />
    public ApplyContainmentMaterial()
        : base(new Nomen("TRfem - Apply Containment Material",
            "Cont",
            "TRfem", "Shared"))
    {
    }

    /// <inheritdoc />
    public ApplyContainmentMaterial(IReader reader)
        : base(reader)
    {
    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        var plane = Plane.WorldXY;
        var xInterval = new Interval(0, 2);
        var yInterval = new Interval(0, 1.36);
        // A grid of 70 by 50 quads, split into triangles, gives 7000 triangle faces.
        Mesh c0 = Mesh.CreateFromPlane(plane, xInterval, yInterval, 70, 50);
        c0.Faces.ConvertQuadsToTriangles();

        // TRmesh
        ((Parameter<Mesh>)inputs.AddMesh("TRmesh", "TRmesh", "A tetrahedral mesh, or an ordinary Rhino triangle mesh"))
            .Set(new[] { c0 });

        // 2 material meshes defining the volumes
        var m0 = Mesh.CreateFromSphere(new(plane, 0.4), 30, 40);
        // The second sphere is the first one shifted 2 along X, which puts its centre at the far
        // corner of the grid.
        var m1 = Mesh.CreateFromSphere(new(plane,0.4),30,40); m1.Transform(Transform.Translation(new(2,0,0)));
        var m = new Mesh[] { m0, m1 };
        ((Parameter<Mesh>)inputs.AddMesh("Material meshes", "M", "The meshes describing the material volume", Access.Twig))
            .Set(m);

    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        // TRmesh with assigned material indices
        outputs.AddMesh("TRmesh", "TRmesh", "The tetrahedral mesh with material index 0, 1, ..... for inside according to which mesh it is inside, and -1 outside all applied");

        // Material indices on cells
        outputs.AddInteger("Inds", "I", "Material indices, 0,1,2,.....=inside, -1=outside", Access.Twig);

    }

    /// <inheritdoc />
    protected override IIcon IconInternal => AbstractIcon.FromResource(
        resourceName: "Containment",
        assembly: System.Reflection.Assembly.GetExecutingAssembly()
        );

    /// <inheritdoc />
    protected override void Process(IDataAccess a)
    {
        var token = a.Solution.Token;

        a.GetItem(index: 0, out Mesh trmesh);
        a.GetTwig(index: 1, out Twig<Mesh> meshes);

        // Ensure all material meshes are closed
        if (!meshes.Items.All(m => m.IsClosed))
        {
            a.AddError("Not closed", "One of the input meshes is not closed");
            return;
        }

        var outmesh = trmesh.DuplicateMesh();
        // The order of this array defines the index values: the mesh at position j yields material
        // index j.
        var meshClones = meshes.Items.Select(m => m.DuplicateMesh()).ToArray();

        // One entry per face, aligned with trmesh.Faces; each entry is set below to a mesh index
        // or to -1.
        var inds = new int[trmesh.Faces.Count];  // indices
        for (int i = 0; i < trmesh.Faces.Count; i++)
        {
            if (trmesh.Faces[i].IsQuad)
            {
                // compute the barycentre on a quad
                var vax = trmesh.Vertices[trmesh.Faces[i].A].X;
                var vay = trmesh.Vertices[trmesh.Faces[i].A].Y;
                var vaz = trmesh.Vertices[trmesh.Faces[i].A].Z;
                var vbx = trmesh.Vertices[trmesh.Faces[i].B].X;
                var vby = trmesh.Vertices[trmesh.Faces[i].B].Y;
                var vbz = trmesh.Vertices[trmesh.Faces[i].B].Z;
                var vcx = trmesh.Vertices[trmesh.Faces[i].C].X;
                var vcy = trmesh.Vertices[trmesh.Faces[i].C].Y;
                var vcz = trmesh.Vertices[trmesh.Faces[i].C].Z;
                var vdx = trmesh.Vertices[trmesh.Faces[i].D].X;
                var vdy = trmesh.Vertices[trmesh.Faces[i].D].Y;
                var vdz = trmesh.Vertices[trmesh.Faces[i].D].Z;
                // The centroid of the four corners; for example, a unit square at z=0 gives (0.5,
                // 0.5, 0).
                var gp = new Point3d((vax + vbx + vcx + vdx) / 4.0, (vay + vby + vcy + vdy) / 4.0, (vaz + vbz + vcz + vdz) / 4.0);
                bool found = false;
                for (int j = 0; j < meshClones.Length;j++)
                {
                    // Tolerance 0 with strictlyIn false, so a centroid lying on a material surface
                    // counts as inside. The first matching mesh wins, so overlapping volumes
                    // resolve to the lower index.
                    bool i0 = meshClones[j].IsPointInside(gp, 0, false);
                    if (i0) { found = true; inds[i] = j; break; }
                }
                if (!found) { inds[i] = -1; }
            }
            else
            {
                var vax = trmesh.Vertices[trmesh.Faces[i].A].X;
                var vay = trmesh.Vertices[trmesh.Faces[i].A].Y;
                var vaz = trmesh.Vertices[trmesh.Faces[i].A].Z;
                var vbx = trmesh.Vertices[trmesh.Faces[i].B].X;
                var vby = trmesh.Vertices[trmesh.Faces[i].B].Y;
                var vbz = trmesh.Vertices[trmesh.Faces[i].B].Z;
                var vcx = trmesh.Vertices[trmesh.Faces[i].C].X;
                var vcy = trmesh.Vertices[trmesh.Faces[i].C].Y;
                var vcz = trmesh.Vertices[trmesh.Faces[i].C].Z;
                // The triangle centroid; for example, corners (0,0,0), (3,0,0) and (0,3,0) give
                // (1,1,0).
                var gp = new Point3d((vax+vbx+vcx)/3.0, (vay + vby + vcy) / 3.0, (vaz + vbz + vcz) / 3.0);
                bool found = false;
                for (int j = 0; j < meshClones.Length; j++)
                {
                    bool i0 = meshClones[j].IsPointInside(gp, 0, false);
                    if (i0) { found = true; inds[i] = j; break; }
                }
                if (!found) { inds[i] = -1; }
            }
            
        }

        // ColourIO.SetMaterialIndices writes the indices onto the output copy; Solver2D reads them
        // back with ColourIO.GetMaterialIndices.
        ColourIO.SetMaterialIndices(outmesh, inds);

        a.SetItem(index: 0, outmesh);

        // Set the material indices
        a.SetTwig(index: 1, inds);
    }
}
