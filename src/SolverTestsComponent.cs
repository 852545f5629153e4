/*
 * Grasshopper 2 component that runs the solver unit tests only while its Run input is true. It
 * outputs the passed count, the failed count and a list of result lines. The native library must
 * already be loaded; otherwise the component reports an error and stops.
 */
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Data.Meta;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

namespace RenteTra
{
  /// <summary>
  /// Test component for running G2 solver class unit tests.
  /// </summary>
  [IoId("00000000-fccb-94a2-39f8-3eea78388879")]
  public sealed class SolverTestsComponent : Component
  {
    public SolverTestsComponent() : base(new Nomen("TRfem - Run Solver Tests", "Run unit tests for G2 and G3 solver classes", "TRfem", "Utilities"))
    {
    }

    /// <summary>
    /// Rebuilds the component from an IReader through the base constructor.
    /// </summary>
    public SolverTestsComponent(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
      var run = (Parameter<bool>)inputs.AddBoolean("Run", "R", "Set to true to run the tests");
      // Run defaults to false, so placing the component does not start the tests.
      run.Set(false);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
      outputs.AddInteger("Passed", "P", "Number of tests passed");
      outputs.AddInteger("Failed", "F", "Number of tests failed");
      outputs.AddText("Results", "R", "Detailed test results", Access.Twig);
    }

    protected override void Process(IDataAccess access)
    {
      access.GetItem(0, out bool run);

      // When idle, both counts are set to 0 and one hint line is output, so every output still
      // carries a value.
      if (!run)
      {
        access.AddRemark("Tests", "Set 'Run' to true to execute tests");
        access.SetItem(0, 0);
        access.SetItem(1, 0);
        access.SetTwig(2, new[] { "Tests not run. Set Run=true to execute." });
        return;
      }

      if (!NativeLicense.IsNativeLoaded)
      {
        // Returns without setting any output, so the outputs stay empty.
        access.AddError("Native library", "Cannot run tests: native library not loaded");
        return;
      }

      // RunAll returns the passed count, the failed count and the result lines, which go to
      // outputs 0, 1 and 2.
      var (passed, failed, results) = Tests.SolverTests.RunAll();

      access.SetItem(0, passed);
      access.SetItem(1, failed);
      access.SetTwig(2, results);

      // Any failure raises a warning naming the count; otherwise a remark reports the total
      // passed.
      if (failed > 0)
      {
        access.AddWarning("Test failures", $"{failed} test(s) failed");
      }
      else
      {
        access.AddRemark("All passed", $"All {passed} tests passed");
      }
    }

    protected override IIcon IconInternal => AbstractIcon.FromResource("Ex", typeof(SolverTestsComponent).Assembly);
  }
}
