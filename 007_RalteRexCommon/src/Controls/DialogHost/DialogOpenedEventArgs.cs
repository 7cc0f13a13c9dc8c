using Avalonia.Interactivity;

namespace RalteRex.Common.Controls.DialogHost;

/// <summary>
/// Raised by a <see cref="DialogHost"/> once a dialog is shown.
/// </summary>
public class DialogOpenedEventArgs(object? content) : RoutedEventArgs
{
    public object? Content { get; } = content;
}
