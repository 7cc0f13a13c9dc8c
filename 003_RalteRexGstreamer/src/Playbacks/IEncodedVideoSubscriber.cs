namespace RalteRex.Gstreamer.Playbacks;

/// <summary>
/// Receives a camera's encoded (H.264/H.265) stream from an <see cref="EncodedVideoTap"/>. The
/// pointers are native GstCaps / GstBuffer, valid for the call; a receiver that keeps one takes
/// its own reference. Calls come from the streaming thread.
/// </summary>
public interface IEncodedVideoSubscriber
{
    void OnCaps(IntPtr caps);

    void OnBuffer(IntPtr buffer);

    /// <summary>The buffers from the latest keyframe on, given once at subscription.</summary>
    void OnRecentGop(IReadOnlyList<IntPtr> buffers);
}
