namespace RalteRex.Gui.LiveCamera.Views;

using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Rubjerg.Graphviz;

public class PipelineGraphView : Control
{
    private readonly List<Item> _items = [];
    private readonly HashSet<string> _textKeys = [];
    private string? _dot;
    private double _zoom = 1.0;
    private Rect _graphBounds;
    private Rect _viewport;

    // Below this many pixels tall a line of text can't be read and only adds cost — a diagram
    // this zoomed out is being used to see the shape of the graph, not its labels.
    private const double MinReadableFontPx = 3.5;

    // Whether each bin's pipeline is expanded or collapsed is remembered against the bin's
    // name, so it survives the drawing changing underneath.
    private readonly HashSet<string> _toggled = [];

    /// <summary>
    /// Scale on top of the natural render, kept between 0.05 and 8.
    /// </summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            var clamped = Math.Clamp(value, 0.05, 8.0);
            // A change smaller than 0.0001 is treated as no change, to avoid re-measuring on
            // rounding noise. Values outside 0.05 to 8 are clamped first.
            if (Math.Abs(clamped - _zoom) < 0.0001) return;
            _zoom = clamped;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Graph size at zoom 1.</summary>
    public Size GraphSize => _graphBounds.Size;

    /// <summary>Top-to-bottom stream (the default) vs. left-to-right.</summary>
    public bool Vertical
    {
        get => _vertical;
        set
        {
            if (_vertical == value) return;
            _vertical = value;
            Rebuild();
        }
    }
    private bool _vertical = true;

    /// <summary>
    /// The portion of the control that's on screen, in its own coordinates. Only what falls
    /// inside it is drawn; setting it redraws without laying the graph out again.
    /// </summary>
    public Rect Viewport
    {
        get => _viewport;
        set
        {
            if (_viewport == value) return;
            _viewport = value;
            InvalidateVisual();
        }
    }

    /// <param name="point">A point in the control's own coordinates.</param>
    /// <returns>The tooltip of the pipeline element there, or null if none.</returns>
    public string? HitTestLabel(Point point) => HitTest(point)?.Tooltip;

    /// <param name="point">A point in the control's own coordinates.</param>
    /// <returns>The name of the bin there, or null if the point is not on one.</returns>
    public string? HitTestBin(Point point) => HitTest(point)?.BinKey;

    /// <summary>
    /// The element under the point, if there is one. Zoom changes where things are on screen
    /// but not where they are in the graph, so the point is taken back into graph coordinates
    /// before the drawing is asked about it.
    /// </summary>
    private Item? HitTest(Point point)
    {
        // At zoom 2, screen point (100, 50) is graph point (50, 25).
        var inGraph = new Point(point.X / _zoom, point.Y / _zoom);
        var best = null as Item;
        foreach (var item in _items)
        {
            if (item.Tooltip is null || !item.Bounds.Contains(inGraph)) continue;
            // Where elements overlap the smallest of them is what's being pointed at.
            var area = item.Bounds.Width * item.Bounds.Height;
            // On equal area, the item found first is kept.
            if (best is not null && area >= best.Bounds.Width * best.Bounds.Height) continue;
            best = item;
        }
        return best;
    }

    /// <summary>Whether bins start out collapsed; the toggled ones are the exceptions.</summary>
    public bool CollapseBinsByDefault { get; set; } = true;

    /// <param name="elementName">A bin's name.</param>
    /// <returns>Whether that bin is expanded, in the view as it stands.</returns>
    private bool IsExpanded(string elementName)
        // `_toggled` remembers the exceptions to whatever the default currently is, so the
        // same set of remembered names is a different set of states once the default flips.
        => CollapseBinsByDefault ? _toggled.Contains(elementName) : !_toggled.Contains(elementName);

    /// <summary>Flips the expanded state of the bin under the point.</summary>
    public bool ToggleBinAt(Point point)
    {
        var key = HitTestBin(point);
        if (key is null) return false;
        // The first click adds the name as an exception, and a second click removes it again.
        if (!_toggled.Add(key)) _toggled.Remove(key);
        Rebuild();
        return true;
    }

    /// <summary>Back to the default state for every bin.</summary>
    public void ResetCollapse()
    {
        _toggled.Clear();
        Rebuild();
    }

    /// <param name="dot">The graph to draw.</param>
    public void SetGraph(string? dot)
    {
        _dot = dot;
        Rebuild();
    }

    private void Rebuild()
    {
        var dot = _dot;
        // Without a graph, the previous drawing and bounds stay as they are.
        if (dot is null) return;
        _items.Clear();
        _textKeys.Clear();
        // The top-left coordinate system matches Avalonia's y-down axis, so no points need
        // flipping later.
        var gvGraph = RootGraph.FromDotString(dot, CoordinateSystem.TopLeft);
        RootGraph? laidOut = null;
        try
        {
            // rankdir is set on every rebuild, so flipping Vertical needs only a new layout, not a
            // new DOT string.
            gvGraph.SafeSetAttribute("rankdir", _vertical ? "TB" : "LR", "TB");
            // Subgraphs are collapsed into plain nodes before the layout runs rather than
            // skipped over afterwards — a hidden bin would otherwise still hold the room
            // for everything in it, and the rest of the graph would space itself around it.
            CollapseBins(gvGraph);
            laidOut = gvGraph.CreateLayout("dot", CoordinateSystem.TopLeft);
            _graphBounds = ToRect(laidOut.GetBoundingBox());
            // The root's own drawing is the background and the graph label; each subgraph's
            // is the border of a bin; nodes and edges carry their own.
            Bake(laidOut.GetDrawing(), tooltip: null);
            Bake(laidOut.GetLabelDrawing(), tooltip: null);
            // Descendants can repeat a subgraph, and baking it twice would double its border and
            // hit rectangle. Deduplicating by name leaves one of each.
            foreach (var sub in laidOut.Descendants().DistinctBy(c => c.GetName()))
            {
                var label = sub.GetAttribute("label");
                // binKey is null for a subgraph whose label has no second line. Such a subgraph
                // can still show a tooltip, but it cannot be toggled.
                Bake(sub.GetDrawing(), label, hitTestable: true, binKey: ElementName(label));
                Bake(sub.GetLabelDrawing(), null);
            }
            foreach (var n in laidOut.Nodes())
            {
                Bake(n.GetDrawing(), n.GetName(), hitTestable: true);
                Bake(n.GetLabelDrawing(), null);
            }
            foreach (var e in laidOut.Edges())
            {
                Bake(e.GetDrawing(), null);
                Bake(e.GetLabelDrawing(), null);
                Bake(e.GetHeadArrowDrawing(), null);
                Bake(e.GetTailArrowDrawing(), null);
                Bake(e.GetHeadLabelDrawing(), null);
                Bake(e.GetTailLabelDrawing(), null);
            }
        }
        finally
        {
            // Both graphs hold native memory, so they are closed by hand.
            laidOut?.Close();
            gvGraph.Close();
        }
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// The element name a label carries on its second line, or null if it has none.
    /// </summary>
    private static string? ElementName(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        // Labels may hold a literal backslash-n as well as a real newline. Both split the same
        // way, so "queue\nq1" gives "q1". Blank lines are dropped before the line is counted.
        var lines = label.Replace("\\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return lines.Length < 2 ? null : lines[1].Trim();
    }

    /// <summary>
    /// Strips the inside of every collapsed bin before the layout runs.
    /// </summary>
    // Walked over a snapshot, since the graph is changed while walking.
    private void CollapseBins(RootGraph root)
    {
        foreach (var sub in root.Descendants().ToList())
        {
            var name = ElementName(sub.GetAttribute("label"));
            if (name is null || IsExpanded(name)) continue;
            // Only a bin holding named bins of its own has anything to hide.
            if (!sub.Descendants().Where(d => ElementName(d.GetAttribute("label")) is not null).ToList().Any())
                continue;
            var inside = new HashSet<string>(sub.Nodes().Select(n => n.GetName()));
            // A node with an edge reaching outside the bin stays; one wired only to the bin's
            // own nodes, or to nothing, goes. Then the bin's inner subgraphs go.
            foreach (var node in sub.Nodes().ToList())
                if (!node.Edges().Any(edge => !inside.Contains(edge.Head().GetName())
                                           || !inside.Contains(edge.Tail().GetName())))
                    root.Delete(node);
            // Inner subgraphs are deleted after the nodes, using a fresh snapshot, because the
            // node loop above only needs `inside`.
            foreach (var leftover in sub.Descendants().ToList()) root.Delete(leftover);
        }
    }

    private void Bake(IReadOnlyList<XDotOp> ops, string? tooltip, bool hitTestable = false, string? binKey = null)
    {
        // Empty drawings are common, for example edges without labels or arrows, and add nothing.
        if (ops.Count == 0) return;
        Avalonia.Media.IBrush stroke = Brushes.Black;
        var fill = (Avalonia.Media.IBrush)Brushes.Transparent;
        var lineWidth = 1.0;
        IDashStyle? dash = null;
        // A new pen is made for each shape, so a later colour or style op changes only the shapes
        // after it.
        IPen Pen() => new ImmutablePen(stroke.ToImmutable(), lineWidth, dash?.ToImmutable());
        var fontSize = 12.0;
        // The hit-test rectangle is the union of everything added from here on.
        var firstItem = _items.Count;

        foreach (var op in ops)
        {
            switch (op)
            {
                case XDotOp.PenColor pc: stroke = ToBrush(pc.Value, Brushes.Black); break;
                case XDotOp.FillColor fc: fill = ToBrush(fc.Value, Brushes.Transparent); break;
                case XDotOp.Style s: ApplyStyle(s.Value, ref lineWidth, ref dash); break;
                case XDotOp.FilledEllipse fe:
                    AddGeometry(new EllipseGeometry(ToRect(fe.Value)), fill, Pen()); break;
                case XDotOp.UnfilledEllipse ue:
                    AddGeometry(new EllipseGeometry(ToRect(ue.Value)), null, Pen()); break;
                case XDotOp.FilledPolygon fpoly:
                    AddGeometry(Polygon(fpoly.Points, true), fill, Pen()); break;
                case XDotOp.UnfilledPolygon upoly:
                    AddGeometry(Polygon(upoly.Points, true), null, Pen()); break;
                case XDotOp.PolyLine pl:
                    AddGeometry(Polygon(pl.Points, false), null, Pen()); break;
                case XDotOp.FilledBezier fb:
                    AddGeometry(Bezier(fb.Points), fill, Pen()); break;
                case XDotOp.UnfilledBezier ub:
                    AddGeometry(Bezier(ub.Points), null, Pen()); break;
                case XDotOp.Text t:
                    // A text op with no size of its own keeps the previous size, starting from 12.
                    fontSize = t.Value.Font.Size > 0 ? t.Value.Font.Size : fontSize;
                    AddText(t.Value, stroke, fontSize);
                    break;
            }
        }

        // Only elements that can be pointed at and have a tooltip get a hit rectangle. A drawing
        // that added nothing, or whose text was a duplicate, gets none.
        if (!hitTestable || tooltip is null) return;
        var bounds = new Rect();
        var any = false;
        // This covers only the items this drawing added. For a node, that means its shape; its
        // label text is baked by a separate call and is not included.
        for (var i = firstItem; i < _items.Count; i++)
        {
            bounds = any ? bounds.Union(_items[i].Bounds) : _items[i].Bounds;
            any = true;
        }

        // The hit rectangle is an extra item with no geometry and no text. Both Render loops skip
        // it on those nulls, so it takes part only in HitTest.
        if (any) _items.Add(new Item(null!, null, null, null, bounds, tooltip, binKey));
    }

    private void AddGeometry(Geometry geometry, Avalonia.Media.IBrush? fill, IPen? pen) =>
        _items.Add(new Item(geometry, fill?.ToImmutable(), pen, null, geometry.Bounds, null));

    private void AddText(Rubjerg.Graphviz.TextInfo info, Avalonia.Media.IBrush brush, double size)
    {
        var run = new TextRun(info.Text, ResolveTypeface(info.Font.Name), size, brush.ToImmutable(),
            new Point(info.Anchor.X, info.Anchor.Y), info.Align, info.WidthEstimate);
        // The key is made of the text, anchor and size, e.g. "src|12.00|40.50|14.00". Two captions
        // that match to two decimals count as one.
        var key = $"{info.Text}|{info.Anchor.X:F2}|{info.Anchor.Y:F2}|{size:F2}";
        // The same caption can come from several drawings at the same spot; only the first
        // one found is drawn.
        if (!_textKeys.Add(key)) return;
        _items.Add(new Item(null!, null, null, run,
            ToRect(info.TextBoundingBoxEstimate(null)), null));
    }

    // Measured before anything is drawn, so a control nested in a ScrollViewer reports its
    // scaled size as its desired size — the scrollbars then cover all of it.
    protected override Size MeasureOverride(Size availableSize) =>
        new Size(_graphBounds.Width * _zoom, _graphBounds.Height * _zoom);

    // Geometry is drawn first under the zoom transform; text goes on last at its zoomed size.
    public override void Render(DrawingContext context)
    {
        if (_graphBounds.Width <= 0) return;
        // Only items whose bounds meet the visible rectangle are drawn. It is inflated by a
        // margin so what's on the very edge comes in whole.
        Rect visible;
        // An empty viewport, for example before the first scroll report, means the whole graph is
        // drawn.
        if (_viewport.Width > 0 && _viewport.Height > 0)
        {
            var inGraph = new Rect(
                _viewport.X / _zoom, _viewport.Y / _zoom,
                _viewport.Width / _zoom, _viewport.Height / _zoom);
            // The 16-unit margin is in graph units, so on screen it grows with the zoom.
            visible = inGraph.Inflate(16);
        }
        else
        {
            visible = _graphBounds;
        }
        using (context.PushTransform(Matrix.CreateScale(_zoom, _zoom)))
        {
            foreach (var item in _items)
            {
                // Text and hit rectangles have no geometry and are not drawn here.
                if (item.Geometry is null) continue;
                if (item.Bounds.Intersects(visible))
                    context.DrawGeometry(item.Fill, item.Pen, item.Geometry);
            }
        }

        foreach (var item in _items)
        {
            if (item.Text is not { } run) continue;
            if (!item.Bounds.Intersects(visible)) continue;
            // At this size a label is noise.
            if (run.FontSize * _zoom < MinReadableFontPx) continue;
            var origin = run.Origin(_zoom);
            // Stretch the run horizontally where it measures noticeably off graphviz's own
            // width estimate.
            var scale = run.HorizontalScale(_zoom);
            // A scale within 1% of 1 is drawn straight, with no extra transform.
            if (Math.Abs(scale - 1) < 0.01)
            {
                context.DrawText(run.Build(_zoom), origin);
            }
            else
            {
                // The scale pivots around the origin it's applied under, so undoing the draw
                // position first and putting it back after keeps the anchor pinned.
                using (context.PushTransform(Matrix.CreateTranslation(-origin.X, 0)
                    * Matrix.CreateScale(scale, 1)
                    * Matrix.CreateTranslation(origin.X, 0)))
                    context.DrawText(run.Build(_zoom), origin);
            }
        }
    }

    private static void ApplyStyle(string style, ref double lineWidth, ref IDashStyle? dash)
    {
        if (style.StartsWith("setlinewidth(", StringComparison.OrdinalIgnoreCase))
        {
            // "setlinewidth(2.5)" gives 2.5. A width that is zero, negative or unparseable leaves
            // the current width.
            if (double.TryParse(style.Substring("setlinewidth(".Length).TrimEnd(')'),
                    NumberStyles.Float, NumberFormatInfo.InvariantInfo, out var w) && w > 0)
                lineWidth = w;
            return;
        }

        switch (style.ToLowerInvariant())
        {
            case "dashed": dash = global::Avalonia.Media.DashStyle.Dash; break;
            case "dotted": dash = global::Avalonia.Media.DashStyle.Dot; break;
            // bold changes only the line width and leaves any dash in place.
            case "bold": lineWidth = 2.0; break;
            case "solid": dash = null; break;
        }
    }

    private static Typeface ResolveTypeface(string name)
    {
        // A null name matches neither bold nor italic, so it gives a normal upright face.
        var n = name?.ToLowerInvariant() ?? string.Empty;
        var weight = n.Contains("bold") ? FontWeight.Bold : FontWeight.Normal;
        var style = n.Contains("italic") || n.Contains("oblique") ? FontStyle.Italic : FontStyle.Normal;
        return new Typeface(ResolveFont(name), style, weight);
    }

    // Font names from the graph are mapped onto three families: sans (the default),
    // monospace and serif.
    private static readonly FontFamily SansFont = new("Segoe UI, Inter, DejaVu Sans, sans-serif");
    private static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas, monospace");
    private static readonly FontFamily SerifFont = new("Times New Roman, serif");

    private static FontFamily ResolveFont(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return SansFont;
        var lower = name.ToLowerInvariant();
        if (lower.Contains("mono") || lower.Contains("courier")) return MonoFont;
        // "serif" counts only when "sans" is absent, so "DejaVu Sans" stays sans while "Liberation
        // Serif" maps to serif.
        if (lower.Contains("times") || (lower.Contains("serif") && !lower.Contains("sans"))) return SerifFont;
        return SansFont;
    }

    private static Geometry Polygon(PointD[] points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, points[0].Y), closed);
            for (var i = 1; i < points.Length; i++) context.LineTo(new Point(points[i].X, points[i].Y));
            // Unfilled polygons are closed too, so their outline meets back at the first point.
            context.EndFigure(closed);
        }
        return geometry;
    }

    // DOT's control points come three to a segment after the start point; points left over
    // that don't make a whole segment are ignored.
    private static Geometry Bezier(PointD[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, points[0].Y), false);
            // Seven points make two segments. Six points make one segment, and the last two are
            // dropped.
            for (var i = 1; i + 2 < points.Length; i += 3)
                context.CubicBezierTo(
                    new Point(points[i].X, points[i].Y),
                    new Point(points[i + 1].X, points[i + 1].Y),
                    new Point(points[i + 2].X, points[i + 2].Y));
            context.EndFigure(false);
        }
        return geometry;
    }

    private static Rect ToRect(RectangleD r) => new(r.X, r.Y, r.Width, r.Height);

    private static Avalonia.Media.IBrush ToBrush(Rubjerg.Graphviz.Color color, Avalonia.Media.IBrush fallback)
    {
        if (color is Rubjerg.Graphviz.Color.Uniform uniform && !string.IsNullOrWhiteSpace(uniform.HtmlColor))
        {
            try
            {
                // Color.Parse throws on names it doesn't know, which is why the call is wrapped.
                return new SolidColorBrush(Avalonia.Media.Color.Parse(uniform.HtmlColor));
            }
            catch (Exception)
            {
                // An unparseable colour falls back.
            }
        }
        return fallback;
    }

    /// <summary>
    /// One baked drawing element: a piece of geometry, a run of text, or a hit-test rectangle.
    /// </summary>
    private sealed record Item(
        Geometry Geometry,
        IImmutableBrush? Fill,
        IPen? Pen,
        TextRun? Text,
        Rect Bounds,
        string? Tooltip,
        string? BinKey = null);

    /// <summary>One run of text, already positioned: its absolute origin and horizontal
    /// anchoring are baked in at bake time; the size varies with the zoom and is rebuilt
    /// only when it actually changes.</summary>
    private sealed class TextRun
    {
        private readonly string _text;
        private readonly Typeface _typeface;
        private readonly IImmutableBrush _brush;
        private readonly TextAlign _align;
        private readonly double _graphvizWidth;
        private FormattedText? _formatted;
        private double _builtForZoom;

        public TextRun(string text, Typeface typeface, double fontSize, IImmutableBrush brush,
            Point anchor, TextAlign align, double widthEstimate)
        {
            _text = text;
            _typeface = typeface;
            _brush = brush;
            _align = align;
            _graphvizWidth = widthEstimate;
            FontSize = fontSize;
            Anchor = anchor;
            // A zoom of -1 is never in range, so the first Build always creates the text.
            _builtForZoom = -1;
        }

        public double FontSize { get; }
        public Point Anchor { get; }

        public FormattedText Build(double zoom)
        {
            // The run is rebuilt only when the zoom moves by at least 0.0001 from the one it was
            // built for. Render, Origin and HorizontalScale each call Build for the same zoom, so
            // each frame shares one FormattedText instead of making three.
            if (_formatted is not null && Math.Abs(zoom - _builtForZoom) < 0.0001) return _formatted;
            _builtForZoom = zoom;
            _formatted = new FormattedText(_text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                _typeface, FontSize * zoom, _brush);
            return _formatted;
        }

        public Point Origin(double zoom)
        {
            var run = Build(zoom);
            // The alignment offset uses the stretched width, so right and centre anchoring match
            // what Render finally draws.
            var width = run.Width * HorizontalScale(zoom);
            var x = _align switch
            {
                TextAlign.Left => Anchor.X * zoom,
                TextAlign.Right => Anchor.X * zoom - width,
                _ => Anchor.X * zoom - width / 2
            };
            // graphviz's anchor is a baseline; FormattedText draws from the line's own
            // ascent, so the measured baseline comes back off the top.
            return new Point(x, Anchor.Y * zoom - run.Baseline);
        }

        /// <summary>
        /// How much the run needs to be stretched to reach the width graphviz estimated for it,
        /// or 1 where the two are within 10% of each other or too far apart to trust.
        /// </summary>
        public double HorizontalScale(double zoom)
        {
            var wanted = _graphvizWidth * zoom;
            var built = Build(zoom).Width;
            if (wanted <= 0 || built <= 0) return 1;
            var scale = wanted / built;
            if (Math.Abs(scale - 1) < 0.1) return 1;
            // Stretching applies only between 0.6 and 1.6. For example, with a graphviz width of
            // 110 and a measured width of 100, the scale is 1.1 and is applied. At 105 it is
            // within 10%, so 1 is used. At 200 the scale would be 2.0, which is out of range, so 1
            // is used.
            return scale is > 0.6 and < 1.6 ? scale : 1;
        }
    }
}
