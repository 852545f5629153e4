/*
 * Assembles a tetrahedral mesh directly from lists. Vertices become mesh vertices and each
 * four-index mesh face stands for one tetrahedron. Cold and hot index lists, an optional
 * naked-vertex flag and per-tetrahedron material indices are passed to ColourIO to be stored on
 * the mesh. Inputs are checked for emptiness, size limits and index range before anything is
 * built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Parameters;
using Rhino;
using Rhino.Runtime;
using Rhino.Geometry;
using Rhino.UI;
using Eto;
using Eto.Forms;

namespace RenteTra
{
	[GrasshopperIO.IoId("00000001-364a-44ca-9f15-5e3cb9e29f21")]
	public sealed class ConstructTRfemFromLists : Component
	{
		public ConstructTRfemFromLists() : base(new Nomen("Construct TRMesh", "Construct a TRmesh tet mesh out of vertices and facets.", "TRfem", "3D Mesh", 0, Rank.Secondary))
		{
		}

		public ConstructTRfemFromLists(GrasshopperIO.IReader reader) : base(reader)
		{
		}

		protected override void AddInputs(InputAdder inputs)
		{
			var vertices = inputs.AddPoint("Vertices", "Vx", "Mesh vertices.", Access.List);
			vertices.Set(new Point3d[]
			{
				new Point3d(0.0, 0.0, 0.0),
				new Point3d(1.0, 0.0, 0.0),
				new Point3d(2.0, 0.5, 0.0),
				new Point3d(1.0, 1.0, 0.0),
				new Point3d(0.0, 0.0, 1.0),
				new Point3d(1.0, 0.0, 1.0),
				new Point3d(2.0, 0.5, 1.0),
				new Point3d(1.0, 1.0, 1.0),
			});

			// Default example: five tetrahedra over eight vertices that span a prism of height 1.
			var tetrahedra = inputs.AddMeshFacet("Tetrahedra", "Te", "Mesh tetrahedra.", Access.List);
			tetrahedra.Set(new MeshFace[]
			{
				new MeshFace(0, 1, 3, 7),
				new MeshFace(0, 1, 5, 7),
				new MeshFace(0, 3, 4, 7),
				new MeshFace(1, 2, 5, 7),
				new MeshFace(2, 5, 6, 7),
			});

			var cold = inputs.AddInteger("Cold vertex indices", "C", "Cold indices", Access.List);
			// new int[1] is a single zero, so vertex 0 is cold by default.
			cold.Set(new int[1]);

			var hot = inputs.AddInteger("Hot vertex indices", "H", "Hot indices", Access.List);
			hot.Set(new int[] { 7 });

			var refs = inputs.AddInteger("Material indices", "R", "Optionally, for each tet, an index into tetrahedra-specific data", Access.List);
			refs.Set(new int[] {});

			var naked = inputs.AddBoolean("Identify naked vertices", "N", "Write naked boundary information into vertex colours", Access.Item);
			naked.Set(new bool[] { true });
		}

		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddMesh("TRmesh", "TRmesh", "Constructed TRmesh");
		}


		protected override IIcon IconInternal
		{
			get
			{
				return AbstractIcon.FromResource("ConstructMesh", typeof(ConstructTRfemFromLists).Assembly);
			}
		}

		/// <summary>
		/// Empty vertex or tetrahedron lists end the solve quietly, with no message and no output.
		/// </summary>
		protected override void Process(IDataAccess access)
		{
			access.GetTwig<Point3d>(0, out var vertices);
			access.GetTwig<MeshFace>(1, out var mesh_faces);
			access.GetTwig<int>(2, out var cold);
			access.GetTwig<int>(3, out var hot);
			access.GetTwig<int>(4, out var refs);
			access.GetItem<bool>(5, out var naked);
			var token = access.Solution.Token;

			var P = vertices.ToItemArray();
			var F = mesh_faces.ToItemArray();
			var C = cold.ToItemArray();
			var H = hot.ToItemArray();
			var R = refs.ToItemArray();
			if (!P.Any()) return;
			if (!F.Any()) return;
			// Each list is capped at one million entries; the solve stops with an error when
			// either cap is exceeded.
			if (P.Length > 1000000)
			{
				access.AddError("The '"+ access.NameIn(0)+ "' input contains an invalid vector.", "This version of TRfem is limited to a million vertices. Contact vendor.example for a GPU-accelerated version that allows for more vertices.");
				return;
			}
			if (F.Length > 1000000)
			{
				access.AddError("The '" + access.NameIn(1) + "' input contains an invalid vector.", "This version of TRfem is limited to a million tetrahedra. Contact vendor.example for a GPU-accelerated version that allows for more vertices.");
				return;
			}

			// All four indices of every tetrahedron are checked at once. One index below 0 or at
			// least P.Length rejects the whole input, so the mesh below only references existing
			// vertices.
			var idx = F.AsEnumerable().SelectMany(f => new int[] { f.A, f.B, f.C, f.D });
			if (idx.Min() < 0 || idx.Max() >= P.Length)
			{
				access.AddError("The '" + access.NameIn(1) + "' input contains an invalid vector.", "There is a wrong tet index.");
				return;
			}
			if (token.IsCancellationRequested)
				return;
			// Vertices go in before faces that reference them, and colours and material indices
			// are written only after the geometry is in place.
			var M = new Mesh();
			M.Vertices.AddVertices(P);
			M.Faces.AddFaces(mesh_faces.NonNullItems);
			ColourIO.SetMaterialIndices(M, R);
			ColourIO.SetVertexColors(M, C, H, naked);
			access.SetItem(0, M);

		}
	}
}
