/*
 * Rhino plugin entry point. On load it either warns that Grasshopper 2 is unavailable, or prints a
 * welcome message and the assembly location on the command line.
 */
using Rhino;
using Rhino.PlugIns;
using System.Reflection;
using Grasshopper2.Framework;
using System.Threading.Tasks;
using Rhino.UI;

namespace RenteTra
{
  public sealed class TRfem : PlugIn
  {
    public TRfem()
    {
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // Load reports Success even without Grasshopper 2, so Rhino keeps the plugin loaded and
      // shows only the warning.
      if (!Init.Gh2Available)
      {
        try
        {
          Dialogs.ShowMessage(
            Init.Gh2MissingMessage,
            "TRfem: Grasshopper 2 Required",
            ShowMessageButton.OK,
            ShowMessageIcon.Warning);
        }
        catch
        {
          // Dialogs may not be usable during PlugIn load
          RhinoApp.WriteLine("TRfem: " + Init.Gh2MissingMessage);
        }

        return LoadReturnCode.Success;
      }

      // Write the welcome text from a background task
      Task.Run(() =>
      {
        // OnLoad returns without waiting for this task, so the text can appear after later startup
        // output. Any exception inside the task is discarded.
        try
        {
          RhinoApp.WriteLine("Welcome to TRfem!");
          RhinoApp.WriteLine("TRfem is a Grasshopper 2 plugin.");
          Assembly asm = Assembly.GetAssembly(typeof(TRfem));
          if (asm != null)
            RhinoApp.WriteLine("Plugin loaded from " + asm.Location);

          RhinoApp.WriteLine("For further information and bug reports: support@vendor.example");
          RhinoApp.WriteLine("and https://vendor.example/trfem");
        }
        catch
        {
          // Background thread - suppress errors
        }
      });
      return LoadReturnCode.Success;
    }
  }
}
