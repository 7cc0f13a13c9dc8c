// Replaces CommonLib.Extensions.CancellationExtensions of the maker's CommonLib (stub).
namespace CommonLib.Extensions;

public static class CancellationExtensions
{
    /// <summary>
    /// A source whose token is cancelled when either of the two tokens is.
    /// </summary>
    public static CancellationTokenSource Combine(CancellationToken first, CancellationToken second) =>
        CancellationTokenSource.CreateLinkedTokenSource(first, second);
}
