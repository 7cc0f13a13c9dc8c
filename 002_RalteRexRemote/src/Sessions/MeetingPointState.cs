/*
 * Defines the four states a meeting-point connection moves through: Off, Connecting, Connected and
 * Failed.
 */
using RalteRex.Remote.Push;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteRex.Gstreamer;
using RalteRex.Remote.Crypto;
using NLog;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using RalteRex.Remote.WebRtc;

namespace RalteRex.Remote.Sessions;

public enum MeetingPointState { Off, Connecting, Connected, Failed }
