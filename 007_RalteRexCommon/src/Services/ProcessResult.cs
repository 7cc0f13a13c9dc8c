namespace RalteRex.Common.Services;

/// <summary>
/// The outcome of a finished process: its exit code and what it wrote.
/// </summary>
public record ProcessResult(int ExitCode, string Output);
