using System;
using System.Collections.Concurrent;

namespace RalteRex.Gui.Utils;

/// <summary>
/// Keeps at most Limit items, disposing the oldest when it overflows.
/// </summary>
public class FixedSizedQueue<T> where T : IDisposable {
    public int Limit { get; set; }
    
    private readonly ConcurrentQueue<T> q = new();
    
    private object _lockObject = new();

    public void Enqueue(T obj) {
        q.Enqueue(obj);
        // The lock stops two trimming loops from interleaving; the enqueue itself happens outside
        // the lock, so the count may exceed Limit briefly.
        lock (_lockObject) {
            while (q.Count > Limit && q.TryDequeue(out var overflow)) overflow.Dispose();
        }
        
    }

    /// Dequeues and returns the item at the beginning of the Queue without blocking if the queue is empty.
    /// <returns>The item at the beginning of the Queue if it exists, else null</returns>
    public T? Dequeue() {
        return q.TryDequeue(out var retval) ? retval : default;
    }
}
