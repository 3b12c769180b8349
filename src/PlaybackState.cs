namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Playback state of a loaded recording, as reported by the device.
	/// </summary>
	public enum PlaybackState
	{
		/// <summary>
		/// The recording is stopped.
		/// </summary>
		Stopped,

		/// <summary>
		/// The recording is playing.
		/// </summary>
		Playing,

		/// <summary>
		/// The recording is paused.
		/// </summary>
		Paused,

		/// <summary>
		/// The recording has played to its end.
		/// </summary>
		End,
	}
}
