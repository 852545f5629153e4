/*
 * Cuts a tetrahedral mesh along the zero level of a scalar field. The field is sampled at every
 * vertex of a double-precision copy of the input, and the samples go to MeshUtilities.Cut with a
 * retain code chosen by the cutting type and the permitted edge-length bounds. Cut returns the new
 * mesh and an isosurface mesh, or no value, in which case nothing is output.
 */
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Parameters;
using Rhino.Geometry;
using Grasshopper2.Types.Fields;
using Rhino.UI;

namespace RenteTra
{
	[GrasshopperIO.IoId("00000001-80d1-6bf0-c338-007bf0b54ec2")]
	public class CutWithField : Component
	{
		public enum CuttingType
		{
			[UiTint("Blue 3"), UiInfo("Retain only the part of the mesh where the field is negative.")]
			InsideOnly,
			[UiTint("Teal 8"), UiInfo("Retain only the part of the mesh where the field is positive.")]
			OutsideOnly,
			[UiTint("Teal 2"), UiInfo("Split the mesh with the zero isosurface but retain both inside and outside.")]
			All,
		};
		public CutWithField() : base(new Nomen("TRfemCutField", "Generate an example TRmesh by cutting a given TRmesh with the zero level of a field",
		"TRfem", "3D Mesh", 0, Rank.Secondary)) {}


		public CutWithField(GrasshopperIO.IReader reader) : base(reader) {}


		protected override void AddInputs(InputAdder i)
		{
			i.AddMesh("TRmesh", "TRmesh", "A TRmesh to be cut", Access.Item);
			i.AddInterval("Permissible edge lengths", "h", "A length parameter setting the scale of the tet mesh, or rough approximate edge length", Access.Item);
			i.AddField("F", "F", "A field to cut the mesh with.", Access.Item);
			var ct = i.AddEnum<CuttingType>("T", "T", "The cutting type (outside, inside, both)", CuttingType.All);
			ct.Set(new int[] { 0 });
		}


		protected override void AddOutputs(OutputAdder o)
		{
			o.AddMesh("TRmesh", "TRmesh", "Constructed TRmesh");
			o.AddMesh("Isosurface", "I", "A Rhino mesh of the cutting surface");
		}

		/// <summary>
		/// The input mesh is duplicated, so it is left unchanged; its vertices are switched to
		/// double precision before sampling.
		/// </summary>
		protected override void Process(IDataAccess a)
		{
			a.GetItem<Mesh>(0, out var origMesh);
			var mesh = origMesh.DuplicateMesh();
			mesh.Vertices.UseDoublePrecisionVertices = true;
			a.GetItem<Interval>(1, out var I);
			a.GetItem<Field>(2, out var F);
			a.GetItem<CuttingType>(3, out var ct);
			// values[i] is the field at vertex i, so the array follows vertex order.
			var values = new double[mesh.Vertices.Count];
			for (int i = 0; i < mesh.Vertices.Count; i++)
			{
				var V = (Point3d)mesh.Vertices[i];
				values[i] = F.ScalarAt(V);
			}
			var retain = 0;
			// Each cutting type maps to its own retain code for Cut; All falls to the default of
			// 0.
			switch (ct)
			{
			case CuttingType.OutsideOnly: retain = 2; break;
			case CuttingType.InsideOnly: retain = 3; break;
			default: retain = 0; break;
			}
			try	
			{
				var mm = MeshUtilities.Cut(mesh, values, retain, I.Min, I.Max, false);
				if (!mm.HasValue) { return; }
				a.SetItem(0, mm.Value.Item1);
				a.SetItem(1, mm.Value.Item2);
				// A record with the input vertex count and the component type name is added only
				// after both outputs are set.
				Atoms.atoms.Add(new Atom(origMesh.Vertices.Count, this.GetType().Name));
			}
			catch (System.InvalidOperationException e)
			{
				a.AddError("Cut error", e.Message);
				return;
			}
		}

		protected override IIcon IconInternal
		{
			get
			{
				return AbstractIcon.FromResource("CutWithField",System.Reflection.Assembly.GetExecutingAssembly());
			}
		}
	}
}
