// Plain stand-in for the Elmerio server, which cannot be had here. An in-process MQTT broker
// (MQTTnet.Server) listening on 127.0.0.1 only, plus a responder that reads the client's packets with
// 006's own serializer (LZ4 on, as the user client sends them) and answers as the server would:
// the retained status "1", the session-create login (one configured user/password, or a session
// token it issued), one thing with a boolean switch node, and node updates (ack, then the thing's
// echo of the new value with a success result).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Buffers;
using Elmerio.Api;
using Elmerio.Api.Enums;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Api.Node;
using Elmerio.Api.NodeUpdates;
using Elmerio.Common;
using Elmerio.Node;
using Elmerio.Serialization;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;
using MQTTnet;
using MQTTnet.Server;

namespace ElmerioServer;

public sealed class ElmerioStandInServer(string username, string password) : IAsyncDisposable
{
    public const string ThingToken = "thing-token-1";
    public const string ThingName = "Garage";
    public const string SwitchNodeName = "light";

    private readonly NewPacketSerializer _serializer = new();
    private readonly ConcurrentDictionary<string, bool> _sessionTokens = new();
    private MqttServer? _broker;
    private int _packetId;

    /// <summary>
    /// A free loopback port, picked once so that a restarted broker comes back on the same address.
    /// </summary>
    public int Port { get; } = GetFreePort();

    public string ConnectionString => $"mqtt://127.0.0.1:{Port}";

    /// <summary>
    /// The switch as the thing holds it.
    /// </summary>
    public IElmerioValue SwitchValue { get; private set; } = ElmerioBool.False;

    public int Logins;

    /// <summary>
    /// A value a user asked the thing to take.
    /// </summary>
    public event EventHandler<ValueUpdateItem>? ValueReceived;

    public async Task StartAsync()
    {
        var options = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointPort(Port)
            .WithDefaultEndpointReuseAddress()
            .Build();
        _broker = new MqttServerFactory().CreateMqttServer(options);
        _broker.InterceptingPublishAsync += args =>
        {
            var message = args.ApplicationMessage;
            if (message.Topic.StartsWith(CommonConstants.UserRequestTopic))
                _ = Task.Run(() => Respond(message.Topic[CommonConstants.UserRequestTopic.Length..], message.Payload.ToArray()));
            return Task.CompletedTask;
        };
        await _broker.StartAsync();
        await _broker.UpdateRetainedMessageAsync(new MqttApplicationMessageBuilder()
            .WithTopic(CommonConstants.ServerStatusTopic).WithPayload("1").WithRetainFlag().Build());
    }

    public async Task StopAsync()
    {
        if (_broker == null) return;
        await _broker.StopAsync();
        _broker.Dispose();
        _broker = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task Respond(string topicSuffix, byte[] payload)
    {
        switch (_serializer.DeserializePacket(payload, compress: true))
        {
            case UserSessionCreatePacket login:
                await Send(CommonConstants.UserResponseTopic + login.LoginToken, Login(login.Credential));
                break;
            case UpdateNodesFromUserPacket update:
                var outTopic = CommonConstants.ClientIncomingSubscriptionTopic + topicSuffix;
                await Send(outTopic, new UpdateNodesFromUserAck { PacketId = update.PacketId });
                foreach (var item in update.ValueUpdates)
                {
                    SwitchValue = item.Value;
                    ValueReceived?.Invoke(this, item);
                }

                await Send(outTopic, new UpdateNodesFromThingPacket(Interlocked.Increment(ref _packetId),
                    valueUpdates: update.ValueUpdates,
                    updateResults: update.ValueUpdates.Select(i => new NodeUpdateResulItem(i.NodeId,
                        new DeviceNodeUpdateResult(DeviceNodeUpdateResultType.Success))).ToList()));
                break;
        }
    }

    private UserSessionCreateAckPacket Login(IElmerioCredential? credential)
    {
        var accepted = credential switch
        {
            UsernamePasswordCredential c => c.Username == username && c.Password == password,
            SessionTokenCredential c => _sessionTokens.ContainsKey(c.SessionToken),
            _ => false
        };
        if (!accepted) return new UserSessionCreateAckPacket(LoginResponseType.InvalidCredentials);

        Interlocked.Increment(ref Logins);
        var sessionId = Guid.NewGuid().ToString("N");
        _sessionTokens[sessionId] = true;
        var node = new PacketNode(SwitchNodeName, ElmerioUnit.None, NodeType.BasicValue, null!, false, SwitchValue, NodeKind.Normal);
        return new UserSessionCreateAckPacket(LoginResponseType.Success,
            CommonConstants.ClientIncomingSubscriptionTopic + sessionId,
            CommonConstants.UserRequestTopic + sessionId,
            [new NodeGroup(1, ThingToken, ThingName, [node])],
            DateTime.UtcNow, sessionId, username, username);
    }

    private Task Send(string topic, IPacket packet) =>
        _broker!.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder()
            .WithTopic(topic).WithPayload(_serializer.SerializePacket(packet, compress: true)).Build()));

    private static int GetFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
