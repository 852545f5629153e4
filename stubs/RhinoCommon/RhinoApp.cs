// Part of the stand-in for the CAD host's API (RhinoCommon): the application and its document.
namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The host's command line is standard output here.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    /// <summary>The document the host passes to commands.</summary>
    public class RhinoDoc
    {
    }
}
