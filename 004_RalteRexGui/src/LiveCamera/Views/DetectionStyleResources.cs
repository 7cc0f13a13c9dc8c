using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using RalteRex.Common.Configuration;

namespace RalteRex.Gui.LiveCamera.Views;

/// <summary>
/// The pens and brushes a <see cref="DetectionBoxStyle"/> resolves to — one fixed entry, plus
/// per-class and per-track palette entries, each built lazily per colour.
/// </summary>
/// <remarks>
/// The resources are allocated per <b>colour</b>, not per drawn prediction or per frame; a colour
/// already seen stays cached.
/// </remarks>
public sealed class DetectionStyleResources
{
    /// <summary>The palette used when colouring by class or by track.</summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0xa3, 0x51, 0xfb), // #a351fb
        Color.FromRgb(0xe6, 0x19, 0x4b), // red
        Color.FromRgb(0x3c, 0xb4, 0x4b), // green
        Color.FromRgb(0xff, 0xe1, 0x19), // yellow
        Color.FromRgb(0x00, 0x82, 0xc8), // blue
        Color.FromRgb(0xf5, 0x82, 0x31), // orange
        Color.FromRgb(0x91, 0x1e, 0xb4), // purple
        Color.FromRgb(0x46, 0xf0, 0xf0), // cyan
        Color.FromRgb(0xf0, 0x32, 0xe6), // magenta
        Color.FromRgb(0xd2, 0xf5, 0x3c), // lime
        Color.FromRgb(0xfa, 0xbe, 0xbe), // pink
        Color.FromRgb(0x00, 0x80, 0x80), // teal
        Color.FromRgb(0xe6, 0xbe, 0xff), // lavender
        Color.FromRgb(0xaa, 0x6e, 0x28), // brown
        Color.FromRgb(0x80, 0x00, 0x00), // maroon
        Color.FromRgb(0xaa, 0xff, 0xc3), // mint
    ];

    private static readonly Color FallbackColor = Colors.GreenYellow;

    /// <summary>A cached set of the style's brushes and pens for one colour.</summary>
    public readonly record struct Entry(IPen Outline, IPen Accent, IBrush Text, IBrush? Fill, IBrush Dot);

    private readonly Entry _fixed;
    private readonly Dictionary<Color, Entry> _byColor = new();

    /// <summary>Null unless that one colour applies, so a frame allocates nothing for it.</summary>
    private readonly IBrush? _pinnedFill;
    private readonly IBrush? _pinnedDot;

    public DetectionStyleResources(DetectionBoxStyle style)
    {
        Style = style;

        // Fill stays absent at zero opacity; a pinned fill is built once and reused by every
        // colour entry.
        if (!style.FillUseBorderColor && style.FillOpacity > 0)
        {
            _pinnedFill = new SolidColorBrush(ParseColor(style.FillColor), style.FillOpacity);
        }
        if (!style.DotUseBorderColor)
        {
            _pinnedDot = new SolidColorBrush(ParseColor(style.DotColor), 1);
        }

        // Built last because GetEntry reads the pinned fill and dot set just above.
        _fixed = GetEntry(ParseColor(style.Color));
    }

    public DetectionBoxStyle Style { get; }

    public Entry For(string? label, int trackId) => Style.ColorSource switch
    {
        DetectionBoxColorSource.ByClass => GetEntry(Palette[StableIndex(label!)]),
        DetectionBoxColorSource.ByTrack when trackId >= 0 => GetEntry(Palette[trackId % Palette.Length]),
        _ => _fixed,
    };

    public Entry Default => _fixed;

    private static Avalonia.Media.IDashStyle? ToDashStyle(DetectionBoxLineStyle lineStyle) => lineStyle switch
    {
        DetectionBoxLineStyle.Dash => DashStyle.Dash,
        DetectionBoxLineStyle.Dot => DashStyle.Dot,
        DetectionBoxLineStyle.DashDot => DashStyle.DashDot,
        _ => null,
    };

    private Entry GetEntry(Color color)
    {
        // Entries are only added, never removed, so the cache is bounded by the palette size plus
        // the fixed colour.
        if (_byColor.TryGetValue(color, out var entry))
        {
            return entry;
        }

        var brush = new SolidColorBrush(color);
        var outline = new Pen(brush, Style.Thickness)
        {
            DashStyle = ToDashStyle(Style.LineStyle),
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
            MiterLimit = 1,
        };

        // The accent pen is always solid, whatever line style the outline uses.
        var accent = new Pen(brush, Style.Thickness)
        {
            LineCap = PenLineCap.Round,
        };

        // A pinned fill wins over a per-colour one; with zero opacity there is no fill at all.
        var fill = _pinnedFill ?? (Style.FillOpacity > 0 ? new SolidColorBrush(color, Style.FillOpacity) : null);

        // Text always uses the outline colour; the dot uses the pinned colour if one is set.
        var entry = new Entry(outline, accent, brush, fill, _pinnedDot ?? brush);
        _byColor[color] = entry;
        return entry;
    }

    /// <summary>
    /// A stable colour index — FNV-1a, not <see cref="string.GetHashCode()"/>: that is randomised per
    /// process, so the same class would change colour on restart.
    /// </summary>
    private static int StableIndex(string label)
    {
        // Null or empty labels share palette slot 0 instead of being hashed.
        if (string.IsNullOrEmpty(label))
        {
            return 0;
        }

        unchecked
        {
            uint hash = 2166136261u;
            foreach (var character in label)
            {
                // FNV-1a step over UTF-16 code units: xor first, then multiply, wrapping within
                // unchecked uint arithmetic.
                hash = (hash ^ character) * 16777619u;
            }
            // The modulo stays in uint so the result is always in 0..15, never negative.
            return (int)(hash % (uint)Palette.Length);
        }
    }

    /// <summary>
    /// Blank or unparsable colour strings fall back to GreenYellow rather than throwing.
    /// </summary>
    private static Color ParseColor(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Color.TryParse(value, out var parsed) ? parsed : FallbackColor;
}
