namespace RalteRex.Remote.Push;

/// <summary>One browser push subscription: the push service endpoint plus its P-256 key and auth secret.</summary>
public sealed record PushSubscription(string Endpoint, byte[] P256dh, byte[] Auth);

/// <summary>Result of one push send: <paramref name="Outcome"/> plus the push service's reason on failure.</summary>
public sealed record PushResult(PushOutcome Outcome, string Detail);
