// Stand-in for the node editor (Grasshopper 2): icons. There is no renderer here: icons are
// built as the host would build them, and drawing them does nothing.
using System.Reflection;
using Eto.Drawing;

namespace Grasshopper2.UI.Icon
{
  public enum IconType { Bitmap, Svg, Vector }

  public interface IIcon
  {
    IconType Type { get; }
    void Draw(IconContext context);
  }

  /// <summary>Where an icon is drawn; the stand-in has no canvas.</summary>
  public sealed class IconContext
  {
  }

  public abstract class AbstractIcon(IconType type) : IIcon
  {
    public IconType Type { get; } = type;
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
  public enum FillEdgeOrder { FillThenEdge, EdgeThenFill }

  /// <summary>A colour, literal or special (filled in by the theme when drawn).</summary>
  public sealed class Kel
  {
    public Color Value { get; }
    public SpecialColour Special { get; }

    Kel(Color value, SpecialColour special) { Value = value; Special = special; }

    public static Kel Make(Color colour) => new(colour, SpecialColour.Empty);
    public static Kel Make(SpecialColour colour) => new(Colors.Black, colour);
  }

  /// <summary>A length in icon units.</summary>
  public readonly struct Nem(float value)
  {
    public float Value { get; } = value;
    public static explicit operator Nem(float value) => new(value);
  }

  public sealed class Fill
  {
    public Kel Colour { get; private init; }
    public static Fill Make(Kel colour) => new() { Colour = colour };
  }

  public sealed class Edge
  {
    public Kel Colour { get; private init; }
    public Nem Width { get; private init; }
    public static Edge Make(Kel colour, Nem width) => new() { Colour = colour, Width = width };
  }

  public readonly record struct LineF(PointF Start, PointF End);
  public readonly record struct BezierF(PointF Start, PointF Control1, PointF Control2, PointF End);

  public interface IShape
  {
  }

  public sealed class Lin : IShape
  {
    public LineF Line { get; private init; }
    public static Lin Make(LineF line) => new() { Line = line };
  }

  public sealed class Bow : IShape
  {
    public BezierF Bezier { get; private init; }
    public static Bow Make(BezierF bezier) => new() { Bezier = bezier };
  }

  /// <summary>A sequence of segments drawn as one curve.</summary>
  public sealed class Que(IShape[] segments) : IShape
  {
    public IShape[] Segments { get; } = segments;
  }

  /// <summary>Records drawing instructions with the current order, fill and edge.</summary>
  public sealed class Builder(int width, int height)
  {
    public int Width { get; } = width;
    public int Height { get; } = height;
    public List<(object shape, FillEdgeOrder order, Fill fill, Edge edge)> Instructions { get; } = [];

    FillEdgeOrder _order;
    Fill _fill;
    Edge _edge;

    public IDisposable WithOrder(FillEdgeOrder order) { var old = _order; _order = order; return new Restore(() => _order = old); }
    public IDisposable WithFill(Fill fill) { var old = _fill; _fill = fill; return new Restore(() => _fill = old); }
    public IDisposable WithEdge(Edge edge) { var old = _edge; _edge = edge; return new Restore(() => _edge = old); }

    public void Box(float x0, float y0, float x1, float y1) => Add(new RectangleF(x0, y0, x1 - x0, y1 - y0));
    public void Circle(float cx, float cy, float r) => Ellipse(cx, cy, r, r);
    public void Ellipse(float cx, float cy, float rx, float ry) => Add(new RectangleF(cx - rx, cy - ry, 2 * rx, 2 * ry));
    public void Line(float x0, float y0, float x1, float y1) => Add(Lin.Make(new LineF(new PointF(x0, y0), new PointF(x1, y1))));
    public void Polyline(PointF[] points) => Add(points);
    public void Curve(Que curve) => Add(curve);

    void Add(object shape) => Instructions.Add((shape, _order, _fill, _edge));

    sealed class Restore(Action undo) : IDisposable
    {
      public void Dispose() => undo();
    }
  }

  public sealed class VectorIcon(Builder builder) : AbstractIcon(IconType.Vector)
  {
    public Builder Builder { get; } = builder;
    protected override void DrawInternal(IconContext context) { }
  }
}
