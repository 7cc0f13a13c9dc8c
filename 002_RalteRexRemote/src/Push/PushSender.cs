namespace RalteRex.Remote.Push;

/// <summary>One browser push subscription: the push service endpoint plus its P-256 key and auth secret.</summary>
public sealed record PushSubscription(string Endpoint, byte[] P256dh, byte[] Auth);

/// <summary>
/// Sent means delivered to the push service; Rejected and Failed separate a refusal by the service
/// from a send that did not complete.
/// </summary>
public enum PushOutcome
{
    Sent,
    Rejected,
    Failed
}

/// <summary>Result of one push send: <paramref name="Outcome"/> plus the push service's reason on failure.</summary>
public sealed record PushResult(PushOutcome Outcome, string Detail);
