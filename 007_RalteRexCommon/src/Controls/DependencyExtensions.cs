/*
 * Sets an Avalonia property only when it has no value at any priority, so local, style or binding
 * values stay untouched.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Diagnostics;

namespace RalteRex.Common.Controls;

internal static class DependencyExtensions
{
    /// <summary>
    /// Returns true only if it wrote the value; false means an existing value was kept.
    /// </summary>
    public static bool SetIfDefault<T>(this AvaloniaObject o, AvaloniaProperty property, T value)
    {
        if (o.GetDiagnostic(property).Priority == BindingPriority.Unset)
        {
            o.SetValue(property, value);
            return true;
        }
        return false;
    }
}
