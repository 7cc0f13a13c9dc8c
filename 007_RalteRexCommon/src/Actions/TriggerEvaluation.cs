/*
 * Chooses how several triggers combine: all must be active, or any one.
 */
using System.ComponentModel;

namespace RalteRex.Common.Actions;

public enum TriggerEvaluation
{
    [Description("All triggers must be active (AND)")]
    All,
    [Description("Any trigger must be active (OR)")]
    Any
}
