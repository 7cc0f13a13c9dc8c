/*
 * Maps each MQTT failure type to the connection result type of the same name, except that Timeout
 * and ResponseTimeout both become Timeout.
 */
using System;
using AsyncMqtt.Mqtt;
using Elmerio.Connection.DomainObjects;

namespace Elmerio.Connection.Helpers
{
    // Required to map the internal AsyncMqtt result types to our public connection result types
    internal static class ElmerioConnectionResultExtensions
    {
        public static ElmerioConnectionResultType ToElmerioConnectionResultType(this MqttResultType result)
        {
            switch (result)
            {
                // Success has no error counterpart, so passing it throws. Callers must check for
                // success before converting.
                case MqttResultType.Success:
                    throw new InvalidOperationException();
                // ResponseTimeout is folded into Timeout, so the mapped result can no longer tell
                // the two apart.
                case MqttResultType.Timeout:
                case MqttResultType.ResponseTimeout:
                    return ElmerioConnectionResultType.Timeout;
                case MqttResultType.Cancelled:
                    return ElmerioConnectionResultType.Cancelled;
                case MqttResultType.NetworkProblem:
                    return ElmerioConnectionResultType.NetworkProblem;
                case MqttResultType.PermissionProblem:
                    return ElmerioConnectionResultType.PermissionProblem;
                case MqttResultType.Other:
                    return ElmerioConnectionResultType.Other;
                case MqttResultType.NotConnected:
                    return ElmerioConnectionResultType.NotConnected;
                case MqttResultType.ConnectTimeout:
                    return ElmerioConnectionResultType.ConnectTimeout;
                case MqttResultType.DnsError:
                    return ElmerioConnectionResultType.DnsError;
                case MqttResultType.ConnectionRefused:
                    return ElmerioConnectionResultType.ConnectionRefused;
                case MqttResultType.ConnectionFailed:
                    return ElmerioConnectionResultType.ConnectionFailed;
                // Any value not listed above throws ArgumentOutOfRangeException naming the
                // parameter, rather than falling back to Other.
                default:
                    throw new ArgumentOutOfRangeException(nameof(result), result, null);
            }
        }
    }

}
