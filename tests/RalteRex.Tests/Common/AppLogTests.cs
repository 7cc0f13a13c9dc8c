/*
 * Logs through NLog after AppLog.Attach and reads the lines back from AppLog.Buffer with their
 * message, level and camera property; a cursor from one read limits the next read to newer lines.
 * A small ring filled past its capacity drops and counts its oldest records.
 */
using NLog;
using RalteRex.Common.Logging;

namespace RalteRex.Tests.Common;

public class AppLogTests
{
    [Fact]
    public void Attached_log_lines_land_in_the_buffer_and_ReadSince_returns_only_newer_ones()
    {
        AppLog.Attach();
        var logger = LogManager.GetLogger("AppLogTests");
        var marker = Guid.NewGuid().ToString();
        var records = new List<LogRecord>();
        // AppLog.Buffer is static and shared, so only lines starting with this test's unique
        // marker are counted.
        bool Mine(LogRecord r) => r.Message.StartsWith(marker);

        logger.Info(marker + " one");
        var cursor = AppLog.Buffer.ReadAll(records, Mine);
        logger.WithProperty(AppLogTarget.CameraProperty, "porch").Warn(marker + " two");
        var since = new List<LogRecord>();
        AppLog.Buffer.ReadSince(cursor, since, Mine);

        Assert.Equal(marker + " one", Assert.Single(records).Message);
        var second = Assert.Single(since);
        Assert.Equal((marker + " two", "porch", LogLevel.Warn), (second.Message, second.Camera, second.Level));
    }

    [Fact]
    public void A_full_ring_drops_the_oldest_and_a_stale_cursor_starts_at_the_oldest_kept()
    {
        var ring = new LogRingBuffer(capacity: 3);
        for (var i = 0; i < 5; i++)
            ring.Write(DateTime.Now, LogLevel.Info, $"m{i}", null, null);

        var records = new List<LogRecord>();
        var next = ring.ReadSince(0, records);

        // Five writes into capacity 3 keep m2 to m4 and drop two; cursor 0 is older than anything
        // kept, so reading starts at m2, and the returned cursor 4 finds nothing newer.
        Assert.Equal(["m2", "m3", "m4"], records.Select(r => r.Message));
        Assert.Equal(2, ring.DroppedCount);
        Assert.Equal(4, next);
        Assert.Equal(4, ring.ReadSince(next, records = []));
        Assert.Empty(records);
    }
}
