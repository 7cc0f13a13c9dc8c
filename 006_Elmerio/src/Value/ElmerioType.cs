/*
 * Lists value kinds: Bool through Color take 0–7, but Null is 100.
 */
namespace Elmerio.Value;

public enum ElmerioType
{
    Bool,
    Int,
    String,
    Float,
    Location,
    DateTime,
    TimeSpan,
    Color,
    Null = 100
}
