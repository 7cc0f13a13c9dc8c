using System.Threading.Tasks;

namespace RalteRex.Common.Services;

/// <summary>
/// Runs a process and captures its result.
/// The concrete implementation is host specific.
/// </summary>
public interface IProcessRunnerService
{
    /// <summary>
    /// Executes the command line.
    /// </summary>
    Task<ProcessResult> RunProcessAsync(string command);

    /// <summary>
    /// Executes the file with the given arguments.
    /// </summary>
    Task<ProcessResult> RunProcessAsync(string fileName, string arguments);
}
