/*
 * Unknown comes last, so default(PlaybackType) is Rtsp.
 */
namespace RalteRex.Gstreamer.Playbacks;

public enum PlaybackType
{
	Rtsp,
	M3U,
	Usb,
	SoundFile,
	File,
	Unknown,
}
