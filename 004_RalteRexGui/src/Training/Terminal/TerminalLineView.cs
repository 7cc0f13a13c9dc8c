/*
 * Draws one TerminalLine as a control. It subscribes to the line's Changed event only while
 * attached to a visual tree, and re-measures and repaints whenever that event fires. Its size
 * comes from a character cell measured once from the monospace font: the row length plus one cell
 * wide, and one cell high. Render walks the line's style runs and draws each non-blank run at its
 * column times the cell width, in bold face or with a translucent colour for dim.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RalteRex.Gui.Training.Terminal
{
    /// <summary>Renders one terminal row by drawing its few style runs
    /// directly, instead of building a tree of text controls.</summary>
    public sealed class TerminalLineView : Control
    {
        public static readonly StyledProperty<TerminalLine> LineProperty =
            AvaloniaProperty.Register<TerminalLineView, TerminalLine>(nameof(Line));

        public TerminalLine Line { get => GetValue(LineProperty); set => SetValue(LineProperty, value); }

        private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New, monospace");
        private static readonly Typeface Regular = new(Mono, FontStyle.Normal, FontWeight.Normal);
        private static readonly Typeface BoldFace = new(Mono, FontStyle.Normal, FontWeight.Bold);
        public const double FontSize = 12.5;

        /// <summary>Advance and cell height of the monospace font, measured once.</summary>
        private static (double X, double Y)? _cell;
        /// <summary>
        /// Computed lazily on first use and cached statically, so every row view shares the same
        /// cell grid.
        /// </summary>
        public static (double X, double Y) Cell => _cell ??= MeasureCell();

        private static (double X, double Y) MeasureCell()
        {
            // Measuring 100 characters and dividing averages out rounding in the per-character
            // advance; the height is rounded up to whole pixels.
            var ft = new FormattedText(new string('M', 100),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Regular, FontSize, Brushes.White);
            return (ft.WidthIncludingTrailingWhitespace / 100.0, Math.Ceiling(ft.Height));
        }

        private TerminalLine _subscribed;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == LineProperty) Resubscribe();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Resubscribe();
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (_subscribed != null) _subscribed.Changed -= OnLineChanged;
            _subscribed = null;
        }

        private void Resubscribe()
        {
            if (_subscribed != null) _subscribed.Changed -= OnLineChanged;
            // Subscribing only while VisualRoot is non-null means a detached view leaves no
            // handler on the line, which would otherwise keep the view reachable from it.
            _subscribed = VisualRoot is null ? null : Line;
            if (_subscribed != null) _subscribed.Changed += OnLineChanged;
            InvalidateMeasure();
            InvalidateVisual();
        }

        private void OnLineChanged(object sender, System.EventArgs e)
        {
            // Both are needed: a longer row changes the measured width, and changed characters
            // need repainting.
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
            => new(System.Math.Max(1, (Line?.Length ?? 0) + 1) * Cell.X, Cell.Y);

        public override void Render(DrawingContext context)
        {
            var line = Line;
            if (line is null) return;
            var (cw, _) = Cell;
            foreach (var (col, text, style) in line.Runs())
            {
                // Spaces need no drawing because each run is placed by its own column, so skipping
                // a blank run leaves the following runs where they belong.
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Dim text keeps its colour but is drawn at alpha 150 out of 255.
                var brush = style.Dim
                    ? Color.FromArgb(150, style.Foreground.R, style.Foreground.G, style.Foreground.B)
                    : style.Foreground;
                var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, style.Bold ? BoldFace : Regular, FontSize,
                    new SolidColorBrush(brush));
                context.DrawText(ft, new Point(col * cw, 0));
            }
        }
    }
}
