using System.Text.Json.Serialization;

namespace RalteRex.Gui.Training.Runs;

/// <summary>
/// Lifecycle of a training run. Stored as its name, so only ever append new values at the end.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrainingRunState>))]
public enum TrainingRunState
{
    /// <summary>
    /// Values are pinned so the numeric order stays stable even though JSON stores names.
    /// </summary>
    Created = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    /// <summary>The user killed the run on purpose — this is not a failure.</summary>
    Cancelled = 4,
    /// <summary>The app was closed while the run was still going.</summary>
    Interrupted = 5
}

/// <summary>The training environment's own lifecycle, independent of any single run.</summary>
public enum TrainingEnvState
{
    /// <summary>
    /// Default before the environment has been checked.
    /// </summary>
    Unknown = 0,
    NotInstalled = 1,
    Installing = 2,
    Ready = 3,
    Broken = 4
}
