using Rhino.Geometry;
using System;
using System.Runtime.InteropServices;

namespace RenteTra
{
    /// <summary>
    /// Mesh tools of the native library: cutting a tet mesh with the zero level of vertex values,
    /// extracting the boundary of a tet mesh, and element qualities. Each call throws
    /// InvalidOperationException with the native message when the library reports an error.
    /// </summary>
    public static class MeshUtilities
    {
        /// <summary>
        /// Cuts the tets crossed by the zero level of the vertex values. Type 0 keeps both sides, 2
        /// the positive and 3 the negative one; hmin and hmax are the permissible edge lengths. The
        /// second mesh is the zero-level surface. Null when the library finds nothing to cut.
        /// </summary>
        public static (Mesh cutMesh, Mesh rhinoMesh)? Cut(Mesh mesh, double[] values, int type, double hmin, double hmax, bool useSecondCut = false)
        {
            // The native side reads one value per vertex.
            if (values == null || values.Length != mesh.Vertices.Count)
                throw new InvalidOperationException($"Expected {mesh.Vertices.Count} vertex values, got {values?.Length ?? 0}.");

            var err = new byte[1024];
            var gcValues = GCHandle.Alloc(values, GCHandleType.Pinned);
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                var isosurface = new Mesh();
                var isoPtr = Rhino.Runtime.Interop.NativeGeometryNonConstPointer(isosurface);
                var meshPtr = Rhino.Runtime.Interop.NativeGeometryConstPointer(mesh);
                IntPtr outpt;
                int code = useSecondCut
                    ? Native.CutTetrahedralMesh2(meshPtr, gcValues.AddrOfPinnedObject(), type, hmin, hmax, isoPtr, out outpt, gcError.AddrOfPinnedObject())
                    : Native.CutTetrahedralMesh(meshPtr, gcValues.AddrOfPinnedObject(), type, hmin, hmax, isoPtr, out outpt, gcError.AddrOfPinnedObject());
                GC.KeepAlive(mesh);
                if (code != 0)
                    throw new InvalidOperationException("CutTetrahedralMesh error: " + Native.ExtractMessage(err));
                if (outpt == IntPtr.Zero)
                    return null;
                return (Rhino.Runtime.Interop.CreateFromNativePointer(outpt) as Mesh, isosurface);
            }
            finally
            {
                gcValues.Free();
                gcError.Free();
            }
        }

        /// <summary>
        /// The faces of the tets used once, as a triangle mesh, with the counts of faces used once
        /// (boundary), twice (interior) and more often (non-manifold).
        /// </summary>
        public static Mesh ExtractBoundary(Mesh mesh, out int numBoundaryFaces, out int numInteriorFaces, out int numNonManifoldFaces)
        {
            numBoundaryFaces = numInteriorFaces = numNonManifoldFaces = 0;
            var err = new byte[1024];
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                int code = Native.ExtractBoundaryMeshWithStats(
                    Rhino.Runtime.Interop.NativeGeometryConstPointer(mesh),
                    ref numBoundaryFaces,
                    ref numInteriorFaces,
                    ref numNonManifoldFaces,
                    out var outpt,
                    gcError.AddrOfPinnedObject());
                GC.KeepAlive(mesh);
                if (code != 0)
                    throw new InvalidOperationException("ExtractBoundaryMeshWithStats error: " + Native.ExtractMessage(err));
                return Rhino.Runtime.Interop.CreateFromNativePointer(outpt) as Mesh;
            }
            finally
            {
                gcError.Free();
            }
        }

        /// <summary>
        /// One quality per element: per tet for a tet mesh, per triangle for a triangle mesh.
        /// </summary>
        public static double[] GetQualities(Mesh mesh) =>
            mesh.Faces.TriangleCount == 0
                ? Measure(mesh, 1, Native.Qual, "qual")
                : Measure(mesh, 1, Native.QualS, "qualS");

        /// <summary>
        /// The six dihedral angles of every tet, in radians.
        /// </summary>
        public static double[] GetDihedralAngles(Mesh mesh) => Measure(mesh, 6, Native.DihedralAngles, "DihedralAngles");

        /// <summary>
        /// One aspect ratio per tet.
        /// </summary>
        public static double[] GetAspectRatios(Mesh mesh) => Measure(mesh, 1, Native.AspectRatios, "AspectRatios");

        private static double[] Measure(Mesh mesh, int perFace, Func<IntPtr, IntPtr, IntPtr, Int32> measure, string name)
        {
            var res = new double[perFace * mesh.Faces.Count];
            var err = new byte[1024];
            var gcRes = GCHandle.Alloc(res, GCHandleType.Pinned);
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                int code = measure(Rhino.Runtime.Interop.NativeGeometryConstPointer(mesh), gcRes.AddrOfPinnedObject(), gcError.AddrOfPinnedObject());
                GC.KeepAlive(mesh);
                if (code != 0)
                    throw new InvalidOperationException(name + " error: " + Native.ExtractMessage(err));
                return res;
            }
            finally
            {
                gcRes.Free();
                gcError.Free();
            }
        }
    }
}
