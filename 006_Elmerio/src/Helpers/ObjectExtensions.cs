namespace Elmerio.Helpers;

public static class ObjectExtensions
{
    /// <summary>
    /// Whether the value equals any of the given ones.
    /// </summary>
    public static bool IsOneOf<T>(this T value, params T[] values)
    {
        return values.Contains(value);
    }
}
