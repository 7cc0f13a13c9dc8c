/*
 * A stateless result type exposed through one shared static instance.
 */
namespace RalteRex.Remote.Sessions;

internal sealed class EmptyResult
{
    public static readonly EmptyResult Instance = new();
}
