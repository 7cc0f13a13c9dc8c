/*
 * Wraps either a result object with type Success, or an MQTT failure type with a null result. The
 * error constructor rejects Success, so Type is Success only for instances built from a result.
 */
using System;
using AsyncMqtt.Mqtt;

namespace Elmerio.Connection.Helpers
{
    public class Response<T> where T : class
    {
        public MqttResultType Type { get; private set; }
        public T Result { get; private set; }

        public Response(T result)
        {
            Result = result;
            Type = MqttResultType.Success;
        }

        public Response(MqttResultType error)
        {
            if (error == MqttResultType.Success)
            {
                throw new ArgumentException();
            }

            Type = error;
        }

        public static Response<T> Success(T result)
        {
            return new(result);
        }

        public static Response<T> Timeout() => new(MqttResultType.Timeout);
        public static Response<T> Cancelled() => new(MqttResultType.Cancelled);
    }

}
