namespace RalteRex.Gstreamer.Helpers;

/// <summary>
/// Leaky behaviour for a gstreamer <c>queue</c> element.
/// </summary>
internal enum QueueLeaky
{
	/// <summary>
	/// Don't drop anything — producer blocks if the queue is full.
	/// </summary>
	No = 0,
	/// <summary>
	/// Drop the new (incoming) buffer when the queue is full.
	/// </summary>
	Upstream = 1,
	/// <summary>
	/// Drop the oldest buffer when the queue is full.
	/// </summary>
	Downstream = 2,
}
