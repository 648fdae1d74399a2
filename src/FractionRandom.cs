/*
 * Seeded random sampling built on one linear congruential step that yields uniforms strictly
 * between 0 and 1. A gamma sampler uses those uniforms, and a binomial sampler uses gamma draws to
 * split large counts, then finishes with direct trials or geometric skips. Each function advances
 * the caller's seed by ref, so a given seed reproduces its results.
 */
using System;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    internal static class FractionRandom
    {
        internal static double Uniform(ref uint seed)
        {
            // The seed is mapped into 1..2147483646, multiplied, reduced and shifted back to
            // 0-based, so (seed + 0.5) / 2147483646 lies strictly between 0 and 1.
            seed = (uint)((long)((seed % 2147483646U + 1U) * 48271UL) % 2147483647L - 1L);
            return (seed + 0.5) / 2147483646d;
        }

        /// <summary>
        /// Rejection sampling on a cubed, shifted normal draw, giving up after 128 attempts and
        /// falling back to a sum of shape exponential draws; shape is expected to be at least 1.
        /// </summary>
        private static double Gamma(int shape, ref uint seed)
        {
            double location = shape - 1d / 3d;
            double scale = 1d / Math.Sqrt(9d * location);
            for (int attempt = 0; attempt < 128; attempt++)
            {
                double normal = Math.Sqrt(-2d * Math.Log(Uniform(ref seed))) *
                    Math.Cos(2d * Math.PI * Uniform(ref seed));
                double cube = 1d + scale * normal;
                if (cube <= 0d) continue;
                cube *= cube * cube;
                double test = Uniform(ref seed), square = normal * normal;
                if (test < 1d - 0.0331d * square * square ||
                    Math.Log(test) < 0.5d * square + location * (1d - cube + Math.Log(cube)))
                    return location * cube;
            }
            double sum = 0d;
            for (int i = 0; i < shape; i++) sum -= Math.Log(Uniform(ref seed));
            return sum;
        }

        internal static int Binomial(int count, double probability, ref uint seed)
        {
            if (count <= 0 || probability <= 0d) return 0;
            if (probability >= 1d) return count;
            // Working with p at most 0.5 keeps the later loops short; the answer is flipped back
            // at the end.
            bool reflected = probability > 0.5d;
            if (reflected) probability = 1d - probability;
            int answer = 0, remaining = count;
            // Large counts are split: a ratio of two gamma draws places an order statistic, and
            // the search continues on the side that contains probability, rescaled to that side.
            while (remaining > 32 && remaining * probability > 16d)
            {
                int first = remaining / 2 + 1, second = remaining - first + 1;
                double left = Gamma(first, ref seed), right = Gamma(second, ref seed);
                double mediant = left / (left + right);
                if (mediant > probability)
                {
                    remaining = first - 1;
                    probability /= mediant;
                }
                else
                {
                    answer += first;
                    remaining -= first;
                    probability = (probability - mediant) / (1d - mediant);
                }
                if (probability <= 0d) { remaining = 0; break; }
                if (probability >= 1d) { answer += remaining; remaining = 0; break; }
            }
            // At most 32 items left are run as direct trials; otherwise geometric gaps between
            // successes are counted until they pass the remaining items.
            if (remaining <= 32)
            {
                for (int i = 0; i < remaining; i++)
                    if (Uniform(ref seed) < probability) answer++;
            }
            else
            {
                // For tiny p, a series stands in for log(1 - p) to keep precision.
                double inverseLog = probability < 1e-8d ?
                    -probability * (1d + probability / 2d + probability * probability / 3d) :
                    Math.Log(1d - probability);
                long position = 0;
                while (position < remaining)
                {
                    double skip = Math.Floor(Math.Log(Uniform(ref seed)) / inverseLog) + 1d;
                    if (skip > remaining - position) break;
                    position += (long)skip;
                    answer++;
                }
            }
            return reflected ? count - answer : answer;
        }
    }
}
