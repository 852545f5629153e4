// Stand-in for the node editor (Grasshopper 2): data twigs, pears and their metadata.
using Grasshopper2.Data.Meta;

namespace Grasshopper2.Data
{
  public enum ToArrayMethod { InputTypeHint, No }

  /// <summary>An ordered list of items, each with optional metadata.</summary>
  public sealed class Twig<T>
  {
    public static readonly Twig<T> Empty = new([]);

    public IReadOnlyList<T> Items { get; }
    public IReadOnlyList<MetaData> Metas { get; }

    public Twig(IEnumerable<T> items, IEnumerable<MetaData> metas = null)
    {
      Items = items.ToArray();
      Metas = metas?.ToArray() ?? new MetaData[Items.Count];
    }

    public int ItemCount => Items.Count;
    public IEnumerable<T> NonNullItems => Items.Where(item => item is not null);
    public T[] ToItemArray(ToArrayMethod method = ToArrayMethod.InputTypeHint) => Items.ToArray();
  }

  /// <summary>One item with its metadata.</summary>
  public sealed class Pear<T>
  {
    public T Item { get; }
    public MetaData Meta { get; }

    Pear(T item, MetaData meta) { Item = item; Meta = meta; }

    public static Pear<T> Create(T item, MetaData meta) => new(item, meta);
  }

  public static class Garden
  {
    public static Pear<T> Pear<T>(T item, MetaData meta) => Data.Pear<T>.Create(item, meta);

    public static Twig<T> TwigFromPears<T>(IEnumerable<Pear<T>> pears)
    {
      var list = pears.ToList();
      return new Twig<T>(list.Select(p => p.Item), list.Select(p => p.Meta));
    }
  }
}

namespace Grasshopper2.Data.Meta
{
  /// <summary>A path-like name of a metadata entry.</summary>
  public sealed class MetaName
  {
    public MetaName(params string[] path) { }
  }

  public static class StandardNames
  {
    public static class Display
    {
      public static readonly MetaName Colour = new("Display", "Colour");
    }
  }

  /// <summary>Named values attached to an item.</summary>
  public sealed class MetaData
  {
    readonly Dictionary<MetaName, object> _entries = [];

    public MetaData(params (MetaName name, object value)[] entries)
    {
      foreach (var (name, value) in entries)
        _entries[name] = value;
    }

    public static MetaData operator +(MetaData a, MetaData b) =>
      new([.. a._entries.Select(e => (e.Key, e.Value)), .. b._entries.Select(e => (e.Key, e.Value))]);
  }
}
