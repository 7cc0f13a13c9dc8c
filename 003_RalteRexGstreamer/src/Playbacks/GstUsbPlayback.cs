/*
 * Opens a USB camera as a GStreamer pipeline. Start turns the configured path into a device path,
 * resolves the device on a worker thread and picks a capture mode. It then links a source, an
 * optional caps filter and a decode chain, and hands off to the base class to start. The chain
 * depends on the mode's media type: H.264/H.265 get a parser, caps filter, encoded tee, queue and
 * backend decoder; JPEG gets jpegdec plus the backend normalizer; raw gets only the normalizer;
 * anything else falls back to decodebin. With decodebin, the video tee is linked later in
 * OnPadAddedToElement, once a video pad appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gst;
using Gst.App;
using GLib;
using RalteRex.Gstreamer.Backends;
using RalteRex.Gstreamer.Devices;
using RalteRex.Gstreamer.ElementDefinition;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;
using RalteRex.Gstreamer.Stats;
using NLog;
using Element = Gst.Element;
using Object = System.Object;
using Task = System.Threading.Tasks.Task;

namespace RalteRex.Gstreamer.Playbacks
{
    /// <summary>
    /// Plays a cable-connected USB camera.
    /// </summary>
    public class GstUsbPlayback : GstPlaybackBase
    {
        private readonly CameraParameters _cameraParameters;
        private readonly CameraUsbParameters _usbParameters;
        private readonly UsbCameraDeviceService _deviceService;

        public GstUsbPlayback(
            IGstreamerBackend backend,
            CameraParameters parameters,
            UsbCameraDeviceService deviceService,
            GstStreamEventSource eventSource,
            IVideoViewProvider videoViewProvider
        )
            : base(
                PipelineHelpers.PipelineName("pipe-usb", parameters.Name),
                backend,
                eventSource,
                videoViewProvider
            )
        {
            _cameraParameters = parameters;
            // A ProtocolConfig that is null or of another type yields default parameters, so later
            // reads of DeviceName and Format need no null check on this field.
            _usbParameters =
                parameters.ProtocolConfig as CameraUsbParameters ?? new CameraUsbParameters();
            _deviceService = deviceService;
        }

        public override PlaybackType PlaybackType => PlaybackType.Usb;

        internal override TimeSpan? SinkProcessingDeadline => TimeSpan.Zero;

        public override async Task Start()
        {
            // A null device path means the camera path is not a USB URI, so Start fails before
            // touching any device.
            string devicePath =
                UsbDeviceUri.TryGetDevicePath(_cameraParameters.Path)
                ?? throw new InvalidOperationException(
                    $"{_cameraParameters.Path} is not a USB camera path"
                );
            // Resolve runs through Task.Run so the lookup does not block the caller. A null result
            // means no matching device; DeviceNotConnected raises the error event and returns the
            // exception thrown here.
            ResolvedUsbCameraDevice? resolved =
                await Task.Run(() => _deviceService.Resolve(devicePath, _usbParameters.DeviceName))
                ?? throw DeviceNotConnected();
            // A null format leaves the device at its defaults. No caps filter is added, and
            // BuildDecodeChain takes its decodebin branch because format?.MediaType is null.
            UsbCameraFormat? format = ChooseFormat(resolved.Info);
            _eventSource.Info(
                "Opening USB camera {0} ({1}) in mode {2}",
                resolved.Info.DisplayName,
                resolved.Info.ApiName,
                format?.ToString() ?? "device default"
            );
            // Codec and NominalFps keep their previous values when there is no format or the
            // format carries no frame rate.
            Stats.UpdateStreamInfo(info => info with
            {
                Codec = format?.CodecName ?? info.Codec,
                Transport = resolved.Info.ApiName,
                NominalFps = format != null && format.HasFrameRate ? format.Fps : info.NominalFps,
            });
            List<ElementDefinitionBase> elements = new()
            {
                new ElementFactoryDefinition<Element>(() => resolved.CreateSourceElement("usb-src")),
            };
            // Only constrain the device when a capture mode was chosen.
            if (format != null)
            {
                elements.Add(
                    PipelineHelpers.New(
                        "capsfilter",
                        "usb-caps",
                        new CapsProperty<Caps>(Gst.Global.CapsFromString(format.ToCapsString()))
                    )
                );
            }
            elements.AddRange(BuildDecodeChain(format));
            // Elements are linked in list order (source, optional caps filter, decode chain), and
            // linking precedes StartInternal so the pipeline is complete when it starts.
            Link(elements.ToArray());
            await StartInternal();
        }

        private Exception DeviceNotConnected()
        {
            // Prefers the configured device name and otherwise uses the camera's name in the
            // message.
            string name = _usbParameters.DeviceName ?? _cameraParameters.Name;
            string text = $"USB camera {name} is not connected";
            _eventSource.NotifyError(text, null, "Camera not connected");
            return new InvalidOperationException(text);
        }

        /// <summary>
        /// Returns the requested format if the device still lists it. With no request, or a request
        /// the device no longer lists, it returns the device's preferred format, which may be null,
        /// meaning the device default.
        /// </summary>
        private UsbCameraFormat? ChooseFormat(UsbCameraDevice device)
        {
            UsbCameraFormat? requested = _usbParameters.Format;
            if (requested == null)
            {
                return device.PreferredFormat;
            }
            if (device.Formats.Contains(requested))
            {
                return requested;
            }
            UsbCameraFormat? fallback = device.PreferredFormat;
            _eventSource.Warning(
                "USB camera {0} no longer offers {1}; using {2} instead",
                device.DisplayName,
                requested,
                fallback?.ToString() ?? "the device default"
            );
            return fallback;
        }

        /// <summary>
        /// A compressed device gets its own parser and decoder. When the caps are unknown,
        /// fall back to letting decodebin pick a decoder.
        /// </summary>
        private List<ElementDefinitionBase> BuildDecodeChain(UsbCameraFormat? format)
        {
            // allow-not-linked keeps the tee from failing the stream when none of its branches are
            // linked yet.
            ElementDefinitionBase videoTee = PipelineHelpers.New(
                "tee", "video-tee", new AllowNotLinkedProperty<bool>(true));
            switch (format?.MediaType)
            {
                case "video/x-h264":
                    return BuildEncodedChain("H264", "h264parse",
                        "video/x-h264,stream-format=byte-stream,alignment=au", videoTee);
                case "video/x-h265":
                    return BuildEncodedChain("H265", "h265parse",
                        "video/x-h265,stream-format=byte-stream,alignment=au", videoTee);
                case "image/jpeg":
                {
                    ElementDefinitionBase jpegDecoder = PipelineHelpers.New("jpegdec", "usb-jpegdec");
                    var mjpegService = _backend.CreateDecodedVideoNormalizer();
                    // Capacity is the decoder, the normalizer elements and the tee.
                    var mjpegElements = new List<ElementDefinitionBase>(2 + mjpegService.Count);
                    mjpegElements.Add(jpegDecoder);
                    foreach (ElementDefinitionBase service in mjpegService)
                    {
                        mjpegElements.Add(service);
                    }
                    mjpegElements.Add(videoTee);
                    return mjpegElements;
                }
                case "video/x-raw":
                {
                    var rawService = _backend.CreateDecodedVideoNormalizer();
                    // Capacity is the normalizer elements plus the tee.
                    var rawElements = new List<ElementDefinitionBase>(1 + rawService.Count);
                    foreach (ElementDefinitionBase service in rawService)
                    {
                        rawElements.Add(service);
                    }
                    rawElements.Add(videoTee);
                    return rawElements;
                }
                // Covers a null format and any unrecognized media type. No tee is returned here;
                // OnPadAddedToElement adds it when decodebin exposes a video pad.
                default:
                    _eventSource.Warning(
                        "USB camera published no usable capture mode; falling back to decodebin"
                    );
                    return new List<ElementDefinitionBase>
                    {
                        PipelineHelpers.New("decodebin", "usb-decodebin"),
                    };
            }
        }

        private List<ElementDefinitionBase> BuildEncodedChain(
            string encoding,
            string parser,
            string parsedCaps,
            ElementDefinitionBase videoTee
        )
        {
            var elements = new ElementDefinitionBase[]
            {
                PipelineHelpers.New(parser, $"usb-{parser}", new ConfigIntervalProperty<int>(-1)),
                PipelineHelpers.New("capsfilter", "usb-parsed-caps",
                    new CapsProperty<Caps>(Gst.Global.CapsFromString(parsedCaps))),
                PipelineHelpers.New("tee", "encoded-video-tee"),
                PipelineHelpers.GstQueue2(
                    "q_before_decoder", 0, TimeSpan.FromMilliseconds(500), 0, false),
                _backend.CreateDecoder(encoding, false),
                videoTee,
            };
            return new List<ElementDefinitionBase>(elements);
        }

        protected override void OnPadAddedToElement(Element element, PadAddedArgs args)
        {
            // Only decodebin's dynamic pads need handling; pads from other elements are linked
            // statically in Start.
            if ((element as Gst.Object)?.Name != "usb-decodebin")
            {
                return;
            }
            // The pad's caps may be absent or describe a non-video stream such as audio; such pads
            // are left unlinked.
            Caps? caps = (Caps?)args.NewPad.GetProperty("caps");
            if (caps == null || caps.Size <= 0 || !caps[0].Name.StartsWith("video"))
            {
                return;
            }
            // Creates the video tee the decodebin branch omitted, so this chain also ends in a tee
            // named video-tee.
            LinkFromPad(args.NewPad, [PipelineHelpers.New("tee", "video-tee", new AllowNotLinkedProperty<bool>(true))]);
        }

        /// <summary>
        /// No USB-specific resources need releasing beyond what the base class handles.
        /// </summary>
        protected override void OnDisposing()
        {
        }
    }
}
