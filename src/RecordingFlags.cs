/*
 * Combinable bit flags; for example Head | Hands equals 0x3.
 */
namespace Microsoft.PerceptionSimulation
{
    using System;

    [Flags]
    public enum RecordingFlags
    {
        None = 0,
        Head = 0x1,
        Hands = 0x2,
        /// <summary>
        /// No member uses bit 0x4.
        /// </summary>
        SpatialMapping = 0x8,
        SingleFrameSpatialMapping = 0x10,
        Environment = 0x20,
    }
}
