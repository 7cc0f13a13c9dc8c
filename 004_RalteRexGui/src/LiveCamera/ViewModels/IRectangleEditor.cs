/*
 * Contract for view models whose camera rectangles an editor adds, replaces and removes by index;
 * CloseEditor does nothing unless an implementer supplies its own.
 */
using System;
using System.Collections.ObjectModel;
using RalteRex.Common.Configuration;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public interface IRectangleEditor
{
    ObservableCollection<CameraRect> Rectangles { get; }
    bool DrawAsDetectionArea { get; }

    void AddRectangle(CameraRect rectangle);
    void UpdateRectangle(int index, CameraRect newRect);
    void RemoveRectangle(int index);

    event EventHandler? RedrawRequested;

    void CloseEditor()
    {
    }
}
