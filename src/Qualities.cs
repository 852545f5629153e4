/*
 * Computes quality measures for a tetrahedral mesh or a plain triangle mesh through MeshUtilities.
 * The overall quality list is always output. Dihedral angles and aspect ratios are output only
 * when the mesh has no triangle faces. An InvalidOperationException from the helpers becomes a
 * component error.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using System;
using System.Linq;

namespace RenteTra
{
  [IoId("00000001-ACB4-4CDE-ADBC-A76F757C273A")]
  public class Qualities : Component
  {
    public Qualities()
        : base(new Nomen("TRfem - Analyze Qualities", "Qual", "TRfem", "3D Mesh", rank: Rank.Primary))
    {
    }

    protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("tetqualities"));
    public Qualities(IReader reader) : base(reader)
    {
    }


    protected override void AddInputs(InputAdder inputs)
    {
      inputs.AddMesh("TRmesh", "TRmesh", "The tetrahedral mesh, or a usual Rhino triangle mesh");
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
      outputs.AddNumber("Joint quality", "Q", "Overall quality");
      outputs.AddAngle("DihedralAngles", "D", "Dihedral angles.");
      outputs.AddNumber("Aspect Ratios", "AR", "Aspect Ratios");
    }

    protected override void Process(IDataAccess a)
    {
      // Without the native library no input is read and no output is set; only the error is shown.
      if (!NativeLicense.IsNativeLoaded)
      {
        a.AddError("Dll not found.", "Couldn't find poissonvol.dll, or one of its dependencies in the installation folder.");
        return;
      }

      a.GetItem(0, out Rhino.Geometry.Mesh trmesh);
      try
      {
        var qualities = MeshUtilities.GetQualities(trmesh);
        a.SetTwig(0, qualities);

        int triangleCount = trmesh.Faces.TriangleCount;
        // The second and third outputs are filled only when every face is a quad, so a mesh with
        // any triangle face gets the overall quality alone.
        if (triangleCount == 0)
        {
          // Each raw value is wrapped as a Mathematical-kind Angle before being placed in the
          // twig.
          var dihedralAngles =
          MeshUtilities.GetDihedralAngles(trmesh).Select(t => new Grasshopper2.Types.Numeric.Angle(t, Grasshopper2.Types.Numeric.AngleKind.Mathematical))
          .ToArray();
          a.SetTwig(1, dihedralAngles);
          var aspectRatios =
          MeshUtilities.GetAspectRatios(trmesh);
          a.SetTwig(2, aspectRatios);
        }
      }
      catch (InvalidOperationException e)
      {
        a.AddError("Quality analysis error", e.Message);
      }

    }
  }
}
