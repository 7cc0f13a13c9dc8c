/*
 * Event data pairing a trigger model with the boolean result reported for it, both fixed at
 * construction.
 */
using RalteRex.Common.Actions;

namespace RalteRex.Gui.Actions.Model;

public class TriggerResultArgs : EventArgs
{
    public TriggerResultArgs(TriggerBaseModel Trigger, bool Result)
    {
        this.Trigger = Trigger;
        this.Result = Result;
    }

    public TriggerBaseModel Trigger { get; }
    public bool Result { get; }
}
