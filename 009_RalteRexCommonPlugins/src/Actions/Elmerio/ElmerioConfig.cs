using System.Text.Json;
using System.Text.Json.Serialization;
using RalteRex.Common.Configuration;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

/// <summary>
/// One server, one account: the editable record behind the Elmerio tab, and what is saved.
/// </summary>
public record ElmerioAccount
{
	/// <summary>
	/// Filled in by default, so a new account is complete once an email and a password are entered.
	/// </summary>
	public string Server { get; init; } = "mqtt://api.elmerio.it:1883";

	public string Email { get; init; } = string.Empty;

	public string Password { get; init; } = string.Empty;

	/// <summary>
	/// Whether all three are present.
	/// </summary>
	[JsonIgnore]
	public bool IsComplete =>
		!string.IsNullOrWhiteSpace( Server ) &&
		!string.IsNullOrWhiteSpace( Email ) &&
		!string.IsNullOrWhiteSpace( Password );
}

public class ElmerioSettingsStore : PluginSettingsStore<ElmerioAccount>
{
	public ElmerioSettingsStore() : base( "elmerio" )
	{
	}
}
