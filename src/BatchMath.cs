/*
 * Integer helpers for batch sizes: clamping to 1 to 1000, scaling counts with an overflow check,
 * scaling energy, and the idle test that gates resizing.
 */
using System;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    internal static class BatchMath
    {
        internal const int HardLimit = 1000;
        internal static int Clamp(int value) { return Math.Max(1, Math.Min(HardLimit, value)); }
        internal static int[] Scale(int[] values, int multiplier)
        {
            var result = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                long scaled = (long)values[i] * multiplier;
                if (values[i] < 0 || scaled > 1000000L) throw new ArgumentOutOfRangeException("multiplier", "This recipe exceeds the safe batch size.");
                result[i] = (int)scaled;
            }
            return result;
        }
        internal static long Energy(long value, int multiplier)
        {
            // Non-positive values pass through unchanged. The cap keeps the product below
            // long.MaxValue, because 1152921504606846 × 1000 is about 1.15e18.
            return value > 0 ? Math.Min(value, 1152921504606846L) * Clamp(multiplier) : value;
        }
        /// <summary>
        /// Resizing is allowed only when the machine is not replicating and has no progress in
        /// either timer.
        /// </summary>
        internal static bool SafeToResize(bool running, int time, int bonusTime) { return !running && time == 0 && bonusTime == 0; }
    }
}
