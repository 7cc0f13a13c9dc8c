using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace RalteRex.Common.Helpers;

/// <summary>
/// Growth diagnostics for disposable pipeline objects that allocate native memory.
/// Created/alive counts are shown together so a leaked resource is obvious without
/// attaching a profiler to memory that lives outside the .NET heap.
/// </summary>
public static class LiveObjectCounters
{
    private static readonly ConcurrentDictionary<string, Counter> _counters = new();

    public static void Created( string name )
    {
        // A name is registered on first use; Disposed can also create it, which leaves Alive
        // negative for an object never counted as created.
        var counter = _counters.GetOrAdd(name, _ => new Counter());
        Interlocked.Increment(ref counter.Created);
        Interlocked.Increment(ref counter.Alive);
    }

    public static void Disposed( string name )
    {
        Interlocked.Decrement(ref _counters.GetOrAdd(name, _ => new Counter()).Alive);
    }

    public static string Format() =>
        string.Join(", ", _counters
            .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
            .Select(kvp => $"{kvp.Key} {Volatile.Read(ref kvp.Value.Alive)}/{Volatile.Read(ref kvp.Value.Created)}"));

    private sealed class Counter
    {
        public int Created;
        public int Alive;
    }
}
