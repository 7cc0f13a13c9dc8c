/*
 * Runs one configured command when a trigger becomes active and another when it stops being
 * active, using the injected process runner. Both commands are copied from the config at
 * construction. They are exposed as editable properties tagged for chat tool access, and GetConfig
 * writes them back into a new config. A blank command is skipped with a log entry. Failures,
 * whether a non-zero exit code or a thrown exception, are only logged.
 */
using System;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using RalteRex.Common.Services;
using NLog;

namespace RalteRex.CommonPlugins.Actions.ExecuteCommand;

internal class ExecuteCommandActionModel : ActionBaseModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly IProcessRunnerService _processRunnerService;

    public ExecuteCommandActionModel(ExecuteCommandActionConfig config, ICameraInterface cameraInterface, IProcessRunnerService processRunnerService) : base(cameraInterface)
    {
        EnterCommand = config.EnterCommand;
        ExitCommand = config.ExitCommand;
        _processRunnerService = processRunnerService;
    }

    [ChatToolField("enter_command", "Command run when the trigger becomes active")]
    public string EnterCommand { get; set; }
    [ChatToolField("exit_command", "Command run when the trigger stops being active")]
    public string ExitCommand { get; set; }

    /// <summary>
    /// Async void returns to the caller at the first await, so the catch keeps failures from
    /// escaping onto the synchronization context.
    /// </summary>
    public override async void EnterAction(DateTime? videoTimestamp)
    {
        try
        {
            // Null, empty or whitespace-only commands count as not configured.
            if (string.IsNullOrWhiteSpace(EnterCommand))
            {
                _logger.Info("Enter command is empty");
                return;
            }
            _logger.Info("Executing enter command: {0}", EnterCommand);

            var result = await _processRunnerService.RunProcessAsync(EnterCommand);
            // A non-zero exit code is logged with the process output at Info level and is not
            // thrown.
            if (result.ExitCode != 0)
            {
                _logger.Info("Failed to execute enter command - exit code: {0}, output: '{1}'", result.ExitCode, result.Output);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to run command");
        }
    }

    public override async void ExitAction()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ExitCommand))
            {
                _logger.Info("Exit command is empty");
                return;
            }
            _logger.Info("Executing exit command: {0}", ExitCommand);

            var result = await _processRunnerService.RunProcessAsync(ExitCommand);
            if (result.ExitCode != 0)
            {
                _logger.Info("Failed to execute exit command - exit code: {0}, output: '{1}'", result.ExitCode, result.Output);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to run command");
        }
    }

    public override ActionConfigBase GetConfig()
    {
        return new ExecuteCommandActionConfig
        {
            EnterCommand = EnterCommand,
            ExitCommand = ExitCommand
        };
    }

    public override string ToString()
    {
        return "ExecuteCommand";
    }
}
