namespace RalteRex.Gstreamer.Playbacks
{
	/// <summary>
	/// Bundled RTSP latency/stability profiles.
	///
	/// For "I want lower latency, accepting occasional glitches" pick a low-latency
	/// profile. For "I want a stable stream, accepting some extra delay" pick a
	/// stability profile. <see cref="Custom"/> means: don't touch the profile fields.
	/// </summary>
	public enum RtspProfile
	{
		/// <summary>Sentinel — don't override profile-driven settings.</summary>
		Custom = 0,

		/// <summary>Low end-to-end latency.</summary>
		LowLatency = 1,

		/// <summary>Even lower latency than <see cref="LowLatency"/>.</summary>
		UltraLowLatency = 5,

		/// <summary>The default.</summary>
		Balanced = 2,

		/// <summary>Favours a stable picture over latency.</summary>
		Stable = 3,

		/// <summary>Largest buffers; last resort for flaky cameras.</summary>
		MaxStability = 4,
	}
}
