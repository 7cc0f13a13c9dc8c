/*
 * Nulls the caller's reference before disposing the old object, so the field never holds a
 * disposed instance.
 */
using System;

namespace RalteRex.Gui.Helpers;

internal static class Disposable
{
    public static void Dispose<T>(ref T disposable) where T : class, IDisposable
    {
        var tempDisposable = disposable;
        disposable = null;
        tempDisposable?.Dispose();
    }
}
