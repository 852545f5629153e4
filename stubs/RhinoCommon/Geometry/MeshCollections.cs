// Part of the stand-in for the CAD host's API (RhinoCommon): a mesh's vertex, face, colour and normal lists.
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections
{
    /// <summary>Vertices kept as doubles; the indexer hands out Point3f, enumeration gives Point3d.</summary>
    public class MeshVertexList : IEnumerable<Point3d>
    {
        private readonly Mesh mesh;
        internal MeshVertexList(Mesh mesh) => this.mesh = mesh;

        public int Count => mesh.V.Count;
        /// <summary>Accepted and ignored.</summary>
        public int Capacity { get => mesh.V.Capacity; set { } }
        public bool UseDoublePrecisionVertices { get; set; }

        public Point3f this[int index] { get { var p = mesh.V[index]; return new Point3f((float)p.X, (float)p.Y, (float)p.Z); } }

        public int Add(float x, float y, float z) => Add((double)x, y, z);
        public int Add(double x, double y, double z)
        {
            mesh.V.Add(new Point3d(x, y, z));
            return mesh.V.Count - 1;
        }

        public void AddVertices(IEnumerable<Point3d> vertices) => mesh.V.AddRange(vertices);
        public void AddVertices(IEnumerable<Point3f> vertices) => mesh.V.AddRange(vertices.Select(p => (Point3d)p));
        public Point3d[] ToPoint3dArray() => mesh.V.ToArray();

        public IEnumerator<Point3d> GetEnumerator() => mesh.V.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh mesh;
        internal MeshFaceList(Mesh mesh) => this.mesh = mesh;

        public int Count => mesh.F.Count;
        /// <summary>Accepted and ignored.</summary>
        public int Capacity { get => mesh.F.Capacity; set { } }
        public int QuadCount => mesh.F.Count(f => f.IsQuad);
        public int TriangleCount => mesh.F.Count(f => f.IsTriangle);

        public MeshFace this[int index] => mesh.F[index];

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            mesh.F.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return mesh.F.Count - 1;
        }

        public void AddFaces(IEnumerable<MeshFace> faces) => mesh.F.AddRange(faces);

        public bool SetFace(int index, int vertex1, int vertex2, int vertex3) => SetFace(index, vertex1, vertex2, vertex3, vertex3);
        /// <summary>Replaces face index; index == Count appends.</summary>
        public bool SetFace(int index, int vertex1, int vertex2, int vertex3, int vertex4)
        {
            if (index < 0 || index > mesh.F.Count) return false;
            var face = new MeshFace(vertex1, vertex2, vertex3, vertex4);
            if (index == mesh.F.Count) mesh.F.Add(face);
            else mesh.F[index] = face;
            return true;
        }

        /// <summary>Each quad ABCD becomes ABC in its place and ACD at the end.</summary>
        public bool ConvertQuadsToTriangles()
        {
            var faces = mesh.F;
            int count = faces.Count;
            for (int i = 0; i < count; i++)
            {
                var f = faces[i];
                if (!f.IsQuad) continue;
                faces[i] = new MeshFace(f.A, f.B, f.C);
                faces.Add(new MeshFace(f.A, f.C, f.D));
            }
            if (mesh.FN.Count > 0) mesh.ComputeFaceNormals();
            return true;
        }

        /// <summary>Removes the faces at the indices; the vertices stay. Returns how many went.</summary>
        public int DeleteFaces(IEnumerable<int> faceIndexes)
        {
            var drop = new HashSet<int>(faceIndexes);
            var faces = mesh.F;
            var normals = mesh.FN;
            if (normals.Count == faces.Count)
            {
                var keptNormals = normals.Where((_, i) => !drop.Contains(i)).ToList();
                normals.Clear();
                normals.AddRange(keptNormals);
            }
            else normals.Clear();
            var kept = faces.Where((_, i) => !drop.Contains(i)).ToList();
            int removed = faces.Count - kept.Count;
            faces.Clear();
            faces.AddRange(kept);
            return removed;
        }

        public IEnumerator<MeshFace> GetEnumerator() => mesh.F.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Vertex colours, kept as ARGB.</summary>
    public class MeshVertexColorList
    {
        private readonly Mesh mesh;
        internal MeshVertexColorList(Mesh mesh) => this.mesh = mesh;

        /// <summary>Setting it grows the list with transparent black or shrinks it.</summary>
        public int Count
        {
            get => mesh.C.Count;
            set
            {
                var c = mesh.C;
                if (value < c.Count) c.RemoveRange(value, c.Count - value);
                else c.AddRange(Enumerable.Repeat(0, value - c.Count));
            }
        }

        /// <summary>Accepted and ignored.</summary>
        public int Capacity { get => mesh.C.Capacity; set { } }

        public Color this[int index]
        {
            get => Color.FromArgb(mesh.C[index]);
            set => mesh.C[index] = value.ToArgb();
        }

        public int Add(Color color)
        {
            mesh.C.Add(color.ToArgb());
            return mesh.C.Count - 1;
        }

        public bool AppendColors(Color[] colors)
        {
            mesh.C.AddRange(colors.Select(c => c.ToArgb()));
            return true;
        }

        /// <summary>Replaces all colours; false unless there is one per vertex.</summary>
        public bool SetColors(Color[] colors)
        {
            if (colors == null || colors.Length != mesh.V.Count) return false;
            mesh.C.Clear();
            return AppendColors(colors);
        }

        public bool SetColor(int index, Color color)
        {
            if (index < 0 || index >= mesh.C.Count) return false;
            mesh.C[index] = color.ToArgb();
            return true;
        }

        /// <summary>Colours the face's vertices.</summary>
        public bool SetColor(MeshFace face, Color color)
        {
            if (new[] { face.A, face.B, face.C, face.D }.Any(i => i < 0 || i >= mesh.C.Count)) return false;
            foreach (var i in new[] { face.A, face.B, face.C, face.D }) mesh.C[i] = color.ToArgb();
            return true;
        }

        public void Clear() => mesh.C.Clear();
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        internal MeshVertexNormalList(Mesh mesh) => this.mesh = mesh;

        /// <summary>Area-weighted vertex normals from the faces.</summary>
        public bool ComputeNormals()
        {
            mesh.Sync();
            mesh.ComputeVertexNormals();
            return true;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh mesh;
        internal MeshFaceNormalList(Mesh mesh) => this.mesh = mesh;

        public int AddFaceNormal(Vector3d normal)
        {
            mesh.FN.Add(new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z));
            return mesh.FN.Count - 1;
        }
    }
}
