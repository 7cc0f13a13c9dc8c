/*
 * Holds a sound action's settings (sound, loop flag, volume) and builds its text form by hand.
 * PrintMembers writes the base members first, then these three. ToString wraps that output in the
 * type name and braces, e.g. "PlaySoundActionConfig { Sound = , Loop = False, Volume = 0 }" when
 * the base writes nothing.
 */
using System.Text;
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Actions.PlaySound;

public record PlaySoundActionConfig : ActionConfigBase
{
    #region Properties

    public string Sound { get; set; } = string.Empty;

    public bool Loop { get; set; }

    public int Volume { get; set; }

    #endregion

    #region Overrides of ActionConfigBase

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("PlaySoundActionConfig");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(" ");
        }
        sb.Append("}");
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base reported writing members, so no leading separator
        // appears.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Sound = ");
        builder.Append((object?)Sound);
        builder.Append(", Loop = ");
        builder.Append(Loop.ToString());
        builder.Append(", Volume = ");
        builder.Append(Volume.ToString());
        // Returning true makes ToString add the space before the closing brace.
        return true;
    }

    #endregion
}
