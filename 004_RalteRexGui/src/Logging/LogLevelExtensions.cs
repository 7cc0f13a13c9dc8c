using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using NLogLevel = NLog.LogLevel;

namespace RalteRex.Gui.Logging;

/// <summary>
/// Maps log levels onto the existing FluentAvalonia color tokens rather than hardcoding new colors here.
/// </summary>
internal static class LogLevelExtensions
{
    /// <summary>
    /// Trace, Fatal and any other level use the primary text brush, the same as Debug.
    /// </summary>
    public static string GetResourceKey(this NLogLevel level)
    {
        if (level == NLogLevel.Debug)
        {
            return "TextFillColorPrimaryBrush";
        }
        if (level == NLogLevel.Info)
        {
            return "SystemFillColorNeutral";
        }
        if (level == NLogLevel.Warn)
        {
            return "SystemFillColorCaution";
        }
        if (level == NLogLevel.Error)
        {
            return "SystemFillColorCritical";
        }
        return "TextFillColorPrimaryBrush";
    }

    /// <summary>Resolves the FluentAvalonia status color for this level to a themed brush.</summary>
    public static IBrush? ToBrush(this NLogLevel level)
    {
        var key = level.GetResourceKey();
        var application = Application.Current;
        if (application == null)
        {
            return null;
        }
        // A resource that is not a Color, or a missing key, yields null instead of a brush.
        application.TryGetResource(key, application.ActualThemeVariant, out var resource);
        return resource is Color color ? new SolidColorBrush(color) : null;
    }
}
