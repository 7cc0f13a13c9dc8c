namespace RalteRex.Remote.Sessions;

/// <summary>
/// One page of events, newest first. Next is the cursor (Unix milliseconds) for the following
/// page, null on the last one; Labels are every label known, for the filter.
/// </summary>
internal sealed record EventPageResult(IReadOnlyList<EventDto> Events, long? Next, IReadOnlyList<string> Labels);
