/*
 * Scales a single machine's recipe step up to a batch of identical machines. Accelerate raises the
 * power that drives progress. Begin and End wrap the step: Begin saves the true output counts and
 * divides them by the multiplier, so the step works on per-machine counts. End must then follow on
 * the same produced array to rebuild the totals and credit the extra copies to the register.
 */
using System;

namespace QuavaVex.Production
{
    internal struct RecipeOutput
    {
        [ThreadStatic]
        static int[] available;
        int[] before;
        int multiplier;

        internal static void Accelerate(ref float power, RecipeExecuteData recipe, int multiplier, int speed,
            int speedOverride, int extraSpeed, bool startsBatch)
        {
            if (multiplier <= 1 || power < 0.1f || recipe == null) return;
            // The largest of the three speeds is used. When a batch starts, the divisor also
            // allows for the top entry of the game's acceleration and increment tables.
            double divisor = Math.Max(speed, Math.Max(speedOverride, extraSpeed));
            if (startsBatch)
            {
                double accelerator = 1.0 + Cargo.accTableMilli[10],
                    improvement = 10.0 * Cargo.incTableMilli[10];
                divisor = Math.Max(divisor, speed * Math.Max(accelerator, improvement));
            }
            if (divisor <= 0.0) return;
            // The cap keeps power × divisor at or below int.MaxValue minus 512 minus the larger
            // time spend. Power is only ever raised, never lowered.
            long remaining = int.MaxValue - 512L - Math.Max(recipe.timeSpend, recipe.extraTimeSpend);
            double raised = Math.Min((double)power * multiplier, remaining / divisor);
            if (raised > power) power = (float)raised;
        }

        internal static bool Begin(RecipeExecuteData recipe, int[] produced, int multiplier, out RecipeOutput state)
        {
            state = new RecipeOutput();
            // These early exits leave before null, which makes End a no-op.
            if (multiplier <= 1 || recipe == null || produced == null) return true;
            for (int slot = 0; slot < produced.Length; slot++)
            {
                // Refuses the batch if twice one batch's output could push the stored count past
                // int.MaxValue.
                if (produced[slot] + 2L * recipe.productCounts[slot] * multiplier > int.MaxValue)
                    return false;
            }
            // Takes this thread's spare buffer and empties the slot, so a second Begin on the same
            // thread before End gets its own array.
            int[] buffer = available; available = null;
            if (buffer == null || buffer.Length < produced.Length) buffer = new int[produced.Length];
            state.before = buffer;
            state.multiplier = multiplier;
            for (int slot = 0; slot < produced.Length; slot++)
            {
                buffer[slot] = produced[slot];
                produced[slot] /= multiplier;
            }
            return true;
        }

        internal void End(RecipeExecuteData recipe, int[] produced, int[] register)
        {
            if (before == null) return;
            try
            {
                for (int slot = 0; slot < produced.Length; slot++)
                {
                    // Example with multiplier 10: before is 25 and Begin leaves 2. The step makes
                    // it 3, so simulated = 3 − 25/10 = 1. produced becomes 25 + 10 = 35, keeping
                    // the remainder of 5, and the register gains 9.
                    int simulated = produced[slot] - before[slot] / multiplier;
                    produced[slot] = checked(before[slot] + simulated * multiplier);
                    if (simulated > 0 && register != null)
                    {
                        // The lock serializes additions from any other End call that locks the
                        // same register array.
                        lock (register)
                        {
                            register[recipe.products[slot]] += simulated * (multiplier - 1);
                        }
                    }
                }
            }
            finally { if (available == null || before.Length > available.Length) available = before; }
        }
    }
}
