// Part of the AsyncMqtt stand-in: the IMqttClient implementation, doing the work on MQTTnet.
using System.Buffers;
using System.Net.Sockets;
using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;

namespace AsyncMqtt.Mqtt;

internal sealed class MqttNetClient : IMqttClient
{
    private readonly MQTTnet.IMqttClient _client = new MQTTnet.MqttClientFactory().CreateMqttClient();
    private int _messagesSent;
    private int _messagesReceived;

    public MqttNetClient()
    {
        _client.DisconnectedAsync += args =>
        {
            // A failed connect attempt also ends here; only the end of an established connection
            // counts as closed.
            if (args.ClientWasConnected)
                ConnectionClosed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };
        _client.ApplicationMessageReceivedAsync += args =>
        {
            Interlocked.Increment(ref _messagesReceived);
            var message = args.ApplicationMessage;
            PublishReceived?.Invoke(this, new MqttPublishReceivedArgs(message.Topic, message.Payload.ToArray()));
            return Task.CompletedTask;
        };
    }

    public bool IsConnected => _client.IsConnected;

    public MqttClientConfiguration Configuration { get; private set; } = new();

    public int MessagesSent => _messagesSent;

    public int MessagesReceived => _messagesReceived;

    public event EventHandler? ConnectionClosed;

    public event EventHandler<MqttPublishReceivedArgs>? PublishReceived;

    public async Task<MqttResultType> Connect(MqttClientConfiguration configuration, CancellationToken cancellationToken)
    {
        Configuration = configuration;
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(configuration.Hostname, configuration.Port)
            .WithClientId(configuration.ClientId)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(configuration.KeepAlive))
            .WithCleanSession();
        if (configuration.Credential != null)
            builder.WithCredentials(configuration.Credential.UserName, configuration.Credential.Password);
        if (configuration.LastWill is { } will)
        {
            builder.WithWillTopic(will.Topic)
                .WithWillPayload(System.Text.Encoding.UTF8.GetBytes(will.Message))
                .WithWillQualityOfServiceLevel(ToQos(will.Qos))
                .WithWillRetain(will.Retain);
        }

        try
        {
            var result = await _client.ConnectAsync(builder.Build(), cancellationToken).ConfigureAwait(false);
            return result.ResultCode switch
            {
                MqttClientConnectResultCode.Success => MqttResultType.Success,
                MqttClientConnectResultCode.NotAuthorized or MqttClientConnectResultCode.BadUserNameOrPassword => MqttResultType.NotAuthorized,
                _ => MqttResultType.ConnectionRefused
            };
        }
        catch (Exception e)
        {
            return ToResult(e, cancellationToken, MqttResultType.ConnectTimeout);
        }
    }

    public async Task Disconnect()
    {
        try
        {
            await _client.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Already gone; ConnectionClosed has been or will be raised by the disconnect.
        }
    }

    public async Task<MqttResultType> Publish(string topic, byte[] payload, MqttQos qos, bool retain, CancellationToken cancellationToken)
    {
        if (!_client.IsConnected) return MqttResultType.NotConnected;
        try
        {
            var result = await _client.PublishAsync(BuildMessage(topic, payload, qos, retain), cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess) return MqttResultType.PermissionProblem;
            Interlocked.Increment(ref _messagesSent);
            return MqttResultType.Success;
        }
        catch (Exception e)
        {
            return ToResult(e, cancellationToken, MqttResultType.Timeout);
        }
    }

    public MqttResultType PublishForget(string topic, byte[] payload, MqttQos qos, bool retain)
    {
        if (!_client.IsConnected) return MqttResultType.NotConnected;
        _ = Publish(topic, payload, qos, retain, CancellationToken.None);
        return MqttResultType.Queued;
    }

    public async Task<MqttResultType> Subscribe(string topic, MqttQos qos, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!_client.IsConnected) return MqttResultType.NotConnected;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            var options = new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic, ToQos(qos)).Build();
            var result = await _client.SubscribeAsync(options, timeoutSource.Token).ConfigureAwait(false);
            // Granted QoS codes are 0..2; anything higher is a refusal.
            return result.Items.All(i => (int)i.ResultCode <= 2) ? MqttResultType.Success : MqttResultType.PermissionProblem;
        }
        catch (Exception e)
        {
            return ToResult(e, cancellationToken, MqttResultType.Timeout);
        }
    }

    public void Dispose() => _client.Dispose();

    private static MqttApplicationMessage BuildMessage(string topic, byte[] payload, MqttQos qos, bool retain) =>
        new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel(ToQos(qos))
            .WithRetainFlag(retain)
            .Build();

    private static MqttQualityOfServiceLevel ToQos(MqttQos qos) => qos switch
    {
        MqttQos.AtLeastOnce => MqttQualityOfServiceLevel.AtLeastOnce,
        MqttQos.ExactlyOnce => MqttQualityOfServiceLevel.ExactlyOnce,
        _ => MqttQualityOfServiceLevel.AtMostOnce
    };

    /// <summary>
    /// Maps an MQTTnet failure to a result; a cancelled wait is Cancelled when the caller's token
    /// asked for it and a timeout otherwise.
    /// </summary>
    private static MqttResultType ToResult(Exception e, CancellationToken cancellationToken, MqttResultType timeoutResult)
    {
        if (cancellationToken.IsCancellationRequested) return MqttResultType.Cancelled;
        switch (e)
        {
            case OperationCanceledException:
            case MqttCommunicationTimedOutException:
                return timeoutResult;
            case MqttConnectingFailedException:
                return MqttResultType.ConnectionRefused;
            case MqttClientNotConnectedException:
                return MqttResultType.NotConnected;
        }

        var socketError = (e as SocketException ?? e.InnerException as SocketException)?.SocketErrorCode;
        return socketError switch
        {
            SocketError.ConnectionRefused => MqttResultType.ConnectionRefused,
            SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => MqttResultType.DnsError,
            null when e is MqttCommunicationException => MqttResultType.NetworkProblem,
            null => MqttResultType.Other,
            _ => MqttResultType.ConnectionFailed
        };
    }
}
