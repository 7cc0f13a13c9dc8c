/*
 * Read-only event data for a recorded clip: a file path, required local start and end times, and
 * optional start and end times on the video's own timeline.
 */
using System;

namespace RalteRex.Common.Actions
{
    /// <summary>
    /// Event args for a recorded video clip: file path and clip time bounds.
    /// </summary>
    public class VideoRecordedEventArgs : EventArgs
    {
        /// <summary>
        /// The video-timeline bounds may be omitted and then stay null.
        /// </summary>
        public VideoRecordedEventArgs(
            string path,
            DateTime clipStartLocal,
            DateTime clipEndLocal,
            DateTime? clipStartVideo = null,
            DateTime? clipEndVideo = null)
        {
            this.Path = path;
            this.ClipStartLocal = clipStartLocal;
            this.ClipEndLocal = clipEndLocal;
            this.ClipStartVideo = clipStartVideo;
            this.ClipEndVideo = clipEndVideo;
        }

        public string Path { get; }
        public DateTime ClipStartLocal { get; }
        public DateTime ClipEndLocal { get; }
        /// <summary>
        /// ClipStartVideo and ClipEndVideo are null when the caller passed no video times.
        /// </summary>
        public DateTime? ClipStartVideo { get; }
        public DateTime? ClipEndVideo { get; }
    }
}
