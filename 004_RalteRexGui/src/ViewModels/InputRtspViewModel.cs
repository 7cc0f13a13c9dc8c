/*
 * RTSP stream input whose id, name and stream URI must all be set at creation.
 */
using System;

namespace RalteRex.Gui.ViewModels;

internal class InputRtspViewModel : InputDeviceViewModelBase {
    public override required Guid Id { get; set; }
    public required string RtspUri { get; set; }

    public override required string Name {
        get;
        set;
    }
}
