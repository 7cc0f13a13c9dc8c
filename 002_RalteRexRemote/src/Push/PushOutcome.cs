using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalteRex.Remote.Push;
/// <summary>
/// Gone is distinct from Failed, so callers can tell a dead subscription from a transient error.
/// Sent means delivered to the push service; Rejected and Failed separate a refusal by the service
/// from a send that did not complete. Delivered and PhoneDisabled are the names the settings page
/// shows them by: a push the service took, and a subscription the phone has dropped.
/// </summary>
public enum PushOutcome
{
    Sent,
    Gone,
    Rejected,
    Failed,
    Delivered = Sent,
    PhoneDisabled = Gone,
}
