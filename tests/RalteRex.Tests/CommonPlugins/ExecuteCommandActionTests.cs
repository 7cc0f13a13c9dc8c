/*
 * Runs an action's enter and exit shell commands through a runner that blocks until each process
 * ends. It then reads the app log to check that the failing enter command is reported exactly
 * once, at Info level, with its exit code and trimmed output. The exit command is checked by the
 * file it wrote. The class sits in the ProcessWideState collection because AppLog.Attach changes
 * the NLog configuration.
 */
using System.Diagnostics;
using NLog;
using RalteRex.Common.Logging;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins.Actions.ExecuteCommand;

namespace RalteRex.Tests.CommonPlugins;

[Collection(nameof(ProcessWideState))]
public class ExecuteCommandActionTests
{
    /// <summary>
    /// Test-side runner in place of 004's ProcessRunnerService (not in the build yet): runs the line
    /// through /bin/sh and finishes before it returns, so the action's report follows at once.
    /// </summary>
    private sealed class ShellRunner : IProcessRunnerService
    {
        /// <summary>
        /// The one-argument form runs the whole line as a /bin/sh -c script.
        /// </summary>
        public Task<ProcessResult> RunProcessAsync(string command) => RunProcessAsync("/bin/sh", command);

        /// <summary>
        /// Whatever fileName is, "-c" is passed first, so this only suits shells. Standard output
        /// is read to the end before WaitForExit, so a full pipe cannot stall the child. Standard
        /// error is not redirected, so only stdout reaches the ProcessResult.
        /// </summary>
        public Task<ProcessResult> RunProcessAsync(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(arguments);
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return Task.FromResult(new ProcessResult(process.ExitCode, output));
        }
    }

    [Fact]
    public void Enter_and_exit_run_their_shell_commands_and_a_failing_one_is_reported_with_its_exit_code()
    {
        AppLog.Attach();
        // A fresh GUID in the name keeps an earlier run's file from passing the final check.
        var marker = Path.Combine(TestRoot.Path, $"exit-{Guid.NewGuid():N}");
        var action = new ExecuteCommandActionModel(new ExecuteCommandActionConfig
        {
            EnterCommand = "echo entered; exit 3",
            ExitCommand = $"echo left > '{marker}'",
        }, new FakeCamera(), new ShellRunner());
        // The cursor marks where this test's records begin; ReadSince below looks only past it.
        var cursor = AppLog.Buffer.ReadAll([], _ => false);

        action.UpdateIsActivated(true, null);
        action.UpdateIsActivated(false, null);

        var records = new List<LogRecord>();
        // Only records starting "Failed to execute" are kept, so any other log lines from the
        // action don't affect the Single check.
        AppLog.Buffer.ReadSince(cursor, records, r => r.Message.StartsWith("Failed to execute"));
        Assert.Equal("Failed to execute enter command - exit code: 3, output: 'entered'", Assert.Single(records).Message);
        Assert.Equal(LogLevel.Info, records[0].Level);
        Assert.Equal("left", File.ReadAllText(marker).Trim());
    }
}
