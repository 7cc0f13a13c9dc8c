/*
 * Read-only contract exposing a client's message, heartbeat and reconnect counts, identity and
 * topic strings, and online/offline durations, with a Changed event for observers.
 */
using System;

namespace Elmerio.Client.Services
{
    public interface IUserStatistics
    {
        int  MessagesSent { get; }
        int  MessagesReceived { get; }
        int  ReconnectCount { get; }

        string Username { get; }
        string ServerName { get; }

        int HeartbeatsReceived { get; }


        /// <summary>
        /// Nullable, unlike the totals below, so readers must handle a missing value.
        /// </summary>
        TimeSpan? OnlineTime { get; }
        TimeSpan? LastConnectingTime { get; }
        TimeSpan TimeSinceStartup { get; }
        TimeSpan TotalOflineTime { get; }
        TimeSpan TotalOnlineTime { get; }

        string InTopic { get; }
        string OutTopic { get; }
            
        string ClientId { get; }

        /// <summary>
        /// Carries no statistics; handlers re-read the properties.
        /// </summary>
        event EventHandler Changed;
    }
}
