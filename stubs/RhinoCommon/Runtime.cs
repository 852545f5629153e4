// Part of the stand-in for the CAD host's API (RhinoCommon): common objects and the native geometry form (stubs/poissonvol/rhnative.h).
using System.Runtime.InteropServices;
using System.Text;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
    }

    /// <summary>
    /// Hands geometry to C in the shared native form. All native memory is malloc'd
    /// (Marshal.AllocHGlobal) and freed with free (Marshal.FreeHGlobal).
    /// </summary>
    public static class Interop
    {
        /// <summary>A read-only native copy of the mesh, owned by the mesh: valid until its next such call or until it is collected.</summary>
        public static IntPtr NativeGeometryConstPointer(GeometryBase geometry) => geometry switch
        {
            null => IntPtr.Zero,
            Mesh mesh => mesh.ConstPointer(),
            _ => throw new NotSupportedException("Only meshes have a native form here."),
        };

        /// <summary>A native copy of the mesh that C may refill; the mesh reads it back before its data is next used.</summary>
        public static IntPtr NativeGeometryNonConstPointer(GeometryBase geometry) => geometry switch
        {
            null => IntPtr.Zero,
            Mesh mesh => mesh.NonConstPointer(),
            _ => throw new NotSupportedException("Only meshes have a native form here."),
        };

        /// <summary>A mesh built from a C-returned rh_mesh, which is taken over and freed.</summary>
        public static GeometryBase CreateFromNativePointer(IntPtr pGeometry)
        {
            if (pGeometry == IntPtr.Zero) return null;
            var mesh = new Mesh();
            mesh.Load(pGeometry);
            NativeMesh.Free(pGeometry);
            return mesh;
        }
    }

    /// <summary>rh_mesh.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct NativeMesh
    {
        public int VertexCount;
        public double* Vertices;
        public int FaceCount;
        public int* Faces;
        public int ColorCount;
        public uint* Colors;
        public byte* UserStrings;

        public static T* Alloc<T>(int count) where T : unmanaged =>
            count > 0 ? (T*)Marshal.AllocHGlobal(sizeof(T) * count) : null;

        /// <summary>Frees the struct and its arrays.</summary>
        public static void Free(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return;
            var p = (NativeMesh*)pointer;
            Marshal.FreeHGlobal((IntPtr)p->Vertices);
            Marshal.FreeHGlobal((IntPtr)p->Faces);
            Marshal.FreeHGlobal((IntPtr)p->Colors);
            Marshal.FreeHGlobal((IntPtr)p->UserStrings);
            Marshal.FreeHGlobal(pointer);
        }

        /// <summary>User strings as "key\tvalue\n" lines, UTF-8, NUL-terminated; null when there are none.</summary>
        public static byte* EncodeUserStrings(IReadOnlyDictionary<string, string> strings)
        {
            if (strings.Count == 0) return null;
            var bytes = Encoding.UTF8.GetBytes(string.Concat(strings.Select(kv => kv.Key + "\t" + kv.Value + "\n")) + "\0");
            var p = Alloc<byte>(bytes.Length);
            Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
            return p;
        }

        public static IEnumerable<KeyValuePair<string, string>> DecodeUserStrings(byte* text)
        {
            var lines = text == null ? Array.Empty<string>() : Marshal.PtrToStringUTF8((IntPtr)text)!.Split('\n');
            return lines.Where(l => l.Contains('\t')).Select(l => new KeyValuePair<string, string>(l[..l.IndexOf('\t')], l[(l.IndexOf('\t') + 1)..])).ToList();
        }
    }

    /// <summary>A native mesh copy owned by a managed mesh; freed on Dispose or when collected.</summary>
    internal sealed class NativeMeshBlock : IDisposable
    {
        public NativeMeshBlock(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; private set; }

        public void Dispose()
        {
            NativeMesh.Free(Pointer);
            Pointer = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        ~NativeMeshBlock() => NativeMesh.Free(Pointer);
    }
}

namespace Rhino.Runtime.InteropWrappers
{
    /// <summary>A native line list (rh_lines) that C may refill.</summary>
    public sealed class SimpleArrayLine : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct NativeLines
        {
            public int Count;
            public double* Coords;
        }

        private IntPtr pointer;

        public unsafe SimpleArrayLine()
        {
            pointer = Marshal.AllocHGlobal(sizeof(NativeLines));
            *(NativeLines*)pointer = default;
        }

        public IntPtr NonConstPointer() => pointer;

        public unsafe Line[] ToArray()
        {
            if (pointer == IntPtr.Zero) return Array.Empty<Line>();
            var lines = (NativeLines*)pointer;
            var result = new Line[lines->Count];
            for (int i = 0; i < result.Length; i++)
            {
                double* c = lines->Coords + 6 * i;
                result[i] = new Line(new Point3d(c[0], c[1], c[2]), new Point3d(c[3], c[4], c[5]));
            }
            return result;
        }

        public unsafe void Dispose()
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal((IntPtr)((NativeLines*)pointer)->Coords);
                Marshal.FreeHGlobal(pointer);
                pointer = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~SimpleArrayLine() => Dispose();
    }
}
