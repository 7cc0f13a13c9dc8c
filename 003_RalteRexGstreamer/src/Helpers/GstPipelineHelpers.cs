/*
 * Offers an awaitable state change for an element: the blocking GStreamer calls run on a
 * thread-pool thread, and problems are reported through the given event source.
 */
using System.Diagnostics;
using Gst;

namespace RalteRex.Gstreamer.Helpers;

internal static class GstPipelineHelpers
{
    // Sets the state on a worker thread and waits up to 30 seconds for the change to complete.
    public static async Task<StateChangeReturn> SetStateAsync(this Element element,
        GstStreamEventSource eventSource, State state)
    {
        var elementName = GstHelper.GetElementName(element.Handle);
        return await System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var stateChangeResult = element.SetState(state);
                if (stateChangeResult == StateChangeReturn.Failure)
                    eventSource.Error("Failed to set '{0}' state to {1}, result: {2}", elementName, state,
                        stateChangeResult);

                var stopwatch = Stopwatch.StartNew();
                var timeout = TimeSpan.FromSeconds(30);
                // Blocks until an asynchronous change completes or 30 s (30,000,000,000 ns) pass;
                // only a change slower than 100 ms is logged as info.
                var returnValue = element.GetState(out var _, out var _, (ulong)timeout.TotalNanoseconds);
                if (returnValue == StateChangeReturn.Success)
                {
                    if (stopwatch.ElapsedMilliseconds > 100)
                        eventSource.Info("State of element '{0}' changed to {1} in {2} ms", elementName, state,
                            stopwatch.ElapsedMilliseconds);
                }
                else
                {
                    eventSource.Error("Failed to change state of '{0}' to {1} within {2} ms, result: {3}", elementName,
                        state, stopwatch.ElapsedMilliseconds, returnValue);
                }

                // Returns SetState's immediate result, for example Async, not the GetState
                // outcome, so a timeout shows up only in the log.
                return stateChangeResult;
            }
            catch
            {
                // Any exception is swallowed and reported as Failure without being logged.
                return StateChangeReturn.Failure;
            }
        });
    }
}
