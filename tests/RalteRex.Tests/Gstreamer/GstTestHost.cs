using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RalteRex.Gstreamer;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Parameters;

namespace RalteRex.Tests.Gstreamer;

/// <summary>
/// Starts GStreamer once per test run (as the program does at start) and the loopback stand-ins
/// the tests play from.
/// </summary>
internal static class GstTestHost
{
    /// <summary>
    /// The upper bound for the waits here and in the tests that import it, so a stalled pipeline
    /// fails after a minute instead of hanging the run.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Lazy runs the initializer once and is thread-safe by default, even if test classes are built
    /// concurrently. The bool it holds is never read.
    /// </summary>
    private static readonly Lazy<bool> Started = new(() =>
    {
        GstHelper.InitializeGstreamer();
        return true;
    });

    public static void EnsureStarted() => _ = Started.Value;

    public static NullVideoViewProvider NoViews { get; } = new();

    public static CameraParameters Camera(string path) =>
        new() { Name = "test", Path = path, ProtocolConfig = new CamaraRtspParameters() };

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Walks up from the test binaries' folder towards the file-system root and returns the first
    /// ancestor path where relativePath exists. Repo files are therefore found at any build-output
    /// depth, and FileNotFoundException is thrown if no ancestor has the file.
    /// </summary>
    public static string RepoFile(string relativePath)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relativePath)))
                return Path.Combine(dir.FullName, relativePath);
        throw new FileNotFoundException(relativePath);
    }

    /// <summary>
    /// The GUID suffix, formatted as 32 hex digits, gives each call its own folder under TestRoot,
    /// so repeated names such as "dvr" never collide.
    /// </summary>
    public static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(TestRoot.Path, $"{name}-{Guid.NewGuid():N}")).FullName;

    /// <summary>
    /// Checks the condition at once and then every 100 ms, and throws TimeoutException once
    /// Patience has passed with the condition still false.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > Patience)
                throw new TimeoutException("Condition not met in time");
            await Task.Delay(100);
        }
    }
}

/// <summary>A stand-in process listening on 127.0.0.1, stopped on Dispose.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;

    private StandIn(Process process) => _process = process;

    public int Port { get; private init; }

    /// <summary>The RTSP camera stand-in (stubs/RtspCamera), serving /h264 (with AAC) and /h265.</summary>
    public static Task<StandIn> RtspCamera() =>
        StartAsync(port => $"-u {GstTestHost.RepoFile("stubs/RtspCamera/rtsp_camera.py")} {port}", "ready");

    /// <summary>A plain HTTP server over a folder.</summary>
    public static Task<StandIn> HttpServer(string folder) =>
        StartAsync(port => $"-u -m http.server --bind 127.0.0.1 --directory {folder} {port}", "Serving");

    private static async Task<StandIn> StartAsync(Func<int, string> arguments, string readyLine)
    {
        var port = GstTestHost.FreePort();
        var info = new ProcessStartInfo("/usr/bin/python3", arguments(port))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = TestRoot.Path,
        };
        var process = Process.Start(info)!;
        var standIn = new StandIn(process) { Port = port };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var ready = process.StandardOutput.ReadLineAsync();
        // Only the first stdout line is checked. It must arrive within Patience and start with
        // readyLine, for example "Serving" for http.server. A null line, meaning stdout closed,
        // also counts as a failed start.
        if (await Task.WhenAny(ready, Task.Delay(GstTestHost.Patience)) != ready || ready.Result?.StartsWith(readyLine) != true)
        {
            // Disposing kills the process, so a failed start leaves nothing running.
            standIn.Dispose();
            throw new InvalidOperationException($"Stand-in did not start: {arguments(port)}");
        }
        return standIn;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
