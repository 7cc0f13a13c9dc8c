using MessagePack;

namespace Elmerio.Value;

public interface IElmerioValue : IEquatable<IElmerioValue>
{
    /// <summary>
    /// The type tag decides how the value is read, and Null stands for a missing value.
    /// </summary>
    ElmerioType Type { get; }
    bool HasValue { get; }

    /// <summary>
    /// A cast safe method to check for equal structure and data between two values
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    bool IsEqualTo(IElmerioValue value);
}
