/*
 * Turns a single MQTT connection handler into a user session, with statistics, thing management,
 * node and firmware services all built on that shared handler. Start hands the connection string
 * and the current credential to the handler, and the handler builds each session-create packet on
 * demand through SessionCreatePacketFactory. Incoming packets are sorted by type: heartbeats go to
 * statistics, and a successful session-create ack replaces the credential with the returned
 * session token and seeds the node service. Node update packets and acks are forwarded to the node
 * service, and handler state changes are mirrored into State. Shutdown works only once: it
 * detaches from the handler, disposes the services and the handler, and raises ShutDown.
 */
using CommonLib.Logging;
using Elmerio.Api;
using Elmerio.Api.Enums;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Common;
using Elmerio.Connection;
using Elmerio.Connection.DomainObjects;
using Elmerio.Helpers;

namespace Elmerio.Client.Services;

public class ElmerioUser : IClientConnection
{
    /// <summary>
    /// Cancelled by Shutdown; nothing else in this class reads its token.
    /// </summary>
    private readonly CancellationTokenSource _userCancellationTokenSource = new();
    private readonly IClientConnectionHandler _clientConnectionHandler;
    private readonly RandomStringGenerator _randomStringGenerator = new();
    private readonly ILogger _logger = Logger.Get<ElmerioUser>("User");
    private readonly UserStatistics _userStatistics;
    private readonly ThingManagementService _thingManagementService;
    private readonly FirmwareService _firmwareService;
    private readonly UserConfiguration _userConfiguration;
    private readonly MqttFactory _mqttFactory = new();
    private readonly NodeService _nodeService;
    private readonly CorrelationIdGenerator _correlationIdGenerator = new();
    /// <summary>
    /// Set by Shutdown. After that, incoming packets are ignored and a second Shutdown throws.
    /// </summary>
    private bool _isShutdown;
    /// <summary>
    /// Holds the configured credential until a successful login ack replaces it with a
    /// SessionTokenCredential. Later session-create packets and later Start calls then send the
    /// session token instead.
    /// </summary>
    private IElmerioCredential _credential;
    /// <summary>
    /// Shared by all instances. It goes up in every constructor call and down only in Shutdown;
    /// Stop leaves it unchanged.
    /// </summary>
    public static int NumberOfRunningInstances;

    public ElmerioUser(UserConfiguration userConfiguration)
    {
        _userConfiguration = userConfiguration;
        _credential = _userConfiguration.Credential;
        State = ClientConnectionState.Stopped;
        NumberOfRunningInstances++;


        // Passes SessionCreatePacketFactory as a delegate instead of a ready packet, so each
        // packet carries the credential and subscription flag current when it is built.
        _clientConnectionHandler = new MqttClientConnectionHandler("User", userConfiguration.TimeoutForSessionCreation, _mqttFactory, SessionCreatePacketFactory, CommonConstants.UserRequestTopic, CommonConstants.UserResponseTopic, true);

        // Order matters: the node service takes the thing management service, and the firmware
        // service takes the node service. All of them share the one handler.
        _userStatistics = new UserStatistics(string.Empty);
        _thingManagementService = new ThingManagementService(_clientConnectionHandler);
        _nodeService = new NodeService(_clientConnectionHandler, _thingManagementService);
        _firmwareService = new FirmwareService(_clientConnectionHandler, _correlationIdGenerator, _nodeService);

        // Runs only after every service exists, because the packet handler uses _nodeService and
        // _userStatistics.
        SubscribeToEvents();
    }

    public async Task<ElmerioConnectionResultType> Start(CancellationToken cancellationToken = default)
    {
        // The cast holds because the constructor always creates an MqttClientConnectionHandler.
        _userStatistics.Start(_userConfiguration, (MqttClientConnectionHandler)_clientConnectionHandler);
        var resultType = await _clientConnectionHandler.Start(_userConfiguration.ConnectionString, _credential, false, cancellationToken);

        return resultType;
    }

    public event EventHandler<UserAuthenticatedArgs>? Authenticated;
    public event EventHandler<ElmerioConnectionResultType>? AuthenticationFailed;
    public event EventHandler? ShutDown;

    public IUserStatistics Statistics => _userStatistics;
    public IThingManagementService ThingManagement => _thingManagementService;
    public IFirmwareService FirmwareService => _firmwareService;

    public INodeService Nodes => _nodeService;

    public event EventHandler? Heartbeat;
    public event EventHandler<IPacket>? OnPacketSending;
    public event EventHandler<IPacket>? OnPacketReceived;

    private ISessionCreatePacket SessionCreatePacketFactory()
    {
        // A new 20-character login token is made for every packet. ThingToken stays empty on a
        // user session.
        var loginToken = _randomStringGenerator.GetRandomString(20);
        return new UserSessionCreatePacket()
        {
            ThingToken = string.Empty,
            LoginToken = loginToken,
            NodeValueChangeSubscriptionEnabled = _nodeService.NodeChangeSubscriptionEnabled,
            Credential = _credential,
            HardwareId = _userConfiguration.HardwareId
        };
    }


    private void SubscribeToEvents()
    {
        _clientConnectionHandler.StateChanged += ClientConnectionHandlerOnStateChanged;
        _clientConnectionHandler.OnIncomingPacket += ClientConnectionHandlerOnOnIncomingPacket;
        _clientConnectionHandler.OnPacketSending += ClientConnectionHandlerOnOnPacketSending;
    }

    private void UnsubscribeFromEvents()
    {
        _clientConnectionHandler.StateChanged -= ClientConnectionHandlerOnStateChanged;
        _clientConnectionHandler.OnIncomingPacket -= ClientConnectionHandlerOnOnIncomingPacket;
        _clientConnectionHandler.OnPacketSending -= ClientConnectionHandlerOnOnPacketSending;
    }

    private void ClientConnectionHandlerOnOnPacketSending(object? sender, IPacket packet)
    {
        OnPacketSending.SafeRaiseEvent(this, packet);
    }

    private void ClientConnectionHandlerOnOnIncomingPacket(object? sender, IPacket elmerioPacket)
    {
        // Every packet is announced through OnPacketReceived before the type checks below. Those
        // checks are separate ifs, and a packet has only one type, so at most one branch runs.
        if (_isShutdown) return;

        OnPacketReceived.SafeRaiseEvent(this, elmerioPacket);

        if (elmerioPacket.PacketType == ElmerioPacketType.Heartbeat)
        {
            _userStatistics.ReportHeartbeatReceived();
            Heartbeat.SafeRaiseEvent(this, EventArgs.Empty);
        }

        if (elmerioPacket.PacketType == ElmerioPacketType.ClientSessionCreateAck)
        {
            // Assumes that every ClientSessionCreateAck arriving on a user connection is a
            // UserSessionCreateAckPacket.
            var userSessionCreateAckPacket = (UserSessionCreateAckPacket)elmerioPacket;

            if (userSessionCreateAckPacket.Type == LoginResponseType.Success)
            {
                // The credential is swapped before Authenticated is raised, so any reconnect after
                // this point uses the session token. Response types other than Success and
                // InvalidCredentials raise no event.
                _credential = new SessionTokenCredential(userSessionCreateAckPacket.SessionToken);
                _nodeService.ProcessInitialPacket(userSessionCreateAckPacket);
                _userStatistics.ReportUsernameChanged(userSessionCreateAckPacket.Username);
                Authenticated.SafeRaiseEvent(this, new UserAuthenticatedArgs(userSessionCreateAckPacket.SessionToken));
            }
            else if (userSessionCreateAckPacket.Type == LoginResponseType.InvalidCredentials)
            {
                AuthenticationFailed.SafeRaiseEvent(this, ElmerioConnectionResultType.InvalidCredentials);
            }
        }

        if (elmerioPacket.PacketType == ElmerioPacketType.UpdateNodesFromThing)
        {
            _nodeService.ProcessUpdatePacket((UpdateNodesFromThingPacket)elmerioPacket);
        }

        if (elmerioPacket.PacketType == ElmerioPacketType.AckToClient)
        {
            _nodeService.ProcessUpdateAck((UpdateNodesFromUserAck)elmerioPacket);
        }
    }

    private void ClientConnectionHandlerOnStateChanged(object? sender, ConnectionStateChangedArgs args)
    {
        ChangeState(args.CurrentState);
    }

    public async Task Stop()
    {
        // Stops the connection and statistics but keeps the event subscriptions and services and
        // does not set _isShutdown, so the object stays usable.
        _logger.MethodName();
        await _clientConnectionHandler.Stop();
        _userStatistics.Shutdown();
    }

    public async Task Shutdown()
    {
        _logger.MethodName();
        if (_isShutdown) throw new InvalidOperationException("User is already shutdown");
        _isShutdown = true;

        // Unsubscribing first keeps state and packet events from the stopping handler away from
        // the node service, which is disposed right after. The handler is stopped before it is
        // disposed.
        UnsubscribeFromEvents();
        _userStatistics.Shutdown();
        _nodeService.Dispose();

        await _clientConnectionHandler.Stop();
        _clientConnectionHandler.Dispose();

        _userCancellationTokenSource.Cancel();


        ShutDown.SafeRaiseEvent(this, EventArgs.Empty);
        NumberOfRunningInstances--;
    }

    public ClientConnectionState State { get; private set; }

    public event EventHandler<ClientConnectionState>? StateChanged;

    private void ChangeState(ClientConnectionState userState)
    {
        // Repeated reports of the same state are dropped, so a connect is counted in statistics
        // only on a real transition into Connected.
        if (State == userState) return;
        State = userState;

        if (State == ClientConnectionState.Connected) _userStatistics.ReportSuccessfulConnect();
        StateChanged.SafeRaiseEvent(this, userState);
    }
}
