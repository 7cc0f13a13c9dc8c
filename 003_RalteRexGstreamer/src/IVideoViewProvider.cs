using RalteRex.Common.Models;

namespace RalteRex.Gstreamer
{
	/// <summary>
	/// Factory that knows how to create a concrete <see cref="IVideoView"/>
	/// for a specific UI runtime and render context.
	/// </summary>
	public interface IVideoViewProvider
	{
		/// <summary>
		/// Sets the UI context before any view is created.
		/// </summary>
		void ApplyContext(nint elementHandle, string elementName);

		/// <summary>
		/// Call only after ApplyContext, which sets the UI context. Each call makes a new view that
		/// is bound to the given camera and its overlay source.
		/// </summary>
		IVideoView CreateVideoView(ILiveCameraModel cameraModel, IVideoControlSource videoControlSource);
	}
}
