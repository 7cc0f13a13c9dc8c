using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.Onvif.ViewModels;

/// <summary>
/// The panel over the live preview: what the camera itself adjusts — its
/// image settings (brightness/contrast/saturation/sharpness, day/night,
/// WDR, backlight) and how it exposes (how long a shutter it may use, and
/// how hard it may amplify).
/// <para>
/// Every control is written back as soon as it changes, after a short pause so
/// that dragging a slider does not fire a write per pixel. Each write carries
/// only the fields that changed (<see cref="Diff"/>), so a camera that does not
/// list one of these settings is never told to accept it.
/// </para>
/// <para>
/// Every control is hidden when this camera does not list it
/// (<see cref="ImagingOptions20"/>'s lists and ranges): the panel offers a
/// setting or it does not, and an absent range is the camera's answer.
/// </para>
/// </summary>
public partial class OnvifImagingViewModel : ObservableObject, IDisposable
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly OnvifImaging _imaging;
    private readonly Func<string, ImagingSettings20, CancellationToken, Task> _write;
    private readonly string _cameraName;
    private readonly CancellationToken _token;
    private readonly DispatcherTimer _debounce;

    /// <summary>The settings as the camera reported them — what Revert restores.</summary>
    private readonly Values _opened;
    /// <summary>What was last written to the camera — the base every write is diffed against.</summary>
    private Values _written;
    /// <summary>A write to the camera is in flight; do not start another.</summary>
    private bool _writing;
    /// <summary>True while <see cref="Apply"/> is putting the camera's values into the controls.</summary>
    private bool _loading = true;

    public OnvifImagingViewModel(
        OnvifImaging imaging,
        Func<string, ImagingSettings20, CancellationToken, Task> write,
        string cameraName,
        CancellationToken token)
    {
        _imaging = imaging;
        _write = write;
        _cameraName = cameraName;
        _token = token;

        var settings = imaging.Settings;
        var options = imaging.Options;

        BrightnessRange = Range(options.Brightness, settings.BrightnessSpecified);
        ContrastRange = Range(options.Contrast, settings.ContrastSpecified);
        SaturationRange = Range(options.ColorSaturation, settings.ColorSaturationSpecified);
        SharpnessRange = Range(options.Sharpness, settings.SharpnessSpecified);

        // Choices are listed as Automatic, Day, then Night. Any mode other than ON or AUTO is
        // labelled Night.
        DayNightChoices = (options.IrCutFilterModes ?? [])
            .Select(m => new OnvifChoice<IrCutFilterMode>(
                m switch
                {
                    IrCutFilterMode.ON => "Day (colour, IR filter in)",
                    IrCutFilterMode.AUTO => "Automatic",
                    _ => "Night (black & white, IR filter out)",
                },
                m))
            .OrderBy(c => c.Value == IrCutFilterMode.AUTO ? 0 : c.Value == IrCutFilterMode.ON ? 1 : 2)
            .ToList();
        // The control needs at least two modes to pick between, and a current value that the
        // camera reported.
        SupportsDayNight = settings.IrCutFilterSpecified && DayNightChoices.Count > 1;

        // WDR on/off is offered only when the camera both reports its current WDR and lists more
        // than one mode.
        SupportsWdr = settings.WideDynamicRange is { } && (options.WideDynamicRange?.Mode?.Length ?? 0) > 1;
        WdrLevelRange = settings.WideDynamicRange is { LevelSpecified: true }
            ? Range(options.WideDynamicRange?.Level, true) : null;

        SupportsBlc = settings.BacklightCompensation is { } && (options.BacklightCompensation?.Mode?.Length ?? 0) > 1;
        BlcLevelRange = settings.BacklightCompensation is { LevelSpecified: true }
            ? Range(options.BacklightCompensation?.Level, true) : null;

        var autoExposure = settings.Exposure?.Mode == ExposureMode.AUTO;
        var maxTime = options.Exposure?.MaxExposureTime;
        // A shutter ceiling is offered only while the camera is on auto exposure and reports a
        // current ceiling with a range that has some width. Otherwise ShutterChoices stays empty
        // and the control is hidden.
        if (autoExposure && settings.Exposure!.MaxExposureTimeSpecified && maxTime is not null && maxTime.Max > maxTime.Min)
        {
            float current = settings.Exposure.MaxExposureTime;
            ShutterChoices = ShutterDenominators
                .Select(d => 1_000_000f / d)
                .Where(us => us >= maxTime.Min && us <= maxTime.Max)
                .Prepend(current)
                .Select(us => new OnvifChoice<float>(FormatShutter(us), us))
                .DistinctBy(c => c.Label)
                .OrderByDescending(c => c.Value)
                .ToList();
        }
        // One choice is not a choice, so a single entry hides the control.
        SupportsShutterLimit = ShutterChoices.Count > 1;
        MaxGainRange = autoExposure && settings.Exposure!.MaxGainSpecified
            ? Range(options.Exposure?.MaxGain, true) : null;

        _opened = ReadFrom(settings);
        _written = _opened;
        // Apply runs under _loading, so setting the controls here does not count as an edit.
        Apply(_opened);
        _loading = false;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounce.Tick += async (_, _) =>
        {
            _debounce.Stop();
            await WriteChangesAsync();
        };
    }

    /// <summary>True when the camera reports at least one control this panel can offer.</summary>
    public bool HasAnything => BrightnessRange is not null || ContrastRange is not null
        || SaturationRange is not null || SharpnessRange is not null || SupportsDayNight
        || SupportsWdr || SupportsBlc || SupportsShutterLimit || MaxGainRange is not null;

    /// <summary>What the camera reports for each way of seeing; null hides that control.</summary>
    public FloatRange? BrightnessRange { get; }
    public FloatRange? ContrastRange { get; }
    public FloatRange? SaturationRange { get; }
    public FloatRange? SharpnessRange { get; }

    public bool SupportsDayNight { get; }
    public IReadOnlyList<OnvifChoice<IrCutFilterMode>> DayNightChoices { get; }
    public bool SupportsWdr { get; }

    /// <summary>Null when the camera will not take a WDR strength — the control and its slider are hidden.</summary>
    public FloatRange? WdrLevelRange { get; }
    public bool SupportsBlc { get; }

    /// <summary>Null when the camera will not take a backlight strength — the control and its slider are hidden.</summary>
    public FloatRange? BlcLevelRange { get; }

    public bool SupportsShutterLimit { get; }

    /// <remarks>
    /// The options' <c>MaxExposureTime</c> is a float with no stated unit, so
    /// the choices are read as microseconds (e.g. "1/100 s = 10000").
    /// </remarks>
    public IReadOnlyList<OnvifChoice<float>> ShutterChoices { get; } = [];

    public FloatRange? MaxGainRange { get; }

    [ObservableProperty]
    public partial double Brightness { get; set; }

    [ObservableProperty]
    public partial double Contrast { get; set; }

    [ObservableProperty]
    public partial double Saturation { get; set; }

    [ObservableProperty]
    public partial double Sharpness { get; set; }

    [ObservableProperty]
    public partial OnvifChoice<IrCutFilterMode>? DayNight { get; set; }

    [ObservableProperty]
    public partial bool WdrOn { get; set; }

    [ObservableProperty]
    public partial double WdrLevel { get; set; }

    [ObservableProperty]
    public partial bool BlcOn { get; set; }

    [ObservableProperty]
    public partial double BlcLevel { get; set; }

    [ObservableProperty]
    public partial OnvifChoice<float>? ShutterLimit { get; set; }

    [ObservableProperty]
    public partial double MaxGain { get; set; }

    /// <summary>What the last write did or why it was refused, or empty.</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    /// <summary>True when <see cref="StatusText"/> is a refused write rather than a confirmation.</summary>
    [ObservableProperty]
    public partial bool IsError { get; set; }

    /// <summary>True once what was written to the camera differs from what the panel opened on.</summary>
    [ObservableProperty]
    public partial bool CanRevert { get; set; }

    public string ShutterHint =>
        "Slowest shutter auto-exposure may use. Longer is brighter at night but smears anything moving; 1/50 s or faster keeps people and cars sharp.";

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Changes to the status and revert flags must not restart the debounce, or every write
        // would schedule another one. While _loading is set, values pushed by Apply are not edits,
        // so no write is scheduled for them.
        if (_loading || e.PropertyName is nameof(StatusText) or nameof(IsError) or nameof(CanRevert))
            return;
        StatusText = "…";
        IsError = false;
        // The null checks cover the constructor: Apply runs before _debounce is assigned. _loading
        // is true at that point, so it returns early anyway. Stop then Start pushes the tick back
        // a full 500 ms after each change, so a drag writes once, after it ends.
        _debounce?.Stop();
        _debounce?.Start();
    }

    [RelayCommand]
    private async Task RevertAsync()
    {
        // The controls are set back without scheduling a debounced write, and the write follows
        // straight away.
        _loading = true;
        Apply(_opened);
        _loading = false;
        await WriteChangesAsync();
    }

    private async Task WriteChangesAsync()
    {
        if (_writing)
        {
            // A write is still running, so try again on the next tick rather than overlap it. The
            // new edits are picked up then, because they are diffed against _written once it has
            // been updated.
            _debounce.Start();
            return;
        }
        var target = Current();
        var patch = Diff(_written, target);
        if (patch is null)
        {
            StatusText = "";
            // Nothing differs from what was last written. An edit may have been moved back to its
            // written value, so the revert state is worked out again here.
            CanRevert = !target.Equals(_opened);
            return;
        }

        _writing = true;
        try
        {
            await _write(_imaging.VideoSourceToken, patch, _token);
            _logger.Info("ONVIF: image settings written to camera '{0}': {1}", _cameraName, Describe(_written, target));
            // _written only advances once the camera has accepted the write. After a refusal the
            // next diff still carries the refused fields, so they are tried again.
            _written = target;
            StatusText = "Saved to camera.";
            IsError = false;
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            _logger.Warn(e, "ONVIF: writing image settings to camera '{0}' failed", _cameraName);
            StatusText = "The camera refused this: " + e.Message;
            IsError = true;
        }
        finally
        {
            _writing = false;
            // Runs after every outcome, including a refused write. It compares _written rather
            // than the controls, because Revert only has something to undo once the camera holds a
            // different value.
            CanRevert = !_written.Equals(_opened);
        }
    }

    /// <summary>The controls as values, read the same way the panel shows them.</summary>
    private Values ReadFrom(ImagingSettings20 s) => new(
        Brightness: BrightnessRange is null ? null : s.Brightness,
        Contrast: ContrastRange is null ? null : s.Contrast,
        Saturation: SaturationRange is null ? null : s.ColorSaturation,
        Sharpness: SharpnessRange is null ? null : s.Sharpness,
        DayNight: !SupportsDayNight ? null : s.IrCutFilter,
        WdrOn: !SupportsWdr ? null : s.WideDynamicRange.Mode == WideDynamicMode.ON,
        WdrLevel: WdrLevelRange is null ? null : s.WideDynamicRange.Level,
        BlcOn: !SupportsBlc ? null : s.BacklightCompensation.Mode == BacklightCompensationMode.ON,
        BlcLevel: BlcLevelRange is null ? null : s.BacklightCompensation.Level,
        ShutterLimit: !SupportsShutterLimit ? null : s.Exposure.MaxExposureTime,
        MaxGain: MaxGainRange is null ? null : s.Exposure.MaxGain);

    private Values Current() => new(
        Brightness: BrightnessRange is null ? null : (float)Brightness,
        Contrast: ContrastRange is null ? null : (float)Contrast,
        Saturation: SaturationRange is null ? null : (float)Saturation,
        Sharpness: SharpnessRange is null ? null : (float)Sharpness,
        DayNight: !SupportsDayNight ? null : DayNight?.Value,
        WdrOn: !SupportsWdr ? null : WdrOn,
        WdrLevel: WdrLevelRange is null ? null : (float)WdrLevel,
        BlcOn: !SupportsBlc ? null : BlcOn,
        BlcLevel: BlcLevelRange is null ? null : (float)BlcLevel,
        ShutterLimit: !SupportsShutterLimit ? null : ShutterLimit?.Value,
        MaxGain: MaxGainRange is null ? null : (float)MaxGain);

    private void Apply(Values v)
    {
        // A hidden control is set to 0 or false, which Current never reads.
        Brightness = v.Brightness ?? 0;
        Contrast = v.Contrast ?? 0;
        Saturation = v.Saturation ?? 0;
        Sharpness = v.Sharpness ?? 0;
        // If no choice matches, the selection is null. Current then reads a null mode, and Diff
        // leaves day/night out of the patch.
        DayNight = DayNightChoices.FirstOrDefault(c => c.Value == v.DayNight);
        WdrOn = v.WdrOn ?? false;
        WdrLevel = v.WdrLevel ?? 0;
        BlcOn = v.BlcOn ?? false;
        BlcLevel = v.BlcLevel ?? 0;
        // Exact float match. The constructor makes sure the opened value is one of the choices.
        ShutterLimit = ShutterChoices.FirstOrDefault(c => c.Value == v.ShutterLimit);
        MaxGain = v.MaxGain ?? 0;
    }

    /// <summary>
    /// The fields that differ, written as one <see cref="ImagingSettings20"/>
    /// of NULL fields plus those — never a whole settings object, so a camera
    /// that does not list a setting is not told to accept it. The WDR/BLC
    /// ON/OFF is sent whenever the level is, because one is meaningless
    /// without the other.
    /// </summary>
    private ImagingSettings20? Diff(Values from, Values to)
    {
        // A side that is null, meaning the control is hidden, never counts as changed. Differences
        // of 0.001 or less are treated as slider noise.
        static bool Changed(float? a, float? b) => a is not null && b is not null && Math.Abs(a.Value - b.Value) > 0.001f;

        var patch = new ImagingSettings20();
        var any = false;

        if (Changed(from.Brightness, to.Brightness)) { patch.Brightness = to.Brightness!.Value; patch.BrightnessSpecified = true; any = true; }
        if (Changed(from.Contrast, to.Contrast)) { patch.Contrast = to.Contrast!.Value; patch.ContrastSpecified = true; any = true; }
        if (Changed(from.Saturation, to.Saturation)) { patch.ColorSaturation = to.Saturation!.Value; patch.ColorSaturationSpecified = true; any = true; }
        if (Changed(from.Sharpness, to.Sharpness)) { patch.Sharpness = to.Sharpness!.Value; patch.SharpnessSpecified = true; any = true; }

        if (to.DayNight is not null && from.DayNight != to.DayNight)
        {
            patch.IrCutFilter = to.DayNight.Value;
            patch.IrCutFilterSpecified = true;
            any = true;
        }

        if (to.WdrOn is not null && (from.WdrOn != to.WdrOn || Changed(from.WdrLevel, to.WdrLevel)))
        {
            patch.WideDynamicRange = new WideDynamicRange20 { Mode = to.WdrOn.Value ? WideDynamicMode.ON : WideDynamicMode.OFF };
            if (to.WdrLevel is not null)
            {
                patch.WideDynamicRange.Level = to.WdrLevel.Value;
                patch.WideDynamicRange.LevelSpecified = true;
            }
            any = true;
        }

        if (to.BlcOn is not null && (from.BlcOn != to.BlcOn || Changed(from.BlcLevel, to.BlcLevel)))
        {
            patch.BacklightCompensation = new BacklightCompensation20 { Mode = to.BlcOn.Value ? BacklightCompensationMode.ON : BacklightCompensationMode.OFF };
            if (to.BlcLevel is not null)
            {
                patch.BacklightCompensation.Level = to.BlcLevel.Value;
                patch.BacklightCompensation.LevelSpecified = true;
            }
            any = true;
        }

        // Exposure limits are sent WITH auto exposure still on — a camera on
        // manual exposure keeps its own times elsewhere, and MaxExposureTime
        // is the shutter CEILING, not the shutter itself.
        if (Changed(from.ShutterLimit, to.ShutterLimit) || Changed(from.MaxGain, to.MaxGain))
        {
            // The mode is set to AUTO so the camera keeps auto exposure on while the limits are
            // changed. Each limit is marked Specified only when that limit itself changed.
            patch.Exposure = new Exposure20 { Mode = ExposureMode.AUTO };
            if (Changed(from.ShutterLimit, to.ShutterLimit))
            {
                patch.Exposure.MaxExposureTime = to.ShutterLimit!.Value;
                patch.Exposure.MaxExposureTimeSpecified = true;
            }
            if (Changed(from.MaxGain, to.MaxGain))
            {
                patch.Exposure.MaxGain = to.MaxGain!.Value;
                patch.Exposure.MaxGainSpecified = true;
            }
            any = true;
        }

        return any ? patch : null;
    }

    private static string Describe(Values from, Values to)
    {
        var parts = new List<string>();
        void Field<T>(string name, T a, T b)
        {
            // The default comparer treats two nulls as equal, so a hidden field never shows up in
            // the log.
            if (!EqualityComparer<T>.Default.Equals(a, b))
                parts.Add($"{name} {a} → {b}");
        }
        Field("brightness", from.Brightness, to.Brightness);
        Field("contrast", from.Contrast, to.Contrast);
        Field("saturation", from.Saturation, to.Saturation);
        Field("sharpness", from.Sharpness, to.Sharpness);
        Field("day/night", from.DayNight, to.DayNight);
        Field("WDR", from.WdrOn, to.WdrOn);
        Field("WDR level", from.WdrLevel, to.WdrLevel);
        Field("BLC", from.BlcOn, to.BlcOn);
        Field("BLC level", from.BlcLevel, to.BlcLevel);
        Field("max exposure µs", from.ShutterLimit, to.ShutterLimit);
        Field("max gain", from.MaxGain, to.MaxGain);
        return string.Join(", ", parts);
    }

    /// <summary>A camera range that is absent or ill-formed is no range.</summary>
    private static FloatRange? Range(FloatRange? range, bool valueKnown)
        => valueKnown && range is { } r && r.Max > r.Min ? r : null;

    /// <summary>
    /// The shutter times offered to the limit picker, as the fraction of a
    /// second a person reads them in — 50 before 1/50, never 0.02. A time
    /// longer than a second is kept in seconds: fractions only read naturally
    /// below one.
    /// </summary>
    private static readonly int[] ShutterDenominators = [8, 12, 15, 25, 30, 50, 60, 100, 120, 125, 200, 250, 500, 1000];

    public static string FormatShutter(float microseconds)
    {
        // Zero or negative times would divide into nonsense, so they are shown as "-".
        if (microseconds <= 0)
            return "-";
        // Example: 20000 µs gives a denominator of 50, shown as "1/50 s". 2,000,000 µs gives 0.5,
        // so it is shown as "2 s".
        var denominator = 1_000_000f / microseconds;
        return denominator >= 1
            ? "1/" + Math.Round(denominator).ToString(CultureInfo.InvariantCulture) + " s"
            : (microseconds / 1_000_000f).ToString("0.#", CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// Only the timer is stopped here. A write already in flight is ended by the caller's token,
    /// not by this call.
    /// </summary>
    public void Dispose() => _debounce.Stop();

    /// <summary>The panel's state as one value: distinct values ARE an edit, and Revert is back to <see cref="_opened"/>.</summary>
    private sealed record Values(
        float? Brightness,
        float? Contrast,
        float? Saturation,
        float? Sharpness,
        IrCutFilterMode? DayNight,
        bool? WdrOn,
        float? WdrLevel,
        bool? BlcOn,
        float? BlcLevel,
        float? ShutterLimit,
        float? MaxGain);
}
