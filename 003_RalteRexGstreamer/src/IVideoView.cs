using System;

using RalteRex.Common.Models;

namespace RalteRex.Gstreamer
{
	/// <summary>
	/// A single video output surface.
	/// The view owns what to do with the frames it receives.
	/// </summary>
	public interface IVideoView
	{
		/// <summary>
		/// Raised after each frame is shown, with that frame as the argument.
		/// </summary>
		event EventHandler<IVideoFrame> FrameRendered;

		void SetSource(ILiveCameraModel source);
	}
}
