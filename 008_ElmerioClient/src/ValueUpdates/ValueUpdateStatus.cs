/*
 * Two outcomes an update step reports: still running or nothing to send.
 */
namespace Elmerio.Client.ValueUpdates
{
    enum ValueUpdateStatus
    {
        InProgress,
        NoUpdateToSend
    }
}
