/*
 * Avalonia application class that loads its XAML and, outside design mode, starts GStreamer and
 * hooks process-wide crash, unobserved-task and exit handlers. Once the framework is ready, it
 * builds the application root through the bootstrapper. That root becomes the app's DataContext,
 * and its main window view model is attached to a new desktop main window. The root is then
 * initialized, and on process exit a clean shutdown is recorded and the logs are flushed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gui.ApplicationRoot;
using NLog;

namespace RalteRex.Gui;

public class App : Application
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
    public static DateTime StartupTime { get; set; }

    public App()
    {
        _logger.Info("App::Constructor");
    }

    public override void Initialize()
    {
        _logger.Info("App::Initalize");
        AvaloniaXamlLoader.Load(this);

        // The designer previewer returns here, so it never starts GStreamer or registers
        // process-wide handlers.
        if (Avalonia.Controls.Design.IsDesignMode) return;

        GstHelper.InitializeGstreamer(null);

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        _logger.Info("App::OnFrameworkInitializationCompleted");
        if (Avalonia.Controls.Design.IsDesignMode) return;

        var root = Bootstrapper.Build();
        DataContext = root;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow
            {
                DataContext = root.MainWindowViewModel
            };

        // Runs after the main window is created and bound, so the view model already has its
        // window when initialization begins.
        root.Initialize();

        _logger.Info("App::OnFrameworkInitializationCompleted finished");

        base.OnFrameworkInitializationCompleted();
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The exception object is not guaranteed to be an Exception, so the cast may log a null
        // exception alongside the message.
        _logger.Fatal(e.ExceptionObject as Exception, "App crashed (terminating: {0})", e.IsTerminating);
        // Flushing with a three-second limit gives the fatal entry a chance to reach its targets
        // before a terminating crash ends the process.
        LogManager.Flush(TimeSpan.FromSeconds(3));
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        _logger.Error(e.Exception, "Unobserved task exception");
        // The exception is logged first, then marked as observed.
        e.SetObserved();
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        _logger.Info("Process exiting");

        Services.GpuResetMonitor.MarkCleanExit();
        // Flushes the log only after the clean-exit mark, so the exit message is written last.
        LogManager.Flush(TimeSpan.FromSeconds(3));
    }

}
