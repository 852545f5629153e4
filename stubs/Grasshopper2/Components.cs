// Stand-in for the node editor (Grasshopper 2): components and the host's part of a solution.
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Types.Colour;
using Grasshopper2.Types.Fields;
using Grasshopper2.Types.Numeric;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;

namespace Grasshopper2.Components
{
  public enum Rank { Normal, Primary, Secondary, Quinary, Obscure, Advanced, Params, EsotericTools }

  public enum MessageLevel { Remark, Warning, Error }

  public readonly record struct RuntimeMessage(MessageLevel Level, string Title, string Text);

  /// <summary>A component that declares parameters and pins.</summary>
  public interface IPinCushion
  {
  }

  public sealed class ParameterCollection
  {
    internal readonly List<IParameter> Inputs = [];
    internal readonly List<IParameter> Outputs = [];

    public int InputCount => Inputs.Count;
    public IParameter Input(int index) => Inputs[index];
    public IParameter Output(int index) => Outputs[index];
    public Parameter<T> Input<T>(int index) => (Parameter<T>)Inputs[index];
    public Parameter<T> Output<T>(int index) => (Parameter<T>)Outputs[index];
  }

  public abstract class ParameterAdder(List<IParameter> list)
  {
    protected Parameter<T> Add<T>(string name, string nickName, string description, Access access, Requirement requirement = Requirement.Required)
    {
      var p = new Parameter<T>(name, nickName, description, access, requirement);
      list.Add(p);
      return p;
    }

    public Parameter<Mesh> AddMesh(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Mesh>(name, nickName, description, access, requirement);
    public Parameter<double> AddNumber(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<double>(name, nickName, description, access, requirement);
    public Parameter<int> AddInteger(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<int>(name, nickName, description, access, requirement);
    public Parameter<Point3d> AddPoint(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Point3d>(name, nickName, description, access, requirement);
    public Parameter<MeshFace> AddMeshFacet(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<MeshFace>(name, nickName, description, access, requirement);
    public Parameter<string> AddText(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<string>(name, nickName, description, access, requirement);
    public Parameter<Colour> AddColour(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Colour>(name, nickName, description, access, requirement);
    public Parameter<Field> AddField(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Field>(name, nickName, description, access, requirement);
    public Parameter<Line> AddLine(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Line>(name, nickName, description, access, requirement);
  }

  public sealed class InputAdder(List<IParameter> list) : ParameterAdder(list)
  {
    public Parameter<bool> AddBoolean(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<bool>(name, nickName, description, access, requirement);
    public Parameter<Interval> AddInterval(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Interval>(name, nickName, description, access, requirement);
    public Parameter<Box> AddBox(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Box>(name, nickName, description, access, requirement);
    public Parameter<Curve> AddCurve(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Curve>(name, nickName, description, access, requirement);
    public Parameter<Polyline> AddPolyline(string name, string nickName, string description, Access access = Access.Item, Requirement requirement = Requirement.Required) => Add<Polyline>(name, nickName, description, access, requirement);

    /// <summary>Enum inputs store the enum's int values; the default value is their data until set.</summary>
    public Parameter<int> AddEnum<T>(string name, string nickName, string description, T defaultValue, Access access = Access.Item) where T : Enum =>
      Add<int>(name, nickName, description, access).Set(Convert.ToInt32(defaultValue));
  }

  public sealed class OutputAdder(List<IParameter> list) : ParameterAdder(list)
  {
    public Parameter<Angle> AddAngle(string name, string nickName, string description, Access access = Access.List) => Add<Angle>(name, nickName, description, access);
    public Parameter<TextDot> AddDot(string name, string nickName, string description, Access access = Access.Item) => Add<TextDot>(name, nickName, description, access);
    public Parameter<T> AddEnum<T>(string name, string nickName, string description, Access access = Access.Item) where T : Enum => Add<T>(name, nickName, description, access);
  }

  /// <summary>What Process reads its inputs from and writes its outputs and messages to.</summary>
  public interface IDataAccess
  {
    Solution Solution { get; }
    int CountIn { get; }
    string NameIn(int index);
    bool GetItem<T>(int index, out T value);
    bool GetItem<T>(Guid pin, out T value);
    bool GetTwig<T>(int index, out Twig<T> twig);
    bool GetPear<T>(int index, out Pear<T> pear);
    bool GetTolerance(out double tolerance);
    void SetItem<T>(int index, T value);
    void SetTwig<T>(int index, IEnumerable<T> values);
    void SetTwig<T>(int index, Twig<T> values);
    void AddError(string title, string text);
    void AddWarning(string title, string text);
    void AddRemark(string title, string text);
  }

  public abstract class Component
  {
    /// <summary>The document's absolute tolerance, in model units.</summary>
    public const double DocumentTolerance = 0.001;

    readonly List<RuntimeMessage> _messages = [];

    public Nomen Nomen { get; }
    public ParameterCollection Parameters { get; } = new();
    public string Label { get; set; }
    public IReadOnlyList<RuntimeMessage> Messages => _messages;

    /// <summary>Pin values the user has set, by pin id.</summary>
    public Dictionary<Guid, object> Pins { get; } = [];

    // Preferred when a derived class passes a target-typed new(...) for its nomen.
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    protected Component(Nomen nomen)
    {
      Nomen = nomen;
      AddInputs(new InputAdder(Parameters.Inputs));
      AddOutputs(new OutputAdder(Parameters.Outputs));
    }

    /// <summary>A component read back from a file; this stand-in stores no name for it.</summary>
    protected Component(IReader reader) : this(new Nomen(string.Empty, string.Empty))
    {
    }

    protected virtual IIcon IconInternal => null;

    protected abstract void AddInputs(InputAdder inputs);
    protected abstract void AddOutputs(OutputAdder outputs);
    protected virtual void BeforeProcess(Solution solution) { }
    protected abstract void Process(IDataAccess access);

    /// <summary>
    /// The host's part of one solution: clears outputs and messages, skips the component with a
    /// warning when a required input was never given data (an empty list is data), else calls BeforeProcess and Process once
    /// (an exception becomes an error message); afterwards every parameter is completed.
    /// </summary>
    public void Solve(Solution solution = null)
    {
      solution ??= new Solution();
      _messages.Clear();
      foreach (var output in Parameters.Outputs)
        output.SetValues([]);
      var missing = Parameters.Inputs.Where(p => p.Requirement == Requirement.Required && !p.HasData).ToList();
      foreach (var p in missing)
        _messages.Add(new(MessageLevel.Warning, "Missing input", $"Input parameter {p.Name} failed to collect data."));
      if (missing.Count == 0)
      {
        try
        {
          BeforeProcess(solution);
          // In this stub the host calls Process only once per solution, and GetItem reads only the
          // first value of an input. Grasshopper instead runs a component once for each item,
          // matching the items of item-access inputs.
          Process(new DataAccess(this, solution));
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
          _messages.Add(new(MessageLevel.Error, e.GetType().Name, e.Message));
        }
      }
      foreach (var p in Parameters.Inputs.Concat(Parameters.Outputs))
        p.Phase = Phase.Completed;
    }

    sealed class DataAccess(Component owner, Solution solution) : IDataAccess
    {
      public Solution Solution { get; } = solution;
      public int CountIn => owner.Parameters.InputCount;
      public string NameIn(int index) => owner.Parameters.Input(index).Name;

      public bool GetItem<T>(int index, out T value)
      {
        var values = owner.Parameters.Input(index).Values;
        value = values.Count > 0 ? Conversion.To<T>(values[0]) : default;
        return values.Count > 0;
      }

      public bool GetItem<T>(Guid pin, out T value)
      {
        object v = owner.Pins.GetValueOrDefault(pin);
        if (v == null && pin == DisplayGradientPin.Id) v = StandardGradients.Fire;
        // This stub falls back to the fixed DocumentTolerance of 0.001. The host instead reads the
        // absolute tolerance of the active Rhino document.
        if (v == null && pin == AbsoluteTolerancePin.Id) v = DocumentTolerance;
        value = v is null ? default : Conversion.To<T>(v);
        return v != null;
      }

      public bool GetTwig<T>(int index, out Twig<T> twig)
      {
        var values = owner.Parameters.Input(index).Values;
        twig = new Twig<T>(values.Select(Conversion.To<T>));
        return values.Count > 0;
      }

      public bool GetPear<T>(int index, out Pear<T> pear)
      {
        GetItem(index, out T item);
        // This stub pairs the item with null metadata. In Grasshopper 2, a pear carries the
        // metadata stored with its item in the twig.
        pear = Pear<T>.Create(item, null);
        return item is not null;
      }

      public bool GetTolerance(out double tolerance) => GetItem(AbsoluteTolerancePin.Id, out tolerance);

      public void SetItem<T>(int index, T value) => owner.Parameters.Output(index).SetValues([value]);
      public void SetTwig<T>(int index, IEnumerable<T> values) => owner.Parameters.Output(index).SetValues(values.Cast<object>());
      public void SetTwig<T>(int index, Twig<T> values) => owner.Parameters.Output(index).SetValues(values.Items.Cast<object>(), values.Metas);

      public void AddError(string title, string text) => owner._messages.Add(new(MessageLevel.Error, title, text));
      public void AddWarning(string title, string text) => owner._messages.Add(new(MessageLevel.Warning, title, text));
      public void AddRemark(string title, string text) => owner._messages.Add(new(MessageLevel.Remark, title, text));
    }
  }
}
