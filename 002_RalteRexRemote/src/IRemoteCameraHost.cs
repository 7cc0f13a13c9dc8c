namespace RalteRex.Remote;

/// <summary>What this installation lets a paired remote look at.</summary>
/// <remarks>
/// Deliberately the entire contract between the remote subsystem and the rest of the app.
/// </remarks>
public interface IRemoteCameraHost
{
    /// <summary>The name shown to the remote for this installation.</summary>
    string InstallationName { get; }

    /// <summary>Shown in the remote's About panel.</summary>
    string AppVersion { get; }

    /// <summary>Configured cameras only.</summary>
    Task<IReadOnlyList<RemoteCamera>> ListCamerasAsync();

    /// <summary>The grid sets the local UI saves, translated into stable camera GUIDs.
    /// Read-only: remote clients may offer these choices, but RalteRex always owns the
    /// saved set.</summary>
    Task<RemoteCameraSets> ListCameraSetsAsync();

    /// <summary>Hold camera <paramref name="cameraId"/> open for a remote viewer. The returned
    /// lease is disposed by the caller when the viewing session ends.</summary>
    Task<RemoteCameraLease> AcquireAsync(Guid cameraId);

    /// <summary>Still preview of camera <paramref name="cameraId"/> as JPEG, at most
    /// <paramref name="maxWidth"/> wide.</summary>
    Task<byte[]> SnapshotAsync(Guid cameraId, int maxWidth);

    /// <summary>Search the persisted event stream, confined to cameras this installation
    /// still configures.</summary>
    Task<RemoteEventPage> ListEventsAsync(RemoteEventQuery query);

    /// <summary>Resolve one advertised event to its files, or null when there is none.</summary>
    Task<RemoteEventFiles?> GetEventFilesAsync(Guid eventId);
}
