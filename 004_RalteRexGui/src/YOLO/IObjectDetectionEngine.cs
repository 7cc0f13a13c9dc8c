/*
 * Describes an object detection engine: Load prepares it from an ONNX file at a given input size,
 * reporting progress and accepting cancellation; Inference then runs on a video frame with camera
 * rects and returns a success flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using RalteRex.Gui.Configuration.Media;

namespace RalteRex.Gui.YOLO;

interface IObjectDetectionEngine : IDisposable
{
    string Name { get; }
    Size ModelOutputSize { get; }
    /// <summary>
    /// Exposed as raw float pointers, so reading them needs an unsafe context.
    /// </summary>
    unsafe float* Output { get; }
    int NumOutputs { get; }

    Size ModelOutputSize2 { get; }
    unsafe float* Output2 { get; }

    IReadOnlyList<RectangleF> ContentRects { get; }
    string LastInferenceError { get; }

    bool Inference(IVideoFrame inputImage, IReadOnlyList<CameraRect> rects, YoloStats stats, DetectionSettings settings);
    Task Load(string onnxFile, Size modelInputSize, IProgress<YoloProgress> progress,CancellationToken cancellationToken=default);
}
