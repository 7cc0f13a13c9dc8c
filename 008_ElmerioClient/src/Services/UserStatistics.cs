/*
 * Gathers statistics about an MQTT client connection. It tracks message counts, topics, reconnect
 * and heartbeat counts, current and total online and offline time, and how long the last reconnect
 * took. Start must run first: it binds the handler, sets the time baseline, subscribes to
 * StateChanged and launches a loop that raises Changed every second until Shutdown cancels it.
 * Each state change goes to UpdateIsConnected, which adds the closed span to the connected or
 * disconnected total whenever the flag flips. The total properties add the span still running at
 * the time they are read.
 */
using AsyncMqtt.Mqtt;

using CommonLib.Extensions;
using System.Net.Sockets;
using Elmerio.Connection;
using Elmerio.Connection.DomainObjects;
using Elmerio.Helpers;

namespace Elmerio.Client.Services
{
    public class UserStatistics : IUserStatistics
    {
        private MqttClientConnectionHandler _mqttClientConnectionHandler;
        private bool _isConnected;
        private DateTime _lastIsConnectedChange; // Last time when the value of _isConnected changed
        /// <summary>
        /// These hold only closed spans. The properties add the span that has run since
        /// _lastIsConnectedChange.
        /// </summary>
        private TimeSpan _totalConnectedTime;
        private TimeSpan _totalDisconnectedTime;

        private DateTime _startupTime;

        /// <summary>
        /// Set by ReportSuccessfulConnect and read by OnlineTime.
        /// </summary>
        private DateTime _lastConnectTime;
        private IMqttClient _mqttClient;

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Overwritten on every Connecting state, so the span is measured from the last Connecting
        /// before Connected.
        /// </summary>
        private DateTime _connectingStart;


        public UserStatistics(string clientId)
        {
            ClientId = clientId;
            _totalConnectedTime = TimeSpan.Zero;
            _totalDisconnectedTime = TimeSpan.Zero;
        }


        /// <summary>
        /// Read from the client captured by the last UpdateMqttStatistics call. The value is 0
        /// while no client is held.
        /// </summary>
        public int MessagesSent => _mqttClient?.MessagesSent ?? 0;
        public int MessagesReceived => _mqttClient?.MessagesReceived ?? 0;
        /// <summary>
        /// Counts every ReportSuccessfulConnect, including the first connection.
        /// </summary>
        public int ReconnectCount { get; set; }
        public string InTopic { get; private set; }
        public string OutTopic { get; private set; }
        /// <summary>
        /// Initially the constructor argument. It is replaced by the handler's id on Start and on
        /// every Connected state.
        /// </summary>
        public string ClientId { get; private set; }
        public string Username { get; private set; }
        public string ServerName { get; private set; }

        public event EventHandler Changed;

        public int HeartbeatsReceived { get; set; }
        public TimeSpan? OnlineTime
        {
            get
            {
                // Start must have run, since the handler is read here. Any state other than
                // Connected gives null.
                if (_mqttClientConnectionHandler.State != ClientConnectionState.Connected)
                {
                    return null;
                }

                // Measured from the last ReportSuccessfulConnect, not from the state change.
                return DateTime.Now - _lastConnectTime;
            }
        }

        public TimeSpan? LastConnectingTime { get; private set; }

        /// <summary>
        /// Start sets the baseline used here.
        /// </summary>
        public TimeSpan TimeSinceStartup => DateTime.Now - _startupTime;
        public TimeSpan TotalOnlineTime
        {
            get
            {
                if (_isConnected)
                {
                    // Example: 5 minutes of closed connected spans plus 2 minutes since the last
                    // flip to connected gives 7 minutes.
                    var timeConnected = DateTime.Now - _lastIsConnectedChange;

                    return _totalConnectedTime + timeConnected;
                }

                return _totalConnectedTime;
            }
        }
        public TimeSpan TotalOflineTime
        {
            get
            {
                // While connected, the offline total stays frozen at its closed spans.
                if (_isConnected)
                {
                    return _totalDisconnectedTime;
                }

                var timeDisconnected = DateTime.Now - _lastIsConnectedChange;

                return _totalDisconnectedTime + timeDisconnected;
            }
        }

        public void ReportDisconnect()
        {
        }


        public void ReportSuccessfulConnect()
        {
            _lastConnectTime = DateTime.Now;
            // Incremented before Changed is raised, so listeners see the new count.
            ReconnectCount++;

            Changed.SafeRaiseEvent(this);
        }

        public void ReportHeartbeatReceived()
        {
            HeartbeatsReceived++;
            Changed.SafeRaiseEvent(this);
        }

        public void ReportUsernameChanged(string username)
        {
            Username = username;

            Changed.SafeRaiseEvent(this);
        }

        public void Start(UserConfiguration userConfiguration, MqttClientConnectionHandler clientConnectionHandler)
        {
            _mqttClientConnectionHandler = clientConnectionHandler;
            // Takes the topics, client id and current client from the handler before any state
            // change arrives.
            UpdateMqttStatistics();

            _startupTime = DateTime.Now;
            // Both totals are measured from startup, and the connection counts as offline until a
            // Connected state arrives.
            _lastIsConnectedChange = _startupTime;
            _isConnected = false;

            ServerName = userConfiguration.ConnectionString;
            // Subscribed only after the baseline is set, so the first flip measures from startup.
            clientConnectionHandler.StateChanged += ClientConnectionHandlerOnStateChanged;


            _cancellationTokenSource = new CancellationTokenSource();


            // The method is async void, so Start returns at once while the loop keeps running in
            // the background.
            StatisticsUpdate(_cancellationTokenSource.Token);
        }

        private void ClientConnectionHandlerOnStateChanged(object? sender, ConnectionStateChangedArgs clientConnectionStatus)
        {
            // Any state other than Connected counts as offline, including Connecting and
            // Disconnected.
            UpdateIsConnected(clientConnectionStatus.CurrentState == ClientConnectionState.Connected);

            if (clientConnectionStatus.CurrentState == ClientConnectionState.Connecting)
            {
                _connectingStart = DateTime.Now;
            }

            // Only reconnects from Disconnected are timed. The span starts at the last
            // Connecting state.
            if (clientConnectionStatus.CurrentState == ClientConnectionState.Connected &&
                clientConnectionStatus.PreviousState == ClientConnectionState.Disconnected)
            {
                // Example: Connecting at t = 10 s and then Connected at t = 13 s gives a
                // LastConnectingTime of 3 seconds.
                var connectingTime = DateTime.Now - _connectingStart;
                LastConnectingTime = connectingTime;
            }
          
            if (clientConnectionStatus.CurrentState == ClientConnectionState.Connected)
            {
                // Refreshed on every Connected state, so the counters and topics follow the client
                // that is current after a reconnect.
                UpdateMqttStatistics();
            }

            // Raised for every state change, even one that did not alter any value.
            Changed.SafeRaiseEvent(this, EventArgs.Empty);
        }

        private void UpdateIsConnected(bool isConnected)
        {
            // Connecting and Disconnected both map to false. Returning early keeps the running
            // offline span from being cut short and its start from being reset.
            if (isConnected == _isConnected)
            {
                return;
            }

            _isConnected = isConnected;

            if (_isConnected)
            {
                // A flip to connected closes the offline span that started at the previous flip.
                _totalDisconnectedTime += DateTime.Now - _lastIsConnectedChange;
            }
            else
            {
                _totalConnectedTime += DateTime.Now - _lastIsConnectedChange;
            }

            // Marks the start of the span that has just opened.
            _lastIsConnectedChange = DateTime.Now;
        }

        private void UpdateMqttStatistics()
        {
            // The handler makes a new MQTT client on each Start, so the counters are read from the current one.
            _mqttClient = _mqttClientConnectionHandler.MqttClient;
            InTopic = _mqttClientConnectionHandler.ClientInServerOutTopic;
            OutTopic = _mqttClientConnectionHandler.ClientOutServerInTopic;
            ClientId = _mqttClientConnectionHandler.ClientId;
        }

        public void Shutdown()
        {
            // Start must have run, since the handler is dereferenced here.
            _mqttClientConnectionHandler.StateChanged -= ClientConnectionHandlerOnStateChanged;

            // Cancels only when cancellation has not already been requested, so a second Shutdown
            // skips this step.
            if (_cancellationTokenSource is CancellationTokenSource
                {
                    IsCancellationRequested: false
                } cancellationTokenSource)
            {
                cancellationTokenSource.Cancel();
            }
        }


        private async void StatisticsUpdate(CancellationToken cancellationToken)
        {
            try
            {
                // Each one-second delay that ends with TaskWillFinish raises Changed, so listeners
                // refresh the time-based values. Any other result ends the loop.
                while (await TaskEx.Delay(TimeSpan.FromSeconds(1), cancellationToken) == DelayResult.TaskWillFinish)
                {
                    Changed.SafeRaiseEvent(this);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
