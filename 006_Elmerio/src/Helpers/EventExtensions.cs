/*
 * Raises an event by calling each subscriber in its invocation list separately. An exception from
 * one subscriber is logged and the rest still run. The non-generic and generic overloads follow
 * the same pattern.
 */
using CommonLib.Logging;

namespace Elmerio.Helpers;

/// <summary>
/// Raises events so that one failing subscriber is logged and does not stop the others or the
/// raiser.
/// </summary>
public static class EventExtensions
{
    private static readonly ILogger Logger = CommonLib.Logging.Logger.Get("SafeRaiseEvent");

    public static void SafeRaiseEvent(this EventHandler? handler, object sender, EventArgs? eventArgs = null)
    {
        if (handler == null) return;
        // The invocation list is a snapshot, so handlers added or removed during the loop do not
        // change who gets called.
        foreach (EventHandler subscriber in handler.GetInvocationList())
        {
            try
            {
                // A null eventArgs becomes EventArgs.Empty, so subscribers of this overload never
                // see null.
                subscriber(sender, eventArgs ?? EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.Error("Event subscriber {0} failed: {1}", subscriber.Method.Name, e);
            }
        }
    }

    public static void SafeRaiseEvent<T>(this EventHandler<T>? handler, object sender, T eventArgs)
    {
        if (handler == null) return;
        foreach (EventHandler<T> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(sender, eventArgs);
            }
            catch (Exception e)
            {
                Logger.Error("Event subscriber {0} failed: {1}", subscriber.Method.Name, e);
            }
        }
    }
}
