namespace RalteRex.Gstreamer.Devices;

/// <summary>
/// The Windows video-capture API ("device monitor") that gstreamer
/// exposes a USB camera through. Each gstreamer source element
/// (<c>mfvideosrc</c> / <c>ksvideosrc</c> / <c>dshowvideosrc</c>) talks to its
/// matching API, so this is the discriminator for which source element a
/// given camera should prefer.
/// </summary>
public enum UsbCameraApi
{
	/// <summary>The API isn't known yet.</summary>
	Unknown = 0,
	/// <summary>Media Foundation (<c>mfvideosrc</c>).</summary>
	MediaFoundation = 1,
	/// <summary>Kernel Streaming (<c>ksvideosrc</c>).</summary>
	KernelStreaming = 2,
	/// <summary>DirectShow (<c>dshowvideosrc</c>).</summary>
	DirectShow = 3,
}
