/*
 * Webcam input entry with a read-only Index and settable id and name.
 */
using System;

namespace RalteRex.Gui.ViewModels;

internal class InputWebcamViewModel : InputDeviceViewModelBase {
    public int Index { get; }

    public override Guid Id { get; set; }
    public override string Name { get; set; } = string.Empty;
}
