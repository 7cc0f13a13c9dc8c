/*
 * Builds CPU-only pipeline elements with PipelineHelpers.New. It decodes with avdec_h264 or
 * avdec_h265 and encodes with x264enc or x265enc. Conversion and scaling use videoconvert and
 * videoscale. ConvertedMemoryFeature is null because output stays in system memory.
 */
using System;
using System.Collections.Generic;

using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Backends
{
	public class SoftwareBackend : IGstreamerBackend
	{
		/// <summary>
		/// Feeds the bitrate property of both encoders.
		/// </summary>
		private int DefaultBitrate = 4000;

		public ElementDefinitionBase CreateConvert(bool flip = false)
		{
			// Software version: videoconvert is what you'll use
			return PipelineHelpers.New("videoconvert");
		}

		public ElementDefinitionBase CreateDecoder(string encoding, bool lowLatency = false)
		{
			// With lowLatency the decoder is capped at two threads; otherwise null is passed and
			// the element keeps its own thread settings.
			object decoderParameters = lowLatency ? new { max_threads = 2 } : null;


			// The match is exact and case-sensitive; any other string reaches
			// NotSupportedException.
			if (encoding == "H264")
			{
				return PipelineHelpers.New("avdec_h264", "h264-decoder", decoderParameters);
			}

			if (encoding == "H265")
			{
				return PipelineHelpers.New("avdec_h265", "h265-decoder", decoderParameters);
			}

			throw new NotSupportedException($"Codec {encoding} is not supported by SoftwareBackend.");
		}

		/// <inheritdoc />
		public IReadOnlyList<ElementDefinitionBase> CreateScaledConvert(bool verticalFlip = false)
		{
			// Scaling runs before format conversion.
			return
			[
			PipelineHelpers.New("videoscale"),
			PipelineHelpers.New("videoconvert")];
		}

		public string ConvertedMemoryFeature => null;

		public ElementDefinitionBase CreateDownload()
		{
			throw new NotImplementedException();
		}

		public IReadOnlyList<ElementDefinitionBase> CreateDecodedVideoNormalizer()
		{
			return [
			PipelineHelpers.New("videoconvert")];
		}

		public ElementDefinitionBase CreateEncoder(string encoding)
		{
			// Both codecs share the same property set and differ only in the element name.
			if (encoding == "H264")
			{
				return PipelineHelpers.New(
					"x264enc",
					new
					{
						pass = 0,
						speed_preset = 4,
						tune = 6,
						key_int_max = 60,
						bitrate = DefaultBitrate         // in kbit/s
					});
			}

			if (encoding == "H265")
			{
				return PipelineHelpers.New(
					"x265enc",
					new
					{
						pass = 0,
						speed_preset = 4,
						tune = 6,
						key_int_max = 60,
						bitrate = DefaultBitrate         // in kbit/s
					});
			}

			throw new NotSupportedException($"Codec {encoding} is not supported by SoftwareBackend.");
		}

		public ElementDefinitionBase CreateVideoScale()
		{
			return PipelineHelpers.New("videoscale");
		}
	}
}
