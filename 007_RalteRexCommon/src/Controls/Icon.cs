using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace RalteRex.Common.Controls;

/// <summary>
/// Icon control that renders an icon via <c>Value</c>.
/// Format: optional style tokens plus an icon name in kebab-case, optionally prefixed with "fa-".
/// Style tokens "fa-regular" and "far" use the regular (fa-regular) font; all others use the solid (fa-solid) font.
/// </summary>
public class Icon : TemplatedControl
{
    private static readonly FontFamily SolidFont = new FontFamily("avares://RalteRex.Gui/Assets/Fonts/fa-solid.otf#Font Awesome 6 Free");
    private static readonly FontFamily RegularFont = new FontFamily("avares://RalteRex.Gui/Assets/Fonts/fa-regular.otf#Font Awesome 6 Free");
    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Check" finds nothing; some names are aliases
    /// sharing one code point.
    /// </summary>
    private static readonly Dictionary<string, int> Glyphs = new(StringComparer.Ordinal)
    {
        ["check"] = 0xF00C,
        ["xmark"] = 0xF00D,
        ["plus"] = 0x2B,
        ["trash"] = 0xF1F8,
        ["edit"] = 0xF044,
        ["pen-to-square"] = 0xF044,
        ["check-double"] = 0xF560,
        ["file-export"] = 0xF56E,
        ["file-import"] = 0xF56F,
        ["circle"] = 0xF111,
        ["circle-info"] = 0xF05A,
        ["compress"] = 0xF066,
        ["expand"] = 0xF065,
        ["exclamation-triangle"] = 0xF071,
        ["triangle-exclamation"] = 0xF071,
        ["square"] = 0xF0C8,
        ["eye"] = 0xF06E,
        ["mobile-screen-button"] = 0xF3CD,
        ["pen"] = 0xF304,
        ["play"] = 0xF04B,
        ["stop"] = 0xF04D,
        ["camera"] = 0xF030,
        ["paper-plane"] = 0xF1D8,
        ["robot"] = 0xF544,
        ["sliders"] = 0xF1DE,
        ["bolt"] = 0xF0E7,
        ["wand-magic-sparkles"] = 0xF72B,
        ["sliders-h"] = 0xF1DE,
        ["grip-lines-vertical"] = 0xF7A5,
        ["palette"] = 0xF53F,
        ["video"] = 0xF03D,
        ["brain"] = 0xF5DC,
        ["maximize"] = 0xF31E,
        ["draw-polygon"] = 0xF5EE,
        ["crosshairs"] = 0xF05B,
        ["code"] = 0xF121,
        ["diagram-project"] = 0xF542,
        ["file-lines"] = 0xF15C,
        ["copy"] = 0xF0C5,
        ["volume-high"] = 0xF028,
        ["volume-xmark"] = 0xF6A9,
        ["ellipsis"] = 0xF141,
        ["chevron-down"] = 0xF078,
        ["graduation-cap"] = 0xF19D,
    };

    public Icon()
    {
        FontFamily = SolidFont;
    }

    static Icon()
    {
        ValueProperty.Changed.AddClassHandler<Icon>((icon, _) => icon.UpdateGlyph());
    }

    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    /// <summary>
    /// Public source property, e.g. "fa-solid fa-circle-info".
    /// Names not in the glyph table render nothing.
    /// </summary>
    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public static readonly StyledProperty<string?> GlyphProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Glyph));

    public string? Glyph
    {
        get => GetValue(GlyphProperty);
        private set => SetValue(GlyphProperty, value);
    }

    private void UpdateGlyph()
    {
        var v = Value;
        // A null or blank Value clears the glyph but keeps the previous font.
        if (string.IsNullOrWhiteSpace(v))
        {
            Glyph = string.Empty;
            return;
        }

        // Known style tokens select the font; any other token is the icon name, with an optional "fa-" prefix.
        bool useRegular = false;
        string? iconToken = null;

        // Splits on spaces only: a tab stays inside a token, so "fa-solid\tfa-check" is read as
        // one unknown name and renders nothing.
        foreach (var token in v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            switch (token)
            {
                // Style tokens rendered with the solid font
                case "fa-duotone":
                case "fas":
                case "fal":
                case "fab":
                case "fa-solid":
                case "fa-light":
                case "fa-sharp":
                case "fa-thin":
                case "fa-brands":
                case "fa":
                    continue;
                
                // Style tokens rendered with the regular font
                case "fa-regular":
                case "far":
                    // Once a regular token is seen the regular font is kept, whatever tokens
                    // follow.
                    useRegular = true;
                    continue;
                    
                // Icon name: strip the optional "fa-" prefix
                default:
                    // When several tokens are not style tokens, the last one is the name;
                    // "fa-check" and "check" look up the same entry.
                    iconToken = token.StartsWith("fa-", StringComparison.Ordinal) ? token.Substring(3) : token;
                    break;
            }
        }

        // The font is applied even for an unknown name, which then renders an empty glyph.
        FontFamily = useRegular ? RegularFont : SolidFont;

        // Each code point becomes a string, so 0xF00C yields a one-character glyph; a missing or
        // unknown name gives an empty string.
        Glyph = iconToken != null && Glyphs.TryGetValue(iconToken, out var code)
            ? char.ConvertFromUtf32(code)
            : string.Empty;
    }
}
