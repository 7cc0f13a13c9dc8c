using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using RalteRex.Common.Logging;
using RalteRex.Gui.Logging.ViewModels;
using RalteRex.Gui.Logging.Views;

namespace RalteRex.Gui.Logging;

/// <summary>
/// Manages the non-modal log viewer windows, one per scope: the whole app, or a single camera.
/// Every scope shares the one <see cref="LogBuffer"/>; each window is given the camera it shows.
/// </summary>
public sealed class LogWindowService
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
    private const string AppScopeKey = "*";

    /// <summary>
    /// Keyed by camera name, or by "*" for the whole app; a camera named "*" would share the app
    /// window.
    /// </summary>
    private readonly Dictionary<string, Window> _windows = new(StringComparer.Ordinal);

    /// <summary>Opens (or focuses) the whole-app log window.</summary>
    public void ShowAppLog() => Show(AppScopeKey, null);

    /// <summary>Opens (or focuses) the log window for one camera, by its name.</summary>
    public void ShowCameraLog(string? cameraName)
    {
        // A blank or missing camera name opens the whole-app window instead of a camera scope.
        if (string.IsNullOrWhiteSpace(cameraName))
        {
            ShowAppLog();
        }
        else
        {
            Show(cameraName, cameraName);
        }
    }

    private void Show(string scopeKey, string? cameraName)
    {
        if (_windows.TryGetValue(scopeKey, out var existing))
        {
            existing.Activate();
            return;
        }

        var window = new LogWindow
        {
            DataContext = new LogWindowViewModel(AppLog.Buffer, cameraName)
        };
        // Removing the entry on close lets the next Show create a new window instead of activating
        // a closed one.
        window.Closed += (_, _) => _windows.Remove(scopeKey);
        _windows[scopeKey] = window;

        // Best effort parent: tooling or headless runs may not have a classic lifetime/main window.
        var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (main != null)
        {
            window.Show(main);
        }
        else
        {
            window.Show();
        }
        _logger.Info("Opened log window ({0})", cameraName ?? "whole app");
    }
}
