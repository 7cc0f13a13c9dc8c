/*
 * Base for camera input entries: subclasses supply Id and Name, selection state is observable, and
 * IsDummy defaults to false.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ViewModels;

public abstract partial class InputDeviceViewModelBase : ViewModelBase {
    public abstract Guid Id { get; set; }

    public abstract string Name { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public virtual bool IsDummy => false;
}
