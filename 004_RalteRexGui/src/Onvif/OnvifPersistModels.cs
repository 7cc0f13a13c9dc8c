using System;
using System.Collections.Generic;
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.Onvif;

/// <summary>
/// Camera clock as observed when we asked, plus its offset from the PC and its time server settings.
/// </summary>
public sealed record OnvifCameraTime(
    DateTime CameraUtc,
    TimeSpan OffsetFromPc,
    bool IsNtp,
    bool DaylightSavings,
    string? TimeZone,
    bool NtpFromDhcp,
    IReadOnlyList<string> NtpServers);

/// <summary>
/// Settings and Options belong to the video source named by VideoSourceToken.
/// </summary>
public sealed record OnvifImaging(string VideoSourceToken, ImagingSettings20 Settings, ImagingOptions20 Options);

public sealed record OnvifAudio(
    string? ProfileToken,
    bool CameraHasAudio,
    AudioSourceConfiguration? Source,
    AudioEncoderConfiguration? Encoder)
{
    /// <summary>
    /// Audio counts as on only when both a source and an encoder configuration are present; either
    /// one alone, or CameraHasAudio being true, is not enough.
    /// </summary>
    public bool IsOn => Source is not null && Encoder is not null;
}

/// <summary>
/// Options is a list because a configuration can carry one options entry per encoding it supports.
/// </summary>
public sealed record OnvifEncoderSetting(
    VideoEncoder2Configuration Configuration,
    IReadOnlyList<VideoEncoder2ConfigurationOptions> Options,
    IReadOnlyList<string> ProfileNames,
    bool IsUsedByThisCamera);
