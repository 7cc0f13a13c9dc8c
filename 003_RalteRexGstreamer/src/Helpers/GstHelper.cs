using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using RalteRex.Common.Helpers;
using Gst;

namespace RalteRex.Gstreamer.Helpers;

public static class GstHelper
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private static string _gstreamerPath = "";
    private static string _gstreamerLogPath = "";

    public static void InitializeGstreamer(string? gstreamerPath = null)
    {
        _logger.Info("Initializing Gstreamer...");
        // Raised before any GStreamer or GLib code runs, since streams they open past the old cap
        // fail.
        RaiseFileHandleLimit();
        // An explicit path wins; otherwise the newest bundled runtime next to the executable is
        // used.
        _gstreamerPath = gstreamerPath ?? FindBundledRuntime();
        // Without a bundled runtime (Linux) the system GStreamer is used with its own plugin
        // directories and registry.
        var isBundled = _gstreamerPath.Length > 0;

        // Earlier GStreamer entries are dropped from PATH so that only this runtime's bin
        // directory supplies the native libraries.
        if (isBundled)
        {
            EnvHelper.RemovePathsContaining("gstreamer");
            EnvHelper.InsertPaths([[_gstreamerPath, "bin"]]);
        }

        _logger.Info("Initializing Gstreamer (Application.Init)...");
        // Read before the registry path is built because the version is part of the registry file
        // name.
        var gstreamerVersion = GetGstreamerVersion();
        // Must run before the stderr capture path is built, which is derived from
        // _gstreamerLogPath.
        InitGstreamerLogging();
        if (isBundled)
            UseBundledRuntimeRegistry(gstreamerVersion);

        // Native stderr capture: GStreamer writes debug lines straight to the native
        // stderr, which no .NET stream sees. Installed before Gst.Application.Init.
        var stderrPath = Path.ChangeExtension(_gstreamerLogPath, null)![..^"-gst".Length] + "-stderr.log";
        // Strips the extension and the trailing "-gst", e.g. "...-gst.log" becomes
        // "...-stderr.log" in the same directory.
        NativeStderrCapture.Install(stderrPath);

        // GLib-domain messages go through GLib's default log writer to stderr;
        // route them into our logging. Installed before Gst.Application.Init.
        try { GLibLogBridge.Install(); } catch (Exception e) { _logger.Error(e, "Failed to install GLib log bridge; GLib messages will go to stderr and be lost"); }

        // Must come after all the environment variables above, which GStreamer reads only while it
        // initialises.
        Application.Init();

        // Stop GStreamer's own debug output to stderr; the capture above is the only sink.
        NativeStderrCapture.DropGstDebugOutput();

        // Warm up GLib's managed callback path on this (main) thread, then install
        // the global handler for exceptions thrown from GLib callbacks.
        GLibCallbackWarmup.Run();
        GLibCallbackExceptions.Install();

        // This check runs after Application.Init, so a second call still repeats every step above
        // before it throws.
        if (_mainLoop != null)
            throw new InvalidOperationException("Gstreamer already initalized");

        _mainLoop = new GLib.MainLoop();
        // A background thread, so the loop never keeps the process alive on exit.
        _gstThread = new Thread(_mainLoop.Run)
        {
            Name = "Gstreamer loop thread",
            IsBackground = true
        };
        _gstThread.Start();

        _logger.Info("Initializing Gstreamer [done]");
    }

    // The registry and plugin directory of a bundled runtime.
    private static void UseBundledRuntimeRegistry(string gstreamerVersion)
    {
        // Only the first 8 hex characters of the fingerprint go into the registry file name.
        var runtimeHash = GetDirectoryMd5(_gstreamerPath)[..8];

        // Our registry file is keyed on the runtime version, so GStreamer's own
        // startup re-check of the plugin directories is redundant.
        Environment.SetEnvironmentVariable("GST_REGISTRY_UPDATE", "no");
        // Keyed on the runtime version and a fingerprint of its files, so different
        // runtimes never share a registry file.
        var gstTempPath = EnvHelper.GetTempPath();
        // The registry file is written into this directory, so it must exist before GStreamer
        // starts.
        Directory.CreateDirectory(gstTempPath);
        Environment.SetEnvironmentVariable("GST_REGISTRY",
            Path.Combine(gstTempPath, $"gst_registry-{gstreamerVersion}-{runtimeHash}.bin"));
        // Limits plugin loading to the chosen runtime's plugin directory.
        Environment.SetEnvironmentVariable("GST_PLUGIN_SYSTEM_PATH",
            Path.Combine(_gstreamerPath, "lib", "gstreamer-1.0"));
    }

    // The CRT caps open stdio streams at 512 by default. GStreamer and GLib open
    // streams with fdopen, which fails with EMFILE once that cap is reached, so the
    // cap is raised before GStreamer starts.
    private const int MaxStdioStreams = 8192;

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _setmaxstdio(int newMax);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _getmaxstdio();

    private static void RaiseFileHandleLimit()
    {
        try
        {
            var previous = _getmaxstdio();
            // _setmaxstdio returns -1 when the value is rejected; startup goes on with the old
            // limit.
            if (_setmaxstdio(MaxStdioStreams) < 0)
                _logger.Warn("Failed to raise stdio file handle limit (was {0}, requested {1})", previous, MaxStdioStreams);
            else
                _logger.Info("Raised stdio file handle limit from {0} to {1}", previous, _getmaxstdio());
        }
        catch (Exception e)
        {
            // A missing ucrtbase entry point or a failing call is logged and ignored, never fatal.
            _logger.Warn(e, "Could not raise stdio file handle limit; continuing with the default");
        }
    }

    private static GLib.MainLoop? _mainLoop;

    private static Thread? _gstThread;

    private static void InitGstreamerLogging()
    {
        // A GST_DEBUG set from outside is kept as it is; the built-in levels apply only when it is
        // unset or empty.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GST_DEBUG")))
        {
            Environment.SetEnvironmentVariable("GST_DEBUG",
                "*:3,soup*:5,souphttpsrc:6,adaptivedemux*:6,hlsdemux*:6,dashdemux*:5,downloadhelper:6,downloadrequest:5,queue_dataflow:5,multiqueue:5,queue2:5,uridecodebin*:5,tsdemux:5,GST_STATES:4");
        }

        // Uses the process start time, so repeated calls in one process give the same file name.
        var now = Process.GetCurrentProcess().StartTime;
        // The time separator is a look-alike of the colon, since a real colon is not allowed in
        // Windows file names.
        var filename = $"{now:dd.MM.yyyy-HH꞉mm꞉ss}-gst.log";
        _gstreamerLogPath = Path.Combine(EnvHelper.GetLogsDirectory(), filename);
    }

    private static string FindBundledRuntime()
    {
        // Directories whose suffix after the first '-' is not a version, or that lack the core
        // DLL, are skipped; the highest version wins.
        var runtimes = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "gstreamer-*")
            .Select(d => (path: d, version: Version.TryParse(Path.GetFileName(d).Split('-')[1], out var v) ? v : null))
            .Where(d => d.version != null && File.Exists(Path.Combine(d.path, "bin", "gstreamer-1.0-0.dll")))
            .OrderByDescending(d => d.version)
            .FirstOrDefault();

        if (runtimes.path != null)
        {
            _logger.Info("GStreamer runtime: {0}", runtimes.path);
            return runtimes.path;
        }

        // Fallback when no bundled runtime qualifies.
        return EnvHelper.GetDirectoryStartingWith("gstreamer-", "");
    }

    // The version reported by the loaded GStreamer runtime (e.g. "1.28.4.0").
    public static string GetGstreamerVersion()
    {
        Application.Version(out var major, out var minor, out var micro, out var nano);
        return $"{major}.{minor}.{micro}.{nano}";
    }

    public static string GetGstreamerPath()
    {
        return _gstreamerPath;
    }

    /// <summary>
    /// Flattens an anonymous object's properties into a case-insensitive map; a null property value
    /// throws rather than being skipped.
    /// </summary>
    public static IDictionary<string, object>? ToDictionary(this object values)
    {
        if (values is null)
            return null;

        var dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (values is not null)
        {
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(values))
            {
                if (property is not null)
                {
                    var @object = property.GetValue(values);
                    if (@object is null)
                        throw new InvalidOperationException($"Property '{property.Name}' is null");

                    dictionary.Add(property.Name, @object);
                }
            }
        }

        return dictionary;
    }

    public static Element Create(string factoryName, string elementName, object? parameters = null)
    {
        var element = ElementFactory.Make(factoryName, elementName)
                      ?? throw new InvalidOperationException($"Failed to create '{factoryName}'.");
        return UpdateElementParameters(element, parameters);
    }

    public static Element Create(string factoryName, object? parameters = null)
    {
        var element = ElementFactory.Make(factoryName)
                      ?? throw new InvalidOperationException($"Failed to create '{factoryName}'.");
        return UpdateElementParameters(element, parameters);
    }

    private static Element UpdateElementParameters(Element element, object? parameters)
    {
        // A bare Caps stands for the element's "caps" property.
        var dictionary = parameters is Caps caps ? new Dictionary<string, object> { ["caps"] = caps } : parameters?.ToDictionary();
        if (dictionary is not null)
        {
            foreach (var pair in dictionary)
            {
                // Lets C# property names like Max_size_buffers stand for GStreamer's dashed
                // property names like max-size-buffers; a trailing '_' (async_) escapes a C#
                // keyword.
                var name = pair.Key.TrimEnd('_').ToLowerInvariant().Replace("_", "-");
                try
                {
                    element[name] = pair.Value;
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to set property '{name}' to value '{pair.Value}': {e}");
                    // Rethrown after logging so that a bad property never yields a half-configured
                    // element.
                    throw;
                }
            }
        }

        return element;
    }

    public static string GetElementName(nint elementPtr)
    {
        var name = GstNativeMethods.gst_object_get_name(elementPtr);
        var result = Marshal.PtrToStringUTF8(name) ?? "unknown";
        // gst_object_get_name returns a copy, so it is freed once the managed string is made.
        GstNativeMethods.g_free(name);
        return result;
    }

    public static string GetPadMediaType(Pad pad) => GetPadProperty(pad, "media");

    // e.g. "H264", "H265", "AV1", "VP9", "RAW".
    public static string GetPadEncoding(Pad pad) => GetPadProperty(pad, "encoding-name");

    public static string GetPadProperty(Pad pad, string propertyName)
    {
        var caps = pad.Caps;
        // ANY and EMPTY caps have no structure to read, so they give an empty string.
        if (caps is null || caps.IsAny || caps.IsEmpty)
            return string.Empty;

        return pad.Caps[0]!.GetString(propertyName) ?? string.Empty;
    }

    public static Size GetFrameSize(Sample? sample)
    {
        var structure = sample?.Caps?[0];
        if (sample is null || structure is null)
            return Size.Empty;

        // Missing fields leave width or height at 0.
        structure.GetInt("width", out var width);
        structure.GetInt("height", out var height);
        return new Size(width, height);
    }

    public static double? GetFps(Sample? sample)
    {
        var structure = sample?.Caps?[0];
        if (sample is null || structure is null)
            return null;

        // A zero denominator would divide by zero; variable-rate caps such as 0/1 give 0.
        if (!structure.GetFraction("framerate", out var numerator, out var denominator) || denominator == 0)
            return null;

        return (double)numerator / denominator;
    }

    // The sample PTS converted to stream time through the sample's segment.
    public static TimeSpan? GetStreamPosition(Sample? sample)
    {
        if (sample is null)
            return null;

        // The buffer reference is disposed once the PTS has been read.
        using var buffer = sample.Buffer;
        if (buffer is null)
            return null;

        return sample.Segment.ToStreamTime(Format.Time, buffer.Pts).ToTimeSpan();
    }

    public static string GetFormat(Sample? sample)
    {
        var structure = sample?.Caps?[0];
        if (sample is null || structure is null)
            return string.Empty;

        return structure.GetString("format")!;
    }

    public static GstreamerFrame.ColorInfo? GetColorInfo(Sample? sample)
    {
        var structure = sample?.Caps?[0];
        if (sample is null || structure is null)
            return null;

        return ParseColorimetry(structure.GetString("colorimetry"));
    }

    // e.g. "1:3:5:1" (range:matrix:transfer:primaries) or a predefined keyword such as
    // "bt709" / "bt2020-10".
    internal static GstreamerFrame.ColorInfo? ParseColorimetry(string? colorimetry)
    {
        if (string.IsNullOrWhiteSpace(colorimetry))
            return null;

        switch (colorimetry.Trim().ToLowerInvariant())
        {
            case "bt709":
                return new GstreamerFrame.ColorInfo(GstreamerFrame.YuvMatrix.Bt709, FullRange: false);
            case "bt601":
            case "smpte170m":
                return new GstreamerFrame.ColorInfo(GstreamerFrame.YuvMatrix.Bt601, FullRange: false);
            case "bt2020-10":
            case "bt2020-12":
            case "bt2020":
                return new GstreamerFrame.ColorInfo(GstreamerFrame.YuvMatrix.Bt2020, FullRange: false);
            case "smpte240m":
                // Mapped to the BT.709 matrix, the same as the numeric default below.
                return new GstreamerFrame.ColorInfo(GstreamerFrame.YuvMatrix.Bt709, FullRange: false);
        }

        var parts = colorimetry.Split(':');
        // Only the range and matrix fields are used; transfer and primaries are ignored.
        if (parts.Length < 2 || !int.TryParse(parts[0], out var range) || !int.TryParse(parts[1], out var matrix))
            return null;

        return new GstreamerFrame.ColorInfo(
            matrix switch { 4 => GstreamerFrame.YuvMatrix.Bt601, 6 => GstreamerFrame.YuvMatrix.Bt2020, _ => GstreamerFrame.YuvMatrix.Bt709 },
            FullRange: range == 1);
    }

    // MD5 over the sorted paths of every file in the directory - a cheap fingerprint
    // of the runtime, used to name the registry cache.
    public static string GetDirectoryMd5(string directoryPath)
    {
        // Ordinal ordering keeps the hash stable no matter how the file system lists entries.
        var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal);
        using var md5 = MD5.Create();

        foreach (var file in files)
        {
            // Only the full path strings are hashed, not file contents, so moving the runtime
            // changes the fingerprint.
            var bytes = Encoding.UTF8.GetBytes(file);
            md5.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexStringLower(md5.Hash!);
    }
}
