// Stand-in for the node editor (Grasshopper 2): names, ranks and enum attributes of the UI.
using Grasshopper2.Components;

namespace Grasshopper2.UI
{
  /// <summary>The name, description and place in the toolbar of a component or plug-in.</summary>
  public sealed class Nomen(string name, string info, string chapter = null, string section = null,
    int? group = null, Rank rank = Rank.Normal, string keywords = null)
  {
    public string Name { get; } = name;
    public string Section { get; } = section;
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class UiNameAttribute(string name) : Attribute { }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class UiInfoAttribute(string info) : Attribute { }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class UiTintAttribute(string tint) : Attribute { }
}

namespace Grasshopper2.UI.Miscellaneous
{
  public static class IconFamilyGenerator
  {
    /// <summary>A blank square bitmap of the given size (the family pattern is not drawn here).</summary>
    public static Eto.Drawing.Bitmap GenerateIcon(int family, int size) =>
      new(size, size, Eto.Drawing.PixelFormat.Format32bppRgba);
  }
}
