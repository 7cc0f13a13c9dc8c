/*
 * Records a video clip that spans an action's active period. EnterAction stamps the start time
 * once, and ExitAction asks the camera interface for a clip running from the preroll before that
 * start up to the moment of exit. When EnterAction received a camera timestamp, the gap between
 * the camera and local clocks shifts both clip bounds into camera time. Listeners learn the
 * recording state through IsRecordingChanged and receive the finished file through
 * OnVideoRecorded. PrerollDuration round-trips through the config as whole seconds.
 */
using System;
using System.IO;
using Avalonia.Threading;
using RalteRex.Common.Actions;
using RalteRex.Common.Helpers;
using RalteRex.Common.Models;
using NLog;

namespace RalteRex.CommonPlugins.Actions.RecordVideo;

internal class RecordVideoActionModel : ActionBaseModel
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private DateTime _recordingStartTimeLocal;
    /// <summary>
    /// Camera-clock time of the trigger; when EnterAction got no timestamp it stays null and no
    /// skew correction is applied.
    /// </summary>
    private DateTime? _recordingStartTimeVideo;
    private bool _isRecording;
    private readonly RecordVideoActionConfig _config;

    public RecordVideoActionModel(RecordVideoActionConfig config, ICameraInterface cameraInterface) : base(cameraInterface)
    {
        _config = config;
        // The config stores whole seconds, so the default of 2 becomes a two-second preroll.
        PrerollDuration = TimeSpan.FromSeconds(_config.PrerollDuration);
    }

    [ChatToolField("preroll_seconds", "Seconds of video to include from before the trigger fired")]
    public TimeSpan PrerollDuration { get; set; }

    public bool IsRecording => _isRecording;
    public event EventHandler? IsRecordingChanged;

    public override ActionConfigBase GetConfig()
    {
        return new RecordVideoActionConfig
        {
            PrerollDuration = (int)PrerollDuration.TotalSeconds,
        };
    }

    public override void EnterAction(DateTime? videoTimestamp)
    {
        // A second EnterAction keeps the first start time, so the clip still begins at the first
        // trigger.
        if (_isRecording)
        {
            //If we are already recording, we don't need to do anything
            return;
        }
        _recordingStartTimeLocal = DateTime.Now;
        _recordingStartTimeVideo = videoTimestamp;
        _isRecording = true;
        IsRecordingChanged?.Invoke(this, EventArgs.Empty);
    }

    public override void ExitAction()
    {
        StopRecording();
    }

    private async void StopRecording()
    {
        try
        {
            var clipFromLocal = _recordingStartTimeLocal - PrerollDuration;
            var clipToLocal = DateTime.Now;

            var clipFrom = clipFromLocal;
            var clipTo = clipToLocal;
            TimeSpan? clockSkew = null;
            if (_recordingStartTimeVideo != null)
            {
                // Calculate the time difference between local time and camera time
                clockSkew = _recordingStartTimeVideo.Value - _recordingStartTimeLocal;
                clipFrom += clockSkew.Value;
                clipTo += clockSkew.Value;
            }

            _logger.Info($"Extracting video clip from {clipFrom:yyyy-MM-dd HH:mm:ss} to {clipTo:yyyy-MM-dd HH:mm:ss} (clock skew: {(clockSkew.HasValue ? clockSkew.Value.ToString() : "N/A")})");

            // The time part uses a colon-like character instead of ':', which Windows does not
            // allow in file names.
            var outputFile = Path.Combine(EnvHelper.GetRecordingsPath(), $"{_cameraInterface.CameraName} {clipFrom:dd.MM.yyyy HH꞉mm꞉ss}.mp4");

            // The recording state is cleared before the await, so listeners see the stop while the
            // clip is still being extracted.
            _isRecording = false;
            IsRecordingChanged?.Invoke(this, EventArgs.Empty);

            var clipFromActual = await _cameraInterface.ExtractClipAsync(clipFrom, clipTo, outputFile);
            // Local bounds are always passed on, but the video-time bounds are passed only when a
            // camera timestamp produced a skew; otherwise both are null.
            var actualClipFromLocal = clipFromActual ?? clipFrom; // Fall back to calculated time if extraction failed

            // Raise video recorded event with both local and video timestamps
            OnVideoRecorded(new VideoRecordedEventArgs(
                outputFile,
                clipFromLocal,
                clipToLocal,
                clockSkew == null ? null : actualClipFromLocal,
                clockSkew == null ? null : clipTo
            ));
        }
        catch (Exception e)
        {
            // Failures are only logged; because StopRecording is async void, catching here keeps
            // exceptions from escaping to the synchronization context.
            _logger.Error(e, "Error while extracting video clip");
        }
    }

    public override string ToString() => "RecordVideo";
}
