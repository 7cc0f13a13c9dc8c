using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Gstreamer.Stats;
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.Onvif.ViewModels;

/// <summary>
/// One stream the camera can deliver, together with the value ranges it
/// accepts.  The camera describes all of this per encoding (H264/H265/JPEG),
/// so changing the format or resolution re-derives the limits.
/// </summary>
public partial class OnvifEncoderViewModel : ObservableObject
{
    /// <summary>The options for every encoding.  Kept wholesale so the
    /// ranges can follow the selection without re-querying the camera.</summary>
    private readonly IReadOnlyList<VideoEncoder2ConfigurationOptions> _options;

    public OnvifEncoderViewModel(OnvifEncoderSetting setting)
    {
        Original = setting.Configuration;
        _options = setting.Options;
        IsUsedByThisCamera = setting.IsUsedByThisCamera;

        var profiles = setting.ProfileNames.Count > 0
                           ? string.Join(", ", setting.ProfileNames)
                           : "no profile";
        // An empty name falls back to the token, e.g. "MediaProfile_000 (no profile)" when no
        // profile uses the stream.
        TechnicalName = (string.IsNullOrEmpty (Original.Name)
                             ? Original.token
                             : Original.Name) + " (" + profiles + ")";
        Title = TechnicalName; // replaced once all streams are seen

        Encodings = _options.Select (o => o.Encoding)
                            .Where (e => !string.IsNullOrEmpty (e))
                            .Distinct ()
                            .ToList ();
        // Keep the camera's current format selectable even if it profiled
        // something else.
        if (!Encodings.Contains (Original.Encoding))
            Encodings = [ Original.Encoding, .. Encodings ];

        SelectedEncoding = Original.Encoding;
        SelectedResolution = FormatResolution (Original.Resolution);
        SelectedFrameRate = Original.RateControl?.FrameRateLimit ?? 0;
        Bitrate = Original.RateControl?.BitrateLimit ?? 0;
        // 0 stands for a GOP the camera did not report; DescribeChanges compares against the same
        // 0, so an untouched card shows no change.
        GovLength = Original.GovLengthSpecified ? Original.GovLength : 0;
        Quality = Original.Quality;
        SelectedProfile = Original.Profile;
        ConstantBitRate = Original.RateControl?.ConstantBitRate ?? false;
    }

    /// <summary>The configuration as the camera last reported it - the
    /// baseline for change detection and for keeping everything we do not
    /// offer editing (UseCount, multicast, signing, GuaranteedFrameRate...).</summary>
    public VideoEncoder2Configuration Original { get; private set; }

    /// <summary>The camera's own name for this stream, always shown so the
    /// grouping friendly name never hides which profile it belongs to.</summary>
    public string TechnicalName { get; }

    /// <summary>The stream's friendly name, shown big in its card header.
    /// Starts as the technical name until the group is renumbered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor (nameof (DisplayName))]
    public partial string Title { get; set; }

    /// <summary>A stream's summary line – codec, resolution and frame rate
    /// as the camera reports them.</summary>
    public string DisplayName
    {
        get
        {
            float fps = Original.RateControl?.FrameRateLimit ?? 0;
            string frameRate = fps > 0 ? $" {fps:0.##} fps" : "";
            string name = $"{Title} · {FormatCodec (Original.Encoding)} {FormatResolution (Original.Resolution).Replace ('x', '×')}{frameRate}";
            return IsUsedByThisCamera ? name + " · RalteRex" : name;
        }
    }

    /// <summary>The codec as it is usually written.  <c>JPEG</c> is MJPEG in
    /// streaming, <c>MPV4-ES</c> is MPEG-4.  Anything unrecognised passes
    /// through.</summary>
    public static string FormatCodec (string? encoding) =>
        encoding?.ToUpperInvariant () switch {
            "H264" => "H.264",
            "H265" => "H.265",
            "JPEG" => "MJPEG",
            "MPV4-ES" or "MPEG4" => "MPEG-4",
            null => "",
            var e => e,
        };

    /// <summary>
    /// Names the streams a camera offers.  Cameras hand out
    /// <c>MediaProfile_000</c>, <c>_001</c>… so the bare number means nothing
    /// to anyone.  The biggest stream is the main one; the others follow by
    /// size, streams of equal size keeping their list order.
    /// </summary>
    public static void AssignFriendlyNames (IReadOnlyList<OnvifEncoderViewModel> streams)
    {
        string[] first = [ "Main stream", "Sub stream", "Third stream", "Fourth stream" ];
        // The original index keeps equal-sized streams in list order, and a missing resolution
        // counts as 0 so that stream sorts last.  The long cast stops width times height from
        // overflowing int.
        var ordered   = streams.Select ((s, index) => (s, index))
                               .OrderByDescending (x =>
                                                       (long)(x.s.Original.Resolution?.Width  ?? 0) *
                                                       (long)(x.s.Original.Resolution?.Height ?? 0))
                               .ThenBy (x => x.index)
                               .Select (x => x.s).ToList ();
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Title = i < first.Length ? first[i] : $"Stream {i + 1}";
    }

    /// <summary>
    /// The camera's own name for this stream (<c>MediaProfile_000</c>),
    /// shown small and secondary to the friendly <see cref="DisplayName"/>.
    /// </summary>
    public string Token => Original.token;

    public bool IsUsedByThisCamera { get; }

    /// <summary>The encodings the camera offers for this stream.</summary>
    public IReadOnlyList<string> Encodings { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor (nameof (Resolutions))]
    [NotifyPropertyChangedFor (nameof (FrameRates))]
    [NotifyPropertyChangedFor (nameof (Profiles))]
    [NotifyPropertyChangedFor (nameof (BitrateRangeText))]
    [NotifyPropertyChangedFor (nameof (GovLengthRangeText))]
    [NotifyPropertyChangedFor (nameof (QualityRangeText))]
    [NotifyPropertyChangedFor (nameof (SupportsGovLength))]
    [NotifyPropertyChangedFor (nameof (SupportsConstantBitRate))]
    [NotifyPropertyChangedFor (nameof (SupportsProfiles))]
    public partial string? SelectedEncoding { get; set; }

    /// <summary>Resolution as <c>1920x1080</c>.</summary>
    [ObservableProperty]
    public partial string? SelectedResolution { get; set; }

    [ObservableProperty]
    public partial float SelectedFrameRate { get; set; }

    [ObservableProperty]
    public partial int Bitrate { get; set; }

    [ObservableProperty]
    public partial int GovLength { get; set; }

    [ObservableProperty]
    public partial float Quality { get; set; } = 0;

    [ObservableProperty]
    public partial string? SelectedProfile { get; set; }

    [ObservableProperty]
    public partial bool ConstantBitRate { get; set; }

    /// <summary>
    /// The first options entry whose encoding matches case-insensitively wins; null when the camera
    /// advertises nothing for the selected codec, and every range then shows as empty.
    /// </summary>
    private VideoEncoder2ConfigurationOptions? CurrentOptions =>
        _options.FirstOrDefault (o =>
                                     string.Equals (o.Encoding,
                                                    SelectedEncoding,
                                                    System.StringComparison
                                                       .OrdinalIgnoreCase));

    /// <summary>The resolutions available for the selected codec.</summary>
    public IReadOnlyList<string> Resolutions =>
        WithCurrent (CurrentOptions?.ResolutionsAvailable?.Select (FormatResolution)
                                  .ToList () ?? [],
                     SelectedResolution);

    public IReadOnlyList<float> FrameRates
    {
        get
        {
            List<float> rates = CurrentOptions?.FrameRatesSupported?
                                   .OrderByDescending (r => r)
                                   .ToList () ?? [];
            // The current rate is kept selectable even when the codec does not list it, but 0
            // (unknown) is left out.
            return !rates.Contains (SelectedFrameRate) && SelectedFrameRate > 0
                       ? [ SelectedFrameRate, .. rates ]
                       : rates;
        }
    }

    public IReadOnlyList<string> Profiles =>
        WithCurrent (CurrentOptions?.ProfilesSupported?.ToList () ?? [],
                     SelectedProfile);

    /// <summary>Profiles only exist for H264 and H265; JPEG has none.</summary>
    public bool SupportsProfiles => Profiles.Count > 0;

    public bool SupportsGovLength =>
        CurrentOptions?.GovLengthRange is { Length: >= 2 };

    public bool SupportsConstantBitRate =>
        (CurrentOptions?.ConstantBitRateSupportedSpecified ?? false)
        && CurrentOptions.ConstantBitRateSupported;

    public string BitrateRangeText =>
        CurrentOptions?.BitrateRange is { } b ? $"{b.Min}–{b.Max} kbps" : "";

    public string QualityRangeText =>
        CurrentOptions?.QualityRange is { } q ? $"{q.Min:0.#}–{q.Max:0.#}" : "";

    public string GovLengthRangeText =>
        CurrentOptions?.GovLengthRange is [ var min, var max, .. ]
            ? $"{min}–{max} frames" +
              (SelectedFrameRate > 0
                   ? $" · {GovLength / SelectedFrameRate:0.#} s at {SelectedFrameRate:0} fps"
                   : "")
            : "";

    /// <summary>
    /// Returns the first problem with the card's values, or null.  The
    /// camera rejects out-of-range values with a terse SOAP fault, so the
    /// limits are checked here and the numbers named.
    /// </summary>
    public string? Validate ()
    {
        var options = CurrentOptions;
        // Checks run in a fixed order and only the first failure is returned, so the user fixes
        // one value at a time.  A missing range skips its check entirely.
        if (options?.BitrateRange is { } b && (Bitrate < b.Min || Bitrate > b.Max))
            return $"{Title}: bitrate must be {b.Min}–{b.Max} kbps.";
        // The null-forgiving operator relies on SupportsGovLength, which is only true when options
        // is non-null with at least two entries, so g[0] and g[1] always exist here.
        if (SupportsGovLength && options!.GovLengthRange is { } g &&
            (GovLength < g[0] || GovLength > g[1]))
            return $"{Title}: keyframe interval must be {g[0]}–{g[1]} frames.";
        if (options?.QualityRange is { } q && (Quality < q.Min || Quality > q.Max))
            return $"{Title}: quality must be {q.Min:0.#}–{q.Max:0.#}.";
        // The resolution is checked last, yet BuildConfiguration depends on it parsing, so a
        // failing result must stop sending.
        if (ParseResolution (SelectedResolution) is null)
            return Title + ": pick a resolution.";
        return null;
    }

    /// <summary>
    /// The changes the cameras will be asked to make - shown in the
    /// confirmation dialogue before anything is sent.
    /// </summary>
    public IReadOnlyList<string> DescribeChanges ()
    {
        var changes = new List<string> ();
        field ("Codec", Original.Encoding, SelectedEncoding, v => v);
        field ("Resolution", FormatResolution (Original.Resolution), SelectedResolution, v => v);
        field ("Frame rate", Original.RateControl?.FrameRateLimit ?? 0, SelectedFrameRate,
               v => $"{v:0.##} fps");
        field ("Bitrate", Original.RateControl?.BitrateLimit ?? 0, Bitrate, v => $"{v} kbps");
        if (SupportsGovLength)
            field ("Keyframe interval", Original.GovLengthSpecified ? Original.GovLength : 0,
                   GovLength, v => $"{v} frames");
        field ("Quality", Original.Quality, Quality,
               v => v.ToString ("0.##", CultureInfo.InvariantCulture));
        if (SupportsProfiles)
            field ("Profile", Original.Profile, SelectedProfile, v => v ?? "-");
        if (SupportsConstantBitRate)
            field ("Constant bitrate", Original.RateControl?.ConstantBitRate ?? false,
                   ConstantBitRate, v => v ? "on" : "off");
        return changes;

        void field<T> (string label, T before, T after, System.Func<T, string> format)
        {
            // Compares by value, so a float frame rate or quality only shows as changed on an
            // exact difference.
            if (!EqualityComparer<T>.Default.Equals (before, after))
                changes.Add ($"{label}: {format (before)} → {format (after)}");
        }
    }

    /// <summary>
    /// The configuration to send: the original with the editable fields
    /// overlaid, so everything the card does not offer is passed back
    /// unchanged rather than reset.
    /// </summary>
    public VideoEncoder2Configuration BuildConfiguration ()
    {
        // ParseResolution returns null for anything that is not two integers joined by 'x', so
        // this assumes Validate has already returned null; otherwise the null-forgiving Value
        // throws.
        var size = ParseResolution (SelectedResolution)!.Value;
        // A camera that reported no rate control still gets one built here, with the average
        // bitrate fields taken from an empty instance.
        var rc = Original.RateControl ?? new VideoRateControl2 ();
        return new VideoEncoder2Configuration
               {
                   token           = Original.token,
                   Name            = Original.Name,
                   UseCount        = Original.UseCount,
                   Multicast       = Original.Multicast,
                   Any             = Original.Any,
                   Encoding        = SelectedEncoding!,
                   Resolution      = new VideoResolution2 { Width = size.width, Height = size.height },
                   RateControl = new VideoRateControl2 {
                       FrameRateLimit               = SelectedFrameRate,
                       BitrateLimit                 = Bitrate,
                       AverageBitRate               = rc.AverageBitRate,
                       AverageBitRateSpecified      = rc.AverageBitRateSpecified,
                       ConstantBitRate              = ConstantBitRate,
                       ConstantBitRateSpecified     = rc.ConstantBitRateSpecified ||
                                                      ConstantBitRate != rc.ConstantBitRate,
                       Any                          = rc.Any,
                   },
                   Quality                      = Quality,
                   GovLength                    = GovLength,
                   GovLengthSpecified           = SupportsGovLength || Original.GovLengthSpecified,
                   AnchorFrameDistance          = Original.AnchorFrameDistance,
                   AnchorFrameDistanceSpecified = Original.AnchorFrameDistanceSpecified,
                   Profile                      = SupportsProfiles ? SelectedProfile : Original.Profile,
                   GuaranteedFrameRate          = Original.GuaranteedFrameRate,
                   GuaranteedFrameRateSpecified = Original.GuaranteedFrameRateSpecified,
                   Signed                       = Original.Signed,
                   SignedSpecified              = Original.SignedSpecified,
                   SecureStreamingProtocolAlgorithm = Original.SecureStreamingProtocolAlgorithm,
               };
    }

    /// <summary>
    /// The differences between what we asked for and what the camera kept -
    /// the camera does not always honour everything it accepts.
    /// </summary>
    public static IReadOnlyList<string> DescribeIgnored (
        VideoEncoder2Configuration requested,
        VideoEncoder2Configuration stored)
    {
        var ignored = new List<string> ();
        field ("Codec", requested.Encoding, stored.Encoding, v => v);
        field ("Resolution", FormatResolution (requested.Resolution),
               FormatResolution (stored.Resolution), v => v);
        field ("Frame rate", requested.RateControl?.FrameRateLimit ?? 0,
               stored.RateControl?.FrameRateLimit ?? 0, v => $"{v:0.##} fps");
        field ("Bitrate", requested.RateControl?.BitrateLimit ?? 0,
               stored.RateControl?.BitrateLimit ?? 0, v => $"{v} kbps");
        // The keyframe interval is compared only when it was sent; otherwise the camera's stored
        // value has no request to match.
        if (requested.GovLengthSpecified)
            field ("Keyframe interval", requested.GovLength, stored.GovLength,
                   v => $"{v} frames");
        field ("Quality", requested.Quality, stored.Quality,
               v => v.ToString ("0.##", CultureInfo.InvariantCulture));
        return ignored;

        void field<T> (string label, T asked, T got, System.Func<T, string> format)
        {
            if (!EqualityComparer<T>.Default.Equals (asked, got))
                ignored.Add ($"{label}: asked for {format (asked)}, camera kept {format (got)}");
        }
    }

    /// <summary>
    /// What the hardware actually does, measured at the encoder output.
    /// A camera keyframe is a complete frame, so <c>KeyframeInterval</c> is
    /// the real GOP length.  A 'smart codec' mode can make a camera report
    /// settings it does not apply, so this number is worth more than the
    /// camera's own reply.
    /// </summary>
    [ObservableProperty]
    public partial string MeasuredText { get; set; } = "";

    [ObservableProperty]
    public partial string MismatchText { get; set; } = "";

    /// <summary>
    /// Writes the selected stream's measured values.  Values that are not
    /// known yet are shown as still being measured.
    /// </summary>
    public void UpdateMeasured (double? fps, EncodedStreamStats? encoded, StreamInfo? info,
        bool isPlaying)
    {
        // Measured figures belong only to the stream this program plays, so other streams' text is
        // left as it was.
        if (!IsUsedByThisCamera)
            return;
        if (!isPlaying) {
            // Without playback every measured value is 0 or frozen, and
            // showing that reads as a broken stream rather than one nobody
            // is watching
            MeasuredText = "Not playing - measured values appear while this camera is shown somewhere in RalteRex.";
            MismatchText = "";
            return;
        }

        var parts = new List<string> ();
        if (info?.Codec is { } codec)
            parts.Add (codec);
        if (info is { } && !info.Resolution.IsEmpty)
            parts.Add ($"{info.Resolution.Width}x{info.Resolution.Height}");
        parts.Add (fps is { } ? $"{fps.Value:0.#} fps" : "fps: measuring…");
        parts.Add (encoded?.BitrateKbps is { } kbps ? $"{kbps:0} kbps" : "bitrate: measuring…");
        // Both the frame count and the time spacing are needed, and they only exist after two
        // keyframes have been seen.
        parts.Add (encoded?.KeyframeIntervalFrames is { } interval &&
                   encoded.KeyframeInterval is { } spacing
                       ? $"keyframe every {interval} frames ({spacing.TotalSeconds:0.#} s)"
                       : "keyframe interval: waiting for two keyframes…");
        MeasuredText = "Measured: " + string.Join (" · ", parts);

        // Compare only what both the camera and the hardware report: the
        // measured GOP against the camera's unit (some cameras count
        // seconds), and the measured fps against the camera's frame rate.
        var notes = new List<string> ();
        // The tolerance is the larger of 2 frames and 20% of the reported GOP: at GovLength 50 a
        // measured 61 is flagged (11 > 10), a measured 59 is not.
        if (Original.GovLengthSpecified &&
            encoded?.KeyframeIntervalFrames is { } measuredGov &&
            System.Math.Abs (measuredGov - Original.GovLength) >
            System.Math.Max (2, Original.GovLength * 0.2))
            notes.Add ($"the camera reports a keyframe every {Original.GovLength} frames but sends " +
                       $"one every {measuredGov}" +
                       " - it may count in other units, or a 'smart codec' mode may be " +
                       "overriding it (check the camera's web page)");
        // Only a shortfall of more than 20% is noted: at a 25 fps limit, 19.9 fps is reported and
        // 20.1 is not.  Running faster than the limit is never flagged.
        if (fps is { } measuredFps &&
            Original.RateControl?.FrameRateLimit is { } limit && limit > 0 &&
            measuredFps < limit * 0.8)
            notes.Add ($"the camera is set to {limit:0} fps but delivers {measuredFps:0.#}");
        MismatchText = notes.Count == 0
                           ? ""
                           : "Note: " + string.Join ("; ", notes) + ".";
    }

    public static string FormatResolution (VideoResolution2? r) =>
        r == null ? "" : $"{r.Width}x{r.Height}";

    private static (int width, int height)? ParseResolution (string? text)
    {
        // A value with more or fewer than one 'x', or null, gives no two parts and so parses to
        // null.
        string[] parts = text?.Split ('x') ?? [];
        return parts.Length == 2 &&
               int.TryParse (parts[0], out int w) &&
               int.TryParse (parts[1], out int h)
                   ? (w, h)
                   : null;
    }

    /// <summary>
    /// Keeps the camera's current value selectable even when it sits outside
    /// the range the active codec advertises, so opening the card never
    /// rewrites anything by accident.
    /// </summary>
    private static IReadOnlyList<string> WithCurrent (List<string> values, string? current)
    {
        // Null or empty is never added, so an unset value does not appear as a blank choice.
        return !string.IsNullOrEmpty (current) && !values.Contains (current)
                   ? [ current, .. values ]
                   : values;
    }

    partial void OnSelectedEncodingChanged (string? value)
    {
        // Fall back to a value this codec actually supports, so switching
        // between H264 and H265 only sends values the camera will accept.
        var options = CurrentOptions;
        // An encoding the camera gives no options for, such as one kept only because it was
        // current, leaves every value as it is.
        if (options == null)
            return;
        List<string> resolutions =
            options.ResolutionsAvailable?.Select (FormatResolution).ToList () ?? [];
        // Only replaced when the codec lists resolutions; an empty list leaves the current one in
        // place instead of clearing it.
        if (resolutions.Count > 0 && !resolutions.Contains (SelectedResolution))
            SelectedResolution = resolutions[0];
        float[] rates = options.FrameRatesSupported ?? [];
        // Picks the supported rate nearest the current one, e.g. 30 with options 25 and 15 becomes
        // 25; on a tie the first in the camera's order wins.
        if (rates.Length > 0 && !rates.Contains (SelectedFrameRate))
            SelectedFrameRate = rates.OrderBy (r => System.Math.Abs (r - SelectedFrameRate)).First ();
        string[] profiles = options.ProfilesSupported ?? [];
        // "Main" is preferred when offered, otherwise the camera's first profile.  A profile still
        // supported stays as it is.
        if (profiles.Length > 0)
            if (SelectedProfile == null || !profiles.Contains (SelectedProfile))
                SelectedProfile = profiles.Contains ("Main") ? "Main" : profiles[0];
    }

    partial void OnSelectedFrameRateChanged (float value)
    {
        // GOP is counted in frames, so a value in seconds depends on it
        OnPropertyChanged (nameof (GovLengthRangeText));
    }

    partial void OnGovLengthChanged (int value)
    {
        OnPropertyChanged (nameof (GovLengthRangeText));
    }
}
