namespace RalteRex.Common.Configuration;

/// <summary>
/// A list that compares by its items, so records holding one stay equal after a round trip
/// through the settings file.
/// </summary>
public class ConfigList<T> : List<T>, IEquatable<ConfigList<T>>
{
    public ConfigList()
    {
    }

    public ConfigList(IEnumerable<T> items) : base(items)
    {
    }

    public bool Equals(ConfigList<T>? other)
        => other is not null && (ReferenceEquals(this, other) || this.SequenceEqual(other));

    public override bool Equals(object? obj) => Equals(obj as ConfigList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in this)
            hash.Add(item);
        return hash.ToHashCode();
    }
}
