/*
 * Event data that pairs an action model with a flag saying whether it is activated.
 */
namespace RalteRex.Gui.Actions.Model;

using System;
using RalteRex.Common.Actions;

public class ActionActivationArgs(ActionBaseModel Trigger, bool IsActivated) : EventArgs
{
    public ActionBaseModel Action { get; } = Trigger;
    public bool IsActivated { get; } = IsActivated;
}
