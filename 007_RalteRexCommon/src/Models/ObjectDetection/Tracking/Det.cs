using System.Drawing;

namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// A detection as the tracker sees it: its (top-left, width, height) box, score and label, and the
/// prediction the track's identity and motion are written back to.
/// </summary>
internal sealed record Det(RectangleF Tlwh, float Score, string Label, Prediction Source);
