using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Configuration;
using RalteRex.Gui.Controls;

namespace RalteRex.Gui.LiveCamera.ViewModels;

/// <summary>
/// Settings for how detection boxes are drawn: shape, color, border and fill, per camera or for the
/// app-wide default. Each change is applied and saved immediately.
/// </summary>
public partial class DetectionBoxStyleViewModel : ObservableObject, IFloatingPopupViewModel
{
    private readonly DetectionStyleService _service;
    private readonly Guid _cameraId;
    private DetectionBoxStyle _style;
    private bool _isOverridden;

    public DetectionBoxStyleViewModel(DetectionStyleService service, Guid cameraId)
    {
        _service = service;
        _cameraId = cameraId;
        // An empty id selects the app-wide default scope; any other id edits that one camera.
        IsCameraScope = cameraId != Guid.Empty;
        // Only a camera with a stored override starts out editable; the global scope never counts
        // as overridden.
        _isOverridden = IsCameraScope && service.GetOverride(cameraId) is not null;
        _style = IsCameraScope ? service.Resolve(cameraId) : service.Default;
    }

    /// <summary>True when editing one camera's style; false when editing the app-wide default.</summary>
    public bool IsCameraScope { get; }

    public DetectionBoxShape[] Shapes { get; } = Enum.GetValues<DetectionBoxShape>();

    public DetectionBoxLineStyle[] LineStyles { get; } = Enum.GetValues<DetectionBoxLineStyle>();

    public DetectionBoxColorSource[] ColorSources { get; } = Enum.GetValues<DetectionBoxColorSource>();

    [ObservableProperty] private double _popupX = 16;
    [ObservableProperty] private double _popupY = 50;
    [ObservableProperty] private double _popupWidth = 360;
    [ObservableProperty] private double _popupHeight = 520;

    /// <summary>Fires when the floating window asks to close this panel.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The style currently being edited: the camera's resolved style, or the app-wide default for the
    /// global scope. When a camera overrides the default, edits affect that camera only.
    /// </summary>
    public DetectionBoxStyle Style => _style;

    /// <summary>
    /// True when the controls can be used: always for the app-wide default, and for a camera only once
    /// that camera has its own override.
    /// </summary>
    public bool IsEditable => !IsCameraScope || IsOverridden;

    /// <summary>
    /// Whether this camera uses its own detection box style instead of the app-wide default. Turning it
    /// on keeps the current (inherited) values; turning it off discards the override.
    /// </summary>
    public bool IsOverridden
    {
        get => _isOverridden;
        set
        {
            // Setting the same value again does nothing, so no save and no refresh happen.
            if (_isOverridden == value) return;
            _isOverridden = value;
            if (value)
            {
                // Start the override from what was in effect until now.
                _style = _service.Resolve(_cameraId);
            }
            else
            {
                // Removing the stored override makes the camera fall back to the default, and the
                // panel then shows that default.
                _service.SaveOverride(_cameraId, null);
                _style = _service.Default;
            }
            OnPropertyChanged(nameof(IsOverridden));
            // Turning the override on saves the inherited values at once, so the camera has a
            // stored override before any control changes.
            if (value) Save();
            RaiseAll();
        }
    }

    public DetectionBoxShape Shape
    {
        get => _style.Shape;
        set => Apply(_style with { Shape = value });
    }

    /// <summary>True for the shapes drawn as a rectangle or ellipse outline (as opposed to the dot).</summary>
    public bool IsBoxLike => _style.Shape is DetectionBoxShape.Rectangle or DetectionBoxShape.Ellipse;

    public bool IsDot => _style.Shape == DetectionBoxShape.Dot;

    public DetectionBoxColorSource ColorSource
    {
        get => _style.ColorSource;
        set
        {
            // The fixed-color check depends on the color source, and Apply does not raise it by
            // name, so it is raised here as well.
            Apply(_style with { ColorSource = value });
            OnPropertyChanged(nameof(IsFixedColor));
        }
    }

    public bool IsFixedColor => _style.ColorSource == DetectionBoxColorSource.Fixed;

    public Color Color
    {
        // A stored color that fails to parse is shown as green-yellow and is not written back
        // until the user picks a color.
        get => Color.TryParse(_style.Color, out Color color) ? color : Colors.GreenYellow;
        set => Apply(_style with { Color = ToHex(value) });
    }

    /// <summary>
    /// Only RGB is kept: any alpha from the picker is dropped, so an opaque red becomes "#FF0000".
    /// </summary>
    private static string ToHex(Color value) => $"#{value.R:X2}{value.G:X2}{value.B:X2}";

    public double Thickness
    {
        get => _style.Thickness;
        // Values outside 0.5 to 8 are clamped, so 10 is stored as 8.
        set => Apply(_style with { Thickness = Math.Clamp(value, 0.5, 8) });
    }

    public DetectionBoxLineStyle LineStyle
    {
        get => _style.LineStyle;
        set => Apply(_style with { LineStyle = value });
    }

    public double FillOpacity
    {
        get => _style.FillOpacity;
        set => Apply(_style with { FillOpacity = Math.Clamp(value, 0, 1) });
    }

    /// <summary>Corner radius of the box.</summary>
    public double CornerRadius
    {
        get => _style.CornerRadius;
        set => Apply(_style with { CornerRadius = Math.Clamp(value, 0, 24) });
    }

    /// <summary>Whether the fill tracks the box color instead of its own fill color.</summary>
    public bool FillUseBorderColor
    {
        get => _style.FillUseBorderColor;
        set => Apply(_style with { FillUseBorderColor = value });
    }

    public Color FillColor
    {
        get => Color.TryParse(_style.FillColor, out Color color) ? color : Colors.GreenYellow;
        set => Apply(_style with { FillColor = ToHex(value) });
    }

    public bool IsFillColorEditable => !_style.FillUseBorderColor;

    /// <summary>Whether the dot shape borrows its color from the box/border color instead of its own.</summary>
    public bool DotUseBorderColor
    {
        get => _style.DotUseBorderColor;
        set => Apply(_style with { DotUseBorderColor = value });
    }

    public Color DotColor
    {
        get => Color.TryParse(_style.DotColor, out Color color) ? color : Colors.GreenYellow;
        set => Apply(_style with { DotColor = ToHex(value) });
    }

    public bool IsDotColorEditable => !_style.DotUseBorderColor;

    public double DotRadius
    {
        get => _style.DotRadius;
        set => Apply(_style with { DotRadius = Math.Clamp(value, 1, 30) });
    }

    public bool ShowLabel
    {
        get => _style.ShowLabel;
        set => Apply(_style with { ShowLabel = value });
    }

    public bool ShowEdgeTicks
    {
        get => _style.ShowEdgeTicks;
        set => Apply(_style with { ShowEdgeTicks = value });
    }

    /// <summary>
    /// Reset also goes through Apply, so in camera scope it is saved as an override that holds the
    /// stock style.
    /// </summary>
    [RelayCommand]
    private void Reset() => Apply(new DetectionBoxStyle());

    private void Apply(DetectionBoxStyle style)
    {
        // Record equality skips the save and the refresh when a setter produces the same style
        // again.
        if (_style == style) return;
        _style = style;
        Save();
        RaiseAll();
    }

    private void Save()
    {
        if (IsCameraScope)
            _service.SaveOverride(_cameraId, _isOverridden ? _style : null);
        else
            _service.SaveDefault(_style);
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, which covers all the
    /// derived flags.
    /// </summary>
    private void RaiseAll() => OnPropertyChanged(string.Empty);
}
