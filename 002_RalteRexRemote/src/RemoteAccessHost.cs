using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace RalteRex.Remote;

/// <summary>
/// Page of events that the remote host serves to a controller.
/// <paramref name="Events"/> is the matching page and
/// <paramref name="AllLabels"/> the distinct labels of every known
/// event for the filter picker.
/// </summary>
public sealed record RemoteEventPage(
    IReadOnlyList<RemoteEvent> Events,
    IReadOnlyList<string> AllLabels);

/// <summary>
/// Paths of the media files of one remote event, as shipped to a
/// controller on download.
/// </summary>
public sealed record RemoteEventFiles(string VideoPath, string DetectionsPath);

/// <summary>Placement of one camera within a remote camera set's grid.</summary>
public sealed record RemoteGridTile(
    int Row,
    int Column,
    int RowSpan,
    int ColumnSpan,
    Guid? CameraId);

/// <summary>A named layout of tiles over a rows x cols grid, mirroring
/// the host app's <c>CameraSet</c>.</summary>
public sealed record RemoteCameraSet(
    Guid Id,
    string Name,
    int Rows,
    int Cols,
    IReadOnlyList<RemoteGridTile> Tiles);

/// <summary>
/// Camera sets the remote host serves to a paired controller, and the
/// one active on the host's own wall.
/// </summary>
public sealed record RemoteCameraSets(
    IReadOnlyList<RemoteCameraSet> Sets,
    Guid? ActiveId);

/// <summary>
/// What the host owner configures for remote access.
///
/// Paths are <c>required</c> so a caller cannot compile without passing
/// the intended app-folder location.
/// </summary>
public sealed class RemoteAccessOptions
{
    /// <summary>
    /// Directory the host's durable state is stored in.
    /// </summary>
    public required string ConfigDirectory { get; init; }

    /// <summary>
    /// HTTP(S) base URL of the device's meeting point on the backend
    /// this build pairs against.
    /// </summary>
    public required Uri MeetingPoint { get; init; }

    /// <summary>
    /// STUN servers ICE candidates are gathered against.
    /// </summary>
    public IReadOnlyList<string> StunServers { get; init; } =
        ["stun://stun.cloudflare.com:3478"];

    /// <summary>Cap on concurrent remote sessions.</summary>
    public int MaxSessions { get; init; } = 4;
}

/// <summary>
/// A one-time invite a controller exchanges for a durable trust link,
/// valid until <paramref name="ExpiresAt"/>.
/// </summary>
public sealed record PairingOffer(
    string Link,
    DateTime ExpiresAt);

/// <summary>
/// A controller's request to join, awaiting the host owner's answer.
/// <see cref="Accept"/> or <see cref="Reject"/> delivers the verdict to
/// the controller. The first call wins.
/// </summary>
public sealed class PairingRequest
{
    /// <summary>
    /// Called with true on accept and false on reject. The class neither checks nor enforces
    /// Deadline before invoking it.
    /// </summary>
    private readonly Action<bool> answer;
    /// <summary>
    /// Zero until the first Accept or Reject, then 1 forever; only Interlocked.Exchange writes it,
    /// so the answer callback runs at most once.
    /// </summary>
    private int _answered;

    /// <summary>
    /// The arguments are stored without checks. A null answer would only fail on the first Accept
    /// or Reject.
    /// </summary>
    public PairingRequest(string deviceName, string code, DateTime deadline, Action<bool> answer)
    {
        this.answer = answer;
        DeviceName = deviceName;
        Code = code;
        Deadline = deadline;
    }

    public string DeviceName { get; }

    /// <summary>The controller's trust code; the host owner
    /// checks it against the one their controller displays.</summary>
    public string Code { get; }

    /// <summary>Instant after which the request is no longer answered.</summary>
    public DateTime Deadline { get; }

    /// <summary>
    /// Can be called from any thread. The callback runs on the caller's thread, so a slow callback
    /// delays Accept returning.
    /// </summary>
    public void Accept()
    {
        // Exchange sets the flag and returns the old value in one atomic step, so when Accept and
        // Reject race, only the call that sees 0 runs the callback; every later call, from either
        // method, returns without doing anything.
        if (Interlocked.Exchange(ref _answered, 1) == 0)
            answer(true);
    }

    public void Reject()
    {
        // Shares the flag with Accept, so a Reject after an Accept is silently dropped, and the
        // reverse holds too.
        if (Interlocked.Exchange(ref _answered, 1) == 0)
            answer(false);
    }
}

/// <summary>
/// Live facts about one remote session, for host display:
/// a host's sessions panel and the tray's connected-controller state.
/// </summary>
public sealed record RemoteSessionInfo(
    Guid Id,
    Guid DeviceId,
    string DeviceName,
    DateTime Since,
    bool Connected);
