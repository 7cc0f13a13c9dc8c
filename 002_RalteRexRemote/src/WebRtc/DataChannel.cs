/*
 * Wraps one native webrtcbin data channel handle, subscribing this object to its open, close,
 * message and error signals and turning them into C# events. Send and SendData pass text or bytes
 * to the native send calls and report failure as false instead of throwing. Dispose runs once,
 * disconnecting the signals and releasing the handle's reference.
 */
using System;
using System.Threading;
using RalteRex.Remote.Native;
using NLog;

namespace RalteRex.Remote.WebRtc
{
    /// <summary>
    /// Wraps a webrtcbin data channel: carries text and binary frames and raises its
    /// open, close and message signals.
    /// </summary>
    internal sealed class DataChannel : WebRtcNative.ISignalTarget, IDisposable
    {
        private readonly nint _ch;
        private readonly nint _target;
        private readonly string _tag;
        private readonly string _label;
        private int _disposed;

        /// <summary>The agent's channels arrive already created; takeRef refs the one signal gives us.</summary>
        public DataChannel(string tag, nint ch, bool takeRef, string label = "?")
        {
            _label = label;
            if (ch == nint.Zero)
                throw new InvalidOperationException("webrtcbin returned no data channel");
            _tag = tag;
            _ch = ch;
            if (takeRef)
                WebRtcNative.g_object_ref(ch);
            // Registration yields the native target pointer that signal callbacks use to reach
            // OnSignal.
            _target = WebRtcNative.Register(this);
            WebRtcNative.ConnectSimple(ch, "on-open", _target);
            WebRtcNative.ConnectSimple(ch, "on-close", _target);
            WebRtcNative.ConnectPtr(ch, "on-message-string", _target);
            WebRtcNative.ConnectPtr(ch, "on-error", _target);
        }

        public event Action? Opened;
        public event Action? Closed;
        public event Action<string>? Message;

        public void OnSignal(string signal, nint arg)
        {
            switch (signal)
            {
                case "on-open":
                    LogManager.GetCurrentClassLogger().Info("[Remote] Session {0}: data channel '{1}' open", _tag, _label);
                    Opened?.Invoke();
                    break;

                case "on-close":
                    LogManager.GetCurrentClassLogger().Info("[Remote] Session {0}: data channel '{1}' closed", _tag, _label);
                    Closed?.Invoke();
                    break;

                case "on-message-string":
                    // A null native string becomes an empty message rather than being skipped.
                    Message?.Invoke(Native.WebRtcNative.PeekString(arg) ?? "");
                    break;

                case "on-error":
                    LogManager.GetCurrentClassLogger().Warn("[Remote] Session {0}: data channel '{1}' error: {2}",
                        _tag, _label, WebRtcNative.GErrorMessage(arg));
                    break;
            }
        }

        public void OnIceCandidate(uint mline, string candidate)
        {
        }

        /// <summary>Text frame.</summary>
        public bool Send(string s)
        {
            // After Dispose the handle may already be released, so sends are refused instead of
            // touching it.
            if (Volatile.Read(ref _disposed) != 0) return false;
            var err = WebRtcNative.gst_webrtc_data_channel_send_string_full(_ch, s, out var gerr);
            // A zero return means failure; the GError is taken, logged and reported as false.
            if (err == 0)
            {
                LogManager.GetCurrentClassLogger().Debug("[Remote] Session {0}: send on '{1}' failed: {2}",
                    _tag, _label, WebRtcNative.TakeGError(gerr));
                return false;
            }
            return true;
        }

        /// <summary>Binary frame.</summary>
        public unsafe bool SendData(ReadOnlySpan<byte> data)
        {
            if (Volatile.Read(ref _disposed) != 0) return false;

            nint bytes;
            fixed (byte* p = &data.GetPinnableReference())
                bytes = WebRtcNative.g_bytes_new(p, (nuint)data.Length);
            try
            {
                var err = WebRtcNative.gst_webrtc_data_channel_send_data_full(_ch, bytes, out var gerr);
                if (err == 0)
                {
                    LogManager.GetCurrentClassLogger().Debug("[Remote] Session {0}: binary send on '{1}' failed: {2}",
                        _tag, _label, WebRtcNative.TakeGError(gerr));
                    return false;
                }
                return true;
            }
            finally
            {
                // Drops this method's reference to the GBytes whether or not the send succeeded.
                WebRtcNative.g_bytes_unref(bytes);
            }
        }

        /// <summary>
        /// Reads as 0 after disposal instead of querying a released handle.
        /// </summary>
        public ulong BufferedAmount =>
            Volatile.Read(ref _disposed) != 0
                ? 0
                : WebRtcNative.GetUInt64Property(_ch, "buffered-amount");

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public void Dispose()
        {
            // The exchange lets only the first caller through, even across threads.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // Signals are disconnected and the target unregistered before the handle is released,
            // so no callback can arrive for this object afterwards.
            WebRtcNative.DisconnectAll(_ch, _target);
            WebRtcNative.Unregister(_target);
            WebRtcNative.g_object_unref(_ch);
        }
    }
}
