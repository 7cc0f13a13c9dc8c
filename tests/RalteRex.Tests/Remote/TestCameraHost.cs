/*
 * Gives tests a remote camera host with one H.264 camera at 320x240. Each acquire builds a new
 * GStreamer pipeline that encodes a live test pattern and hooks an EncodedVideoTap onto the
 * parser's output. The returned lease owns that pipeline: disposing it detaches the tap, then
 * stops and releases the pipeline. Snapshots throw, and events, event files and camera sets come
 * back empty.
 */
using RalteRex.Gstreamer.Playbacks;
using RalteRex.Remote;
using RalteRex.Remote.Native;

namespace RalteRex.Tests.Remote;

/// <summary>
/// Test helper: one camera, "Test camera", whose encoded H.264 comes from a videotestsrc pipeline
/// through an EncodedVideoTap while a lease holds it.
/// </summary>
internal sealed class TestCameraHost : IRemoteCameraHost
{
    /// <summary>
    /// Created once per process, so every listing reports the same id, while AcquireAsync ignores
    /// the id it is given.
    /// </summary>
    public static readonly Guid CameraId = Guid.NewGuid();

    public string InstallationName => "Test PC";
    public string AppVersion => "1.0";

    public Task<IReadOnlyList<RemoteCamera>> ListCamerasAsync() =>
        Task.FromResult<IReadOnlyList<RemoteCamera>>([new RemoteCamera(CameraId, "Test camera", true, "H264", 320, 240)]);

    public Task<RemoteCameraSets> ListCameraSetsAsync() => Task.FromResult(new RemoteCameraSets([], null));

    public Task<RemoteCameraLease> AcquireAsync(Guid cameraId)
    {
        // key-int-max=15 at 15 fps gives at least one key frame per second; the parser is named so
        // it can be looked up below, and fakesink discards what reaches it.
        var pipeline = WebRtcNative.gst_parse_launch(
            "videotestsrc is-live=true ! video/x-raw,width=320,height=240,framerate=15/1 ! " +
            "x264enc tune=zerolatency speed-preset=ultrafast key-int-max=15 ! h264parse name=parse ! fakesink", out _);
        var tap = new EncodedVideoTap();
        var parse = WebRtcNative.gst_bin_get_by_name(pipeline, "parse");
        var pad = WebRtcNative.gst_element_get_static_pad(parse, "src");
        tap.Attach(pad, this);
        // gst_bin_get_by_name and gst_element_get_static_pad each return a new reference, so both
        // are released once the tap holds the pad.
        WebRtcNative.gst_object_unref(pad);
        WebRtcNative.gst_object_unref(parse);
        // The tap is attached before the pipeline plays, so no encoded buffer leaves the parser
        // ahead of it.
        WebRtcNative.gst_element_set_state(pipeline, WebRtcNative.GST_STATE_PLAYING);
        return Task.FromResult(new RemoteCameraLease(tap, () =>
        {
            tap.Detach(this);
            // The pipeline goes to NULL before its last unref so its elements stop streaming
            // before it is freed.
            WebRtcNative.gst_element_set_state(pipeline, WebRtcNative.GST_STATE_NULL);
            WebRtcNative.gst_object_unref(pipeline);
            return ValueTask.CompletedTask;
        }));
    }

    public Task<byte[]> SnapshotAsync(Guid cameraId, int maxWidth) => throw new NotSupportedException();

    public Task<RemoteEventPage> ListEventsAsync(RemoteEventQuery query) => Task.FromResult(new RemoteEventPage([], []));

    public Task<RemoteEventFiles?> GetEventFilesAsync(Guid eventId) => Task.FromResult<RemoteEventFiles?>(null);
}
