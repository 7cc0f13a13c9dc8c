using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteRex.Remote;

/// <summary>
/// Wire shape of one event, identical to the <c>Event</c> model served
/// by <c>RalteRex.WebView</c> so a remote controller renders it with
/// the same contract the embedded webview uses.
/// </summary>
public sealed record RemoteEvent(
    Guid EventId,
    Guid CameraId,
    DateTime StartedUtc,
    DateTime EndedUtc,
    IReadOnlyList<string> Labels);
