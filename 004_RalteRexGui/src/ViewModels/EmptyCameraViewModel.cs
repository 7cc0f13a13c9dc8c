/*
 * Dummy device for when no camera is chosen: a fixed name that ignores writes and an empty Guid
 * id.
 */
using System;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ViewModels;

public class EmptyCameraViewModel : InputDeviceViewModelBase {
    public override string Name {
        get => "No camera selected";
        set { }
    }

    public override bool IsDummy => true;
    public override Guid Id { get; set; } = Guid.Empty;
}
