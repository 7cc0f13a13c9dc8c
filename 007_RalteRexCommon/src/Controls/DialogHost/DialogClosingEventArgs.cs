using Avalonia.Interactivity;

namespace RalteRex.Common.Controls.DialogHost;

/// <summary>
/// Raised by a <see cref="DialogHost"/> before a dialog closes; a handler may cancel the close.
/// </summary>
public class DialogClosingEventArgs(object? content, object? parameter) : RoutedEventArgs
{
    public object? Content { get; } = content;

    /// <summary>The result the dialog closes with.</summary>
    public object? Parameter { get; } = parameter;

    public bool IsCancelled { get; private set; }

    public void Cancel() => IsCancelled = true;
}
