// Part of the stand-in for the CAD host's API (RhinoCommon): a mesh's copies in the native form.
using Rhino.Runtime;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        private NativeMeshBlock constBlock;
        private NativeMeshBlock pendingBlock;
        private readonly object syncLock = new();

        internal IntPtr ConstPointer()
        {
            Sync();
            constBlock?.Dispose();
            constBlock = new NativeMeshBlock(ToNative());
            return constBlock.Pointer;
        }

        internal IntPtr NonConstPointer()
        {
            Sync();
            pendingBlock = new NativeMeshBlock(ToNative());
            return pendingBlock.Pointer;
        }

        /// <summary>Reads back a native copy that C may have refilled, then frees it.</summary>
        internal override void Sync()
        {
            if (pendingBlock == null) return;
            lock (syncLock)
            {
                if (pendingBlock == null) return;
                Load(pendingBlock.Pointer);
                pendingBlock.Dispose();
                pendingBlock = null;
            }
        }

        private unsafe IntPtr ToNative()
        {
            var p = NativeMesh.Alloc<NativeMesh>(1);
            p->VertexCount = vertices.Count;
            p->Vertices = NativeMesh.Alloc<double>(3 * vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                p->Vertices[3 * i] = vertices[i].X;
                p->Vertices[3 * i + 1] = vertices[i].Y;
                p->Vertices[3 * i + 2] = vertices[i].Z;
            }
            p->FaceCount = faces.Count;
            p->Faces = NativeMesh.Alloc<int>(4 * faces.Count);
            for (int i = 0; i < faces.Count; i++)
                for (int k = 0; k < 4; k++)
                    p->Faces[4 * i + k] = faces[i][k];
            bool withColors = colors.Count > 0 && colors.Count == vertices.Count;
            p->ColorCount = withColors ? colors.Count : 0;
            p->Colors = NativeMesh.Alloc<uint>(p->ColorCount);
            for (int i = 0; i < p->ColorCount; i++) p->Colors[i] = (uint)colors[i];
            p->UserStrings = NativeMesh.EncodeUserStrings(userStrings);
            return (IntPtr)p;
        }

        /// <summary>Replaces the mesh's data with a native mesh's (normals are dropped).</summary>
        internal unsafe void Load(IntPtr pointer)
        {
            var p = (NativeMesh*)pointer;
            vertices.Clear();
            for (int i = 0; i < p->VertexCount; i++)
                vertices.Add(new Point3d(p->Vertices[3 * i], p->Vertices[3 * i + 1], p->Vertices[3 * i + 2]));
            faces.Clear();
            for (int i = 0; i < p->FaceCount; i++)
                faces.Add(new MeshFace(p->Faces[4 * i], p->Faces[4 * i + 1], p->Faces[4 * i + 2], p->Faces[4 * i + 3]));
            colors.Clear();
            for (int i = 0; i < p->ColorCount; i++) colors.Add((int)p->Colors[i]);
            normals.Clear();
            faceNormals.Clear();
            userStrings.Clear();
            foreach (var kv in NativeMesh.DecodeUserStrings(p->UserStrings)) userStrings[kv.Key] = kv.Value;
        }
    }
}
