// Replaces AsyncMqtt.Mqtt.MqttResultType of the AsyncMqtt client library (stub, written from its callers).
namespace AsyncMqtt.Mqtt;

/// <summary>
/// Outcome of a connect, subscribe or publish.
/// </summary>
public enum MqttResultType
{
    Success,
    Queued,
    Timeout,
    ResponseTimeout,
    Cancelled,
    NetworkProblem,
    PermissionProblem,
    Other,
    NotConnected,
    ConnectTimeout,
    DnsError,
    ConnectionRefused,
    ConnectionFailed,
    NotAuthorized
}
