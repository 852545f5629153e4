/*
 * Loads images embedded in the assembly as Eto bitmaps or Grasshopper2 icons, and binds a native
 * library through P/Invoke with a resolver that probes next to the assembly and then a sibling
 * net48 folder. G2 and G3 are disposable wrappers that each own one native object through a
 * SafeHandle subclass. G2 is built from a Rhino mesh and per-face ints; G3 is built from flat
 * vertex, tetrahedron and material arrays. Every wrapper call passes a pinned byte buffer for
 * native error text, and ExtractMessage turns that text into an exception message when the return
 * code is nonzero. Callers construct a wrapper, optionally push new conductivities, call Solve,
 * and dispose it so the SafeHandle frees the native object.
 */
using Rhino.Geometry;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RenteTra
{
    using Eto.Drawing;
    using Grasshopper2.UI.Icon;

    public static class Trinf
    {
        /// <summary>
        /// Takes the first manifest resource name that contains baseResourceName, ignoring case, in
        /// the order GetManifestResourceNames returns them. A short base name can therefore match
        /// an unintended resource that happens to come earlier. First throws
        /// InvalidOperationException when no name matches.
        /// </summary>
        public static Bitmap GetEmbeddedResourceAsBitmap(string baseResourceName, bool icon = true, int k = -1, int l = -1)
        {
            var assembly = typeof(Trinf).Assembly;
            var resourceName = assembly.GetManifestResourceNames()
                .First(a => a.Contains(baseResourceName, StringComparison.OrdinalIgnoreCase));

            if (!resourceName.Any())
            {
                throw new Exception("Didnt find that resource");
            }

            // `using var` disposes the resource stream when the method returns, after the Bitmap
            // has been constructed from it.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            var bitmap = new Bitmap(stream);
            return bitmap;
        }



        public enum ResourceType
        {
            png,
            jpg,
            bmp,
            svg,
            unkown
        }
        private static readonly string[] SupportedExtensions = new[] { ".png", ".PNG", ".jpg", ".jpeg", ".bmp", ".BMP", "" };
        /// <summary>
        /// Finds the resource the same way as GetEmbeddedResourceAsBitmap and classifies it by
        /// substrings of the whole manifest name, not only its extension. Bitmap formats are read
        /// from the resource stream and wrapped with AbstractIcon.FromBitmap; svg is handed to
        /// SvgIcon by resource name. The detected kind is returned through type.
        /// </summary>
        public static IIcon GetEmbeddedResourceAsIcon(string baseResourceName, out ResourceType type)
        {
            var assembly = typeof(Trinf).Assembly;

            var resourceName = assembly.GetManifestResourceNames()
                .First(a => a.Contains(baseResourceName, StringComparison.OrdinalIgnoreCase));

            if (!resourceName.Any())
            {
                throw new Exception("Didnt find that resource");
            }

            // The tests run in order png, jpg, jpeg, svg, bmp, so the first hit wins. For example,
            // "App.pngicons.logo.svg" is classified as png because "png" appears in the namespace
            // part and is tested before "svg".
            if (resourceName.Contains("png", StringComparison.OrdinalIgnoreCase))
            {
                type = ResourceType.png;
            }
            else if (resourceName.Contains("jpg", StringComparison.OrdinalIgnoreCase))
            {
                type = ResourceType.jpg;
            }
            else if (resourceName.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
            {
                type = ResourceType.jpg;
            }
            else if (resourceName.Contains("svg", StringComparison.OrdinalIgnoreCase))
            {
                type = ResourceType.svg;
            }
            else if (resourceName.Contains("bmp", StringComparison.OrdinalIgnoreCase))
            {
                type = ResourceType.bmp;
            }
            else
            {
                type = ResourceType.unkown;
            }

            // Every enum value is handled, and each branch either returns an icon or throws.
            switch (type)
            {
                case ResourceType.png:
                case ResourceType.jpg:
                case ResourceType.bmp:
                    {
                        using var stream = assembly.GetManifestResourceStream(resourceName);
                        var b = new Bitmap(stream);
                        return AbstractIcon.FromBitmap(b);
                    }
                case ResourceType.svg:
                    {
                        return new SvgIcon(resourceName);
                    }
                case ResourceType.unkown:
                    throw new Exception("Unsupported resource type");
            }
            // The compiler does not treat a switch over an enum as exhaustive, so a terminating
            // statement is required after it.
            throw new Exception("Unsupported resource type");
        }

        /// <summary>
        /// Each get reads the resource again and builds a new bitmap and icon; nothing is cached.
        /// </summary>
        public static IIcon TheIcon
        {
            get
            {
                var b = GetEmbeddedResourceAsBitmap("iconee_24");
                return AbstractIcon.FromBitmap(b);
            }
        }
    }



    /// <summary>
    /// Holds the P/Invoke declarations for one native library, plus the load-time resolver and the
    /// helpers that G2 and G3 use for error text.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// DllImport uses this name, and ResolveLibrary compares against it, ignoring case, to
        /// decide which load requests it handles.
        /// </summary>
        private const string Lib = "poissonvol";
        private const CallingConvention CC = CallingConvention.Cdecl;

        // --- Module initializer: runs once before any P/Invoke ---
        [ModuleInitializer]
        internal static void RegisterResolver()
        {
            // SetDllImportResolver throws if it is called twice for the same assembly, so the
            // exchange lets only the first caller register.
            if (Interlocked.Exchange(ref _resolverRegistered, 1) == 0)
            {
                NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, ResolveLibrary);
            }
        }

        /// <summary>
        /// Set to 0 until the resolver has been registered, then set to 1 by the
        /// Interlocked.Exchange above.
        /// </summary>
        private static int _resolverRegistered;

        /// <summary>
        /// Custom resolver that searches for the native DLL next to the assembly first,
        /// then falls back to the sibling net48 directory.
        /// </summary>
        private static IntPtr ResolveLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Only handle the host library; let the runtime handle any other library
            if (!libraryName.Equals(Lib, StringComparison.OrdinalIgnoreCase))
                return IntPtr.Zero;

            // Current assembly dir: e.g. C:\...\RenteTra\rh8      (assembly.dll is here)
            var assemblyDir = Path.GetDirectoryName(assembly.Location)
                              ?? AppContext.BaseDirectory;

            // Directory with the native DLL: C:\...\RenteTra\net48  (..\net48 from rh8)
            var netDir = Path.GetFullPath(Path.Combine(assemblyDir, "..", "net48"));

            // 1. Prefer file next to assembly.dll (e.g. rh8 after a manual copy)
            var nativeName = GetNativeLibraryFileName();
            // On Windows this is assemblyDir\poissonvol.dll; the net48 candidate is the same file
            // name one folder up, under net48.
            var candidateLocal = Path.Combine(assemblyDir, nativeName);
            // TryLoad returns false instead of throwing, so a missing local copy falls through to
            // the net48 probe.
            if (NativeLibrary.TryLoad(candidateLocal, out var handleLocal))
                return handleLocal;


            // 2. Fallback: try net48
            var candidate = Path.Combine(netDir, nativeName);
            if (NativeLibrary.TryLoad(candidate, out var handle))
                return handle;

            


            // If not found, throw with helpful info
            throw new DllNotFoundException(
                $"Native library '{Lib}' not found.\n" +
                $"Searched: '{candidateLocal}'\n" +
                $"Searched: '{candidate}'\n" +
                $"OS: {RuntimeInformation.OSDescription}"
            );
        }

        /// <summary>
        /// Windows and macOS use the bare name with their extension, while every other platform
        /// gets a "lib" prefix and ".so", following the Linux shared-object convention.
        /// </summary>
        private static string GetNativeLibraryFileName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "poissonvol.dll";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "poissonvol.dylib";
            return "libpoissonvol.so";
        }

        /// <summary>
        /// Decodes UTF-8 up to the first zero byte. For example, a 1024-byte buffer holding five
        /// text bytes followed by zeros yields those five bytes as a string. An all-zero buffer
        /// gives "", and a buffer with no zero byte is decoded whole.
        /// </summary>
        internal static String ExtractMessage(byte[] buffer)
        {
            int length = Array.IndexOf(buffer, (byte)0);
            if (length < 0)
                length = buffer.Length;

            return length != 0
                ? Encoding.UTF8.GetString(buffer, 0, length)
                : "";
        }

        /// <summary>
        /// Reports only whether the library file exists in one of the two folders ResolveLibrary
        /// probes; it does not load the library. Any exception while building the paths yields
        /// false.
        /// </summary>
        internal static bool IsLoaded
        {
            get
            {
                try
                {
                    var assemblyDir = Path.GetDirectoryName(typeof(Native).Assembly.Location) ?? AppContext.BaseDirectory;
                    var netDir = Path.GetFullPath(Path.Combine(assemblyDir, "..", "net48"));
                    var nativeName = GetNativeLibraryFileName();
                    var candidateRh8 = Path.Combine(assemblyDir, nativeName);
                    var candidateNet48 = Path.Combine(netDir, nativeName);
                    return File.Exists(candidateRh8) || File.Exists(candidateNet48);
                }
                catch { return false; }
            }
        }

        #region heat

        /// <summary>
        /// Returns 0 on success and writes the new native object to outHandle. The mesh argument is
        /// a Rhino native geometry pointer, and tRefs holds one int per mesh face, which the G2
        /// constructor enforces.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sldmMalloc", CallingConvention = CC)]
        internal static extern Int32 CreateG2(
            IntPtr mesh,
            [In] Int32[] tRefs,
            Int32 method,
            out IntPtr outHandle,
            IntPtr errmsg
            );
        /// <summary>
        /// Passes the conductivity array together with its length. Wrappers release the native
        /// object only through FreeG2.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sldmupdate", CallingConvention = CC)]
        internal static extern Int32 UpdateG2(
            IntPtr g,
            [In] double[] newConds,
            int length,
            IntPtr errmsg
            );

        /// <summary>
        /// G2.Solve sizes the [Out] arrays: solutions gets one entry per vertex, heatFlux gets
        /// three per face, and cumHeatFluxes gets one per isovalue. lineArray points to a Rhino
        /// SimpleArrayLine and heatFluxMesh to a non-const Rhino mesh, and both are filled in
        /// place.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sldmsolve", CallingConvention = CC)]
        internal static extern Int32 SolveG2(
            IntPtr g,
            [Out] double[] solutions,
            int length,
            [In] double[] isovalues,
            int nisovalues,
            IntPtr lineArray,
            [Out] Double[] heatFlux,
            Int32 lengthhf,
            [Out] Double[] cumHeatFluxes,
            IntPtr heatFluxMesh, // out 
            IntPtr errmsg
            );

        /// <summary>
        /// Called only from G2SafeHandle.ReleaseHandle, so each native object is freed at most
        /// once.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sldmfree", CallingConvention = CC)]
        internal static extern void FreeG2(
            IntPtr g
            );


        /// <summary>
        /// On success outResult is either zero or a pointer that TryGetSanitizedCopy wraps as a new
        /// Rhino mesh.
        /// </summary>
        [DllImport(Lib, EntryPoint = "TrySanitize", CallingConvention = CC)]
        internal static extern Int32 TrySanitize(
            IntPtr mesh,
            ref Int32 ec,
            out IntPtr outResult,
            IntPtr errmsg
            );

        #endregion heat

        #region building_volume

        /// <summary>
        /// Counts are passed beside raw pointers to arrays the G3 constructor pins for this call.
        /// li is written back into G3.LicenseCode, message is a 2000-byte text buffer, and handle
        /// receives the new native object.
        /// </summary>
        [DllImport(Lib, EntryPoint = "poissonmallocvol", CallingConvention = CC)]
        internal static extern Int32 CreateG3(
            Int32 nv,
            IntPtr v,
            Int32 ntet,
            IntPtr tets,
            IntPtr tetrefs,
            Int32 nk,
            IntPtr k,
            Int32 nhot,
            IntPtr hots,
            Int32 ncold,
            IntPtr colds,
            double docTol,
            ref Int32 li, // licence
            IntPtr message,
            ref IntPtr handle,
            IntPtr errmsg
        );

        /// <summary>
        /// solutions points to G3's long-lived pinned array of NVerts doubles, so results land
        /// directly in managed memory.
        /// </summary>
        [DllImport(Lib, EntryPoint = "poissonsolve", CallingConvention = CC)]
        internal static extern Int32 SolveG3(
            IntPtr handle,
            IntPtr solutions,    // double*
            IntPtr errmsg
        );


        /// <summary>
        /// No length is passed with k, which is why G3.UpdateConductivities requires exactly
        /// NMaterials values.
        /// </summary>
        [DllImport(Lib, EntryPoint = "poissonresetconductivities", CallingConvention = CC)]
        internal static extern Int32 UpdateG3(
            IntPtr handle,
            IntPtr k, // double*
            IntPtr message, // char*
            IntPtr errmsg // char*
        );


        [DllImport(Lib, EntryPoint = "poissonfree", CallingConvention = CC)]
        internal static extern void FreeG3(IntPtr handle);

        [DllImport(Lib, EntryPoint = "poissoninfo", CallingConvention = CC)]
        internal static extern Int32 InfoG3(IntPtr handle, IntPtr errmsg);

        /// <summary>
        /// The residual is returned through the ref double, separately from the status code.
        /// </summary>
        [DllImport(Lib, EntryPoint = "poissonresid", CallingConvention = CC)]
        internal static extern Int32 ResidG3(IntPtr handle, ref double outResid, IntPtr errmsg);

        /// <summary>
        /// payload is marshalled as a null-terminated ANSI string; bl and el are passed by
        /// reference so the native side can read and write them.
        /// </summary>
        [DllImport(Lib, EntryPoint = "leasestatic", CallingConvention = CC)]
        internal static extern Int32 leasestatic(
            ref UInt64 bl, // begin licence
            ref UInt64 el, // end licence
            IntPtr message,
            [MarshalAs(UnmanagedType.LPStr)] string payload,
            Int32 payloadsize,
            IntPtr errmsg
        );

        #endregion building_volume

        /// <summary>
        /// This and CutTetrahedralMesh2 have identical signatures and differ only in the entry
        /// point they bind.
        /// </summary>
        [DllImport(Lib, EntryPoint = "CutTetrahedralMesh", CallingConvention = CC)]
        internal static extern Int32 CutTetrahedralMesh(
            IntPtr mesh,
            IntPtr floats,
            Int32 type,
            double hmin,
            double hmax,
            IntPtr iso,
            out IntPtr outResult,
            IntPtr errmsg
        );

        [DllImport(Lib, EntryPoint = "CutTetrahedralMesh2", CallingConvention = CC)]
        internal static extern Int32 CutTetrahedralMesh2(
            IntPtr mesh,
            IntPtr floats,
            Int32 type,
            double hmin,
            double hmax,
            IntPtr iso,
            out IntPtr outResult,
            IntPtr errmsg
        );

        /// <summary>
        /// nbf, nif and nnfm are passed by reference so the native side can return counts next to
        /// the boundary mesh in outResult.
        /// </summary>
        [DllImport(Lib, EntryPoint = "ExtractBoundaryMeshWithStats", CallingConvention = CC)]
        internal static extern Int32 ExtractBoundaryMeshWithStats(
            IntPtr mesh,
            ref Int32 nbf,
            ref Int32 nif,
            ref Int32 nnfm,
            out IntPtr outResult,
            IntPtr errmsg
        );

        /// <summary>
        /// Qual, QualS, DihedralAngles and AspectRatios share one shape: a mesh pointer in, a
        /// caller-supplied result pointer, and an error buffer.
        /// </summary>
        [DllImport(Lib, EntryPoint = "qual", CallingConvention = CC)]
        internal static extern Int32 Qual(IntPtr mesh, IntPtr res, IntPtr errmsg);

        [DllImport(Lib, EntryPoint = "qualS", CallingConvention = CC)]
        internal static extern Int32 QualS(IntPtr mesh, IntPtr res, IntPtr errmsg);

        [DllImport(Lib, EntryPoint = "DihedralAngles", CallingConvention = CC)]
        internal static extern Int32 DihedralAngles(IntPtr mesh, IntPtr res, IntPtr errmsg);

        [DllImport(Lib, EntryPoint = "AspectRatios", CallingConvention = CC)]
        internal static extern Int32 AspectRatios(IntPtr mesh, IntPtr res, IntPtr errmsg);

        [DllImport(Lib, EntryPoint = "MakeRectMesh", CallingConvention = CC)]
        internal static extern Int32 MakeRectMesh(
            IntPtr plane,
            double width,
            double height,
            Int32 nx,
            Int32 ny,
            out IntPtr outResult,
            IntPtr errmsg
        );

        [DllImport(Lib, EntryPoint = "macaddress", CallingConvention = CC)]
        internal static extern Int32 macaddress(IntPtr res, IntPtr errmsg);
    }

    /// <summary>
    /// Owns a G2 native pointer. Zero and -1 count as invalid, and ownsHandle is true, so
    /// ReleaseHandle runs on Dispose or finalization. A count of -1 means it has not been set yet.
    /// </summary>
    public sealed class G2SafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // We store these here so they are alive as long as the native g2 pointer is alive
        internal int NVerts { get; private set; }
        internal int NFaces { get; private set; }

        // Parameterless ctor needed by SafeHandle machinery
        private G2SafeHandle() : base(true) { NVerts = NFaces = -1; }

        // Ctor to store the handle and the vertex count
        internal G2SafeHandle(IntPtr existingHandle) : base(true)
        {
            // Rejecting zero makes a bad native result fail here, since a zero handle would be
            // IsInvalid and ReleaseHandle would never run for it.
            if (existingHandle == IntPtr.Zero)
                throw new ArgumentException("Cannot create G2SafeHandle with zero handle", nameof(existingHandle));
            SetHandle(existingHandle);
            NVerts = -1;
            NFaces = -1;
        }

        /// <summary>
        /// The G2 constructor calls both setters right after a successful creation.
        /// </summary>
        internal void SetNVerts(int n) => NVerts = n;
        internal void SetNFaces(int n) => NFaces = n;

        /// <summary>
        /// The SafeHandle machinery calls this at most once, and only for a valid handle. Returning
        /// false reports that the release failed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            NVerts = -1; // just for cleanup, because someone could theoretically use this object after the handle is gone
            NFaces = -1;
            try
            {
                if (!IsInvalid)
                    Native.FreeG2(handle);
                SetHandle(IntPtr.Zero);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    public sealed class G2 : IDisposable
    {

        /// <summary>
        /// Attempt to sanitize the specified mesh. If mesh is not valid,
        /// then a new sanitized mesh is returned. If mesh is valid, then
        /// null is returned.
        /// </summary>
        /// <returns>
        /// True if the mesh was invalid. Sanitized version will be in res
        /// False if the mesh was already valid
        /// InvalidOperationException if an unspecified failure occurs (with string of cause).
        /// </returns>
        public static bool TryGetSanitizedCopy(Mesh m, out Mesh res, out int errorCode)
        {
            res = null;
            errorCode = 0;
            // A null mesh returns false with res null and errorCode 0, which looks the same to
            // callers as an already valid mesh.
            if (m == null) return false;
            var errCap = 1024;
            var err = new byte[errCap];
            // Pinning stops the GC from moving the buffer while native code writes error text into
            // it.
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                var code = Native.TrySanitize(
                    Rhino.Runtime.Interop.NativeGeometryConstPointer(m),
                    ref errorCode,
                    out var outpt,
                    gcError.AddrOfPinnedObject()
                );
                // Keeps m reachable until after the native call, so its finalizer cannot free the
                // native mesh while it is still being read.
                GC.KeepAlive(m);

                if(code != 0)
                    throw new InvalidOperationException("TrySanitize error: " + Native.ExtractMessage(err));

                if (outpt == IntPtr.Zero)
                    return false;

                // Wraps the native pointer as a managed Rhino object; if the result is not a Mesh,
                // the method reports false.
                var sanitized = Rhino.Runtime.Interop.CreateFromNativePointer(outpt) as Mesh;
                if (sanitized == null) return false;

                res = sanitized;
                return true;
            }
            finally
            {
                gcError.Free();
            }
        }

        /// <summary>
        /// NVerts and NFaces are captured from the mesh at construction and size the arrays in
        /// Solve, so later edits to the mesh are not reflected.
        /// </summary>
        public int NVerts { get; }
        public int NFaces { get; }
        public bool IsValid { get; }

        public G2SafeHandle Handle { get; private set; }
        private bool _disposed;

        /// <summary>
        /// The constructor switches the caller's mesh to double-precision vertices, so the input
        /// mesh itself is changed. trefs must have exactly one entry per face; for example, a mesh
        /// with 50 faces needs 50 ints.
        /// </summary>
        public G2(Mesh m, int[] trefs, int method)
        {

            _disposed = false;
            IsValid = false;

            if (m == null)
                throw new ArgumentNullException(nameof(m));
            if (trefs.Length != m.Faces.Count)
                throw new ArgumentOutOfRangeException(nameof(trefs), "trefs length must match mesh face count");

            // Make sure the input mesh uses double precision coordinates
            m.Vertices.UseDoublePrecisionVertices = true;

            var errCap = 1024;
            var err = new byte[errCap];

            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);

            try
            {
                int code = Native.CreateG2(
                    Rhino.Runtime.Interop.NativeGeometryConstPointer(m),
                    trefs,
                    method,
                    out var outpt,
                    gcError.AddrOfPinnedObject()
                );
                // Same reason as in TryGetSanitizedCopy: m must stay alive across the native read.
                GC.KeepAlive(m);
                if (code != 0)
                    throw new InvalidOperationException("sldmMalloc error: " + Native.ExtractMessage(err));
                // A zero return code with a null handle is also treated as failure, because
                // G2SafeHandle rejects zero.
                if (outpt == IntPtr.Zero)
                    throw new InvalidOperationException("sldmMalloc returned no error code but a null handle.");



                // From here the native object is owned by G2SafeHandle and is freed through FreeG2
                // on Dispose or finalization.
                Handle = new G2SafeHandle(outpt);
            }
            finally
            {
                gcError.Free();
            }
            // IsValid and the counts are set only after creation succeeded; if the constructor
            // throws, none of them are reached.
            IsValid = true;

            NVerts = m.Vertices.Count;
            NFaces = m.Faces.Count;
            Handle.SetNVerts(NVerts);
            Handle.SetNFaces(NFaces);
        }
        /// <summary>
        /// Any non-empty array is forwarded with its own length; this method does not check that
        /// length against NFaces.
        /// </summary>
        public void UpdateConductivities(double[] conductivities)
        {
            if (_disposed || Handle == null || Handle.IsInvalid)
                throw new ObjectDisposedException(nameof(G2));
            if (conductivities == null || conductivities.Length == 0)
                throw new ArgumentException("Conductivities array is empty", nameof(conductivities));

            var errCap = 1024;
            var err = new byte[errCap];
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                var code = Native.UpdateG2(
                    Handle.DangerousGetHandle(),
                    conductivities,
                    conductivities.Length,
                    gcError.AddrOfPinnedObject()
                );

                if (code != 0)
                    throw new InvalidOperationException("sldmupdate error: " + Native.ExtractMessage(err));
            }
            finally
            {
                gcError.Free();
            }
        }

        /// <summary>
        /// Pushes the conductivities first, so values from an earlier UpdateConductivities call are
        /// replaced, and then solves. For example, a mesh with 10 vertices, 8 faces and 3 isovalues
        /// yields 10 solutions, 24 heat-flux values and 3 cumulative values. Null isovalues send an
        /// empty array with count 0.
        /// </summary>
        public (double[] solutions, Line[] cutlines, double[] heatFlux, Mesh highResHeatFlux, double[] cumHeatFlux) Solve(double[] conductivities, double[] isovalues)
        {
            if (_disposed || Handle == null || Handle.IsInvalid)
                throw new ObjectDisposedException(nameof(G2));
            if (conductivities == null || conductivities.Length == 0)
                throw new ArgumentException("Conductivities array is empty", nameof(conductivities));


            var errCap = 1024;
            var err = new byte[errCap];
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                var errptr = gcError.AddrOfPinnedObject();
                {
                    // update conductivities
                    var updateCode = Native.UpdateG2(
                        Handle.DangerousGetHandle(),
                        conductivities,
                        conductivities.Length,
                        errptr
                    );

                    if (updateCode != 0)
                        throw new InvalidOperationException("sldmupdate error: " + Native.ExtractMessage(err));
                }

                // new arrays
                var sol = new double[NVerts];
                // Stays empty unless the solve returns 0.
                var cuts = Array.Empty<Rhino.Geometry.Line>();
                int code = 0;
                var heatFluxes = new double[3 * NFaces];
                var cumHeatFlux = isovalues is null ? new double[0] : new double[isovalues.Length];
                // Starts as an empty managed mesh that native code fills in place through the
                // non-const pointer.
                var heatFluxMesh = new Rhino.Geometry.Mesh();
                var tararry = Rhino.Runtime.Interop.NativeGeometryNonConstPointer(heatFluxMesh);
                // The SimpleArrayLine is disposed at the end of this block, after ToArray has
                // copied its lines into a managed array.
                using (Rhino.Runtime.InteropWrappers.SimpleArrayLine mesh = new Rhino.Runtime.InteropWrappers.SimpleArrayLine())
                {
                    var meshPtr = mesh.NonConstPointer();
                    code = Native.SolveG2(
                    Handle.DangerousGetHandle(),
                    sol,
                    sol.Length,
                    isovalues ?? Array.Empty<double>(),
                    isovalues is null ? 0 : isovalues.Length,
                    meshPtr,
                    heatFluxes,
                    heatFluxes.Length,
                    cumHeatFlux,
                    tararry,
                    errptr
                );
                    if (code == 0)
                        cuts = mesh.ToArray();
                }

                // The error is thrown after the using block, so the native line array is already
                // released.
                if (code != 0)
                    throw new InvalidOperationException("sldmsolve error: " + Native.ExtractMessage(err));
                return (sol, cuts, heatFluxes, heatFluxMesh, cumHeatFlux);
            }
            finally
            {
                gcError.Free();
            }
        }

        /// <summary>
        /// Also runs for an object whose constructor threw; Handle?.Dispose copes with Handle never
        /// having been set.
        /// </summary>
        ~G2() { Dispose(); }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Disposing the SafeHandle calls ReleaseHandle, which frees the native object;
            // clearing Handle makes later calls fail the null checks.
            Handle?.Dispose();
            Handle = null;

            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Owns a G3 native pointer under the same rules as G2SafeHandle, with NTets in place of
    /// NFaces.
    /// </summary>
    public sealed class G3SafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // We store these here so they are alive as long as the native g3 pointer is alive
        internal int NVerts { get; private set; }
        internal int NTets { get; private set; }

        // Parameterless ctor needed by SafeHandle machinery
        private G3SafeHandle() : base(true) { NVerts = NTets = -1; }

        // Ctor to store the handle and the vertex count
        internal G3SafeHandle(IntPtr existingHandle) : base(true)
        {
            if (existingHandle == IntPtr.Zero)
                throw new ArgumentException("Cannot create G3SafeHandle with zero handle", nameof(existingHandle));
            SetHandle(existingHandle);
            NVerts = -1;
            NTets = -1;
        }

        /// <summary>
        /// Called once by the G3 constructor right after wrapping the pointer.
        /// </summary>
        internal void SetCounts(int nv, int nt) { NVerts = nv; NTets = nt; }

        /// <summary>
        /// Runs at most once, frees through FreeG3, and returns false if freeing throws.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            NVerts = -1; // just for cleanup, because someone could theoretically use this object after the handle is gone
            NTets = -1;
            try
            {
                if (!IsInvalid)
                    Native.FreeG3(handle);
                SetHandle(IntPtr.Zero);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Owns one G3 native object together with a solutions array that stays pinned for the whole
    /// object lifetime, so the native solve can write results straight into managed memory.
    /// </summary>
    public sealed class G3 : IDisposable
    {

        private G3SafeHandle _handle;

        public int NVerts { get; }
        public int NTets { get; }
        public int NMaterials { get; }
        public bool IsValid { get; }

        /// <summary>
        /// Native code writes into this array through the pinned address; Solve returns a copy of
        /// it.
        /// </summary>
        private double[] _solutions;
        private GCHandle _solutionsHandle;
        private bool _disposed;
        /// <summary>
        /// Holds whatever value the native create call wrote through its li argument.
        /// </summary>
        public int LicenseCode { get; }



        /// <summary>
        /// vertices holds x,y,z triples and tets holds four vertex indices per tetrahedron. For
        /// example, 12 doubles and 8 ints give NVerts 4 and NTets 2. NMaterials is the conductivity
        /// count, or 0 when conductivities is null.
        /// </summary>
        public G3(
            double[] vertices,
            int[] tets,
            int[] tetrefs,
            double[] conductivities,
            int[] hotVertices,
            int[] coldVertices,
            double tolerance = 1e-6
        )
        {
            IsValid = false;
            _disposed = false;

            if (vertices == null || vertices.Length == 0)
                throw new ArgumentException("Vertices array is empty", nameof(vertices));
            if (tets == null || tets.Length == 0)
                throw new ArgumentException("Tetrahedra array is empty", nameof(tets));
            if (vertices.Length % 3 != 0)
                throw new ArgumentException("Vertices array length must be divisible by 3", nameof(vertices));
            if (tets.Length % 4 != 0)
                throw new ArgumentException("Tetrahedra array length must be divisible by 4", nameof(tets));

            NVerts = vertices.Length / 3;
            NTets = tets.Length / 4;
            NMaterials = conductivities != null ? conductivities.Length : 0;
            _solutions = new double[NVerts];
            // This pin stays in place until Dispose, or until construction fails in the finally
            // block below.
            _solutionsHandle = GCHandle.Alloc(_solutions, GCHandleType.Pinned);

            var gcVertices = GCHandle.Alloc(vertices, GCHandleType.Pinned);
            var gcTets = GCHandle.Alloc(tets, GCHandleType.Pinned);
            var gcTetrefs = GCHandle.Alloc(tetrefs, GCHandleType.Pinned);
            var gcK = GCHandle.Alloc(conductivities, GCHandleType.Pinned);
            // Null hot or cold lists become empty arrays so pinning succeeds, and a count of 0 is
            // passed for them.
            var gcHot = GCHandle.Alloc(hotVertices ?? Array.Empty<int>(), GCHandleType.Pinned);
            var gcCold = GCHandle.Alloc(coldVertices ?? Array.Empty<int>(), GCHandleType.Pinned);

            var msgCap = 2000;
            var message = new byte[msgCap];
            var gcMessage = GCHandle.Alloc(message, GCHandleType.Pinned);

            var errCap = 1024;
            var err = new byte[errCap];
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);

            bool success = false;

            try
            {


                int licenseByte = 0;
                var fptr = IntPtr.Zero;

                int code = Native.CreateG3(
                    NVerts,
                    gcVertices.AddrOfPinnedObject(),
                    NTets,
                    gcTets.AddrOfPinnedObject(),
                    gcTetrefs.AddrOfPinnedObject(),
                    NMaterials,
                    gcK.AddrOfPinnedObject(),
                    hotVertices?.Length ?? 0,
                    gcHot.AddrOfPinnedObject(),
                    coldVertices?.Length ?? 0,
                    gcCold.AddrOfPinnedObject(),
                    tolerance,
                    ref licenseByte,
                    gcMessage.AddrOfPinnedObject(),
                    ref fptr,

                    gcError.AddrOfPinnedObject()
            );

                // The license value is recorded before the return code is checked.
                LicenseCode = licenseByte;


                // Check error FIRST, before any other processing
                if (code != 0)
                {
                    var msgData = Native.ExtractMessage(message);
                    var errMsg = Native.ExtractMessage(err);
                    // Combines both buffers. For example, code 3 with message "x" and an empty
                    // error text gives "poissonmallocvol error 3: x"; a non-empty error text is
                    // appended in parentheses.
                    var fullMsg = string.IsNullOrEmpty(errMsg) ? msgData : $"{msgData} ({errMsg})";
                    throw new InvalidOperationException($"poissonmallocvol error {code}: {fullMsg}");
                }

                // Verify the returned handle
                if (fptr == IntPtr.Zero)
                    throw new InvalidOperationException("poissonmallocvol returned null handle without error code");

                // The handle is wrapped immediately so the native object is owned and freed by
                // G3SafeHandle from this point on.
                _handle = new G3SafeHandle(fptr);

                _handle.SetCounts(NVerts, NTets);

                // Confirms that the SafeHandle returns exactly the pointer it was given.
                var actualPtrCheck = _handle.DangerousGetHandle();
                if (actualPtrCheck != fptr)
                    throw new InvalidOperationException(
                        $"G3SafeHandle stored wrong value: expected {fptr}, got {actualPtrCheck}");

                IsValid = true;
                success = true;

            }
            finally
            {

                // The input arrays are unpinned once the create call returns, so the GC may move
                // them afterwards.
                gcVertices.Free();
                gcTets.Free();
                gcTetrefs.Free();
                gcK.Free();
                gcHot.Free();
                gcCold.Free();
                gcMessage.Free();
                gcError.Free();

                // On failure the solutions pin is released here, because Dispose will not be
                // reached through a returned object.
                if (!success && _solutionsHandle.IsAllocated)
                {
                    _solutionsHandle.Free();
                    _solutions = Array.Empty<double>();
                }

            }
        }

        /// <summary>
        /// Requires exactly NMaterials values, because the native call receives no length. When it
        /// returns, the code is 0, since any nonzero code throws.
        /// </summary>
        public Int32 UpdateConductivities(double[] k)
        {
            if (_disposed || _handle == null || _handle.IsInvalid)
                throw new ObjectDisposedException(nameof(G3));
            if (k == null || k.Length != NMaterials)
                throw new ArgumentException($"Expected {NMaterials} conductivity values", nameof(k));

            var msgCap = 2000;
            var message = new byte[msgCap];
            var errCap = 1024;
            var err = new byte[errCap];

            var gcK = GCHandle.Alloc(k, GCHandleType.Pinned);
            var gcMessage = GCHandle.Alloc(message, GCHandleType.Pinned);
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);

            try
            {
                int code = Native.UpdateG3(
                    _handle.DangerousGetHandle(),
                    gcK.AddrOfPinnedObject(),
                    gcMessage.AddrOfPinnedObject(),
                    gcError.AddrOfPinnedObject()
                );
                if (code != 0) throw new InvalidOperationException("poissonresetconductivities error: " + Native.ExtractMessage(err));
                return code;
            }
            finally
            {
                gcK.Free();
                gcMessage.Free();
                gcError.Free();
            }
        }

        /// <summary>
        /// The native solve writes into the pinned _solutions array. The caller gets a fresh copy,
        /// so a later Solve does not overwrite arrays returned earlier.
        /// </summary>
        public double[] Solve()
        {
            if (_disposed || _handle == null || _handle.IsInvalid)
                throw new ObjectDisposedException(nameof(G3));


            IntPtr tHandle = _handle.DangerousGetHandle();
            if (tHandle == IntPtr.Zero)
                throw new InvalidOperationException(
                    "G3 handle is zero despite IsInvalid being false");


            var errCap = 1024;
            var err = new byte[errCap];
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                // This address stays valid because _solutionsHandle remains pinned until Dispose.
                var solptr = _solutionsHandle.AddrOfPinnedObject();
                var errptr = gcError.AddrOfPinnedObject();

                int code = Native.SolveG3(_handle.DangerousGetHandle(), solptr, errptr);

                if (code != 0) throw new InvalidOperationException("poissonsolve error: " + Native.ExtractMessage(err));
            }
            finally
            {
                gcError.Free();
            }
            var result = new double[_solutions.Length];
            Array.Copy(_solutions, result, _solutions.Length);
            return result;
        }

        /// <summary>
        /// Returns the raw native return code and never reads the error buffer. It returns 0 once
        /// the handle is gone, for example after Dispose.
        /// </summary>
        public int Info
        {
            get
            {
                if (_handle == null || _handle.IsInvalid)
                    return 0;
                var errCap = 1024;
                var err = new byte[errCap];
                var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
                try
                {
                    int code = Native.InfoG3(_handle.DangerousGetHandle(), gcError.AddrOfPinnedObject());

                    return code;
                }
                finally
                {
                    gcError.Free();
                }
            }
        }

        /// <summary>
        /// Returns 0.0 once the handle is gone, and throws when the native call reports an error.
        /// </summary>
        public double Residual
        {
            get
            {
                if (_handle == null || _handle.IsInvalid)
                    return 0.0;
                var errCap = 1024;
                var err = new byte[errCap];
                var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
                try
                {
                    double resid = 0.0;
                    int code = Native.ResidG3(_handle.DangerousGetHandle(), ref resid, gcError.AddrOfPinnedObject());
                    if (code != 0) throw new InvalidOperationException("poissonresid error: " + Native.ExtractMessage(err));
                    return resid;
                }
                finally
                {
                    gcError.Free();
                }
            }
        }

        ~G3() { Dispose(); }

        /// <summary>
        /// Releases the solutions pin first and replaces the array with an empty one, then disposes
        /// the SafeHandle, which frees the native object.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_solutionsHandle.IsAllocated)
                _solutionsHandle.Free();
            _solutions = Array.Empty<double>();

            _handle?.Dispose();
            _handle = null;

            GC.SuppressFinalize(this);
        }
    }
}
