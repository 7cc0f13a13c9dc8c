/*
 * A plain holder for one log event: its GLib level flags, message text and optional exception.
 */
using System;
using GLib;

namespace RalteRex.Gstreamer.Helpers;

public class GstLogEvent(LogLevelFlags logLevel, string message, Exception? exception = null)
{
    public Exception? Exception { get; private set; } = exception;

    public LogLevelFlags LogLevel { get; } = logLevel;

    public string Message { get; } = message;
}
