using System;
using System.Threading;
using GLib;
using NLog;
using ExceptionManager = GLib.ExceptionManager;

namespace RalteRex.Gstreamer.Helpers;

// Exceptions thrown by managed callbacks invoked from native GStreamer code end
// the process. This observer logs them before the exit. A NullReferenceException
// raised in GLib.SignalClosure.MarshalCallback is a signal emission racing its
// handler being unsubscribed; that one is dropped.
internal static class GLibCallbackExceptions
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private static int _installed;

    public static void Install()
    {
        // Exchange makes repeated or concurrent calls subscribe the handler only once.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
            return;

        ExceptionManager.UnhandledException += OnUnhandledException;
    }

    private static void OnUnhandledException(UnhandledExceptionArgs args)
    {
        var exception = args.ExceptionObject as Exception;
        if (IsUnsubscribeRace(exception))
        {
            _logger.Debug("Dropped a GLib signal emission that raced its handler being unsubscribed");
            return;
        }

        _logger.Fatal(exception, "Unhandled exception in a GStreamer callback - exiting");
        NLog.LogManager.Flush(TimeSpan.FromSeconds(2));
        // Every other exception still ends the process; the log flush first gives the fatal entry
        // up to 2 s to reach its targets.
        args.ExitApplication = true;
    }

    private static bool IsUnsubscribeRace(Exception? exception)
    {
        if (exception is not NullReferenceException)
            return false;

        var site = exception.TargetSite;
        // The race is recognised by its throwing method; a NullReferenceException from anywhere
        // else is treated as fatal.
        return site is { Name: "MarshalCallback" } && site.DeclaringType?.FullName == "GLib.SignalClosure";
    }
}
