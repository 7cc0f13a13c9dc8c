using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace RalteRex.Common.Logging;

/// <summary>
/// NLog target that copies every record into a <see cref="LogRingBuffer"/> -- that is
/// what puts the application's own log lines on the Logs page.
/// </summary>
[Target("RalteRexInMemory")]
public sealed class AppLogTarget : TargetWithLayout
{
    /// <summary>Set with <c>.WithProperty(AppLogTarget.CameraProperty, logicalName)</c> for per-camera records.</summary>
    public const string CameraProperty = "camera";

    /// <summary>Wires the target to a buffer and a minimum level.</summary>
    public static void Attach( LogRingBuffer buffer, LogLevel minLevel )
    {
        // Extends any existing configuration rather than replacing it, so targets set up elsewhere
        // keep working.
        var config = LogManager.Configuration ?? new LoggingConfiguration();

        var target = new AppLogTarget(buffer);
        config.AddTarget(target);
        // Inserted at the front so the rule is evaluated before other rules, which could otherwise
        // stop the record from reaching this target.
        config.LoggingRules.Insert(0, new LoggingRule("*", minLevel, target));

        // Reassigning the configuration is what makes NLog apply the added target and rule.
        LogManager.Configuration = config;
    }



    private readonly LogRingBuffer _buffer;

    public AppLogTarget( LogRingBuffer buffer )
    {
        _buffer = buffer;
        Name    = "ralterex-memory";
        Layout  = "${message}";
    }

    protected override void Write( LogEventInfo logEvent )
    {
        string? camera = null;
        // A camera property that is not a string is treated as no camera.
        if (logEvent.Properties.TryGetValue(CameraProperty, out var value))
            camera = value as string;

        _buffer.Write(logEvent.TimeStamp,
                      logEvent.Level,
                      RenderLogEvent(Layout, logEvent),
                      camera,
                      logEvent.Exception?.ToString());
    }
}
