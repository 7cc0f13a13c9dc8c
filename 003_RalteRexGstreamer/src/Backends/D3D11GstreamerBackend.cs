/*
 * Maps each backend request to a Direct3D 11 GStreamer element built with PipelineHelpers.New, so
 * decoded frames stay in D3D11 GPU memory. The normalizer uploads frames, converts them and pins
 * the caps to NV12 in memory:D3D11Memory, which matches ConvertedMemoryFeature. CreateDownload
 * moves frames back to system memory.
 */
using System;
using System.Collections.Generic;

using Gst;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Backends
{
	public class D3D11GstreamerBackend : IGstreamerBackend
	{
		public ElementDefinitionBase CreateConvert(bool flip = false)
		{
			// When flipping, the convert element gets the video_direction and method property
			// values.
			if (flip)
			{
				return PipelineHelpers.New("d3d11convert", new { video_direction = 5, method = 1 });
			}
			else
			{
				return PipelineHelpers.New("d3d11convert");
			}
		}

		public ElementDefinitionBase CreateDecoder(string caps, bool lowLatency = false)
		{
			// The match is exact and case-sensitive, so "h264" falls through to
			// NotSupportedException.
			if (caps == "H264")
			{
				return PipelineHelpers.New("d3d11h264dec");
			}

			if (caps == "H265")
			{
				return PipelineHelpers.New("d3d11h265dec");
			}

			throw new NotSupportedException($"Codec {caps} is not supported by D3D11GstreamerBackend.");
		}

		public ElementDefinitionBase CreateEncoder(string caps)
		{
			throw new NotImplementedException();
		}

		public ElementDefinitionBase CreateVideoScale()
		{
			return PipelineHelpers.New("d3d11scale");
		}

		/// <inheritdoc />
		public IReadOnlyList<ElementDefinitionBase> CreateScaledConvert(bool verticalFlip = false)
		{
			// Unlike the software backend's scale-then-convert pair, this list holds only the
			// single convert element.
			return [CreateConvert(verticalFlip)];
		}

		/// <inheritdoc />
		public string ConvertedMemoryFeature => "memory:D3D11Memory";

		/// <inheritdoc />
		public ElementDefinitionBase CreateDownload()
		{
			return PipelineHelpers.New("d3d11download");
		}

		/// <inheritdoc />
		public IReadOnlyList<ElementDefinitionBase> CreateDecodedVideoNormalizer()
		{
			// The element order matters: upload before convert, then a caps filter so downstream
			// negotiates NV12 D3D11 memory.
			return
			[
				PipelineHelpers.New("d3d11upload"),
				PipelineHelpers.New("d3d11convert"),
				PipelineHelpers.New("capsfilter", new { caps = Global.CapsFromString("video/x-raw(memory:D3D11Memory),format=NV12") })
			];
		}
	}
}
