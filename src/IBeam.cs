/*
 * Produces a fixed mesh on every solve without reading any inputs. Process decodes two embedded
 * strings into vertices and faces, and converts the face indices from one-based to zero-based. It
 * then selects the vertices in a thin band at each end of the mesh's Y extent and passes both sets
 * to ColourIO.SetVertexColors. Finally it emits the mesh on the single output and appends an Atom
 * named after this class to the shared Atoms.atoms list.
 */
using System;
using System.Linq;
using Grasshopper2.Components;
using GrasshopperIO;
using Rhino.Geometry;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using System.Reflection;


namespace RenteTra
{
  [IoId("00000001-14f7-48ab-acf6-3a0481b9f715")]
  public partial class IBeam : Component
  {
    #region Base64 coded input mesh
    static readonly string cmh = "1PMisb6+FMBfh8Cj9T8IwEYTQiQoJAlBRKlNkaAiIRQluoCKkIRgYTd8IAyJC8iJMEBIYJgYWxgQRIYQQEi/w9N/IIhDqxaT/nVfdcz9ez9958zhi8WRnBYvFRKxQKIgMGdJ6yB/vb9/yzfVRvb8dRlfwxYVednef12TkvtCkYAYcu0XkscmvACEbFLrOmkP3dNkvFkhGxtiCWxMB2eFUr5GGabD4rz7e9yXIeB0I01l76IE++9ULSUhrOzj/8/74L0FEWRaQwuIlwIDZ0CclokBrrXX8vXrxGyAEPAsKgXfBYmABl5BCoK31gX9SN38FBIHXgkLgXzAYVIAOkB7QOvpAP6sbvwKCwFtBIfAvGAwqwBTQBOIPfaCf1YtfAUHgvaAQ+BcMBhVgBGgCMYQ+0M/rw6+AIPBZUAj8DwaDCjAGNIEYQh/o5w3gV0AQ+DwoBP4Hg0EFGAeaQAyhD/TzLvAroAh8ERQC/4PBoAKMA00ghtAH+gUD+BVQBL4ICoH/wWBQAcaBJhBD6AP9goH8CiiCXwWFwP9gMKgA40ATiCH0gX7BQH4FFMGvgkLgfzAYVIBxoAnEEPpAv2AgvwKK4FdBIfA/GAwqwDjQBGIIfaBfMJBfAUXwq6AQ+B8MBhVgHGgCMYQ+0C8YyK+AIvhVUAj8DwaDCjAONIEYQh/oFwzgV0AR/CooBP4Hg0EFGAeaQAyhD/QLBvIroAh+FRQC/4PBoAKMA00ghtAH+gUD+BVQBL8KCoH/wWBQAcaBJhBD6AP9goH8CiiCXwWFwP9gMKgA40ATiCH0gX7BQH4FFMGvgkLgfzAYVIBxoAnEEPpAv2AgvwKK4FdBIfA/GAwqwDjQBGIIfaBfMJBfAUXwq6AQ+B8MBhVgHGgCMYQ+0C8YyK+AIvhVUAj8DwaDCjAONIEYQh/oFwzgV0AR/CooBP4Hg0EFGAeaQAyhD/QLBvIroAh+FRQC/4PBoAKMA00ghtAH+gUD+BVQBL8KCoH/wWBQAcaBJhBD6AP9goH8CiiCXwWFwP9gMKgA40ATiCH0gX7BQH4FFMGvgkLgfzAYVIBxoAnEEPpAv2AgvwKK4FfNQGBLcBSAk4CRwIzkypUrV65cuXLlypUrV2/avwHpkMoA";
    static readonly string tmh = "1PMiLzZzFYDhmcDD8hHwALTMIwwEQ1UUMVEuXLly5cqVK1euXLly5eoGBCYQQ6AB2QT+BeQV104HAAPBU0AQCCEYh2EYhmEYhmEYhmEYhmGYbkFgADEEPgJ+BJ4DPwPewcePv1y5cuXKlStXrly5cuXKVQwIvEeOBJYFOLZ8BSyMc+bKlStXrly5cuXKlStXbkGgAtkE+oDXgP8AvwD+whnn2JI4Z65cuXLlypUrV65cuXKlH6ADOADeAv4FDIWT4l/AOOAScDFZAA4BJ4ET8UIAAgA";
    #endregion

    public IBeam()
      : base(new Nomen("I-Beam",
          "An example tet mesh input for the TRfem solver component", "TRfem", "Primitives"))
    { }

    /// <summary>
    /// Passes the reader straight to the base constructor and adds no state of its own.
    /// </summary>
    public IBeam(IReader reader)
      : base(reader)
    { }

    /// <summary>
    /// Left empty because the component has no inputs, so its output depends only on the embedded
    /// data.
    /// </summary>
    protected override void AddInputs(InputAdder i)
    {
    }
    protected override void AddOutputs(OutputAdder o)
    {
      o.AddMesh("Mesh", "Ms", "Constructed mesh.", Grasshopper2.Parameters.Access.Item);
    }

    protected override IIcon IconInternal
    {
      get
      {
        return AbstractIcon.FromResource("IBeam", Assembly.GetExecutingAssembly());
      }
    }

    protected override void Process(IDataAccess a)
    {
      var cds = ColourIO.FromBase64<Point3f>(cmh);
      var tds = ColourIO.FromBase64<MeshFace>(tmh);
      Mesh TetMesh = new Mesh();
      TetMesh.Vertices.AddVertices(cds);
      // Stored face indices count from one, so subtracting one from each of A to D makes them
      // point into the vertex list added just above.
      TetMesh.Faces.AddFaces(tds.Select(f => new MeshFace(f.A - 1, f.B - 1, f.C - 1, f.D - 1)));
      BoundingBox bb = TetMesh.GetBoundingBox(false);
      double ywidth = bb.Max.Y - bb.Min.Y;
      // The band is one five-hundredth of the Y extent, so for a Y extent of 1000 a vertex is kept
      // when its Y is below Min.Y + 2. This query is lazy and only runs when SetVertexColors
      // enumerates it.
      var startVerts = Enumerable.Range(0, TetMesh.Vertices.Count).Where(i => TetMesh.Vertices[i].Y < bb.Min.Y + (ywidth / 500));
      // Mirrors the start band at Max.Y. If the Y extent is zero, both comparisons are strict and
      // fail for every vertex, so both sets come out empty.
      var endVerts = Enumerable.Range(0, TetMesh.Vertices.Count).Where(i => TetMesh.Vertices[i].Y > bb.Max.Y - (ywidth / 500));
      ColourIO.SetVertexColors(TetMesh, endVerts, startVerts, true);
      Rhino.Geometry.Transform xform = Rhino.Geometry.Transform.Scale(new Point3d(), 1.0);
      TetMesh.Transform(xform);
      a.SetItem(0, TetMesh);
      // Runs after the output is set, so each call to Process that reaches this point adds one
      // entry to the shared list.
      Atoms.atoms.Add(new Atom(0, this.GetType().Name));
    }
  }

}
