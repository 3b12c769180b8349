namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Simulation control mode of the device, sent and read as its number.
	/// </summary>
	public enum SimulationControlMode
	{
		/// <summary>
		/// The mode a device starts in.
		/// </summary>
		Default = 0,

		/// <summary>
		/// The device is controlled remotely through control streams.
		/// </summary>
		RemoteProgrammatic = 2,
	}
}
