/*
 * A read-only view of one camera's overlay state: detection layers, zones, detection areas, motion
 * grids and box style, plus connection status. Views change state only through SelectDetection and
 * ReportStat. OverlayChanged tells them to re-read these properties.
 */
using System.Collections.Generic;
using System;

using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;

namespace RalteRex.Gstreamer
{
	/// <summary>
	/// Owned by the session; consumed by video views. Exposes overlay data.
	/// </summary>
	public interface IVideoControlSource
	{
		string CameraName { get; }
		string StreamUri { get; }
		bool IsDrawingSupressed { get; }
		bool AreZonesEdited { get; }
		bool AreDetectionAreasEdited { get; }
		void ReportStat(string statKey, TimeSpan timeSpan);

		IReadOnlyList<IDetectionLayer> DetectionLayers { get; }
		DetectionSelection? SelectedDetection { get; }

		/// <summary>
		/// The parameter type allows null.
		/// </summary>
		void SelectDetection(DetectionSelection? selection);

		IReadOnlyList<CameraZone> Zones { get; }
		IReadOnlyList<CameraRect> DetectionAreas { get; }
		IReadOnlyList<MotionGridData> MotionGrids { get; }

		DetectionBoxStyle DetectionBoxStyle { get; }

		bool IsConnected { get; }

		event EventHandler OverlayChanged;
	}
}
