using System.Runtime.InteropServices;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Receives simulation packets from whatever produces them.
	/// </summary>
	public interface ISimulationStreamSink
	{
		/// <summary>
		/// Called when the stream receives a packet.
		/// </summary>
		/// <param name="length">Length of the packet in bytes.</param>
		/// <param name="packet">The packet; its first Int32 holds its <see cref="StreamDataTypes"/> bits.</param>
		void OnPacketReceived(
			uint length,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] packet);
	}
}
