/*
 * Turns an SVG document into a VectorIcon and draws it; the SVG comes from an embedded resource or
 * is passed in as text. FromXml sizes the canvas from the root element. ProcessChildren then walks
 * the elements depth-first, carrying a Pres value that ApplyPresentation updates for each element
 * and passes down to its children. Each shape emitter reads its numeric attributes with F and
 * gives Emit a draw callback, and Emit scopes the fill and edge on the Builder around that
 * callback. Path data is split into tokens, read by a command state machine, and divided into one
 * curve per subpath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Eto.Drawing;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.Icon.Vector;

namespace RenteTra
{
  /// <summary>
  /// Small SVG -> VectorIcon translator for icons stored as embedded resources.
  ///
  /// Supported subset: rect, circle, ellipse, line, polyline, polygon, path (M L H V C
  /// S Q T A Z, absolute and relative, arcs approximated by a straight chord),
  /// presentation attributes fill / stroke / stroke-width with fill-opacity and
  /// stroke-opacity. Inline style="fill:#fff;..." declarations are read as well and
  /// take precedence over attributes.
  /// Anything else (text, filters, clip-path) is skipped; a valid
  /// empty icon is returned if the document contains nothing supported.
  /// </summary>
  public sealed class SvgIcon : AbstractIcon
  {
    /// <summary>
    /// A paint value starting with either prefix, in any case, names a SpecialColour after the
    /// colon instead of a literal colour; ParsePaint resolves it.
    /// </summary>
    const string SpecialPrefixShort = "gh:";
    const string SpecialPrefixLong = "gh-special:";

    /// <summary>
    /// Stays null when the resource is missing or cannot be read or parsed; DrawInternal then draws
    /// nothing.
    /// </summary>
    readonly VectorIcon _inner;

    // Uses the first embedded resource whose name contains baseResourceName.
    public SvgIcon(string baseResourceName) : base(IconType.Svg)
    {
      // Every exception from the lookup, the reading or FromXml is swallowed, including malformed
      // XML, empty content and a path that runs out of tokens, so constructing the icon never
      // throws.
      try
      {
        var asm = typeof(Trinf).Assembly;
        // The test is a case-insensitive substring match, so a short name can match a longer
        // resource name; the first match in manifest order is used.
        var key = asm.GetManifestResourceNames()
          .FirstOrDefault(n => n.IndexOf(baseResourceName, StringComparison.OrdinalIgnoreCase) >= 0);

        if (key == null)
          return;

        string svg;
        using (var stream = asm.GetManifestResourceStream(key))
        {
          if (stream == null)
            return;

          using (var reader = new StreamReader(stream))
            svg = reader.ReadToEnd();
        }

        _inner = FromXml(svg);
      }
      catch
      {
        _inner = null;
      }
    }

    protected override void DrawInternal(IconContext context) => _inner?.Draw(context);

    /// <summary>
    /// Throws ArgumentException for blank text or a missing root, and XDocument.Parse throws on
    /// malformed XML. Unsupported elements are ignored, so a valid SVG with no supported shapes
    /// gives an empty icon of the parsed size.
    /// </summary>
    public static VectorIcon FromXml(string svg)
    {
      if (string.IsNullOrWhiteSpace(svg))
        throw new ArgumentException("SVG content is empty.", nameof(svg));

      XDocument doc = XDocument.Parse(svg);
      XElement? root = doc.Root;
      if (root == null)
        throw new ArgumentException("SVG document has no root element.", nameof(svg));

      ReadSize(root, out int width, out int height);

      var builder = new Builder(width, height);
      // Styling on the root element itself is not read; the children start from Pres.Default.
      var inherited = Pres.Default;
      ProcessChildren(root, builder, inherited);

      return new VectorIcon(builder);
    }

    #region Traversal

    /// <summary>
    /// Visits direct children only, and groups recurse with their own presentation so that nested
    /// shapes inherit it. Pres is a struct passed by value, so an element's changes never reach its
    /// siblings or its parent.
    /// </summary>
    static void ProcessChildren(XElement parent, Builder b, Pres inherited)
    {
      foreach (XElement el in parent.Elements())
      {
        Pres p = ApplyPresentation(el, inherited);
        switch (el.Name.LocalName)
        {
          case "g": ProcessChildren(el, b, p); break;
          case "rect": EmitRect(el, b, p); break;
          case "circle": EmitCircle(el, b, p); break;
          case "ellipse": EmitEllipse(el, b, p); break;
          case "line": EmitLine(el, b, p); break;
          case "polyline": EmitPoly(el, b, p, close: false); break;
          case "polygon": EmitPoly(el, b, p, close: true); break;
          case "path": EmitPath(el, b, p); break;
          // These names, and any name not listed, produce no output, and their children are not
          // visited.
          case "metadata": break;
          case "title": break;
          case "style": break;
        }
      }
    }

    static void EmitRect(XElement el, Builder b, Pres p)
    {
      float x = F(el, "x", 0), y = F(el, "y", 0), w = F(el, "width", 0), h = F(el, "height", 0);
      // Missing or unparsable attributes default to 0, so a rect without a positive width and
      // height draws nothing.
      if (w <= 0 || h <= 0)
        return;

      Emit(b, p, fill: true, () => b.Box(x, y, x + w, y + h));
    }

    static void EmitCircle(XElement el, Builder b, Pres p)
    {
      float cx = F(el, "cx", 0), cy = F(el, "cy", 0), r = F(el, "r", 0);
      if (r <= 0)
        return;

      Emit(b, p, fill: true, () => b.Circle(cx, cy, r));
    }

    static void EmitEllipse(XElement el, Builder b, Pres p)
    {
      float cx = F(el, "cx", 0), cy = F(el, "cy", 0), rx = F(el, "rx", 0), ry = F(el, "ry", 0);
      if (rx <= 0 || ry <= 0)
        return;

      Emit(b, p, fill: true, () => b.Ellipse(cx, cy, rx, ry));
    }

    static void EmitLine(XElement el, Builder b, Pres p)
    {
      float x1 = F(el, "x1", 0), y1 = F(el, "y1", 0), x2 = F(el, "x2", 0), y2 = F(el, "y2", 0);
      // Lines are passed fill false. With the default presentation, which has no stroke, a line
      // draws nothing unless stroke is set on it or on an ancestor.
      Emit(b, p, fill: false, () => b.Line(x1, y1, x2, y2));
    }

    static void EmitPoly(XElement el, Builder b, Pres p, bool close)
    {
      var pts = ParsePoints((string?)el.Attribute("points"));
      // Fewer than two points draws nothing. For a polygon the first point is appended again, so a
      // 3-point triangle becomes a closed 4-point polyline.
      if (pts.Count < 2)
        return;

      if (close)
        pts.Add(pts[0]);

      // A polyline draws only its stroke; a polygon may also fill.
      Emit(b, p, fill: close, () => b.Polyline(pts.ToArray()));
    }

    static void EmitPath(XElement el, Builder b, Pres p)
    {
      List<List<IShape>> subpaths = ParsePathData((string?)el.Attribute("d"));
      if (subpaths.Count == 0)
        return;

      // All subpaths share one fill and edge scope. Each becomes its own curve, so a counter
      // inside an outer shape stays a separate closed curve.
      Emit(b, p, fill: true, () =>
      {
        foreach (List<IShape> segs in subpaths)
          if (segs.Count > 0)
            b.Curve(new Que(segs.ToArray()));
      });
    }
    #endregion

    #region Emit and presentation

    // Presentation attributes can be inline (style="fill:#fff;..."): inline wins.
    static string? Attr(string key, XElement el, Dictionary<string, string> style) =>
      style.TryGetValue(key, out string? v) ? v : (string?)el.Attribute(key);

    /// <summary>
    /// Takes the inherited presentation by value and returns the updated copy. A value of none
    /// switches fill or stroke off but keeps the stored colour, and a later fill-opacity or
    /// stroke-opacity is then ignored because HasFill or HasStroke is false.
    /// </summary>
    static Pres ApplyPresentation(XElement el, Pres p)
    {
      var style = ParseStyle((string?)el.Attribute("style"));

      string? fill = Attr("fill", el, style);
      // This local starts from the inherited flag and changes only if the element sets its own
      // fill; the opacity step below reads it.
      bool fillIsSpecial = p.FillIsSpecial;
      if (fill != null)
      {
        fill = fill.Trim();
        if (IsNone(fill))
          p.HasFill = false;
        else
        {
          p.FillIsSpecial = fillIsSpecial = IsSpecialPaint(fill);
          p.Fill = ParsePaint(fill);
          p.HasFill = true;
        }
      }

      string? stroke = Attr("stroke", el, style);
      bool strokeIsSpecial = p.StrokeIsSpecial;
      if (stroke != null)
      {
        stroke = stroke.Trim();
        if (IsNone(stroke))
          p.HasStroke = false;
        else
        {
          p.StrokeIsSpecial = strokeIsSpecial = IsSpecialPaint(stroke);
          p.Stroke = ParsePaint(stroke);
          p.HasStroke = true;
        }
      }

      string? sw = Attr("stroke-width", el, style);
      // A stroke-width that does not start with a number keeps the inherited width; units are
      // dropped, so 2px gives 2.
      if (sw != null && TryParseLength(sw, out float v))
        p.StrokeWidth = v;

      // fill-opacity / stroke-opacity, folded into the paint alpha. Special paints
      // (currentColor etc.) carry no literal colour, so they are left untouched.
      string? fo = Attr("fill-opacity", el, style);
      if (fo != null && p.HasFill && !fillIsSpecial && TryParseLength(fo, out float foo))
        p.Fill = Kel.Make(new Color(p.Fill!.Value, p.Fill.Value.A * Clamp01(foo)));

      string? so = Attr("stroke-opacity", el, style);
      if (so != null && p.HasStroke && !strokeIsSpecial && TryParseLength(so, out float soo))
        p.Stroke = Kel.Make(new Color(p.Stroke!.Value, p.Stroke.Value.A * Clamp01(soo)));

      return p;
    }

    static void Emit(Builder b, Pres p, bool fill, Action draw)
    {
      // A fill is used only when the shape kind allows it and HasFill is set. The edge depends
      // only on HasStroke, with StrokeWidth cast to Nem.
      Fill? f = fill && p.HasFill ? Fill.Make(p.Fill!) : null;
      Edge? e = p.HasStroke ? Edge.Make(p.Stroke!, (Nem)p.StrokeWidth) : null;

      // The three disposable scopes cover only the draw callback, and the fill is drawn before the
      // edge.
      using (b.WithOrder(FillEdgeOrder.FillThenEdge))
      using (b.WithFill(f))
      using (b.WithEdge(e))
        draw();
    }

    /// <summary>
    /// Holds the effective styling for one element. Fill and Stroke keep their last colour even
    /// while switched off, and HasFill and HasStroke decide whether that colour is used.
    /// </summary>
    struct Pres
    {
      public Kel? Fill;
      public bool HasFill;
      public Kel? Stroke;
      public bool HasStroke;
      public float StrokeWidth;
      public bool FillIsSpecial, StrokeIsSpecial;

      /// <summary>
      /// Returns a new value on each read. Unstyled shapes fill with the special fill colour,
      /// marked special so that opacity does not change it, and the stroke starts off with width 1.
      /// </summary>
      public static Pres Default =>
        new Pres { Fill = Kel.Make(SpecialColour.Fill), HasFill = true, FillIsSpecial = true, Stroke = Kel.Make(Colors.Black), HasStroke = false, StrokeWidth = 1f };
    }
    #endregion

    #region Path data

    // M m L l H h V v C c S s Q q T t A a Z z, plus numbers
    static readonly Regex PathToken = new Regex(@"[MmLlHhVvCcSsQqTtAaZz]|[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?",
      RegexOptions.Compiled);

    // Returns one shape list per subpath (each starting with M / m), so a path
    // counter (the gap in an 'o') is not rendered incorrectly.
    static List<List<IShape>> ParsePathData(string? d)
    {
      // A null or blank d yields no subpaths, so EmitPath draws nothing.
      var subpaths = new List<List<IShape>>();
      if (string.IsNullOrWhiteSpace(d))
        return subpaths;

      // Letters and numbers are split even without separators: M10-5.5.5 becomes M, 10, -5.5 and
      // .5.
      var tokens = new List<string>();
      foreach (Match m in PathToken.Matches(d))
        tokens.Add(m.Value);

      // i indexes the tokens, cur is the pen position, and start is the first point of the current
      // subpath, used by Z. The last cubic and quadratic control points are kept so that S and T
      // can reflect them.
      int i = 0;
      char command = '\0', prevCommand = '\0';
      PointF cur = new PointF(0, 0), start = new PointF(0, 0);
      PointF prevCubicCtrl = new PointF(0, 0), prevQuadCtrl = new PointF(0, 0);
      var segs = new List<IShape>();

      // Moves the collected segments into the result and starts a new list. An empty list is not
      // added, so consecutive M commands create no empty subpaths.
      void nextSubpath()
      {
        if (segs.Count > 0)
        {
          subpaths.Add(segs);
          segs = new List<IShape>();
        }
      }

      // Parses the next token as an invariant-culture float and advances i. It throws on a letter
      // or past the end; when called from the constructor, that exception is caught there.
      float num() => float.Parse(tokens[i++], NumberStyles.Float, CultureInfo.InvariantCulture);
      // An arc flag is a single 0 or 1, so a token such as "011" holds both flags and the next number.
      void flag() { if (tokens[i].Length > 1 && tokens[i][0] is '0' or '1') tokens[i] = tokens[i].Substring(1); else num(); }
      // True while the next token is a number, so each case reads another coordinate group only
      // when one is present.
      bool more() => i < tokens.Count && !(tokens[i].Length == 1 && char.IsLetter(tokens[i][0]));

      while (i < tokens.Count)
      {
        string t = tokens[i];
        // A letter sets the command. A bare number reuses the previous command, which is how L 1 1
        // 2 2 draws two lines.
        if (t.Length == 1 && char.IsLetter(t[0]))
        {
          command = t[0];
          i++;
        }
        else if (command is '\0' or 'Z' or 'z')
        {
          i++; // no leading command, or a number after Z that starts no command: skip
          continue;
        }

        // Lower-case commands are relative: their coordinates are added to cur.
        bool rel = char.IsLower(command);
        switch (char.ToUpperInvariant(command))
        {
          case 'M':
            if (more())
            {
              PointF to = ReadPoint(num, rel, cur);
              nextSubpath();               // each M starts a subpath
              cur = to;
              start = to;

              // Example: M 0 0 10 0 10 10 is read as a move to (0,0) followed by two line-tos.
              command = rel ? 'l' : 'L';   // implicit subsequent pairs are line-tos
            }
            break;
          case 'L':
            if (more())
            {
              PointF to = ReadPoint(num, rel, cur);
              segs.Add(Lin.Make(new LineF(cur, to)));
              cur = to;
            }
            break;
          case 'H':
            if (more())
            {
              float x = num();
              // H changes only x; relative mode adds the value to the current x.
              PointF to = new PointF(rel ? cur.X + x : x, cur.Y);
              segs.Add(Lin.Make(new LineF(cur, to)));
              cur = to;
            }
            break;
          case 'V':
            if (more())
            {
              float y = num();
              PointF to = new PointF(cur.X, rel ? cur.Y + y : y);
              segs.Add(Lin.Make(new LineF(cur, to)));
              cur = to;
            }
            break;
          case 'C':
            if (more())
            {
              // All three points of a relative C are offsets from the pen position before the
              // segment, because cur changes only after the end point is read.
              PointF c1 = ReadPoint(num, rel, cur);
              PointF c2 = ReadPoint(num, rel, cur);
              PointF e = ReadPoint(num, rel, cur);
              segs.Add(Bow.Make(new BezierF(cur, c1, c2, e)));
              // Kept so that a following S can reflect it through the new current point.
              prevCubicCtrl = c2;
              cur = e;
            }
            break;
          case 'S':
            if (more())
            {
              // Without a preceding C or S, the first control point is the current point. Example:
              // a previous c2 of (1,2) with cur at (3,3) reflects to (5,4).
              PointF c1 = char.ToUpperInvariant(prevCommand) is 'C' or 'S' ? Reflect(prevCubicCtrl, cur) : cur;
              PointF c2 = ReadPoint(num, rel, cur);
              PointF e = ReadPoint(num, rel, cur);
              segs.Add(Bow.Make(new BezierF(cur, c1, c2, e)));
              prevCubicCtrl = c2;
              cur = e;
            }
            break;
          case 'Q':
            if (more())
            {
              PointF qc = ReadPoint(num, rel, cur);
              PointF e = ReadPoint(num, rel, cur);
              segs.Add(Bow.Make(QuadToCubic(cur, qc, e)));
              prevQuadCtrl = qc;
              cur = e;
            }
            break;
          case 'T':
            if (more())
            {
              PointF qc = char.ToUpperInvariant(prevCommand) is 'Q' or 'T' ? Reflect(prevQuadCtrl, cur) : cur;
              PointF e = ReadPoint(num, rel, cur);
              segs.Add(Bow.Make(QuadToCubic(cur, qc, e)));
              prevQuadCtrl = qc;
              cur = e;
            }
            break;
          case 'A':
            if (more())
            {
              // rx ry rotation large-arc sweep x y — approximated by a straight chord
              num();
              num();
              num();
              // Trace for a5 5 0 011 20: the first flag() leaves 11, the second leaves 1, then ax
              // reads 1 and ay reads 20.
              flag();
              flag();
              float ax = num(), ay = num();
              // The radii and rotation are read and discarded; only the end point shapes the
              // chord.
              PointF to = rel ? new PointF(cur.X + ax, cur.Y + ay) : new PointF(ax, ay);
              segs.Add(Lin.Make(new LineF(cur, to)));
              cur = to;
            }
            break;
          case 'Z':
            // A closing line is added only when the pen is away from start. The pen then returns
            // to start and the subpath ends, so drawing after Z without an M continues from start
            // in a new subpath.
            if (!cur.Equals(start))
              segs.Add(Lin.Make(new LineF(cur, start)));

            cur = start;
            nextSubpath();
            break;
          default:
            i++; // unknown command
            break;
        }

        // Recorded after each step so that S and T can check the previous command. After M it
        // records L or l, because M rewrote command.
        prevCommand = command;
      }

      // Adds the last subpath, which may be left open.
      nextSubpath();
      return subpaths;
    }

    /// <summary>
    /// Reads an x,y pair; in relative mode both values are offsets from cur.
    /// </summary>
    static PointF ReadPoint(Func<float> num, bool rel, PointF cur)
    {
      float x = num(), y = num();
      return rel ? new PointF(cur.X + x, cur.Y + y) : new PointF(x, y);
    }

    static PointF Reflect(PointF ctrl, PointF about) => new PointF(2 * about.X - ctrl.X, 2 * about.Y - ctrl.Y);

    /// <summary>
    /// Converts a quadratic curve to a cubic: each cubic control lies two thirds of the way from an
    /// end point toward the quadratic control. Example: p0 (0,0), qc (3,3) and p1 (6,0) give c1
    /// (2,2) and c2 (4,2).
    /// </summary>
    static BezierF QuadToCubic(PointF p0, PointF qc, PointF p1)
    {
      PointF c1 = new PointF(p0.X + (2f / 3f) * (qc.X - p0.X), p0.Y + (2f / 3f) * (qc.Y - p0.Y));
      PointF c2 = new PointF(p1.X + (2f / 3f) * (qc.X - p1.X), p1.Y + (2f / 3f) * (qc.Y - p1.Y));
      return new BezierF(p0, c1, c2, p1);
    }
    #endregion

    #region Parsing helpers

    static bool IsNone(string s) => string.Equals(s, "none", StringComparison.OrdinalIgnoreCase);

    const string currentColorName = "currentColor";

    /// <summary>
    /// Matches the prefixes and currentColor in any case; opacity is then never applied to such
    /// paints.
    /// </summary>
    static bool IsSpecialPaint(string s) =>
      s.StartsWith(SpecialPrefixShort, StringComparison.OrdinalIgnoreCase) ||
      s.StartsWith(SpecialPrefixLong, StringComparison.OrdinalIgnoreCase) ||
      string.Equals(s, currentColorName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// currentColor maps to the special fill colour. A prefixed name is parsed as a SpecialColour,
    /// ignoring case. An unknown name, Empty, or a literal colour that Color.TryParse rejects all
    /// fall back to DeepPink.
    /// </summary>
    static Kel ParsePaint(string s)
    {
      s = s.Trim();
      if (string.Equals(s, currentColorName, StringComparison.OrdinalIgnoreCase))
        return Kel.Make(SpecialColour.Fill);

      if (IsSpecialPaint(s))
      {
        // Everything after the first colon is used, so gh:Fill and gh-special:Fill give the same
        // name.
        string name = s.Substring(s.IndexOf(':') + 1).Trim();
        if (Enum.TryParse(name, true, out SpecialColour c) && c != SpecialColour.Empty)
          return Kel.Make(c);

        return Kel.Make(Colors.DeepPink);
      }

      if (Color.TryParse(s, out Color col))
        return Kel.Make(col);

      return Kel.Make(Colors.DeepPink);
    }

    /// <summary>
    /// Splits on semicolons and then on each declaration's first colon. Declarations with no key or
    /// no value are dropped, later duplicates overwrite earlier ones, and keys match in any case:
    /// fill:red; stroke: keeps only fill.
    /// </summary>
    static Dictionary<string, string> ParseStyle(string? style)
    {
      var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (string.IsNullOrWhiteSpace(style))
        return map;

      foreach (string decl in style.Split(';'))
      {
        int colon = decl.IndexOf(':');
        if (colon <= 0)
          continue;

        string key = decl.Substring(0, colon).Trim();
        string val = decl.Substring(colon + 1).Trim();
        if (key.Length > 0 && val.Length > 0)
          map[key] = val;
      }
      return map;
    }

    static List<PointF> ParsePoints(string? s)
    {
      var pts = new List<PointF>();
      if (string.IsNullOrWhiteSpace(s))
        return pts;

      var nums = Regex.Matches(s, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?");
      // Numbers are paired in order whatever the separators, and a trailing odd number is dropped:
      // 0,0 10,0 10 gives two points.
      for (int k = 0; k + 1 < nums.Count; k += 2)
      {
        float x = float.Parse(nums[k].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        float y = float.Parse(nums[k + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        pts.Add(new PointF(x, y));
      }

      return pts;
    }

    /// <summary>
    /// A missing or unparsable attribute returns the fallback; any text after the leading number is
    /// ignored.
    /// </summary>
    static float F(XElement el, string name, float fallback)
    {
      string? v = (string?)el.Attribute(name);
      return TryParseLength(v, out float f) ? f : fallback;
    }

    /// <summary>
    /// Reads only the leading number of the trimmed text: 12.5px gives 12.5. Text such as px fails
    /// and leaves value at 0.
    /// </summary>
    static bool TryParseLength(string? s, out float value)
    {
      value = 0f;
      if (string.IsNullOrWhiteSpace(s))
        return false;

      Match m = Regex.Match(s.Trim(), @"^[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?");
      return m.Success && float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Keeps opacity within 0 to 1, so 1.5 acts as 1 and -0.2 as 0.
    /// </summary>
    static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>
    /// A viewBox with exactly four numbers sets the size from its third and fourth, rounded and at
    /// least 1: 0 0 24.4 16 gives 24 by 16. Otherwise the width and height attributes are read
    /// separately, each defaulting to 24.
    /// </summary>
    static void ReadSize(XElement root, out int width, out int height)
    {
      string? vb = (string?)root.Attribute("viewBox");
      if (!string.IsNullOrWhiteSpace(vb))
      {
        var parts = Regex.Matches(vb, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?");
        if (parts.Count == 4)
        {
          width = Math.Max(1, (int)Math.Round(double.Parse(parts[2].Value, CultureInfo.InvariantCulture)));
          height = Math.Max(1, (int)Math.Round(double.Parse(parts[3].Value, CultureInfo.InvariantCulture)));
          return;
        }
      }

      width = (TryParseLength((string?)root.Attribute("width"), out float w)) ? Math.Max(1, (int)Math.Round(w)) : 24;
      height = (TryParseLength((string?)root.Attribute("height"), out float h)) ? Math.Max(1, (int)Math.Round(h)) : 24;
    }
    #endregion
  }
}
