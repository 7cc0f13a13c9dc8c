/*
 * Supplies the icon font family for the zone label glyphs and a nested layout type, so painting a
 * label and hit-testing its buttons can share one set of computed geometry.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Configuration;
using RalteRex.Gui.LiveCamera.ViewModels;
using NLog;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class PolygonEditControl : UserControl
{
    // Font Awesome 6 Free Solid, used for the edit and remove glyphs on the zone labels.
    private static readonly FontFamily FaSolid = new("avares://RalteRex.Gui/Assets/Fonts/fa-solid.otf#Font Awesome 6 Free");

    private const double IconFontSize = 13;

    /// <summary>
    /// Holds one label's geometry in pixels: the pill rectangle, the draw origin of each text, and
    /// the rectangles that count as clicks on the edit and remove icons.
    /// </summary>
    private sealed class LabelLayout
    {
        public Rect Pill;
        public FormattedText Name = null!;
        public Point NameOrigin;
        public bool ShowEdit;
        public FormattedText? Edit;
        public Point EditOrigin;
        public Rect EditHit;
        public FormattedText Remove = null!;
        public Point RemoveOrigin;
        public Rect RemoveHit;
    }
}
