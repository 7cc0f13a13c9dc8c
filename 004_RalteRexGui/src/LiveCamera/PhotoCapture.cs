/*
 * Grabs one decoded RGBA frame from a camera through a dedicated exclusive video branch and can
 * write it out as a PNG. GrabFrameAsync subscribes to the branch's frame event, then either runs
 * the caller's kick action or pulls the branch's last sample, waits up to the timeout for the
 * first acceptable frame, and returns it wrapped in a GrabbedFrame. TakePhotoAsync uses that frame
 * and runs SavePng on the thread pool, where rows are copied into an Avalonia WriteableBitmap that
 * is saved to disk. The branch is disposed before GrabFrameAsync returns, whether or not a frame
 * was captured.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using RalteRex.Gstreamer;
using NLog;

namespace RalteRex.Gui.LiveCamera;

public static class PhotoCapture
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns false when no frame was grabbed or saving threw; the grabbed frame is released when
    /// the method exits.
    /// </summary>
    public static async Task<bool> TakePhotoAsync(ILiveCameraModel camera, string filePath)
    {
        using var frame = await GrabFrameAsync(camera);
        if (frame is null)
            return false;
        try
        {
            await Task.Run(() => SavePng(frame.Data, filePath));
            _logger.Info("Photo saved: {0}", filePath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "TakePhoto failed for camera {0}", camera.CameraName);
            return false;
        }
    }

    /// <summary>
    /// Requests a video branch, captures the next raw decoded frame, and returns it as host RGBA bytes.
    /// <paramref name="acceptPreroll"/> accepts the paused start-up preroll buffer; when false,
    /// preroll samples are skipped.
    /// <paramref name="kick"/> runs once the frame handler is subscribed; without it the branch's
    /// last sample is consumed immediately.
    /// <paramref name="timeout"/> bounds the wait (default 3 s).
    /// The caller owns the returned frame and must dispose it.
    /// </summary>
    public static async Task<GrabbedFrame?> GrabFrameAsync(
        ILiveCameraModel camera,
        bool acceptPreroll = false,
        Action? kick = null,
        TimeSpan? timeout = null)
    {
        IVideoBranch? branch = null;
        ExtractedFrameData? extracted = new();
        TimeSpan? position = null;
        // Set only on success; until then the finally block disposes the extracted data, because
        // no caller owns it yet.
        bool handedOver = false;
        try
        {
            // exclusive: ignore branch sharing so a shared branch cannot change size/format mid-grab.
            branch = camera.RequestVideoBranch(size: System.Drawing.Size.Empty, format: "RGBA", purpose: "photo", exclusive: true);
            if (branch is null)
            {
                _logger.Warn("GrabFrame: no video branch available for camera {0}", camera.CameraName);
                return null;
            }

            // Continuations run asynchronously so the awaiting code does not resume on the thread
            // that delivered the frame.
            var captured = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first frame that passes the checks and extracts successfully completes the wait;
            // later frames are rejected once the task is completed.
            bool TryCapture(IVideoFrame frame)
            {
                if (frame.IsPreroll && !acceptPreroll)
                    return false;
                if (captured.Task.IsCompleted
                    || !frame.ExtractFrame(extracted))
                    return false;
                position = frame.StreamPosition;
                return captured.TrySetResult(true);
            }

            // Exceptions are logged here because this runs on the branch's event thread, where
            // they cannot reach the caller.
            void Handler(object? s, GstNewSampleArgs e)
            {
                try
                {
                    TryCapture(e.Sample);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "GrabFrame: failed to extract frame");
                }
            }

            branch.FrameReceived += Handler;
            if (kick is not null)
            {
                kick();
            }
            else
            {
                // Pull path: consume the current last sample immediately, no waiting.
                using IVideoFrame? held = branch.GetLastSample();
                if (held is not null)
                    TryCapture(held);
            }
            // Defaults to 3 seconds; the handler is removed right after, so late frames are not
            // processed.
            var finished = await Task.WhenAny(captured.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(3)));
            branch.FrameReceived -= Handler;

            // A timeout or an empty extraction both give null.
            if (finished != captured.Task || extracted.IsEmpty)
            {
                _logger.Warn("GrabFrame: no frame captured for camera {0}", camera.CameraName);
                return null;
            }
            handedOver = true;
            return new GrabbedFrame(extracted, position);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "GrabFrame failed for camera {0}", camera.CameraName);
            return null;
        }
        finally
        {
            if (!handedOver)
                extracted.Dispose();
            // Runs on every path, so the exclusive branch never outlives the grab.
            if (branch is not null)
                await branch.DisposeAsync();
        }
    }

    // Encoded PNG bytes are produced by Avalonia's own encoder.
    private static unsafe void SavePng(ExtractedFrameData frame, string filePath)
    {
        using var _ = frame.TakeForReading();
        int width = frame.Width, height = frame.Height;
        if (width <= 0 || height <= 0 || frame.Data == IntPtr.Zero)
            return;

        using var bitmap = new WriteableBitmap(
            pixelSize: new PixelSize(width, height),
            dpi: new Avalonia.Vector(96, 96),
            format: PixelFormat.Rgba8888,
            alphaFormat: AlphaFormat.Opaque);

        using (var locked = bitmap.Lock())
        {
            // Source rows are packed at 4 bytes per pixel (1920 wide gives 7680 bytes), while the
            // bitmap's RowBytes may be larger, so each row is copied separately and padding is
            // left untouched.
            int rowBytes = width * 4;
            var src = (byte*)frame.Data;
            var dst = (byte*)locked.Address;
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy(src + (long)y * rowBytes, dst + (long)y * locked.RowBytes, locked.RowBytes, rowBytes);
        }

        // Creates the target folder if needed, e.g. on the first snapshot.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        bitmap.Save(filePath);
    }
}

/// <summary>
/// Owns the extracted frame data; disposing it releases that data, so whoever receives it from
/// GrabFrameAsync must dispose it.
/// </summary>
public sealed class GrabbedFrame : IDisposable
{
    public GrabbedFrame(ExtractedFrameData data, TimeSpan? streamPosition)
    {
        Data = data;
        StreamPosition = streamPosition;
    }

    public ExtractedFrameData Data { get; }
    public TimeSpan? StreamPosition { get; }
    public void Dispose() => Data.Dispose();
}
