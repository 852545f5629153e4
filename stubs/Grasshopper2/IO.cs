// Stand-in for the node editor (Grasshopper 2): GrasshopperIO, its in-memory reader and writer.
using Rhino.Runtime;

namespace GrasshopperIO
{
  /// <summary>The fixed identity of a type that the editor stores.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class IoIdAttribute(string id) : Attribute
  {
  }

  /// <summary>A key under which a value is stored.</summary>
  public readonly record struct Name(string Key);

  public interface IWriter
  {
    void CommonObject(Name name, CommonObject value);
    void Storable(Name name, object value);
  }

  public interface IReader
  {
    CommonObject CommonObject(Name name);
    T Storable<T>(Name name);
  }

  /// <summary>
  /// An in-memory store: what a writer puts under a name, a reader gets back; reading a name that
  /// was never written throws.
  /// </summary>
  public sealed class MemoryStore : IWriter, IReader
  {
    readonly Dictionary<string, object> _values = [];

    public void CommonObject(Name name, CommonObject value) => _values[name.Key] = value;
    public void Storable(Name name, object value) => _values[name.Key] = value;
    public CommonObject CommonObject(Name name) => _values[name.Key] as CommonObject;
    public T Storable<T>(Name name) => _values[name.Key] is T t ? t : default;
  }
}
