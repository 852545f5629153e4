using Grasshopper2.Components;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.Miscellaneous;

namespace RenteTra
{
  /// <summary>
  /// Grasshopper component that returns, for each of four axis-aligned planes, a copy of the input
  /// mesh reduced to the faces lying within tol of that plane.
  /// </summary>
  [IoId("00000001-63e1-fc92-9f60-794908767501")]
  public sealed class Dalvibex : Component
  {
    public Dalvibex()
      : base(new Nomen("Dalvibex", "Cut Dalvibex's geometry", "TRfem", "3D")) { }

    public Dalvibex(IReader reader)
      : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
      inputs.AddMesh("Mesh", "Ms", "TR Mesh to decompose.");
      inputs.AddNumber("tol", "", "").Set(1.0);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
      outputs.AddMesh("", "", "", Grasshopper2.Parameters.Access.List);
    }

    protected override IIcon IconInternal => AbstractIcon.FromBitmap(IconFamilyGenerator.GenerateIcon(5, 128));

    protected override void Process(IDataAccess access)
    {
      // Retrieve inputs:
      access.GetItem(0, out Mesh mesh); // Input: "Mesh"
      // A face counts as on a plane only if every corner is closer than tol; with the default 1.0,
      // a corner at distance 1.0 is rejected.
      access.GetItem(1, out double tol); // Input: "tol"

      // Define 4 parallel coordinate planes
      Plane[] planes = new[]
      {
        new Plane(new Point3d(0, 0, 0), Vector3d.XAxis),  // X=0 plane
        new Plane(new Point3d(1000, 0, 0), -Vector3d.XAxis), // X=1000 plane
        new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis),   // Z=0 plane
        new Plane(new Point3d(0, 0, 1000), -Vector3d.ZAxis)  // Z=1000 plane
      };

      // Define the corresponding rectangle domains
      Rectangle3d[] rectangles = new[]
      {
        new Rectangle3d(new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis, Vector3d.YAxis), 1000, 400),
        new Rectangle3d(new Plane(new Point3d(1000, 0, 0), -Vector3d.ZAxis, Vector3d.YAxis), 1000, 400),
        new Rectangle3d(new Plane(new Point3d(0, 0, 0), Vector3d.XAxis, Vector3d.YAxis), 1000, 400),
        new Rectangle3d(new Plane(new Point3d(0, 0, 1000), -Vector3d.XAxis, Vector3d.YAxis), 1000, 400)
      };

      // Create the list to store TR meshes
      List<Mesh> DM = new List<Mesh>();

      // Process each plane and keep faces that lie completely in the plane
      Mesh[] meshes = new Mesh[4];
      // Each pass looks at one plane, so a face on an edge shared by two planes can appear in two
      // outputs.
      for (int i = 0; i < 4; i++)
      {
        Plane plane = planes[i];
        Rectangle3d rect = rectangles[i];

        // Identify faces completely contained in the plane
        HashSet<int> facesOnPlane = new HashSet<int>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
          MeshFace face = mesh.Faces[f];
          Point3d v0 = (Point3d)mesh.Vertices[face.A];
          Point3d v1 = (Point3d)mesh.Vertices[face.B];
          Point3d v2 = (Point3d)mesh.Vertices[face.C];

          bool isOnPlane =
            System.Math.Abs(plane.DistanceTo(v0)) < tol &&
            System.Math.Abs(plane.DistanceTo(v1)) < tol &&
            System.Math.Abs(plane.DistanceTo(v2)) < tol;

          // For quad faces, check the fourth vertex as well
          if (face.IsQuad)
          {
            Point3d v3 = (Point3d)mesh.Vertices[face.D];
            isOnPlane = isOnPlane && System.Math.Abs(plane.DistanceTo(v3)) < tol;
          }

          if (isOnPlane)
          {
            facesOnPlane.Add(f);
          }
        }
        // Create a new mesh with only faces on the plane
        Mesh clippedMesh = mesh.DuplicateMesh();
        // Faces are deleted by index from a fresh copy of the full mesh, so indices still match
        // the original; vertices are copied as they are.
        clippedMesh.Faces.DeleteFaces([.. System.Linq.Enumerable.Range(0, mesh.Faces.Count).Where(i => !facesOnPlane.Contains(i))]);

        // Add clipped mesh to output list
        meshes[i] = clippedMesh;
      }

      // Set output: List of four TR meshes
      access.SetTwig(0, meshes);
    }
  }
}
