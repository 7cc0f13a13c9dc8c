using AsyncMqtt.Mqtt;

namespace Elmerio.Client.Services;

/// <summary>
/// Holds a result, or a non-success MqttResultType with a null Result.
/// </summary>
public class Response<T> where T : class
{
    public MqttResultType Type { get; private set; }


    public T? Result { get; private set; }

    public Response(T result)
    {
        Result = result;
        Type = MqttResultType.Success;
    }

    public Response(MqttResultType error)
    {
        // Success must go through the result constructor, so that Result is set.
        if (error == MqttResultType.Success) throw new ArgumentException();
        Type = error;
    }

    public static Response<T> Success(T result)
    {
        return new Response<T>(result);
    }

    public static Response<T> Timeout()
    {
        return new Response<T>(MqttResultType.Timeout);
    }

    public static Response<T> Cancelled()
    {
        return new Response<T>(MqttResultType.Cancelled);
    }
}
