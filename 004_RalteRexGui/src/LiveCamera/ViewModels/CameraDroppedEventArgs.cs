/*
 * Pairs a source and a target live camera view model as the payload of a camera drop event.
 */
namespace RalteRex.Gui.LiveCamera.ViewModels;

public class CameraDroppedEventArgs
{
	public CameraDroppedEventArgs(LiveCameraViewModel source, LiveCameraViewModel target)
	{
		Source = source;
		Target = target;
	}
	public LiveCameraViewModel Source { get; }
	public LiveCameraViewModel Target { get; }
}
