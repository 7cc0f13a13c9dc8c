namespace RalteRex.Common.Models.Statistics;

/// <summary>
/// A snapshot of a provider's statistics by key, in the order they were first pushed.
/// </summary>
public class StatsCollection(IEnumerable<KeyValuePair<string, object?>> stats)
{
    public IReadOnlyList<KeyValuePair<string, object?>> StatsDictionary { get; } = stats.ToList();

    public object? Get(string key) => StatsDictionary.FirstOrDefault(s => s.Key == key).Value;
}
