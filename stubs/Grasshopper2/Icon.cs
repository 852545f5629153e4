// Stand-in for the node editor (Grasshopper 2): icons. There is no renderer here: icons are
// built as the host would build them, and drawing them does nothing.
using System.Reflection;
using Eto.Drawing;

namespace Grasshopper2.UI.Icon
{
  public enum IconType { Bitmap, Svg, Vector }

  public interface IIcon
  {
  }

  /// <summary>Where an icon is drawn; the stand-in has no canvas.</summary>
  public sealed class IconContext
  {
  }

  public abstract class AbstractIcon : IIcon
  {
    protected AbstractIcon(IconType type) { }

    public void Draw(IconContext context) => DrawInternal(context);
    protected abstract void DrawInternal(IconContext context);

    public static IIcon FromBitmap(params Bitmap[] bitmaps) => new BitmapIcon(bitmaps);

    /// <summary>The first embedded resource whose name contains resourceName, as a bitmap icon.</summary>
    public static IIcon FromResource(string resourceName, Assembly assembly)
    {
      var key = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Contains(resourceName, StringComparison.OrdinalIgnoreCase))
        ?? throw new System.Resources.MissingManifestResourceException($"No embedded resource named like '{resourceName}'.");
      using var stream = assembly.GetManifestResourceStream(key);
      return FromBitmap(new Bitmap(stream));
    }

    sealed class BitmapIcon(Bitmap[] bitmaps) : AbstractIcon(IconType.Bitmap)
    {
      protected override void DrawInternal(IconContext context) { }
    }
  }
}

namespace Grasshopper2.UI.Icon.Vector
{
  public enum SpecialColour { Empty, Fill, Edge, Text }
  public enum FillEdgeOrder { FillThenEdge }

  /// <summary>A colour, literal or special (filled in by the theme when drawn; black here).</summary>
  public sealed class Kel
  {
    public Color Value { get; }

    Kel(Color value) { Value = value; }

    public static Kel Make(Color colour) => new(colour);
    public static Kel Make(SpecialColour colour) => new(Colors.Black);
  }

  /// <summary>A length in icon units.</summary>
  public readonly struct Nem
  {
    public static explicit operator Nem(float value) => new();
  }

  public sealed class Fill
  {
    public static Fill Make(Kel colour) => new();
  }

  public sealed class Edge
  {
    public static Edge Make(Kel colour, Nem width) => new();
  }

  public readonly record struct LineF(PointF Start, PointF End);
  public readonly record struct BezierF(PointF Start, PointF Control1, PointF Control2, PointF End);

  public interface IShape
  {
  }

  public sealed class Lin : IShape
  {
    public static Lin Make(LineF line) => new();
  }

  public sealed class Bow : IShape
  {
    public static Bow Make(BezierF bezier) => new();
  }

  /// <summary>A sequence of segments drawn as one curve.</summary>
  public sealed class Que : IShape
  {
    public Que(IShape[] segments) { }
  }

  /// <summary>Takes a vector icon's drawing instructions; with no renderer it keeps none.</summary>
  public sealed class Builder
  {
    public Builder(int width, int height) { }

    public IDisposable WithOrder(FillEdgeOrder order) => new Scope();
    public IDisposable WithFill(Fill fill) => new Scope();
    public IDisposable WithEdge(Edge edge) => new Scope();

    public void Box(float x0, float y0, float x1, float y1) { }
    public void Circle(float cx, float cy, float r) { }
    public void Ellipse(float cx, float cy, float rx, float ry) { }
    public void Line(float x0, float y0, float x1, float y1) { }
    public void Polyline(PointF[] points) { }
    public void Curve(Que curve) { }

    sealed class Scope : IDisposable
    {
      public void Dispose() { }
    }
  }

  public sealed class VectorIcon : AbstractIcon
  {
    public VectorIcon(Builder builder) : base(IconType.Vector) { }

    protected override void DrawInternal(IconContext context) { }
  }
}
