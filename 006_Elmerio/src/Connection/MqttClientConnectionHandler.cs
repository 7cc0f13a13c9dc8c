using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Extensions;
using CommonLib.Logging;
using CommonLib.Tasks;
using Elmerio.Api;
using Elmerio.Api.Enums;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Connection.DomainObjects;
using Elmerio.Connection.Helpers;
using Elmerio.Common;
using Elmerio.Helpers;
using Elmerio.Serialization;
using AsyncMqtt.Mqtt;

namespace Elmerio.Connection
{
    /// <summary>
    /// Handles connection process for mqtt client
    /// </summary>
    public class MqttClientConnectionHandler : IClientConnectionHandler, IDisposable
    {
        #region Static
        /// <summary>
        /// Shared by every instance; changing it affects all handlers, including reconnects already
        /// waiting to be scheduled.
        /// </summary>
        public static TimeSpan DelayForRetryWhenBrokerConnectionFailed = TimeSpan.FromSeconds(2);
        public static TimeSpan DelayForRetryWhenConnectError = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Used as both the status-topic subscribe timeout and the wait for the first status value,
        /// so a full check can take up to twice this.
        /// </summary>
        public static TimeSpan TimeoutForServiceAvaiability = TimeSpan.FromSeconds(4);
        /// <summary>
        /// When set, every handler logs under this tag and the per-subtag tag built in the
        /// constructor is not used.
        /// </summary>
        public static string LogTagName = null; 
        
        /// <summary>
        /// Process-wide counter only used to pair "connect" and "connect result" log lines;
        /// incremented with Interlocked because handlers may connect concurrently.
        /// </summary>
        private static int ConnectId = 0; 
        #endregion

        #region Members

        /// <summary>
        /// Timeout to create session 
        /// </summary>
        private readonly TimeSpan _timeoutForSessionCreation;

        /// <summary>
        /// Factory to create session-create packet
        /// </summary>
        private readonly Func<ISessionCreatePacket> _sessionCreatePacketFactory;

        /// <summary>
        /// Topic with session request for anonymous device
        /// </summary>
        private readonly string _anonymousSessionRequestTopicPrefix;

        /// <summary>
        /// Topic with session response for anonymous device
        /// </summary>
        private readonly string _anonymousSessionResponseTopicPrefix;

        /// <summary>
        /// Current session
        /// </summary>
        private ClientSession _currentSession;

        /// <summary>
        /// Is connect logic running
        /// </summary>
        private bool _isStarted;

        /// <summary>
        /// Cancel token source for current internal operation
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Uri for connection at startup
        /// </summary>
        private Uri _mqttUri;

        /// <summary>
        /// Random string generator
        /// </summary>
        private readonly RandomStringGenerator _randomStringGenerator = new RandomStringGenerator();

        /// <summary>
        /// Mqtt connection
        /// </summary>
        private IMqttClient _mqttClient;

        /// <summary>
        /// Serializer
        /// </summary>
        private readonly IPacketSerializer _packetSerializer = new NewPacketSerializer();

        /// <summary>
        /// Is set to true if reconnect was scheduled
        /// </summary>
        private bool _reconnectScheduled;

        /// <summary>
        /// Credential for authentication at server side
        /// </summary>
        private IElmerioCredential _elmerioCredential;

        /// <summary>
        /// Client id
        /// </summary>
        private string _clientId;

        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Terminal authentication results which stop the connection process
        /// </summary>
        ElmerioConnectionResultType[] TerminalAuthenticateResults = new[]
        {
            ElmerioConnectionResultType.Cancelled,
            ElmerioConnectionResultType.InvalidCredentials,
            ElmerioConnectionResultType.ProtocolViolation,
            ElmerioConnectionResultType.PermissionProblem
        };

        /// <summary>
        /// Is use compression
        /// </summary>
        private readonly bool _isCompressed;

        /// <summary>
        /// Mqqt factory
        /// </summary>
        private readonly IMqttFactory _mqttFactory;

        /// <summary>
        /// Subtagname
        /// </summary> 
        private readonly string _subtagName;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for client shared connection pool
        /// </summary>
        /// <param name="subtagName">Subtag name</param>
        /// <param name="timeoutForSessionCreation">Timeout to create Elmerio session</param>
        /// <param name="mqttFactory">MQtt factory</param>
        /// <param name="sessionCreatePacketFactory">Factory for creation session create packets by shared manager (client)</param>
        /// <param name="anonymousSessionRequestTopicPrefix">Topic with session request for anonymous device</param>
        /// <param name="anonymousSessionResponseTopicPrefix">Topic with session response for anonymous device</param>
        /// <param name="isCompressed">Is use compression</param>
        public MqttClientConnectionHandler(
            string subtagName,
            TimeSpan timeoutForSessionCreation,
            IMqttFactory mqttFactory,
            Func<ISessionCreatePacket> sessionCreatePacketFactory,
            string anonymousSessionRequestTopicPrefix,
            string anonymousSessionResponseTopicPrefix, 
            bool isCompressed)
        {
            _subtagName = subtagName;
            _timeoutForSessionCreation = timeoutForSessionCreation;
            _mqttFactory = mqttFactory;
            // Only this dependency is checked here; a null mqttFactory fails later, on the first
            // Start.
            _sessionCreatePacketFactory = sessionCreatePacketFactory ?? throw new ArgumentNullException(nameof(sessionCreatePacketFactory));
            _anonymousSessionRequestTopicPrefix = anonymousSessionRequestTopicPrefix;
            _anonymousSessionResponseTopicPrefix = anonymousSessionResponseTopicPrefix;
            _isCompressed = isCompressed;
            _logger = Logger
               .Get(LogTagName ?? ("MqttClientConnectionHandler:" + subtagName));
            _logger.MethodName();
        }
        #endregion

        /// <summary>
        /// Start connection process
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="credential">Authentication credential</param>
        /// <param name="retryOnFailure">Failure retry policy to follow: true = try connecting, false = single attempt</param>
        /// <returns>Connection result</returns>
        public async Task<ElmerioConnectionResultType> Start(string connectionString, IElmerioCredential credential, bool retryOnFailure = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // create token source for the whole connection process 
            _cancellationTokenSource = new CancellationTokenSource();

            // link external cancellation token 
            var cts = CommonLib.Extensions.CancellationExtensions.Combine(cancellationToken, _cancellationTokenSource.Token);

            //un-regsiter from old
            UnrgisterFromMqttEvents(_mqttClient);
            // The old client is detached before disposal so its ConnectionClosed cannot schedule a
            // reconnect against the new one.
            _mqttClient?.Dispose();

            //create and register to new
            _mqttClient = _mqttFactory.Create(_subtagName);
            // Handlers are attached before connecting so a status publish or close arriving during
            // Connect is not missed.
            RegisterForMqttEvents(_mqttClient);
            _logger.MethodName(new { connectionString });
            
            // Must be true before PerformConnection, which returns Cancelled otherwise, and before
            // any ScheduleReconnect, which refuses to run while stopped.
            _isStarted = true;

            // Throws UriFormatException for a malformed string, after the new client was already
            // created and _isStarted set.
            _mqttUri = new Uri(connectionString);

            _elmerioCredential = credential;

            //validate scheme and if invalid - abort early
            _mqttUri.ValidateElmerioUri();

            //construct client id
            _clientId = (credential as DeviceTokenCredential)?.Token ?? _randomStringGenerator.GetRandomString(20);

            // The combined token is passed on, so both the caller's token and Stop can abort
            // connecting and any reconnect it schedules.
            return await PerformConnection(_mqttClient, retryOnFailure, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Stop connection process
        /// </summary>
        public async Task Stop()
        {
            _logger.MethodName();
            // Cancelling first aborts pending delays and waits so that no reconnect restarts the
            // client while it is being shut down.
            _cancellationTokenSource.SafeCancel();
            await StopInternal(_mqttClient);
        }

        /// <summary>
        /// Stop operation
        /// </summary>
        /// <param name="mqttClient"></param>
        private async Task StopInternal(IMqttClient mqttClient)
        {
            _logger.MethodName();

            // Cleared before disconnecting so the ConnectionClosed and publish handlers see a
            // stopped handler and do not react.
            _isStarted = false;
            _reconnectScheduled = false;
            // ShuttingDown must be set before the disconnect: MqttClientOnConnectionClosed skips
            // scheduling a reconnect in this state.
            ChangeStatus(ClientConnectionState.ShuttingDown);
            await SendLastWillAndDisconnectMqtt(mqttClient, _logger);
            // Unregistered only after the disconnect so the close is still observed while shutting
            // down.
            UnrgisterFromMqttEvents(mqttClient);
            await Task.Yield(); //HACK: give time for pending messages to be actually published - otherwise some last will messages might get lost
            ChangeStatus(ClientConnectionState.Stopped);
        }

        /// <summary>
        /// Send last will and close mqtt
        /// </summary>
        /// <param name="mqttClient">Mqtt client</param>
        /// <param name="logger">Logger to use</param>
        private static async Task SendLastWillAndDisconnectMqtt(IMqttClient mqttClient, ILogger logger)
        {
            // Nothing to publish or close on a connection that is already down; the client is then
            // left as is.
            if (!mqttClient.IsConnected) return;
            await PublishLastWill(mqttClient, logger).ConfigureAwait(false);
            await DisconnectAsync(logger, mqttClient).ConfigureAwait(false);
        }

        /// <summary>
        /// Send last will packet
        /// </summary>
        /// <param name="mqttClient">Mqtt client</param>
        /// <param name="logger">Logger</param>
        private static async Task PublishLastWill(IMqttClient mqttClient, ILogger logger)
        {
            var topic = mqttClient.Configuration.LastWill.Topic;
            var data = Encoding.UTF8.GetBytes(mqttClient.Configuration.LastWill.Message);
            
            // Retained flag is true here, unlike the will registered at connect, so the broker
            // keeps this message for later subscribers.
            var result = mqttClient.PublishForget(topic, data, MqttQos.AtLeastOnce, true);
            logger.Info($"Last will publish result: {result}");
            // Queued counts as success because the message is accepted for delivery even if not
            // yet on the wire.
            if (result != MqttResultType.Success && result != MqttResultType.Queued)
            {
                throw new InvalidOperationException($"Failed to send last will: publish result {result}");
            }
            // Fixed 200 ms pause so the fire-and-forget publish can be flushed before the
            // disconnect follows.
            await Task.Delay(200).ConfigureAwait(false);
        }

        /// <summary>
        /// Ensure that disconnect performed
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="mqttClient">Mqtt client</param>
        private static async Task DisconnectAsync(ILogger logger, IMqttClient mqttClient)
        {
            /// We can't just emit "await mqttClient.Disconnect" because we don't know
            /// for sure that the connection will be closed. The documentation states that the broker doesn't send any response 
            /// to disconnect packet. So the only indication here is the underlying connection dropping off and ConnectionClosed event raised.

            var connectionClosedCompletion = new TimeoutTcs<bool>(
                timeout: TimeSpan.FromSeconds(3),
                debugName: "disconnect_async");

            // The completion object is created before this check, so an early return leaves an
            // unused 3 s timer behind.
            if(!mqttClient.IsConnected) return;

            void ConnectionClosedHandler(object sender, EventArgs e)
            {
                connectionClosedCompletion.TrySetResult(true);
            }

            // The handler is attached before Disconnect so a close raised during the call is not
            // lost.
            mqttClient.ConnectionClosed += ConnectionClosedHandler;
            await mqttClient.Disconnect().ConfigureAwait(false);
            // The wait ends after 3 s with false; the handler is still removed in that case.
            if (!(await connectionClosedCompletion.Task))
            {
                logger.Warn("Timed out waiting for mqtt ConnectionClosed event");
            }
            mqttClient.ConnectionClosed -= ConnectionClosedHandler;
        }
        /// <summary>
        /// Sends specified packet to the client
        /// </summary>
        /// <param name="packet">Packet to send</param>
        /// <param name="token">Cancellation token to cancel operation</param>
        /// <returns>
        /// Sent status
        /// </returns>
        public async Task<bool> SendPacketAsync(IPacket packet,CancellationToken token = default(CancellationToken))
        {
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }

            _logger.Info("Send packet: {0}", packet);

            // Raised before serialization, so listeners see packets that may then fail to
            // serialize or have no session to send on.
            OnPacketSending.SafeRaiseEvent(sender: this, eventArgs: packet);

            await Task.Yield();

            var bytes = _packetSerializer.SerializePacket(packet, _isCompressed);
            if (bytes == null)
            {
                _logger.Error("Failed to serialize packet: {0}", packet.PacketType);
                return false;
            }

            // While authenticating this is the anonymous session, so the session-create request
            // goes to the anonymous request topic.
            if (_currentSession == null)
            {
                _logger.Error("Failed to send packet {0}, session is null", packet.PacketType);
                return false;
            }

            //publish
            var topic = _currentSession.ClientOutServerInTopic;
            // Fire-and-forget QoS: Success means only that the client accepted the publish, not
            // that the server received it.
            var result = await _mqttClient.Publish(topic, bytes, MqttQos.AtMostOnce, false, token).ConfigureAwait(false);
            if (result == MqttResultType.Success)
            {
                return true;
            }

            _logger.Warn("Failed to send {0}, error = {1}", packet.PacketType, result);
            return false;
        }

        /// <summary>
        /// Current connection state
        /// </summary>
        public ClientConnectionState State { get; private set; }

        /// <summary>
        /// Notification of connection state change
        /// </summary>
        public event EventHandler<ConnectionStateChangedArgs> StateChanged;

        /// <summary>
        /// Packet received event
        /// </summary>
        public event EventHandler<IPacket> OnIncomingPacket;

        /// <summary>
        /// Notification when packet is going to be sent
        /// </summary>
        public event EventHandler<IPacket> OnPacketSending;

        /// <summary>
        /// Underlying mqtt client or null
        /// </summary>
        public IMqttClient MqttClient => _mqttClient;

        /// <summary>
        /// Topic for publish packets by client
        /// </summary>
        public string ClientInServerOutTopic => _currentSession?.ClientInServerOutTopic ?? string.Empty;

        /// <summary>
        /// Topic for subscribe packets by client
        /// </summary>
        public string ClientOutServerInTopic => _currentSession?.ClientOutServerInTopic ?? string.Empty;

        /// <summary>
        /// Client id
        /// </summary>
        public string ClientId => _clientId;

        #region Workflow

        /// <summary>
        /// Full connection process
        /// </summary>
        /// <param name="mqttClient">Mqtt client to use</param>
        /// <param name="retryOnFailure">Retry on connection failure</param>
        /// <param name="cancellationToken">Cancellation token to stop process</param>
        /// <returns>
        /// Result of connection
        /// </returns>
        private async Task<ElmerioConnectionResultType> PerformConnection(IMqttClient mqttClient, bool retryOnFailure, CancellationToken cancellationToken)
        {
            _logger.MethodName();

            //check if we're not aborted
            if (!_isStarted)
            {
                return ElmerioConnectionResultType.Cancelled;
            }

            // at this moment we're trying to connect, state is Connecting
            ChangeStatus(ClientConnectionState.Connecting);

            // Connect to mqtt brooker
            var connectResult = await ConnectToBroker(mqttClient, cancellationToken).ConfigureAwait(false);
            // Success logs as Info, any other result as Warn.
            _logger.WarnOrInfo(connectResult == MqttResultType.Success, "Connect result = {0}", connectResult);

            // terminal case, connect was performed without authentication with NotAuthorized result
            if (connectResult == MqttResultType.NotAuthorized)
            {
                // NotAuthorized is terminal: no reconnect is scheduled, unlike other broker
                // failures below.
                await SendLastWillAndDisconnectMqtt(mqttClient, _logger);
                UnrgisterFromMqttEvents(mqttClient);
                ChangeStatus(ClientConnectionState.Stopped);
                return connectResult.ToElmerioConnectionResultType();
            }

            // broker connect error, wait for
            if (connectResult != MqttResultType.Success)
            {
                // status is Disconnected now and we scheduling for later retry
                ChangeStatus(ClientConnectionState.Disconnected);
                // Broker failures are retried even when retryOnFailure is false; that flag only
                // affects the session-ack timeout path.
                ScheduleReconnect(mqttClient, DelayForRetryWhenBrokerConnectionFailed, "Connect_Failed", cancellationToken);
                return connectResult.ToElmerioConnectionResultType();
            }

            // at this moment mqtt is connected, first check for authentication and service availability at the same time
            // then wait for results 
            var authenticateTask = Authenticate(mqttClient, cancellationToken, retryOnFailure);
            // Started alongside Authenticate so a service-down status from the server can explain
            // a failed login without waiting again.
            var checkServiceAvailabilityTask = mqttClient.CheckIfServiceIsAvailable(TimeoutForServiceAvaiability, _logger, cancellationToken);
            // Only a join point; the results below are still awaited in order, authentication
            // first.
            await Task.WhenAny(authenticateTask, checkServiceAvailabilityTask).ConfigureAwait(false);

            // get authentication result
            var authenticateResult = await authenticateTask.ConfigureAwait(false);
            _logger.WarnOrInfo(authenticateResult == ElmerioConnectionResultType.Success, "Authenticate result = {0}", authenticateResult);

            // Case 1: Authenticate was a success
            if (authenticateResult == ElmerioConnectionResultType.Success)
            {
                return ElmerioConnectionResultType.Success;
            }

            // Case 2: terminal authenticate result, just stop here
            if (TerminalAuthenticateResults.Contains(authenticateResult))
            {
                // StopInternal clears _isStarted, so no pending reconnect can run after a terminal
                // result.
                await StopInternal(mqttClient);
                return authenticateResult;
            }

            // Case 3: retriable result, test for service unavailability
            var serviceAvailable = await checkServiceAvailabilityTask.ConfigureAwait(false);
            // A Timeout (no status received in time) is treated like an explicit "service down".
            if (serviceAvailable.IsOneOf(ElmerioConnectionResultType.ServiceUnavailable, ElmerioConnectionResultType.Timeout))
            {
                // No reconnect is scheduled here; the status-topic handler re-authenticates once
                // the server publishes "1".
                ChangeStatus(ClientConnectionState.ServiceUnavailable);
                return ElmerioConnectionResultType.ServiceUnavailable;
            }

            // Case 4: something other went wrong, such as invalid credentials, notify of error
            ScheduleReconnect(mqttClient, DelayForRetryWhenBrokerConnectionFailed, "Authenticate_Failed=" + authenticateResult, cancellationToken);
            return authenticateResult;
        }

        /// <summary>
        /// Schedule reconnect
        /// </summary>
        /// <param name="mqttClient">Mqtt client to reconnect</param>
        /// <param name="timeSpan">Period to delay connection process</param>
        /// <param name="sourceName">Unique source name for logging and debugging</param>
        /// <param name="cancellationToken">Cancellation token for the original connect operation; used to abort scheduled reconnect if needed</param>
        private async void ScheduleReconnect(IMqttClient mqttClient, TimeSpan timeSpan, string sourceName, CancellationToken cancellationToken)
        {
            // Guards against duplicate loops when several failure paths (close event, failed
            // connect, timeout) fire together.
            if (_reconnectScheduled)
            {
                _logger.Error("Received reqest to schedule reconnect from {0} but reconnect is already scheduled", sourceName);
                return;
            }

            // Stop clears _isStarted, so a failure reported during shutdown does not revive the
            // connection.
            if (!_isStarted)
            {
                _logger.Error("Received request to schedule reconnection in {0} in Stopped state, aborting", timeSpan);
                return;
            }

            _logger.Warn("Schedule reconnect because {0} reconnect in {1}...", sourceName, timeSpan);
            try
            {
                // The flag is set before the delay, so requests arriving during the wait are
                // dropped.
                _reconnectScheduled = true;
                await Task.Delay(timeSpan, cancellationToken).ConfigureAwait(false);
                // Cleared before PerformConnection so that attempt may schedule the next retry
                // itself.
                _reconnectScheduled = false;
                // Another path may already have reconnected during the delay; starting a second
                // connect would race it.
                if (State.IsOneOf(ClientConnectionState.Connected, ClientConnectionState.Connecting))
                {
                    _logger.Error("Cancelling reconnect, client state is {0}", State);
                    return;
                }
                await PerformConnection(mqttClient, retryOnFailure: true, cancellationToken: cancellationToken).ConfigureAwait(false);

            }
            catch (OperationCanceledException) // stop operation was performed, exit silently
            {
            }
        }

        /// <summary>
        /// Mqtt client connection closed event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="eventArgs">Event args</param>
        private void MqttClientOnConnectionClosed(object sender, EventArgs eventArgs)
        {
            _logger.MethodName();
            // Events from a client replaced by a later Start are ignored so they cannot change
            // this handler's state.
            if (sender != _mqttClient)
            {
                _logger.Warn("Received closed from not current mqtt, ignoring");
                return;
            }
            var client = (IMqttClient) sender;
            _logger.Info("Mqtt connection closed");
            // Disconnected is skipped to avoid a second reconnect for a close already handled;
            // ShuttingDown is skipped because Stop caused the close.
            if (State != ClientConnectionState.Disconnected && State != ClientConnectionState.ShuttingDown)
            {
                ChangeStatus(ClientConnectionState.Disconnected);
                // Uses the handler's source token, so Stop or a status-topic reset cancels this
                // reconnect; the caller's token from Start is not linked.
                ScheduleReconnect(client, DelayForRetryWhenBrokerConnectionFailed, "MqttClosedConnection", _cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Connect to brokers
        /// </summary>
        /// <param name="mqttClient">Mqtt client</param>
        /// <param name="cancellationToken">Cancel token</param>
        private async Task<MqttResultType> ConnectToBroker(IMqttClient mqttClient, CancellationToken cancellationToken)
        {
            var connectId = Interlocked.Increment(ref ConnectId);
            _logger.MethodName();
            // Each client gets its own will topic keyed by client id, for example the prefix
            // followed by the 20-character random id.
            var lastWillTopic = CommonConstants.LastWillTopicPrefix + _clientId;
            _logger.Info("Mqtt connect to {0}:{1} [id={2}]", _mqttUri.Host, _mqttUri.Port, connectId);
            var mqttConfig = new MqttClientConfiguration()
            {
                Hostname = _mqttUri.Host,
                Port = _mqttUri.Port,
                KeepAlive = 5,
                Credential = _elmerioCredential.ToMqttCredential(),
                ClientId = _clientId,
                LastWill = new MqttWill(lastWillTopic, "lw", MqttQos.AtLeastOnce, false),
            };

            var connectResult = await mqttClient.Connect(mqttConfig, cancellationToken).ConfigureAwait(false);
            _logger.Info("Mqtt connect result: {0} [id={1}]", connectResult, connectId);
            return connectResult;
        }

        /// <summary>
        /// Create anonymous session
        /// </summary>
        /// <param name="mqttClient">Mqtt client to subscribe</param>
        /// <param name="token">Anonymous UUID session token to use</param>
        /// <param name="cancellationToken">Cancel token to cancel this process</param>
        /// <returns>Session create result</returns>
        private async Task CreateAnonymousSession(IMqttClient mqttClient, string token, CancellationToken cancellationToken)
        {
            //get anonymous session topic names
            var clientOutServerInTopic = _anonymousSessionRequestTopicPrefix + token;
            // Request and response topics share the login token suffix so server and client agree
            // on them without a prior exchange.
            var clientInServerOutTopic = _anonymousSessionResponseTopicPrefix + token;
            
            //create anonymous session from predefined topic
            _currentSession = new ClientSession(clientInServerOutTopic, clientOutServerInTopic);

            //subscribe so we can receive packets from server to us
            await mqttClient
                .Subscribe(_currentSession.ClientInServerOutTopic, MqttQos.AtMostOnce, _timeoutForSessionCreation, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Create regular user/app session
        /// </summary>
        /// <param name="sessionCreateAckPacket">Session create response for user/app session</param>
        /// <param name="cancellationToken">Cancel token to cancel this process</param>
        /// <returns>Session create result</returns>
        private async Task CreateSessionFromAckPacket(ISessionCreateAckPacket sessionCreateAckPacket, CancellationToken cancellationToken)
        {
            // Replaces the anonymous session; later sends and received packets use the
            // server-assigned topics.
            _currentSession = new ClientSession(sessionCreateAckPacket.ClientInServerOutTopic, sessionCreateAckPacket.ClientOutServerInTopic);

            //subscribe so we can receive packets from server to us
            await _mqttClient
                .Subscribe(_currentSession.ClientInServerOutTopic, MqttQos.AtMostOnce, _timeoutForSessionCreation, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Generate Elmerio session create packet
        /// </summary>
        /// <returns></returns>
        private ISessionCreatePacket GetSessionCreatePacket()
        {
            var sessionCreatePacket = _sessionCreatePacketFactory.Invoke();
            // The client id is sent as the thing token, so for device credentials the server
            // receives the device token itself.
            sessionCreatePacket.ThingToken = _clientId;
            return sessionCreatePacket;
        }

        /// <summary>
        /// Authentication process 
        /// </summary>
        /// <param name="mqttClient">Mqtt client</param>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <param name="retryOnFailure">Retry upon failure or not</param>
        /// <returns>Authentication result</returns>
        private async Task<ElmerioConnectionResultType> Authenticate(IMqttClient mqttClient, CancellationToken cancellationToken, bool retryOnFailure)
        {
            _logger.Info("Authenticate");

            //check if we're not aborted
            if (!_isStarted)
            {
                return ElmerioConnectionResultType.Cancelled;
            }

            // at this moment mqtt is connected, so we can start authenticate process because the broker is running
            ChangeStatus(ClientConnectionState.Authenticating);

            // Create session create packet
            var sessionCreatePacket = GetSessionCreatePacket();

            // create auth session through broker connection 
            await CreateAnonymousSession(mqttClient, sessionCreatePacket.LoginToken, cancellationToken).ConfigureAwait(false);

            // wait for server response: either SessionCreateAck or Timeout
            var sessionCreateAckPacket = await WaitForSessionAckPacket(sessionCreatePacket, cancellationToken).ConfigureAwait(false);
            
            // timeout case
            if (sessionCreateAckPacket == null)
            {
                // A null ack also results from cancellation, so the token is checked to tell a
                // stop apart from a real timeout.
                if (cancellationToken.IsCancellationRequested)
                {
                    //if we are here stop was pressed at the last moment
                    return ElmerioConnectionResultType.Cancelled;
                }
                // Retry is only scheduled here when requested; otherwise the caller gets Timeout
                // and decides.
                if (retryOnFailure)
                {
                    ScheduleReconnect(mqttClient, DelayForRetryWhenConnectError, "SessionCreateFailure", cancellationToken);
                }
                return ElmerioConnectionResultType.Timeout;
            }

            // failure cases
            if (sessionCreateAckPacket.Type == LoginResponseType.InvalidCredentials)
            {
                return ElmerioConnectionResultType.InvalidCredentials;
            }
            if (sessionCreateAckPacket.Type == LoginResponseType.ProtocolViolation)
            {
                return ElmerioConnectionResultType.ProtocolViolation;
            }
            // Any other non-success response maps to Other, which is not terminal, so
            // PerformConnection retries it.
            if (sessionCreateAckPacket.Type != LoginResponseType.Success)
            {
                return ElmerioConnectionResultType.Other;
            }

            // success -> create session and update status
            await CreateSessionFromAckPacket(sessionCreateAckPacket, cancellationToken).ConfigureAwait(false);

            // allow another notification (such as "ServiceAvailable") to pass before we change status to connected
            await Task.Yield();
            // Connected is raised before the receipt is sent, so listeners may send packets before
            // the server has seen the receipt.
            ChangeStatus(ClientConnectionState.Connected);

            // notify the server that we get CreateSessionAck and already have a session 
            await SendPacketAsync(new ClientReceivedSessionCreateAckPacket()).ConfigureAwait(false);

            // send what we successfully connected and authenticated
            return ElmerioConnectionResultType.Success;
        }

        /// <summary>
        /// Wait for response of session create packet or cancellation
        /// </summary>
        /// <param name="sessionCreatePacket">Session create packet</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>
        /// Session response Ack or null if cancel was performed
        /// </returns>
        private async Task<ISessionCreateAckPacket> WaitForSessionAckPacket(ISessionCreatePacket sessionCreatePacket, CancellationToken cancellationToken)
        {
            // With no ack before _timeoutForSessionCreation or on cancellation, the task completes
            // with null.
            var tcs = new TimeoutTcs<ISessionCreateAckPacket>(_timeoutForSessionCreation, cancellationToken: cancellationToken, debugName: "wait_for_session_create_ack");

            void ClientOnIncomingPacket(object sender, IPacket packet)
            {
                var createAckPacket = packet as ISessionCreateAckPacket;
                if (createAckPacket != null)
                {
                    // The first session ack of any kind completes the wait; TrySetResult ignores
                    // later ones.
                    tcs.TrySetResult(createAckPacket);
                }
            }

            //subscribe
            OnIncomingPacket += ClientOnIncomingPacket;

            //send
            await SendPacketAsync(sessionCreatePacket);

            //wait for response
            var result = await tcs.Task.ConfigureAwait(false);

            //unsubscribe
            OnIncomingPacket -= ClientOnIncomingPacket;

            //return packet
            return result;
        }
        #endregion

        /// <summary>
        /// Mqtt publish message received from some topic
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Event args</param>
        private async void MqttClientOnPublishReceived(object sender, MqttPublishReceivedArgs args)
        {
            if (sender != _mqttClient)
            {
                _logger.Warn("Received publish from not current mqtt, ignoring");
                return;
            }
            var client = (IMqttClient) sender;

            // we're in shutdown stage, just stop here
            if (!_isStarted)
            {
                return;
            }

            //protocol violation - bad packet - server will not return the packet with null values - something is wrong on server-side
            if (args.Topic == null || args.Payload == null)
            {
                return;
            }

            // Client status topic status topic is only checked in case of received response from broker
            // in case it was not updated in CheckIfServiceIsAvailable
            if (string.Equals(args.Topic, CommonConstants.ServerStatusTopic))
            {
                // If we're not operational, we need to change status
                var lastClientStatus = Encoding.UTF8.GetString(args.Payload, 0, args.Payload.Length);
                // Any payload other than exactly "1", including empty, counts as service down.
                if (lastClientStatus != "1")
                {
                    _logger.Info("Received status topic: 0, changing state to ServiceUnavailable");
                    // Cancelling aborts the in-flight authentication and pending reconnects; a
                    // fresh source is needed because a cancelled one cannot be reused.
                    _cancellationTokenSource.SafeCancel();
                    _cancellationTokenSource = new CancellationTokenSource();
                    ChangeStatus(ClientConnectionState.ServiceUnavailable);
                    return;
                }

                // operational, either:
                // 1. database is ready while broker is ACKed first
                // 2. waiting for the database to be initialized and received the signal
                // both cases identified (or maybe someone just sends a 1 packet accidentally?) so trying to connect again
                // Retry on failure only if the state is ServiceUnavailable - otherwise
                // we're still connecting
                if (State == ClientConnectionState.ServiceUnavailable)
                {
                    _logger.Info("Received status topic: 1, trying to authenticate");
                    _cancellationTokenSource.SafeCancel();
                    _cancellationTokenSource = new CancellationTokenSource();

                    // This path never re-checks service status, so a failed result here relies on
                    // Authenticate's own retry scheduling.
                    var authenticateResult = await Authenticate(client, _cancellationTokenSource.Token, true).ConfigureAwait(false);
                    _logger.Info("Received status topic: 1: Auth reqult = {0}", authenticateResult);
                }
                return;
            }

            // Regular packet which is necessary to pass upstream here
            if (_currentSession == null)
            {
                return;
            }

            //someone has sent us a packet
            if (string.Equals(args.Topic, _currentSession.ClientInServerOutTopic))
            {
                // allow other notifications to pass first
                await Task.Yield();

                var packet = _packetSerializer.DeserializePacket(args.Payload, _isCompressed);
                _logger.Info("Received packet: {0}", packet);

                // Payloads that fail to deserialize are logged and dropped without raising the
                // event.
                if (packet != null)
                {
                    OnIncomingPacket.SafeRaiseEvent(sender: this, eventArgs: packet);
                }
            }
        }

        #region Event wrappers
        /// <summary>
        /// Register for events
        /// </summary>
        /// <param name="mqttClient">Mqtt client to register</param>
        private void RegisterForMqttEvents(IMqttClient mqttClient)
        {
            if(mqttClient == null) return;
            
            mqttClient.ConnectionClosed += MqttClientOnConnectionClosed;
            mqttClient.PublishReceived += MqttClientOnPublishReceived;
        }

        /// <summary>
        /// Unregister from events
        /// </summary>
        /// <param name="mqttClient">Mqtt client to unregister</param>
        private void UnrgisterFromMqttEvents(IMqttClient mqttClient)
        {
            if (mqttClient == null) return;
            
            mqttClient.ConnectionClosed -= MqttClientOnConnectionClosed;
            mqttClient.PublishReceived -= MqttClientOnPublishReceived;
        }

        /// <summary>
        /// Perform status change, raises event and updates the internal state
        /// </summary>
        /// <param name="newState">New state to set</param>
        private void ChangeStatus(ClientConnectionState newState)
        {
            // Repeated transitions to the same state are suppressed, so listeners see each change
            // once.
            if (State == newState) return;
            _logger.Info("State changed {0} -> {1}", State, newState);
            var oldState = State;
            State = newState;
            // The event is raised synchronously on the calling thread, which may be an MQTT event
            // thread.
            StateChanged.SafeRaiseEvent(sender: this,
                eventArgs: new ConnectionStateChangedArgs(oldState, State));
        }
        #endregion

        /// <summary>
        /// Release mqtt client
        /// </summary>
        public void Dispose()
        {
            UnrgisterFromMqttEvents(_mqttClient);
            // Does not send the last will or disconnect; call Stop first for an orderly shutdown.
            _mqttClient?.Dispose();
        }
    }
}
