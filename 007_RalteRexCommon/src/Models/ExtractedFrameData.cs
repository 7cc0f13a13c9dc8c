using System.Runtime.InteropServices;

namespace RalteRex.Common.Models;

/// <summary>
/// A reusable native buffer holding one frame's packed pixels. Writers (ExtractFrame) and readers
/// (TakeForReading) share one lock, so a reader never sees a half-written frame.
/// </summary>
public sealed class ExtractedFrameData : IDisposable
{
    private readonly object _lock = new();
    private nuint _capacity;

    public IntPtr Data { get; private set; }
    public long DataSize { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsEmpty => Data == IntPtr.Zero || DataSize == 0;

    /// <summary>Holds the buffer unchanged until the returned handle is disposed.</summary>
    public IDisposable TakeForReading()
    {
        Monitor.Enter(_lock);
        return new ReadLock(_lock);
    }

    /// <summary>Resizes the buffer to the frame and copies the frame's pixels into it.</summary>
    internal unsafe bool Extract(IVideoFrame frame)
    {
        var size = frame.Size;
        var length = (long)size.Width * size.Height * frame.ElementSize;
        if (length <= 0 || length > int.MaxValue)
            return false;

        lock (_lock)
        {
            if (_capacity < (nuint)length)
            {
                Data = (IntPtr)NativeMemory.Realloc((void*)Data, (nuint)length);
                _capacity = (nuint)length;
            }

            if (!frame.ExtractFrame(Data, (int)length))
            {
                DataSize = 0;
                return false;
            }

            Width = size.Width;
            Height = size.Height;
            DataSize = length;
            return true;
        }
    }

    public unsafe void Dispose()
    {
        lock (_lock)
        {
            NativeMemory.Free((void*)Data);
            Data = IntPtr.Zero;
            DataSize = 0;
            _capacity = 0;
        }
    }

    private sealed class ReadLock(object gate) : IDisposable
    {
        private object? _gate = gate;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _gate, null) is { } gate)
                Monitor.Exit(gate);
        }
    }
}
