using System;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Types of data in a simulation stream or a recording. The first Int32 of a stream packet holds these bits.
	/// </summary>
	[Flags]
	public enum StreamDataTypes
	{
		/// <summary>
		/// Head data; the same bit as <see cref="RecordingFlags.Head"/>.
		/// </summary>
		Head = 0x1,

		/// <summary>
		/// Hands data; the same bit as <see cref="RecordingFlags.Hands"/>.
		/// </summary>
		Hands = 0x2,

		/// <summary>
		/// Spatial mapping data; the same bit as <see cref="RecordingFlags.SpatialMapping"/>.
		/// </summary>
		SpatialMapping = 0x8,

		/// <summary>
		/// Environment data; the same bit as <see cref="RecordingFlags.Environment"/>.
		/// </summary>
		Environment = 0x20,

		/// <summary>
		/// Six degrees of freedom controller data.
		/// </summary>
		SixDofControllers = 0x40,

		/// <summary>
		/// Eye tracking data.
		/// </summary>
		Eyes = 0x80,

		/// <summary>
		/// All user input data.
		/// </summary>
		UserInput = Head | Hands | SixDofControllers | Eyes,

		/// <summary>
		/// All recorded world data.
		/// </summary>
		Recording = SpatialMapping | Environment,
	}
}
