using System;
using NLog;

namespace RalteRex.Common.Logging;

/// <summary>One log line as the viewer sees it.</summary>
/// <param name="Sequence">Monotonically increasing across the ring's lifetime, so consumers can ask only for lines newer than the last one they saw.</param>
public readonly record struct LogRecord( long Sequence, DateTime Timestamp, LogLevel Level,
                                         string Message, string? Camera, string? Exception );
