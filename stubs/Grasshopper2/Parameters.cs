// Stand-in for the node editor (Grasshopper 2): parameters, their data and phases, and pins.
using Grasshopper2.Data;
using Grasshopper2.Doc;

namespace Grasshopper2.Parameters
{
  public enum Access { Item, List, Twig }
  public enum Requirement { Required, Optional }

  public interface IParameter : IDocumentObject
  {
    string Name { get; }
    Requirement Requirement { get; }
    IReadOnlyList<object> Values { get; }
    bool HasData { get; }
    new Phase Phase { get; set; }
    void SetValues(IEnumerable<object> values, IEnumerable<Data.Meta.MetaData> metas = null);
  }

  /// <summary>
  /// A component input or output holding a twig of T. Setting data expires it; the host marks it
  /// completed after a solution.
  /// </summary>
  public sealed class Parameter<T>(string name, string nickName, string description, Access access, Requirement requirement) : IParameter
  {
    public string Name { get; } = name;
    public Requirement Requirement { get; } = requirement;
    public Phase Phase { get; set; } = Phase.Blank;
    public Twig<T> Data { get; private set; } = Twig<T>.Empty;

    /// <summary>True once data was set, even an empty list.</summary>
    public bool HasData { get; private set; }

    public IReadOnlyList<T> Items => Data.Items;
    public IReadOnlyList<object> Values => Data.Items.Cast<object>().ToArray();

    public Parameter<T> Set(T value) => Set([value]);

    public Parameter<T> Set(IEnumerable<T> values)
    {
      Data = new Twig<T>(values);
      HasData = true;
      Phase = Phase.Expired;
      return this;
    }

    public void SetValues(IEnumerable<object> values, IEnumerable<Data.Meta.MetaData> metas = null)
    {
      Data = new Twig<T>(values.Select(v => Conversion.To<T>(v)), metas);
      HasData = true;
      Phase = Phase.Expired;
    }
  }

  /// <summary>How the host converts data between parameter types.</summary>
  public static class Conversion
  {
    public static T To<T>(object value) => (T)To(value, typeof(T));

    public static object To(object value, Type type)
    {
      if (value is null || type.IsInstanceOfType(value)) return value;
      if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt32(value));
      var op = type.GetMethods().Concat(value.GetType().GetMethods())
        .FirstOrDefault(m => m.IsStatic && m.Name is "op_Implicit" or "op_Explicit" && m.ReturnType == type
          && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
      if (op != null) return op.Invoke(null, [value]);
      var ctor = type.GetConstructor([value.GetType()]);
      if (ctor != null) return ctor.Invoke([value]);
      return Convert.ChangeType(value, type);
    }
  }
}

namespace Grasshopper2.Parameters.Standard
{
  /// <summary>The pin for a display gradient; unset, it gives a standard gradient.</summary>
  public static class DisplayGradientPin
  {
    public static readonly Guid Id = new("6f1c2a0e-6a4e-4d59-9b1e-0d7c3f2b9a11");
  }

  /// <summary>The pin for the absolute tolerance; unset, it gives the document's.</summary>
  public static class AbsoluteTolerancePin
  {
    public static readonly Guid Id = new("2b9d4e7a-58c3-4f0e-8a6d-91e5c7b3d402");
  }
}
