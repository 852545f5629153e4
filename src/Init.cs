/*
 * Runs when the module loads: installs a resolver for dependencies in a libs folder, then tries
 * loading Grasshopper2 and records the outcome in Gh2Available. On success it logs the runtime
 * description to the Rhino command line, ignoring any failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rhino.UI;

namespace RenteTra
{
    internal static class Init
    {
        internal static bool Gh2Available { get; private set; } = true;

        internal const string Gh2MissingMessage =
        "This version of TRfem contains only the Grasshopper 2 edition.\n\n" +
        "Grasshopper 2 is included with Rhino WIP (Rhino 9). It is not available in Rhino 8.\n\n" +
        "Please install RhinoWIP from:\n" +
        "https://www.rhino3d.com/download/rhino/wip/\n\n" +
        "It is free of charge. Your existing Rhino 8 license will work.\n\n" +
        "A Grasshopper 1 edition of TRfem may become available in the future.";

        [ModuleInitializer]
        internal static void Initialize()
        {
            // The resolver is registered first so that it is already in place when Grasshopper2 is
            // loaded below.
            SetupAssemblyResolve();
            try
            {
                Assembly.Load("Grasshopper2");
            }
            catch
            {
                Gh2Available = false;
                return;
            }

            try
            {
                LogInit();
            }
            catch
            {
                // don't crash
            }
        }

        /// <summary>
        /// NoInlining keeps the Rhino reference in its own method, so a failure to resolve Rhino
        /// types is raised at this call, inside Initialize's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogInit()
        {
            Rhino.RhinoApp.WriteLine("Module initialization in " + RuntimeInformation.FrameworkDescription);
        }


        private static void SetupAssemblyResolve()
        {
            // Resolver for dependency assemblies in our "libs" subdirectory.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var missingRef = new AssemblyName(args.Name).Name;
                var assemblyPath = Path.Combine(AppContext.BaseDirectory, "libs", $"{missingRef}.dll");
                // Returning null leaves the reference unresolved, so other handlers or the normal
                // load failure apply.
                return File.Exists(assemblyPath) ? Assembly.LoadFrom(assemblyPath) : null;
            };
        }
    }
}
