// Stand-in for the node editor (Grasshopper 2): colours, gradients, fields, angles and extension methods.
using Grasshopper2.Types.Colour;
using GrasshopperIO;
using Rhino.Geometry;

namespace Grasshopper2.Types.Colour
{
  /// <summary>A colour with channels from 0 to 1.</summary>
  public readonly struct Colour(float r, float g, float b, float a = 1f)
  {
    public float R { get; } = r;
    public float G { get; } = g;
    public float B { get; } = b;
    public float A { get; } = a;

    public static Colour FromEto(Eto.Drawing.Color c) => new(c.R, c.G, c.B, c.A);
    public static implicit operator Colour(System.Drawing.Color c) => FromEto(Extensions.ColourExtensionMethods.ToEto(c));

    public Eto.Drawing.Color ToEto() => new(R, G, B, A);
    public System.Drawing.Color ToGdi()
    {
      var c = ToEto();
      return System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);
    }
    public System.Drawing.Color ToSystemDrawing() => ToGdi();
    public Colour WithA(float a) => new(R, G, B, a);
  }

  /// <summary>Colours at increasing parameters; in between, linearly blended.</summary>
  public sealed class Gradient((double t, Colour colour)[] stops)
  {
    (double t, Colour colour)[] _stops = stops;

    public Colour ColourAt(double t)
    {
      if (t <= _stops[0].t) return _stops[0].colour;
      for (int i = 1; i < _stops.Length; i++)
      {
        if (t > _stops[i].t) continue;
        var (t0, c0) = _stops[i - 1];
        var (t1, c1) = _stops[i];
        float f = (float)((t - t0) / (t1 - t0));
        return new Colour(c0.R + f * (c1.R - c0.R), c0.G + f * (c1.G - c0.G), c0.B + f * (c1.B - c0.B), c0.A + f * (c1.A - c0.A));
      }
      return _stops[^1].colour;
    }

    /// <summary>Stretches the stops over [t0, t1].</summary>
    public void Remap(double t0, double t1)
    {
      double s0 = _stops[0].t, s1 = _stops[^1].t;
      _stops = _stops.Select(s => (t0 + (s.t - s0) / (s1 - s0) * (t1 - t0), s.colour)).ToArray();
    }
  }

  public static class StandardGradients
  {
    /// <summary>Black, red, yellow, white over [0, 1]; a new instance each time.</summary>
    public static Gradient Fire => new([(0.0, new Colour(0, 0, 0)), (0.4, new Colour(1, 0, 0)), (0.8, new Colour(1, 1, 0)), (1.0, new Colour(1, 1, 1))]);
  }
}

namespace Grasshopper2.Types.Fields
{
  public enum FieldType { Scalar, Extension }

  public abstract class Field
  {
    public abstract string Name { get; }
    public virtual FieldType Type => FieldType.Scalar;
    public abstract double ScalarAt(Point3d point);
    public abstract void Store(IWriter writer);
  }

  public abstract class ScalarField : Field
  {
  }
}

namespace Grasshopper2.Types.Numeric
{
  public enum AngleKind { Mathematical }

  /// <summary>An angle; Mathematical angles are in radians.</summary>
  public readonly record struct Angle(double Value, AngleKind Kind);
}

namespace Grasshopper2.Extensions
{
  public static class ColourExtensionMethods
  {
    public static Eto.Drawing.Color ToEto(this System.Drawing.Color c) => Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);
  }

  public static class VectorExtensionMethods
  {
    public static Point3d To3d(this Point3f p) => new(p.X, p.Y, p.Z);
  }

  public static class ArrayEx
  {
    public static T[] Create<T>(T value, int count) => Enumerable.Repeat(value, count).ToArray();
  }
}
