/*
 * Registers three Rhino commands that report on the plugin and its native library.
 * LicenseStatusCommand prints licence details from NativeLicense plus the version and location of
 * the assembly holding TRfemLicense and of any loaded Grasshopper2 assembly.
 * NativeLoaderDiagnosticCommand works through numbered phases and prints each result to the
 * command line: environment, assembly paths, candidate native library paths, the native files in a
 * sibling net48 folder, a resolver probe, a manual load, a macOS dependency check and a final
 * P/Invoke call. TRfemCommand prints installation guidance with the path of its own assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using System.Reflection;

namespace RenteTra
{
    public class LicenseStatusCommand : Rhino.Commands.Command
    {
        public LicenseStatusCommand() { }

        /// <summary>
        /// The name typed at the Rhino command line to run this command.
        /// </summary>
        public override string EnglishName => "TRfem_LicenseStatus";

        protected override string CommandContextHelpUrl => "https://plugin-vendor.example/TRfem";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Stops before any NativeLicense query when the native library isn't loaded, returning
            // Nothing rather than Failure.
            if (!NativeLicense.IsNativeLoaded)
            {
                RhinoApp.WriteLine("Can't find poissonvol.dll/dylib or one of its prerequisites!");
                return Rhino.Commands.Result.Nothing;
            }

            // Adds an Atom built from 0 and the runtime class name, here LicenseStatusCommand, to
            // Atoms.atoms before the licence query.
            Atoms.atoms.Add(new Atom(0, base.GetType().Name));

            (int activations, string? accountHint, DateTime expiryDate, DateTime refreshDate) = NativeLicense.GetLicenseInfo();

            // A null hint prints an empty line.
            RhinoApp.WriteLine(accountHint ?? "");

            // A hint containing offline is reported as no server access, and in that case the
            // status label is not printed.
            if (accountHint.Contains("offline"))
            {
                RhinoApp.WriteLine("Couldn't access the license server.");
            }
            else
            {
                RhinoApp.WriteLine(NativeLicense.StatusLabel);
            }

            // Process-specific library location audit
            var coreVersion = typeof(TRfemLicense).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            // Location is empty for an assembly loaded from memory rather than a file.
            var corePath = typeof(TRfemLicense).Assembly.Location;

            // Takes the first loaded assembly whose simple name is Grasshopper2, ignoring case. If
            // none is loaded, its version and path lines are skipped.
            var grasshopperAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Grasshopper2", StringComparison.OrdinalIgnoreCase));

            RhinoApp.WriteLine($"{coreVersion} {corePath}");

            if (grasshopperAssembly != null)
            {
                var grasshopperVersion = grasshopperAssembly.GetName().Version;
                var grasshopperPath = grasshopperAssembly.Location;

                // A missing version prints unknown.
                RhinoApp.WriteLine(grasshopperVersion?.ToString() ?? "unknown");
                RhinoApp.WriteLine(grasshopperPath.ToString());
            }

            return Rhino.Commands.Result.Success;
        }
    }

    public class NativeLoaderDiagnosticCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Binds the sldmMalloc export only as a probe. TestPInvokeCall passes a zero mesh pointer,
        /// null tRefs, method 0 and a zero error pointer, so the call tests binding, not
        /// allocation.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("poissonvol", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "sldmMalloc")]
        private static extern int TestSldmMalloc(IntPtr mesh, [System.Runtime.InteropServices.In] int[]? tRefs, int method, out IntPtr outHandle, IntPtr errmsg);

        public override string EnglishName => "TRfem_NativeLoaderDiagnostic";

        /// <summary>
        /// Runs every phase even when an earlier one fails. The only early exit is phase 5 when no
        /// library file is found, which returns Failure and skips phases 6 and 7.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("=== TRfem Native Loader Diagnostic ===\n");

            // Phase 1: Basic Environment Info
            RhinoApp.WriteLine("[PHASE 1] Environment Information");
            RhinoApp.WriteLine($"  OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
            RhinoApp.WriteLine($"  Architecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
            RhinoApp.WriteLine($"  Process Architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
            RhinoApp.WriteLine($"  .NET Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
            RhinoApp.WriteLine("");

            // Phase 2: Assembly Locations
            RhinoApp.WriteLine("[PHASE 2] Assembly Locations");
            var currentAssembly = typeof(NativeLoaderDiagnosticCommand).Assembly;
            var assemblyLocation = currentAssembly.Location;
            // Falls back to the application base directory when GetDirectoryName yields null.
            var assemblyDir = System.IO.Path.GetDirectoryName(assemblyLocation) ?? AppContext.BaseDirectory;
            // net48 is taken as a sibling of the assembly folder and normalised, so an assembly in
            // /p/a gives /p/net48.
            var net48Dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(assemblyDir, "..", "net48"));

            RhinoApp.WriteLine($"  Assembly: {assemblyLocation}");
            RhinoApp.WriteLine($"  Base directory: {assemblyDir}");
            RhinoApp.WriteLine($"  net48 directory: {net48Dir}");
            RhinoApp.WriteLine($"  net48 exists: {System.IO.Directory.Exists(net48Dir)}");
            RhinoApp.WriteLine("");

            // Phase 3: Native Library Candidate Paths
            RhinoApp.WriteLine("[PHASE 3] Native Library Search Paths");
            var libName = "poissonvol";
            // The per-platform file name is used for both candidate paths and for the manual load.
            var nativeLibName = GetNativeLibraryFileName(libName);

            var pathFromBase = System.IO.Path.Combine(assemblyDir, nativeLibName);
            var pathFromNet48 = System.IO.Path.Combine(net48Dir, nativeLibName);

            RhinoApp.WriteLine($"  Looking for: {nativeLibName}");
            RhinoApp.WriteLine($"  Path 1 (base): {pathFromBase}");
            RhinoApp.WriteLine($"    Exists: {System.IO.File.Exists(pathFromBase)}");
            RhinoApp.WriteLine($"  Path 2 (net48): {pathFromNet48}");
            RhinoApp.WriteLine($"    Exists: {System.IO.File.Exists(pathFromNet48)}");
            RhinoApp.WriteLine("");

            // Phase 4: List all files in net48 directory
            RhinoApp.WriteLine("[PHASE 4] Files in net48 Directory");
            if (System.IO.Directory.Exists(net48Dir))
            {
                // On Windows only .dll files are listed. Elsewhere both .dylib and .so are listed,
                // compared after lower-casing each file's extension.
                var nativeExts = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                    ? new[] { ".dll" }
                    : new[] { ".dylib", ".so" };

                foreach (var file in System.IO.Directory.GetFiles(net48Dir))
                {
                    var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                    if (Array.Exists(nativeExts, e => e == ext))
                    {
                        var info = new System.IO.FileInfo(file);
                        RhinoApp.WriteLine($"  {info.Name} ({info.Length:N0} bytes)");
                    }
                }
            }
            else
            {
                RhinoApp.WriteLine("  (directory does not exist)");
            }
            RhinoApp.WriteLine("");

            // Phase 4.5: Resolver Registration Check
            RhinoApp.WriteLine("[PHASE 4.5] Resolver Registration Check");
            RhinoApp.WriteLine("  Testing if P/Invoke can resolve 'poissonvol' via resolver (no manual load)...");
            try
            {
                // Runs before phase 5 loads anything by path, so a success here comes from the
                // runtime resolving the bare name.
                TestPInvokeCall();
                RhinoApp.WriteLine("  [SUCCESS] Resolver worked! P/Invoke resolved 'poissonvol'");
            }
            catch (System.DllNotFoundException dno)
            {
                RhinoApp.WriteLine($"  [FAIL] Resolver did not work. DllNotFoundException:");
                RhinoApp.WriteLine($"    {dno.Message}");
                RhinoApp.WriteLine("  This means the ModuleInitializer resolver isn't finding the library.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"  [INFO] P/Invoke resolved but call failed: {ex.GetType().Name}");
                RhinoApp.WriteLine("    (This is OK - it means the resolver worked)");
            }
            RhinoApp.WriteLine("");

            // Phase 5: Try Manual Loading
            RhinoApp.WriteLine("[PHASE 5] Manual Native Library Loading Test");
            
            // Prefers the copy next to the assembly over the one in net48.
            string? targetPath = System.IO.File.Exists(pathFromBase) ? pathFromBase : (System.IO.File.Exists(pathFromNet48) ? pathFromNet48 : null);
            
            if (targetPath == null)
            {
                RhinoApp.WriteLine("  [FAIL] Native library not found at any search path");
                return Rhino.Commands.Result.Failure;
            }

            RhinoApp.WriteLine($"  Attempting to load: {targetPath}");
            RhinoApp.WriteLine("  (Using .NET Core/5+ - NativeLibrary.Load)");
            
            // Load can throw BadImageFormatException, for example for a library of the wrong
            // architecture. That exception is not caught by the inner handler and ends up in the
            // outer catch.
            try
            {
                // .NET Core 3.0+ has NativeLibrary.TryLoad
                if (System.Runtime.InteropServices.NativeLibrary.TryLoad(targetPath, out var handle))
                {
                    // The handle is not released in this command, so the library stays loaded for
                    // phase 7.
                    RhinoApp.WriteLine($"  [SUCCESS] Library loaded (handle: 0x{handle:X})");
                    
                    // Try to find a function
                    if (System.Runtime.InteropServices.NativeLibrary.TryGetExport(handle, "sldmMalloc", out var funcPtr))
                    {
                        RhinoApp.WriteLine($"  [SUCCESS] Found symbol 'sldmMalloc' at 0x{funcPtr:X}");
                    }
                    else
                    {
                        RhinoApp.WriteLine($"  [WARN] Could not find symbol 'sldmMalloc'");
                    }
                }
                else
                {
                    // TryLoad gives no reason for a failure, so Load is called on the same path
                    // only to surface its error message.
                    RhinoApp.WriteLine($"  [FAIL] NativeLibrary.TryLoad returned false");
                    RhinoApp.WriteLine("  Attempting NativeLibrary.Load for detailed error...");
                    try
                    {
                        System.Runtime.InteropServices.NativeLibrary.Load(targetPath);
                    }
                    catch (System.DllNotFoundException dnf2)
                    {
                        RhinoApp.WriteLine($"  [ERROR] DllNotFoundException: {dnf2.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"  [FAIL] Exception: {ex.GetType().Name}");
                RhinoApp.WriteLine($"  Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    RhinoApp.WriteLine($"  Inner: {ex.InnerException.Message}");
                }
            }
            RhinoApp.WriteLine("");

            // Phase 6: macOS dependency check
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                RhinoApp.WriteLine("[PHASE 6] Dependency Check (macOS)");
                // targetPath is non-null here, because the null case returned earlier. dylibPath
                // is not read by the check.
                CheckMacOSDependencies(targetPath, net48Dir);
                RhinoApp.WriteLine("");
            }

            // Phase 7: Try P/Invoke
            RhinoApp.WriteLine("[PHASE 7] P/Invoke Resolution Test");
            try
            {
                RhinoApp.WriteLine("  Calling Native.TestPInvoke()...");
                // Repeats the phase 4.5 probe, now after phase 5 may have loaded the library by
                // path.
                bool result = TestPInvokeCall();
                if (result)
                {
                    RhinoApp.WriteLine("  [SUCCESS] P/Invoke call succeeded!");
                }
                else
                {
                    RhinoApp.WriteLine("  [FAIL] P/Invoke call returned failure");
                }
            }
            catch (System.DllNotFoundException dnf)
            {
                RhinoApp.WriteLine("  [FAIL] DllNotFoundException during P/Invoke:");
                RhinoApp.WriteLine($"    {dnf.Message}");
            }
            catch (EntryPointNotFoundException epnf)
            {
                RhinoApp.WriteLine("  [FAIL] EntryPointNotFoundException:");
                RhinoApp.WriteLine($"    {epnf.Message}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"  [FAIL] Exception: {ex.GetType().Name}");
                RhinoApp.WriteLine($"    {ex.Message}");
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("=== Diagnostic Complete ===");
            return Rhino.Commands.Result.Success;
        }

        private static string GetNativeLibraryFileName(string libName)
        {
            // Windows gives poissonvol.dll and macOS poissonvol.dylib. Any other platform gets the
            // lib prefix, giving libpoissonvol.so.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return libName + ".dll";
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                return libName + ".dylib";
            }
            else
            {
                return "lib" + libName + ".so";
            }
        }

        /// <summary>
        /// Returns true whenever the call got past resolution, even if the native function failed;
        /// a missing library, a missing export or a library of the wrong architecture propagates.
        /// </summary>
        private static bool TestPInvokeCall()
        {
            // Try to call a function that should load the native library
            // Using TestSldmMalloc as it's part of the SLDM API
            try
            {
                // If the call returns, or throws anything other than the three rethrown types, the
                // entry point was bound, and true is returned either way.
                TestSldmMalloc(IntPtr.Zero, null, 0, out _, IntPtr.Zero);
                return true; // If we get here, P/Invoke worked
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // These three mean the name or export could not be bound, so they pass to the
                // caller.
                throw; // Re-throw to be caught by the caller
            }
            catch
            {
                // Other exceptions are OK - we just wanted to test if P/Invoke resolved
                return true;
            }
        }

        private static void CheckMacOSDependencies(string? dylibPath, string net48Dir)
        {
            // Check for libmmg.5.8.0.dylib in net48 directory
            var mmgPath = System.IO.Path.Combine(net48Dir, "libmmg.5.8.0.dylib");
            // Only the file's presence in net48 is tested, under its fixed versioned name.
            var mmgExists = System.IO.File.Exists(mmgPath);
            RhinoApp.WriteLine($"  libmmg.5.8.0.dylib: {(mmgExists ? "[OK]" : "[MISSING]")} {mmgPath}");

            // Get the directory where Rhino.app is located
            var rhinoRoot = GetRunningRhinoAppPath();
            // Off macOS, or outside an app bundle, no .app folder is found and the framework
            // checks are skipped.
            if (rhinoRoot == null)
            {
                RhinoApp.WriteLine("  [WARN] Could not detect running Rhino.app path");
                return;
            }

            RhinoApp.WriteLine($"  Running Rhino: {rhinoRoot}");
            // Frameworks lives under Contents in the bundle. The two framework folders are checked
            // only when that directory exists.
            var frameworksDir = System.IO.Path.Combine(rhinoRoot, "Contents", "Frameworks");
            var openNurbsPath = System.IO.Path.Combine(frameworksDir, "OpenNURBS.framework");
            var rhCommonPath = System.IO.Path.Combine(frameworksDir, "RhCommon.framework");

            RhinoApp.WriteLine($"  Frameworks directory: {frameworksDir}");
            var hasFrameworksDir = System.IO.Directory.Exists(frameworksDir);
            RhinoApp.WriteLine($"    Exists: {(hasFrameworksDir ? "[OK]" : "[MISSING]")}");

            if (hasFrameworksDir)
            {
                var onOk = System.IO.Directory.Exists(openNurbsPath);
                var rhOk = System.IO.Directory.Exists(rhCommonPath);
                RhinoApp.WriteLine($"    OpenNURBS.framework: {(onOk ? "[OK]" : "[MISSING]")}");
                RhinoApp.WriteLine($"    RhCommon.framework: {(rhOk ? "[OK]" : "[MISSING]")}");
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("  [INFO] The dylib uses @rpath/../Frameworks for Rhino dependencies.");
            RhinoApp.WriteLine("  [INFO] Rhino must set @rpath to its MacOS directory for this to work.");
        }

        /// <summary>
        /// Walks up from the folder holding the RhinoCommon assembly until a folder name ends in
        /// .app. For example, /Applications/X.app/Contents/Frameworks/... gives
        /// /Applications/X.app. Returns null when no folder matches or any exception is thrown.
        /// </summary>
        private static string? GetRunningRhinoAppPath()
        {
            try
            {
                var rhinoAsm = typeof(RhinoApp).Assembly;
                var location = rhinoAsm.Location;
                if (string.IsNullOrEmpty(location)) return null;

                // Starts at the file's parent, so the assembly's own file name is never tested.
                var dir = new System.IO.DirectoryInfo(location).Parent;
                while (dir != null)
                {
                    if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                        return dir.FullName;
                    dir = dir.Parent;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }

    public class TRfemCommand : Rhino.Commands.Command
    {
        public TRfemCommand() { }
        public override string EnglishName => "TRfem";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Welcome to TRfem!");
            RhinoApp.WriteLine("TRfem is a Grasshopper 1/2 plugin.");
            RhinoApp.WriteLine("The Grasshopper1 plugin's components should have been installed.");
            RhinoApp.WriteLine("The Grasshopper 2 plugin's components might require loading the file RenteTra.rhp");
            
            // A null assembly ends the command early with Success, skipping the path and contact
            // lines.
            Assembly? asm = Assembly.GetAssembly(typeof(TRfemCommand));
            if (asm == null) { return Rhino.Commands.Result.Success; }
            // Location is the full path of the plugin file itself, which the next line prints as
            // the file to load.
            string? location = asm.Location; // path including filename
            RhinoApp.WriteLine("from the installation folder - likely " + location + " using the Grasshopper 2 plugin manager.");

            RhinoApp.WriteLine("For further information and bug reports: support@plugin-vendor.example");
            RhinoApp.WriteLine("and https://plugin-vendor.example/trfem");
            return Rhino.Commands.Result.Success;
        }
    }

}
