/*
 * A placeholder backend: ConvertedMemoryFeature returns null, and every element-creating member
 * throws NotImplementedException, so no pipeline element can be obtained through it.
 * CreateBeforeSinkCapsFilter is an extra member beyond the interface.
 */
using System;
using System.Collections.Generic;

using Gst;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Playbacks;

namespace RalteRex.Gstreamer.Backends
{
	public class NullBackend : IGstreamerBackend
	{
		public ElementDefinitionBase CreateBeforeSinkCapsFilter()
		{
			throw new NotImplementedException();
		}

		/// <inheritdoc />
		public IReadOnlyList<ElementDefinitionBase> CreateScaledConvert(bool verticalFlip = false)
		{
			throw new NotImplementedException();
		}

		/// <inheritdoc />
		public string ConvertedMemoryFeature => null;

		public ElementDefinitionBase CreateConvert(bool verticalFlip = false)
		{
			throw new NotImplementedException();
		}

		public ElementDefinitionBase CreateDecoder(string caps, bool lowLatency = false)
		{
			throw new NotImplementedException();
		}

		public ElementDefinitionBase CreateDownload()
		{
			throw new NotImplementedException();
		}

		public IReadOnlyList<ElementDefinitionBase> CreateDecodedVideoNormalizer()
		{
			throw new NotImplementedException();
		}

		public ElementDefinitionBase CreateEncoder(string caps)
		{
			throw new NotImplementedException();
		}

		public ElementDefinitionBase CreateVideoScale()
		{
			throw new NotImplementedException();
		}
	}
}
