using Avalonia.Media;
using AvaloniaEdit.Rendering;
using RalteRex.Gui.Logging;

namespace RalteRex.Gui.Logging.Views;

/// <summary>
/// Colors each line on demand as AvaloniaEdit realizes it. The fixed-position prefix format makes
/// this a constant-time offset read: the timestamp takes a dim tone, the level token its level
/// color, and every level but INFO tints its whole message.
/// </summary>
internal sealed class LogLineColorizer : DocumentColorizingTransformer
{
    private static readonly IBrush TimestampBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)).ToImmutable();   // neutral-600
    private static readonly IBrush TraceBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)).ToImmutable();
    private static readonly IBrush DebugBrush = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0xA3)).ToImmutable();
    private static readonly IBrush InfoBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0xB5, 0xF5)).ToImmutable();
    private static readonly IBrush WarnBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xB3, 0x41)).ToImmutable();
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xF2, 0x6D, 0x6D)).ToImmutable();
    private static readonly IBrush ContinuationBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0x6B, 0x6B)).ToImmutable();

    protected override void ColorizeLine(AvaloniaEdit.Document.DocumentLine line)
    {
        // Any line shorter than 21 characters gets the continuation color, including a record line
        // with a short message, because there is no room for a full prefix.
        if (line.Length < LogLineFormatter.MessageOffset)
        {
            // Exception continuation lines: dim texture without a level to color.
            if (line.Length > 0)
            {
                // Exception lines of 21 characters or more take the normal path, and the level
                // brush is then chosen from whatever characters sit at offset 14.
                ChangeLinePart(line.Offset, line.EndOffset,
                    e => e.TextRunProperties.SetForegroundBrush(ContinuationBrush));
            }
            return;
        }

        var document = CurrentContext.Document;
        var levelOffset = line.Offset + LogLineFormatter.LevelOffset;
        // Only the first character is used; the second is passed in but ignored by BrushFor.
        var levelBrush = BrushFor(document.GetCharAt(levelOffset), document.GetCharAt(levelOffset + 1));

        ChangeLinePart(line.Offset, line.Offset + LogLineFormatter.TimestampLength,
            e => e.TextRunProperties.SetForegroundBrush(TimestampBrush));
        ChangeLinePart(levelOffset, levelOffset + LogLineFormatter.LevelLength,
            e => e.TextRunProperties.SetForegroundBrush(levelBrush));

        // The level color already signals severity for INFO; the other levels earn a whole-message tint.
        if (ReferenceEquals(levelBrush, WarnBrush) || ReferenceEquals(levelBrush, ErrorBrush)
            || ReferenceEquals(levelBrush, TraceBrush) || ReferenceEquals(levelBrush, DebugBrush))
        {
            ChangeLinePart(line.Offset + LogLineFormatter.MessageOffset, line.EndOffset,
                e => e.TextRunProperties.SetForegroundBrush(levelBrush));
        }
    }

    /// <summary>
    /// Keyed on the first character: T=TRACE, D=DEBUG, I=INFO, W=WARN, E=ERROR, F=FATAL.
    /// </summary>
    private static IBrush BrushFor(char first, char second) => first switch
    {
        'T' => TraceBrush,
        'D' => DebugBrush,
        'I' => InfoBrush,
        'W' => WarnBrush,
        'E' => ErrorBrush,
        'F' => ErrorBrush,
        _ => InfoBrush
    };
}
