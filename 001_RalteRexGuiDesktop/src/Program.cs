using System;
using Avalonia;
using RalteRex.Gui.YOLO;
using NLog;

namespace RalteRex.Gui.Desktop;

class Program
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static int Main(string[] args)
    {
        // The helper check runs before the working directory, logging and Avalonia are set up, so
        // a helper process never starts the GUI and returns its own exit code.
        if (TensorRtCreateEngineHelper.IsHelperInvocation(args))
        {
            return TensorRtCreateEngineHelper.RunFromArgs(args);
        }

        // The working directory might not be where you would expect it when the app is
        // started through an app package or on Linux as an AppImage
        // https://github.com/AvaloniaUI/Avalonia/issues/7390
        Environment.CurrentDirectory = Common.Helpers.EnvHelper.GetRootPath();

        App.StartupTime = DateTime.Now;

        // Logging is attached before the first log call so the startup message reaches the
        // configured targets.
        Common.Logging.AppLog.Attach(null);
        _logger.Info("App started with args: {0}", string.Join(",", args));

        // This blocks until the last window closes, then the exit code is logged and returned.
        int returnCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        _logger.Info("App closing with exit code {0}", returnCode);

        return returnCode;
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseHarfBuzz()
            .LogToTrace();
}
