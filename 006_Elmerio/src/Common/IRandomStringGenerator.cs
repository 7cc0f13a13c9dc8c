namespace Elmerio.Common;

/// <summary>
/// Callers choose the length, so the caller decides how strong the result is.
/// </summary>
public interface IRandomStringGenerator
{
    /// <summary>
    /// Gets a random string consisting only of alphanumeric characters
    /// </summary>
    /// <param name="length"></param>
    /// <returns></returns>
    string GetRandomString(int length);
}
