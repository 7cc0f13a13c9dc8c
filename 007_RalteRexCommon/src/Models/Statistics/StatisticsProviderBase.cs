namespace RalteRex.Common.Models.Statistics;

/// <summary>
/// Holds named statistics for display. Every half second RefreshStats lets a derived provider
/// sample its source, then StatisticsChanged carries a snapshot to the listeners.
/// </summary>
public class StatisticsProviderBase : IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);

    private readonly object _lock = new();
    private readonly List<string> _order = [];
    private readonly Dictionary<string, object?> _stats = [];
    private readonly Timer _timer;

    public StatisticsProviderBase()
    {
        _timer = new Timer(_ => OnTimer(), null, RefreshInterval, RefreshInterval);
    }

    public event EventHandler<StatsCollection>? StatisticsChanged;

    public StatsCollection Statistics
    {
        get
        {
            lock (_lock)
                return new StatsCollection(_order.Select(k => new KeyValuePair<string, object?>(k, _stats[k])));
        }
    }

    /// <summary>Sets a statistic; a double becomes a <see cref="DoubleStat"/>, anything else a <see cref="Stat{T}"/>.</summary>
    public void PushStat<T>(string key, T value, string? unit = null)
    {
        object? stat = value switch
        {
            double d => new DoubleStat(d, unit),
            _ => new Stat<T>(value, unit),
        };

        lock (_lock)
        {
            if (!_stats.ContainsKey(key))
                _order.Add(key);
            _stats[key] = stat;
        }
    }

    protected void RemoveStat(string key)
    {
        lock (_lock)
        {
            if (_stats.Remove(key))
                _order.Remove(key);
        }
    }

    protected void RaiseStatisticsChanged() => StatisticsChanged?.Invoke(this, Statistics);

    /// <summary>Called before each periodic StatisticsChanged; derived providers sample their source here.</summary>
    protected virtual void RefreshStats()
    {
    }

    /// <summary>Drops every statistic, so a new run starts with an empty display.</summary>
    public virtual void ResetCounters()
    {
        lock (_lock)
        {
            _stats.Clear();
            _order.Clear();
        }
    }

    private void OnTimer()
    {
        try
        {
            RefreshStats();
            RaiseStatisticsChanged();
        }
        catch (Exception ex)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(ex, "Refreshing statistics failed");
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
