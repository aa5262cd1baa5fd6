/*
 * Holds the detector's fixed ranges for dwell time, frame time, acquisition time and number of
 * frames. Each range is a Limits pair whose ends both count as inside.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// What the EDS detector can do for a tile set.
    /// </summary>
    public class ChemiSemTileLayerLimits
    {
        public Limits<double> DwellTimeSecondsLimits { get; } = new Limits<double>(1e-6, 1e-2);

        public Limits<double> FrameTimeSecondsLimits { get; } = new Limits<double>(1e-3, 3600);

        public Limits<double> AcquisitionTimeSecondsLimits { get; } = new Limits<double>(1e-3, 86400);

        public Limits<uint> NumberOfFramesLimits { get; } = new Limits<uint>(1, 1000);
    }

    public class Limits<T> where T : IComparable<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }

        public T Max { get; }

        /// <summary>
        /// Both ends pass: a dwell time of exactly 1e-2 s is in limits, while 1.1e-2 s is not.
        /// </summary>
        public bool ValueIsInLimits(T value) => value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0;
    }
}
