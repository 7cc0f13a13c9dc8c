// Replaces gstreamer-sharp's GLib.ExceptionManager, UnhandledExceptionArgs and
// UnhandledExceptionHandler: exceptions thrown by managed handlers of native callbacks (signals,
// pad probes) are handed here instead of unwinding into native code.
namespace GLib;

public delegate void UnhandledExceptionHandler(UnhandledExceptionArgs args);

public class UnhandledExceptionArgs(object exception, bool isTerminating)
    : UnhandledExceptionEventArgs(exception, isTerminating)
{
    public bool ExitApplication { get; set; }
}

public static class ExceptionManager
{
    public static event UnhandledExceptionHandler? UnhandledException;

    public static void RaiseUnhandledException(Exception e, bool isTerminal)
    {
        var handler = UnhandledException;
        if (handler == null)
        {
            Console.Error.WriteLine("Unhandled exception in a GLib callback: " + e);
            if (isTerminal)
                Environment.Exit(1);
            return;
        }

        var args = new UnhandledExceptionArgs(e, isTerminal) { ExitApplication = isTerminal };
        handler(args);
        if (args.ExitApplication)
            Environment.Exit(1);
    }
}
