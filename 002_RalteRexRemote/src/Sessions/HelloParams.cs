/*
 * Holds an optional list of codec strings that defaults to null.
 */
namespace RalteRex.Remote.Sessions;

internal sealed record HelloParams(IReadOnlyList<string>? Codecs = null);
