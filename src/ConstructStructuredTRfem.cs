/*
 * Builds tetrahedral meshes on a structured lattice that fills a box. Each component places
 * nx·ny·nz vertices at unitized box parameters, keeps each lattice triple's vertex index in a
 * dictionary, and splits each hexahedral cell into six tetrahedra stored as four-index mesh faces.
 * Vertex colours carry a boundary status (interior, cold or hot) from ColourIO. The box component
 * picks hot and cold sides from a direction input and can tag material changes. The L-shaped
 * component drops cells past a base point in x and y and then compacts the mesh so unused vertices
 * disappear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Parameters;
using Rhino.Geometry;
using System.Drawing;

namespace RenteTra
{
	[GrasshopperIO.IoId("00000001-bc34-469f-b0f2-19d5d3fa8167")]
	public class ConstructStructuredTRfem : Component
	{
		public ConstructStructuredTRfem() : base(new Nomen("Box TRMesh", "BoxTRMesh", "TRfem", "3D Mesh", 0, Rank.Secondary)) { }
		public ConstructStructuredTRfem(GrasshopperIO.IReader reader) : base(reader) { }
		protected override void AddInputs(InputAdder inputs)
		{
			var nx = inputs.AddInteger("nx", "nx", "Number of vertices in x direction", Access.Item);
			nx.Set(8);
			var ny = inputs.AddInteger("ny", "ny", "Number of vertices in y direction", Access.Item);
			ny.Set(9);
			var nz = inputs.AddInteger("nz", "nz", "Number of vertices in z direction", Access.Item);
			nz.Set(10);
			var box = inputs.AddBox("Box to cover", "Box", "the box to cover with tets", Access.Item);
			box.Set(new Box(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), new Interval(0, 1)));
			var direction = inputs.AddInteger("Boundary condition direction", "Bc", "The direction in which to apply boundary conditions (0=x, 1=y, 2=z, 3=fancy)", Access.Item);
			direction.Set(3);
			var materialIndexChanges = inputs.AddInteger("Material indices", "I", "Optional list of face indices at which a new material should begin, for demo and testing purposes.", Access.List);
			materialIndexChanges.Set(new int[] {});
		}
		
		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddMesh("TRmesh", "TRmesh", "The TR tet mesh, with mesh faces representing tetrahedra");
		}
		
		protected override IIcon IconInternal
		{
			get
			{
				return AbstractIcon.FromResource("Box",Assembly.GetExecutingAssembly());
			}
		}

		/// <summary>
		/// Vertices are numbered in loop order with z innermost, so lattice point (x, y, z) gets
		/// index z + nz·(y + ny·x). With the defaults 8, 9, 10, point (1, 2, 3) gets 3 + 10·(2 +
		/// 9·1) = 113.
		/// </summary>
		protected override void Process(IDataAccess DA)
		{
			DA.GetItem<int>(0, out var nx);
			DA.GetItem<int>(1, out var ny);
			DA.GetItem<int>(2, out var nz);
			DA.GetItem<Box>(3, out var b);
			DA.GetItem<int>(4, out var bc);
			DA.GetTwig<int>(5, out var materialIndexChanges);
			var token = DA.Solution.Token;
			// Parameters below divide by n - 1, so each axis needs at least two vertices to avoid
			// division by zero and to form at least one cell.
			if (nx <= 1 || ny <= 1 || nz <= 1)
			{
				DA.AddError("Too few vertices", $"All of nx, ny, nz need to be at least 2.");
				return;
			}
			if (bc < 0 || bc > 3)
			{
				DA.AddError("No useful direction", $"The direction must be at least 0 and at most 3.");
				return;
			}

			if (!b.IsValid)
			{
				DA.AddError("Box error", "Invalid box");
				return;
			}

			// Six tetrahedra per cell, four entries each, as 1-based corner numbers into F0 (hence
			// the - 1 below). The first tetrahedron 3, 6, 7, 8 uses F0[2], F0[5], F0[6], F0[7].
			var ft = new int[] {3, 6, 7, 8, 2, 5, 6, 8, 1, 2, 4, 5, 2, 4, 5, 8, 2, 3, 6, 8, 2, 3, 4, 8};
			Point3d[] P = new Point3d[nx * ny * nz];
			// Exactly six faces per cell, so with the defaults this is 6·7·8·9 = 3024 faces over
			// 720 vertices.
			MeshFace[] F = new MeshFace[6 * (nx-1) * (ny-1) * (nz-1)];
			ColourIO.BS[] BS = new ColourIO.BS[nx * ny * nz];

			// Lets a cell look up its seven earlier corners by lattice triple once its last corner
			// has been numbered.
			var dict = new Dictionary<Tuple<int, int, int>, int>();
			int i = 0;
			int fi = 0;
			Mesh mesh;

			for (int x = 0; x < nx; x++)
			for (int y = 0; y < ny; y++)
			{
				// Cancellation is checked once per (x, y) column and leaves the output unset.
				if (token.IsCancellationRequested)
					return;
				for(int z = 0; z < nz; z++)
				{
					// Interior is the fallback; the case below only overwrites it on the chosen
					// boundary.
					BS[i] = ColourIO.BS.interior;
					dict[new Tuple<int, int, int>(x, y, z)] = i;
					// Unitized box parameters run from 0 at index 0 to 1 at index n - 1.
					P[i] = new Point3d(b.PointAt(
						(double)x / (double)(nx - 1),
						(double)y / (double)(ny - 1),
						(double)z / (double)(nz - 1)));
					switch(bc)
					{
					default: return;
					case 0:
						if (x == 0) BS[i] = ColourIO.BS.cold;
						if (x == nx - 1) BS[i] = ColourIO.BS.hot;
					    break;
					case 1:
						if (y == 0) BS[i] = ColourIO.BS.cold;
						if (y == ny-1) BS[i] = ColourIO.BS.hot;
					    break;
					case 2:
						if (z == 0) BS[i] = ColourIO.BS.cold;
						if (z == nz-1) BS[i] = ColourIO.BS.hot;
					    break;
					case 3:
						// Halves use integer division: with nx = 8, (nx - 1)/2 = 3. A vertex on a
						// low face (x, y or z index 0) turns cold only when all three indices are
						// at or below their halves, a corner patch at the low end. The next line
						// makes the matching hot patch on the high faces.
						if (x == 0 || y == 0 || z == 0) if (x <= (nx - 1)/2 && y <= (ny - 1)/2 && z <= (nz - 1)/2) BS[i] = ColourIO.BS.cold;
						if (x == nx - 1 || y == ny - 1 || z == nz - 1) if (x >= (nx - 1)/2 && y >= (ny - 1)/2 && z >= (nz - 1)/2) BS[i] = ColourIO.BS.hot;
					    break;
					}
					i++;

					// A cell is emitted when its highest corner (x, y, z) is visited; the other
					// seven already have indices.
					if (x >= 1 && y >= 1 && z >= 1)
					{
						// Corners 0–3 are the z - 1 layer going around (x-1, y-1), (x, y-1), (x,
						// y), (x-1, y); corners 4–7 repeat that order at layer z.
						var F0 = new int[8];
						F0[0] = dict[new Tuple<int, int, int>(x - 1, y - 1, z - 1)];
						F0[1] = dict[new Tuple<int, int, int>(x, y - 1, z - 1)];
						F0[2] = dict[new Tuple<int, int, int>(x, y, z - 1)];
						F0[3] = dict[new Tuple<int, int, int>(x - 1, y, z - 1)];
						F0[4] = dict[new Tuple<int, int, int>(x - 1, y - 1, z)];
						F0[5] = dict[new Tuple<int, int, int>(x, y - 1, z)];
						F0[6] = dict[new Tuple<int, int, int>(x, y, z)];
						F0[7] = dict[new Tuple<int, int, int>(x - 1, y, z)];
						for (int t = 0; t < 6; t++)
						{
							if (fi >= F.Length) throw new Exception("uhoh");
							F[fi++] = new MeshFace(
								F0[ft[4 * t + 0] - 1],
								F0[ft[4 * t + 1] - 1],
								F0[ft[4 * t + 2] - 1],
								F0[ft[4 * t + 3] - 1]);
						}
					}
				}
			}
				
			// Every cell emitted its six faces, so F is full and can be added whole.
			mesh = new Mesh();
			mesh.Vertices.Capacity = P.Length;
			mesh.VertexColors.Capacity = P.Length;
			mesh.Faces.Capacity = F.Length / 4;
			mesh.Vertices.AddVertices(P);
			// One colour per vertex, in the same order as P, so colours line up with vertex
			// indices.
			mesh.VertexColors.AppendColors(BS.Select(s => ColourIO.BoundaryStatusToColor(s)).ToArray());
			mesh.Faces.AddFaces(F);
			int[] refs = materialIndexChanges.NonNullItems.ToArray();
			if (refs.Length != 0)
			{
				// Out-of-range face indices only raise a warning; the indices are still passed on
				// below.
				if (refs.Min() < 0 || refs.Max() > mesh.Faces.Count - 1)
				{
					DA.AddWarning("Error in tetrefs", "Wrong tetref count.");
				}
				ColourIO.SetMaterialIndices(mesh, refs);
			}
			DA.SetItem(0, mesh);
		}
	}

	[GrasshopperIO.IoId("00000001-DCF4-463E-8776-F0E87CE36F13")]
	public class ConstructStructuredL : Component
	{
		public ConstructStructuredL() : base(new Nomen("L-shaped TRMesh", "Lshaped TRmesh", "TRfem", "3D Mesh", 0, Rank.Secondary)) { }
		public ConstructStructuredL(GrasshopperIO.IReader reader) : base(reader) { }
		protected override void AddInputs(InputAdder inputs)
		{
			var nx = inputs.AddInteger("nx", "nx", "Number of vertices in x direction", Access.Item);
			nx.Set(8);
			var ny = inputs.AddInteger("ny", "ny", "Number of vertices in y direction", Access.Item);
			ny.Set(9);
			var nz = inputs.AddInteger("nz", "nz", "Number of vertices in z direction", Access.Item);
			nz.Set(10);
			var box = inputs.AddBox("Box to cover", "Box", "the box to cover with tets", Access.Item);
			box.Set(new Box(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), new Interval(0, 1)));
			inputs.AddPoint("Inner edge base point", "EP", "Point above which the inner edge is located. Must project to the box. Will be snapped to the lattice.", Access.Item);
		}
		
		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddMesh("TRmesh", "TRmesh", "The TR tet mesh, with mesh faces representing tetrahedra");
		}
		
		protected override IIcon IconInternal
		{
			get
			{
				return AbstractIcon.FromResource("LBox",Assembly.GetExecutingAssembly());
			}
		}

		/// <summary>
		/// Same lattice and cell split as the box component, but cells are kept or dropped by
		/// comparing world X and Y coordinates with EP, and boundary status comes from those
		/// comparisons instead of a direction input.
		/// </summary>
		protected override void Process(IDataAccess DA)
		{
			DA.GetItem<int>(0, out var nx);
			DA.GetItem<int>(1, out var ny);
			DA.GetItem<int>(2, out var nz);
			DA.GetItem<Box>(3, out var b);
			DA.GetItem<Point3d>(4, out var EP);
			var token = DA.Solution.Token;
			if (nx <= 1 || ny <= 1 || nz <= 1)
			{
				DA.AddError("Too few vertices", $"All of nx, ny, nz need to be at least 2.");
				return;
			}

			if (!b.IsValid)
			{
				DA.AddError("Box error", "Invalid box");
				return;
			}

			var ft = new int[] {3, 6, 7, 8, 2, 5, 6, 8, 1, 2, 4, 5, 2, 4, 5, 8, 2, 3, 6, 8, 2, 3, 4, 8};
			Point3d[] P = new Point3d[nx * ny * nz];
			MeshFace[] F = new MeshFace[6 * (nx-1) * (ny-1) * (nz-1)];
			ColourIO.BS[] BS = new ColourIO.BS[nx * ny * nz];

			var dict = new Dictionary<Tuple<int, int, int>, int>();
			int i = 0;
			int fi = 0;
			Mesh mesh;

			for (int x = 0; x < nx; x++)
			for (int y = 0; y < ny; y++)
			{
				if (token.IsCancellationRequested)
					return;
				// Points at z = 0 for this column and its neighbours one step up in x and in y;
				// they are computed once per column because the tests below use only their X and
				// Y.
				var P00 = new Point3d(b.PointAt(
						(double)x / (double)(nx - 1),
						(double)y / (double)(ny - 1),
						(double)0 / (double)(nz - 1)));
				// For the last column x+1 runs past the box, giving a parameter above 1.
				var P10 = new Point3d(b.PointAt(
						(double)(x+1) / (double)(nx - 1),
						(double)y / (double)(ny - 1),
						(double)0 / (double)(nz - 1)));
				var P01 = new Point3d(b.PointAt(
						(double)x / (double)(nx - 1),
						(double)(y+1) / (double)(ny - 1),
						(double)0 / (double)(nz - 1)));
				for(int z = 0; z < nz; z++)
				{
					BS[i] = ColourIO.BS.interior;
					dict[new Tuple<int, int, int>(x, y, z)] = i;
					P[i] = new Point3d(b.PointAt(
						(double)x / (double)(nx - 1),
						(double)y / (double)(ny - 1),
						(double)z / (double)(nz - 1)));
					// The x = 0 and y = 0 sides are cold over their full height.
					if (x == 0 || y == 0) BS[i] = ColourIO.BS.cold;
					// Hot wins over cold: a vertex turns hot when the next lattice step in both x
					// and y reaches EP, which marks the rim of the removed region.
					if (P10.X >= EP.X && P01.Y >= EP.Y) BS[i] = ColourIO.BS.hot;
					i++;

					if (x >= 1 && y >= 1 && z >= 1)
					{
						// A cell is dropped when its highest corner in x and y is at or past EP in
						// both X and Y, which cuts one quadrant out of every layer and leaves an
						// L-shaped footprint.
						if ( !(P00.X >= EP.X && P00.Y >= EP.Y ))
						{
							var F0 = new int[8];
							F0[0] = dict[new Tuple<int, int, int>(x - 1, y - 1, z - 1)];
							F0[1] = dict[new Tuple<int, int, int>(x, y - 1, z - 1)];
							F0[2] = dict[new Tuple<int, int, int>(x, y, z - 1)];
							F0[3] = dict[new Tuple<int, int, int>(x - 1, y, z - 1)];
							F0[4] = dict[new Tuple<int, int, int>(x - 1, y - 1, z)];
							F0[5] = dict[new Tuple<int, int, int>(x, y - 1, z)];
							F0[6] = dict[new Tuple<int, int, int>(x, y, z)];
							F0[7] = dict[new Tuple<int, int, int>(x - 1, y, z)];
							for (int t = 0; t < 6; t++)
							{
								if (fi >= F.Length) throw new Exception("uhoh");
								F[fi++] = new MeshFace(
									F0[ft[4 * t + 0] - 1],
									F0[ft[4 * t + 1] - 1],
									F0[ft[4 * t + 2] - 1],
									F0[ft[4 * t + 3] - 1]);
							}
						}
					}
				}
			}
				
			mesh = new Mesh();
			mesh.Vertices.Capacity = P.Length;
			mesh.VertexColors.Capacity = P.Length;
			mesh.Faces.Capacity = F.Length / 4;
			mesh.Vertices.AddVertices(P);
			mesh.VertexColors.AppendColors(BS.Select(s => ColourIO.BoundaryStatusToColor(s)).ToArray());
			// F has room for every cell, but only fi entries were filled; Take(fi) leaves out the
			// rest, which still hold default faces.
			mesh.Faces.AddFaces(F.Take(fi));
			// Compact removes vertices that no face uses, such as those inside the removed
			// quadrant, and reindexes the faces to match.
			mesh.Compact();
			DA.SetItem(0, mesh);
		}
	}
}
