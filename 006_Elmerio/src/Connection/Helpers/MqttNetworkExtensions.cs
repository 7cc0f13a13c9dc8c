using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Logging;
using CommonLib.Tasks;
using Elmerio.Common;
using AsyncMqtt.Mqtt;
using Elmerio.Connection.DomainObjects;

namespace Elmerio.Connection.Helpers
{
    /// <summary>
    /// Network extensions
    /// </summary>
    internal static class MqttNetworkExtensions
    {
        /// <summary>
        /// Check if service is available
        /// </summary>
        /// <param name="mqttClient">Mqtt</param>
        /// <param name="timeout">Timeout for first value</param>
        /// <param name="logger">Logger to use</param>
        /// <param name="cancellationToken">Cancel if connect request cancelled</param>
        /// <returns></returns>
        public static async Task<ElmerioConnectionResultType> CheckIfServiceIsAvailable(this IMqttClient mqttClient, TimeSpan timeout, ILogger logger, CancellationToken cancellationToken)
        {
            // Returns early so a cancelled token does not subscribe or attach handlers.
            if (cancellationToken.IsCancellationRequested)
            {
                return ElmerioConnectionResultType.Cancelled;
            }

            var taskCompletionSource = new TimeoutTcs<ElmerioConnectionResultType>(timeout, 
                timeoutValue: ElmerioConnectionResultType.Timeout,
                cancellationToken: cancellationToken,
                cancellationValue: ElmerioConnectionResultType.Cancelled,
                debugName: "check_if_service_is_available");

            void PublishReceived(object sender, MqttPublishReceivedArgs args)
            {
                if (args.Topic != CommonConstants.ServerStatusTopic)
                {
                    return;
                }

                var lastClientStatus = Encoding.UTF8.GetString(args.Payload, 0, args.Payload.Length);
                // Only the first status value decides the result; later status messages are
                // ignored by TrySetResult.
                taskCompletionSource.TrySetResult(lastClientStatus == "1" ?
                    ElmerioConnectionResultType.Success : 
                    ElmerioConnectionResultType.ServiceUnavailable);
            }

            // Handler is attached before subscribing so a retained status delivered right after
            // subscribe is not missed.
            mqttClient.PublishReceived += PublishReceived;

            // subscribe to status topic
            var subscribeResult = await mqttClient.Subscribe(CommonConstants.ServerStatusTopic, MqttQos.ExactlyOnce, timeout, cancellationToken);
            // A failed subscribe is only logged; the wait below then ends with the timeout value.
            if (subscribeResult != MqttResultType.Success)
            {
                logger.Warn("Suscribe to status topic failed: {0}", subscribeResult);
            }

            // at this moment service status, cancel or timeout will be detected. wait for it
            var result = await taskCompletionSource.Task;

            //don't forget to unsubscribe
            mqttClient.PublishReceived -= PublishReceived;

            // The status-topic subscription is left in place so later changes reach
            // MqttClientOnPublishReceived.
            return result;
        }
    }
}
