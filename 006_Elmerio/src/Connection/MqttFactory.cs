/*
 * Creates MQTT clients by passing the tag name straight to MqttClientFactory.Create.
 */
using AsyncMqtt.Mqtt;

namespace Elmerio.Connection
{
    public class MqttFactory : IMqttFactory
    {
        public IMqttClient Create(string tagName)
        {
            return MqttClientFactory.Create(tagName);
        }
    }
}
