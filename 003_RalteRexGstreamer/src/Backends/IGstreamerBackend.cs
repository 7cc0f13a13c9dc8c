using System.Collections.Generic;

using RalteRex.Gstreamer.ElementDefinition;

namespace RalteRex.Gstreamer.Backends
{
	/// <summary>
	/// Normalizes platform-specific typing in GStreamer pipelines, allowing a single
	/// codebase to handle multiple platforms without rework.
	///
	/// Use these methods when building pipeline elements rather than hardcoding specific elements.
	///
	/// Memory features:
	/// Hardware decoders output platform-specific memory types that may not be compatible
	/// with system-memory sinks. See <see cref="ConvertedMemoryFeature"/>.
	/// </summary>
	public interface IGstreamerBackend
	{
		/// <summary>Returns the decoder for the given encoding and the platform the decoder is running on.</summary>
		/// <param name="encoding">The encoding type. e.g. "H264", "H265".</param>
		/// <param name="lowLatency">
		/// Gstreamer codecs will often internally engage multi threaded operations in exchange for more performance at a cost of latency. Setting this true will reduce those multithreaded operations.
		/// </param>
		ElementDefinitionBase CreateDecoder(string encoding, bool lowLatency = false);

		/// <summary>
		/// Implementations may throw NotImplementedException or NotSupportedException when they
		/// have no encoder for the requested codec.
		/// </summary>
		ElementDefinitionBase CreateEncoder(string encoding);

		ElementDefinitionBase CreateVideoScale();

		/// <summary>
		/// Returns the elements that scale and convert video for the platform.
		/// </summary>
		/// <param name="verticalFlip">If true, flips the video vertically.</param>
		IReadOnlyList<ElementDefinitionBase> CreateScaledConvert(bool verticalFlip = false);

		/// <summary>
		/// The caps memory feature that convert output carries, such as "memory:D3D11Memory". Null
		/// means plain system memory, and in that case no download element is needed.
		/// </summary>
		string ConvertedMemoryFeature { get; }

		/// <summary>
		/// Returns appropriate convert element for the platform.
		/// This element's output memory may be specialized.
		/// </summary>
		/// <param name="verticalFlip">If true, flips the video vertically.</param>
		ElementDefinitionBase CreateConvert(bool verticalFlip = false);

		/// <summary>
		/// Creates an element that downloads platform-specific memory back to system memory.
		/// </summary>
		ElementDefinitionBase CreateDownload();

		/// <summary>
		/// Returns the elements that bring decoded video into the backend's preferred memory and
		/// format. Add them in the order they are returned.
		/// </summary>
		IReadOnlyList<ElementDefinitionBase> CreateDecodedVideoNormalizer();
	}
}
