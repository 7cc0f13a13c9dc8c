/*
 * Event data for starting or stopping a size edit, carrying current width and height, and
 * callbacks for a change, a clear and the end of editing.
 */
namespace RalteRex.Common.Actions;

public class SizeEditRequestEventArgs : EventArgs
{
    public required bool IsEditing { get; init; }
    public string? LimitName { get; init; }
    public float Width { get; init; }
    public float Height { get; init; }
    public Action<float, float>? OnSizeChanged { get; init; }
    public Action? OnSizeCleared { get; init; }
    public Action? OnEditingStopped { get; init; }
}
