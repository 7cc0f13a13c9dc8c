/*
 * Copies a GStreamer frame's D3D11 texture into a caller-supplied output texture with the D3D11
 * video processor, which scales the image and converts its color. RenderFrame rejects unusable
 * frames and outputs, checks that the source texture belongs to this device, takes the device's
 * multithread lock, and then calls RenderFrameLocked. RenderFrameLocked uses EnsureVideoProcessor
 * to keep a cached processor and enumerator, which are rebuilt only when the input size, output
 * size or color info changes. It then creates input and output views for the current frame and
 * blits between them. Each call records how long it waited for the lock and how long it held it.
 * Dispose releases the video objects under the same lock.
 */
using RalteRex.Gstreamer;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D11;
using Silk.NET.DXGI;
using Silk.NET.Maths;
using System;
using System.Diagnostics;
using System.Drawing;

namespace RalteRex.VideoControl.D3D;

internal sealed unsafe class D3D11VideoInteropRenderer : IDisposable
{
    /// <summary>
    /// These values go into the D3D11 video processor color space fields, with 0 or 1 selecting the
    /// YCbCr matrix and 1 or 2 selecting studio or full nominal range.
    /// </summary>
    private const uint YCbCrMatrixBt709 = 1;
    private const uint YCbCrMatrixBt601 = 0;
    private const uint NominalRangeStudio = 1;
    private const uint NominalRangeFull = 2;
    private const uint RgbRangeFull = 0;

    /// <summary>
    /// The device, context and multithread pointers are stored as given and never released by this
    /// class.
    /// </summary>
    private readonly ComPtr<ID3D11Device> _device;
    private readonly ComPtr<ID3D11DeviceContext> _context;
    private readonly ComPtr<ID3D11Multithread> _multithread;
    /// <summary>
    /// Obtained by QueryInterface in the constructor and released in DisposeDeviceObjects.
    /// </summary>
    private ComPtr<ID3D11VideoDevice> _videoDevice;
    private ComPtr<ID3D11VideoContext> _videoContext;
    /// <summary>
    /// Cached processor state, replaced by EnsureVideoProcessor whenever the key in the next three
    /// fields changes.
    /// </summary>
    private ComPtr<ID3D11VideoProcessorEnumerator> _vpEnumerator;
    private ComPtr<ID3D11VideoProcessor> _vpProcessor;
    private Size _vpInputSize;
    private Size _vpOutputSize;
    private GstreamerFrame.ColorInfo? _vpColor;
    private bool _disposed;

    public D3D11VideoInteropRenderer(
        ComPtr<ID3D11Device> device,
        ComPtr<ID3D11DeviceContext> context,
        ComPtr<ID3D11Multithread> multithread)
    {
        _device = device;
        _context = context;
        _multithread = multithread;
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _context.QueryInterface<ID3D11VideoContext>();
    }

    public bool RenderFrame(GstreamerFrame frame, ComPtr<ID3D11Texture2D> output, int outputWidth, int outputHeight)
    {
        // The timings are reset first, so a call that returns false early reports zero wait and
        // zero hold time.
        LastLockWaitTicks = 0;
        LastLockedTicks = 0;

        if (_disposed || output.Handle == null || outputWidth <= 0 || outputHeight <= 0)
        {
            return false;
        }

        // A null value means the frame is not backed by D3D11 memory, so this path cannot render
        // it.
        var memoryInfo = frame.GetD3D11MemoryInfo();
        if (memoryInfo == null || memoryInfo.Value.ResourceHandle == IntPtr.Zero ||
            !IsBlitCompatible(memoryInfo.Value))
        {
            return false;
        }

        var source = new ComPtr<ID3D11Texture2D>((ID3D11Texture2D*)memoryInfo.Value.ResourceHandle);
        try
        {
            // Video processor views can only be built from resources on the same device as the
            // processor.
            if (!IsSameDeviceTexture(source, _device))
            {
                return false;
            }

            var inputSize = frame.Size;
            if (inputSize.Width <= 0 || inputSize.Height <= 0)
            {
                return false;
            }

            // Both timings are measured in Stopwatch ticks, not TimeSpan ticks.
            var lockRequestedTime = Stopwatch.GetTimestamp();
            EnterDeviceLock();
            var lockAcquiredTime = Stopwatch.GetTimestamp();
            LastLockWaitTicks = lockAcquiredTime - lockRequestedTime;
            try
            {
                // Exceptions thrown by the blit or by the processor setup still pass through the
                // finally block, so the lock is always left.
                return RenderFrameLocked(frame, source, memoryInfo.Value, output, inputSize, outputWidth, outputHeight);
            }
            finally
            {
                LeaveDeviceLock();
                // The hold time is taken after Leave, so it includes the Leave call itself.
                LastLockedTicks = Stopwatch.GetTimestamp() - lockAcquiredTime;
            }
        }
        finally
        {
            source.Dispose();
        }
    }

    public long LastLockWaitTicks { get; private set; }

    public long LastLockedTicks { get; private set; }

    private bool RenderFrameLocked(
        GstreamerFrame frame,
        ComPtr<ID3D11Texture2D> source,
        GstreamerFrame.D3D11MemoryInfo memoryInfo,
        ComPtr<ID3D11Texture2D> output,
        Size inputSize,
        int outputWidth,
        int outputHeight)
    {
        // Depending on its cache key, this either returns at once or rebuilds the processor and
        // its color spaces before any view is made.
        EnsureVideoProcessor(inputSize.Width, inputSize.Height, outputWidth, outputHeight, frame.GetColorInfo());

        var inputDesc = new VideoProcessorInputViewDesc
        {
            FourCC = 0,
            ViewDimension = VpivDimension.Texture2D,
        };
        inputDesc.Texture2D.MipSlice = 0;
        // The frame's subresource index picks the slice when the decoder writes into a texture
        // array.
        inputDesc.Texture2D.ArraySlice = memoryInfo.SubresourceIndex;

        var sourceResource = source.QueryInterface<ID3D11Resource>();
        ComPtr<ID3D11VideoProcessorInputView> inputView = default;
        try
        {
            // A failed view creation returns false instead of throwing, so the caller can skip
            // this frame.
            if (HResult.IndicatesFailure(_videoDevice.CreateVideoProcessorInputView(
                (ID3D11Resource*)sourceResource,
                _vpEnumerator,
                &inputDesc,
                inputView.GetAddressOf())))
            {
                return false;
            }

            var outputDesc = new VideoProcessorOutputViewDesc
            {
                ViewDimension = VpovDimension.Texture2D,
            };
            outputDesc.Texture2D.MipSlice = 0;

            var outputResource = output.QueryInterface<ID3D11Resource>();
            ComPtr<ID3D11VideoProcessorOutputView> outputView = default;
            try
            {
                if (HResult.IndicatesFailure(_videoDevice.CreateVideoProcessorOutputView(
                    (ID3D11Resource*)outputResource,
                    _vpEnumerator,
                    &outputDesc,
                    outputView.GetAddressOf())))
                {
                    inputView.Dispose();
                    return false;
                }

                try
                {
                    // Only one stream is used, at index 0, with frame index 0, which matches the
                    // source rect and color space set on stream 0.
                    VideoProcessorStream stream = new()
                    {
                        Enable = true,
                        OutputIndex = 0,
                        InputFrameOrField = 0,
                        PInputSurface = inputView
                    };

                    // Unlike the view creation, a failed blit throws, while the finally blocks
                    // below still release both views.
                    SilkMarshal.ThrowHResult(_videoContext.VideoProcessorBlt(
                        _vpProcessor,
                        outputView,
                        0,
                        1,
                        &stream));
                    return true;
                }
                finally
                {
                    // Views are created again for every frame and released right after the blit.
                    outputView.Dispose();
                    inputView.Dispose();
                }
            }
            finally
            {
                outputResource.Dispose();
            }
        }
        finally
        {
            sourceResource.Dispose();
        }
    }

    private void EnsureVideoProcessor(
        int inputWidth,
        int inputHeight,
        int outputWidth,
        int outputHeight,
        GstreamerFrame.ColorInfo? color)
    {
        // A null enumerator means that no processor has been built yet or that it has been
        // disposed, so a rebuild is forced.
        if (_vpEnumerator.Handle != null &&
            _vpInputSize == new Size(inputWidth, inputHeight) &&
            _vpOutputSize == new Size(outputWidth, outputHeight) &&
            _vpColor == color)
        {
            return;
        }

        // The old objects are released before new ones are created, so a failed rebuild leaves
        // null handles rather than stale ones.
        _vpProcessor.Dispose();
        _vpProcessor = default;
        _vpEnumerator.Dispose();
        _vpEnumerator = default;

        // The frame rates are fixed at 30/1 for both input and output and do not depend on the
        // stream.
        var contentDesc = new VideoProcessorContentDesc
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(30, 1),
            InputWidth = (uint)inputWidth,
            InputHeight = (uint)inputHeight,
            OutputFrameRate = new Rational(30, 1),
            OutputWidth = (uint)outputWidth,
            OutputHeight = (uint)outputHeight,
            Usage = VideoUsage.PlaybackNormal,
        };
        ComPtr<ID3D11VideoProcessorEnumerator> enumerator = default;
        SilkMarshal.ThrowHResult(_videoDevice.CreateVideoProcessorEnumerator(
            &contentDesc,
            enumerator.GetAddressOf()));
        _vpEnumerator = enumerator;

        ComPtr<ID3D11VideoProcessor> processor = default;
        SilkMarshal.ThrowHResult(_videoDevice.CreateVideoProcessor(
            _vpEnumerator,
            0,
            processor.GetAddressOf()));
        _vpProcessor = processor;

        // The source rect always covers the whole input frame, and no destination rect is set.
        var sourceRect = new Box2D<int>(0, 0, inputWidth, inputHeight);
        _videoContext.VideoProcessorSetStreamSourceRect(_vpProcessor, 0, true, &sourceRect);

        // BT.601 is chosen only when the frame says so. A null color or any other matrix falls
        // back to BT.709.
        var yCbCrMatrix = color?.Matrix == GstreamerFrame.YuvMatrix.Bt601
            ? YCbCrMatrixBt601
            : YCbCrMatrixBt709;
        // Full range is chosen only when FullRange is true. A null color gives studio range.
        var nominalRange = color?.FullRange == true
            ? NominalRangeFull
            : NominalRangeStudio;
        var inputColorSpace = new VideoProcessorColorSpace
        {
            Usage = 0,
            RGBRange = RgbRangeFull,
            YCbCrMatrix = yCbCrMatrix,
            NominalRange = nominalRange,
        };
        _videoContext.VideoProcessorSetStreamColorSpace(_vpProcessor, 0, &inputColorSpace);
        // The output is always full-range RGB with the BT.709 matrix, whatever the input is.
        var outputColorSpace = new VideoProcessorColorSpace
        {
            Usage = 0,
            RGBRange = RgbRangeFull,
            YCbCrMatrix = YCbCrMatrixBt709,
            NominalRange = NominalRangeFull,
        };
        _videoContext.VideoProcessorSetOutputColorSpace(_vpProcessor, &outputColorSpace);

        // The cache key is saved only after every step has succeeded, so a throw partway through
        // leads to a retry on the next frame.
        _vpInputSize = new Size(inputWidth, inputHeight);
        _vpOutputSize = new Size(outputWidth, outputHeight);
        _vpColor = color;
    }

    /// <summary>
    /// Checks that the texture has real dimensions and that the subresource index lies inside it.
    /// For example, with MipLevels 1 and ArraySize 8, indices 0 to 7 pass and 8 fails.
    /// </summary>
    private static bool IsBlitCompatible(GstreamerFrame.D3D11MemoryInfo memoryInfo)
    {
        var desc = memoryInfo.TextureDesc;
        return desc.Width > 0 &&
               desc.Height > 0 &&
               desc.MipLevels > 0 &&
               desc.ArraySize > 0 &&
               memoryInfo.SubresourceIndex < desc.MipLevels * desc.ArraySize;
    }

    /// <summary>
    /// Compares device pointers for identity. The device reference returned by GetDevice is
    /// released afterwards.
    /// </summary>
    private static bool IsSameDeviceTexture(ComPtr<ID3D11Texture2D> texture, ComPtr<ID3D11Device> iD3D11Device)
    {
        if (texture.Handle == null)
        {
            return false;
        }
        ComPtr<ID3D11Device> textureDevice = default;
        texture.GetDevice(ref textureDevice);
        try
        {
            return textureDevice.Handle == iD3D11Device.Handle;
        }
        finally
        {
            textureDevice.Dispose();
        }
    }

    /// <summary>
    /// Dispose can be called more than once. Setting _disposed first makes any later RenderFrame
    /// return false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        EnterDeviceLock();
        try
        {
            DisposeDeviceObjects();
        }
        finally
        {
            LeaveDeviceLock();
        }
    }

    /// <summary>
    /// Without a multithread interface no locking takes place, and Enter and Leave do nothing.
    /// </summary>
    private void EnterDeviceLock()
    {
        if (_multithread.Handle != null)
        {
            _multithread.Enter();
        }
    }

    private void LeaveDeviceLock()
    {
        if (_multithread.Handle != null)
        {
            _multithread.Leave();
        }
    }

    /// <summary>
    /// Handles are reset to default so that later Dispose calls do nothing and EnsureVideoProcessor
    /// sees a null enumerator.
    /// </summary>
    private void DisposeDeviceObjects()
    {
        _vpProcessor.Dispose();
        _vpEnumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
        _vpProcessor = default;
        _vpEnumerator = default;
        _videoContext = default;
        _videoDevice = default;
    }
}
