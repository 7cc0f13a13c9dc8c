/*
 * Holds at most one rectangle for a live-camera size editor and reports each new size through the
 * constructor callback, or null once it is removed. Every change raises RedrawRequested before the
 * callback runs. Removal can first await an optional async confirmation, and a flag blocks a
 * second prompt while one is pending.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Configuration;
using System;
using System.Collections.ObjectModel;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public class SizeEditRectangleViewModel : ObservableObject, IRectangleEditor
{
    private readonly Action<CameraRect> _onSizeChanged;
    private readonly Func<System.Threading.Tasks.Task<bool>>? _confirmRemove;
    private readonly Action? _onCloseRequested;
    /// <summary>
    /// Set while a confirmation prompt is outstanding. It is cleared in the finally block, so a
    /// declined or failed prompt still lets removal run again.
    /// </summary>
    private bool _isConfirmingRemove;

    public SizeEditRectangleViewModel(
        CameraRect? initialSize,
        Action<CameraRect?> onSizeChanged,
        Func<System.Threading.Tasks.Task<bool>>? confirmRemove = null,
        Action? onCloseRequested = null)
    {
        _onSizeChanged = onSizeChanged;
        _confirmRemove = confirmRemove;
        _onCloseRequested = onCloseRequested;
        Rectangles = initialSize is null ? [] : [initialSize];
    }

    public ObservableCollection<CameraRect> Rectangles { get; }

    public bool DrawAsDetectionArea => false;

    public event EventHandler? RedrawRequested;

    public void AddRectangle(CameraRect rectangle)
    {
        // Size editor only allows one rectangle
        if (Rectangles.Count > 0)
        {
            // Replacing index 0 keeps the count at one, so drawing two boxes leaves only the
            // second.
            Rectangles[0] = rectangle;
        }
        else
        {
            Rectangles.Add(rectangle);
        }
        RedrawRequested?.Invoke(this, EventArgs.Empty);
        _onSizeChanged(rectangle);
    }

    public void UpdateRectangle(int index, CameraRect newRect)
    {
        if (index >= 0 && index < Rectangles.Count)
        {
            Rectangles[index] = newRect;
            RedrawRequested?.Invoke(this, EventArgs.Empty);
            _onSizeChanged(newRect);
        }
    }

    public void RemoveRectangle(int index)
    {
        if (index < 0 || index >= Rectangles.Count)
            return;

        if (_confirmRemove == null)
        {
            RemoveConfirmed(index);
            return;
        }

        if (_isConfirmingRemove)
        {
            return;
        }

        _isConfirmingRemove = true;
        // The task is not awaited, so this method returns before the user answers.
        _ = ConfirmAndRemoveAsync(index);
    }
    
    private async System.Threading.Tasks.Task ConfirmAndRemoveAsync(int index)
    {
        try
        {
            if (!await _confirmRemove!())
            {
                return;
            }

            // Runs the removal on the Avalonia UI thread, where the bound collection is changed.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => RemoveConfirmed(index));
        }
        finally
        {
            _isConfirmingRemove = false;
        }
    }

    public void CloseEditor()
    {
        _onCloseRequested?.Invoke();
    }

    private void RemoveConfirmed(int index)
    {
        // The index is checked again because the collection may have changed while the prompt was
        // open.
        if (index < 0 || index >= Rectangles.Count)
            return;

        Rectangles.RemoveAt(index);
        RedrawRequested?.Invoke(this, EventArgs.Empty);
        // Null tells the callback that no size is set any more.
        _onSizeChanged(null!);
    }
}
