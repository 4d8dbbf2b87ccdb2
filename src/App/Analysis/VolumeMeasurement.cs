using System;
using Geometry;

namespace App.Analysis
{
    /// <summary>
    /// Measures a flow strip built by <see cref="StripBuilder"/>: its total flow length
    /// (metres) is the sum of the lengths of its segments. MouldAnalyzer compares it with
    /// the length the strip was built with and rebuilds the strip once when they differ
    /// by more than 10%.
    /// </summary>
    internal class VolumeMeasurement : IDisposable
    {
        private double mTotalLength;

        public VolumeMeasurement(Krypton.IModel aModel)
        {
        }

        /// <summary>
        /// The total flow length of the last measured strip in metres, 0 for no strip.
        /// </summary>
        public double TotalLength
        {
            get { return mTotalLength; }
        }

        public void Measure(VoxelStrip aStrip)
        {
            mTotalLength = 0;

            if (aStrip == null)
                return;

            foreach (double length in aStrip.SegLengths)
                mTotalLength += length;
        }

        public void Dispose()
        {
        }
    }
}
