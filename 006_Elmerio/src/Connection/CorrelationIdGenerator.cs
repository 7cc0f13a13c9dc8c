namespace Elmerio.Connection;

/// <summary>
/// Hands out ids that match a reply to its request; safe to call from several threads. Ids wrap
/// around after 65535.
/// </summary>
public class CorrelationIdGenerator
{
    private int _lastId;

    public ushort GetNext()
    {
        return (ushort)Interlocked.Increment(ref _lastId);
    }
}
