using System;
using System.Collections.Generic;
using System.Threading;
using NLog;

namespace RalteRex.Common.Logging;

/// <summary>
/// Fixed-capacity ring of recent log records, filled by <see cref="AppLogTarget"/> from
/// NLog's writing thread and read by the viewer.
///
/// Holds formatted strings rather than live records: NLog reuses and pools its log
/// events, so a live reference would be overwritten the moment the target returns.
/// </summary>
public sealed class LogRingBuffer
{
    public int Capacity => _records.Length;

    /// <summary>Records overwritten because the ring was full.</summary>
    public long DroppedCount => Interlocked.Read(ref _dropped);

    /// <summary>Oldest record still held, or null when empty -- shows how much history scrolling back can reach.</summary>
    public DateTime? OldestTimestamp
    {
        get { lock (_gate) return _count == 0 ? null : _records[ _head ].Timestamp; }
    }

    /// <summary>Sequence the next written record will get; an idle viewer polls this and skips the scan when it has not moved.</summary>
    public long NextSequence => Interlocked.Read(ref _nextSequence);

    /// <summary>
    /// Raised synchronously on the writing thread after <see cref="Write"/> releases the lock, so do any real work off the hook.
    /// </summary>
    public event EventHandler? Written;

    public LogRingBuffer( int capacity = 10_000 )
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _records = new LogRecord[ capacity ];
    }

    /// <summary>
    /// Appends a record. Overwrites the oldest one when full rather than rejecting the
    /// new one -- the most recent lines are the ones a viewer is about to ask for.
    /// </summary>
    public void Write( DateTime timestamp, LogLevel level, string message, string? camera, string? exception )
    {
        lock (_gate)
        {
            // While not full, the next free slot follows the newest record, wrapping around.
            var slot = ( _head + _count ) % _records.Length;
            if (_count == _records.Length)
            {
                // When full, the oldest slot is reused and the head advances, so records stay
                // oldest-first from _head.
                slot    = _head;
                _head   = ( _head + 1 ) % _records.Length;
                _dropped++;
            }
            else _count++;

            _records[ slot ] = new LogRecord(_nextSequence++, timestamp, level, message, camera, exception);
        }

        // Raised outside the lock so a handler that reads the buffer cannot deadlock against the
        // writer.
        Written?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies records with Sequence greater than <paramref name="afterSequence"/> into
    /// <paramref name="into"/>, optionally filtered, and returns the sequence the caller
    /// should pass next time. Consumers keep their own cursor and list rather than the
    /// ring handing out a full snapshot on every poll.
    /// </summary>
    public long ReadSince( long afterSequence, List<LogRecord> into, Func<LogRecord, bool>? filter = null )
    {
        lock (_gate)
        {
            // Nothing newer than the caller's cursor: return the cursor to pass next time without
            // copying.
            if (_count == 0 || afterSequence >= _records[ ( _head + _count - 1 ) % _records.Length ].Sequence)
                return _nextSequence - 1;

            // Sequences are dense, so the slot is direct arithmetic from the first kept
            // record's sequence rather than a scan.
            var firstSequence = _records[ _head ].Sequence;
            // A cursor older than the oldest record kept (records were overwritten) starts at the
            // oldest; e.g. first kept 100 and cursor 104 start at index 5.
            var start         = afterSequence < firstSequence ? 0 : (int)( afterSequence - firstSequence + 1 );

            for (var i = start; i < _count; i++)
            {
                ref readonly var record = ref _records[ ( _head + i ) % _records.Length ];
                if (filter is null || filter(record)) into.Add(record);
            }

            return _nextSequence - 1;
        }
    }

    /// <summary>Full snapshot, oldest first -- for callers with no cursor to resume.</summary>
    public long ReadAll( List<LogRecord> into, Func<LogRecord, bool>? filter = null )
        => ReadSince(-1, into, filter);



    private readonly LogRecord[] _records;
    private long _nextSequence;
    private long _dropped;

    private int _count;         // records held
    private int _head;          // slot of the oldest one when _count > 0

    private readonly object _gate = new();
}
