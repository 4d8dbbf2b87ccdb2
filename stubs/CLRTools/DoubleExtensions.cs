// Stand-in for the CLRTools library (not available): floating-point comparison helper.
using System;

namespace CLRTools
{
    public static class DoubleExtensions
    {
        private const double Epsilon = 1e-9;

        /// <summary>True when |value| is below 1e-9.</summary>
        public static bool IsCloseToZero(this double value) => Math.Abs(value) < Epsilon;
    }
}
