using System.Drawing;

namespace RalteRex.Common.Models.ObjectDetection;

/// <summary>
/// An installed ONNX detection model: where it lies, its input size and its class labels.
/// </summary>
public record DetectionModel
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string OnnxPath { get; init; }
    public Size InputSize { get; init; }
    public string[] Labels { get; init; } = [];
}
