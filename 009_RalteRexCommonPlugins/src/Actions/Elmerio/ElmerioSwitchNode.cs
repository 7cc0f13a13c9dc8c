namespace RalteRex.CommonPlugins.Actions.Elmerio;

/// <summary>
/// One node of a Elmerio thing, with its last known state and whether it is a function
/// rather than a plain switch.
/// </summary>
public record ElmerioSwitchNode( string ThingName, string NodeName, bool? IsOn, bool IsFunction = false )
{
	/// <summary>
	/// "/" in a name is not escaped: "a/b" with "c" and "a" with "b/c" give the same path.
	/// </summary>
	public string Path => ThingName + "/" + NodeName;

	/// <summary>
	/// What the list shows. Functions carry a tag, because a node path tells you nothing about
	/// which of the two kinds it is.
	/// </summary>
	public string DisplayName => IsFunction ? Path + "  (function)" : Path;
}
