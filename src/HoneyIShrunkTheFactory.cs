/*
 * Scales factory recipe output and power use by a batch multiplier taken from BatchEngine. For a
 * recipe run, Begin saves each product count and divides it by the active multiplier, the
 * unpatched step adds its normal yield to that reduced value, and End rebuilds the saved count
 * plus the added yield times the multiplier. Two Harmony postfixes multiply the required energy of
 * assemblers and of labs outside research mode.
 */
using HarmonyLib;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    internal static class BatchOutput
    {
        internal static bool HasRoom(RecipeExecuteData data, int[] produced)
        {
            int batch = BatchEngine.Multiplier(data);
            if (batch <= 1 || produced == null)
            {
                return true;
            }

            for (int p = 0; p < produced.Length; p++)
            {
                // Math is done in long so the bound itself cannot overflow; with produced 100,
                // count 2 and batch 10 the test is 100 + 40.
                if (produced[p] + 2L * data.productCounts[p] * batch > int.MaxValue)
                {
                    return false;
                }
            }

            return true;
        }

        internal static BatchState Begin(RecipeExecuteData data, int[] produced)
        {
            BatchState state = BatchEngine.Owner(data);
            // A null result means no batching, and End then returns at once, so the state Begin
            // returns must be the one passed to End.
            if (state == null || state.Active <= 1 || produced == null)
            {
                return null;
            }

            if (state.OutputBefore == null || state.OutputBefore.Length != produced.Length)
            {
                state.OutputBefore = new int[produced.Length];
            }

            for (int p = 0; p < produced.Length; p++)
            {
                state.OutputBefore[p] = produced[p];
                // Integer division drops the remainder here, but OutputBefore keeps it: 25 with
                // Active 4 becomes 6, a step adding 1 gives 7, added is 7 - 6 = 1, and End writes
                // 25 + 4 = 29.
                produced[p] /= state.Active;
            }

            return state;
        }

        internal static void End(BatchState state, RecipeExecuteData data, int[] produced, int[] register)
        {
            if (state == null)
            {
                return;
            }

            int batch = state.Active;

            for (int p = 0; p < produced.Length; p++)
            {
                int added = produced[p] - state.OutputBefore[p] / batch;
                produced[p] = checked(state.OutputBefore[p] + added * batch);
                if (added <= 0)
                {
                    continue;
                }

                lock (register)
                {
                    // The register is indexed by product id and is credited only with the extra
                    // batch - 1 copies, and only when the step added output.
                    register[data.products[p]] += added * (batch - 1);
                }
            }
        }
    }

    [HarmonyPatch(typeof(AssemblerComponent), nameof(AssemblerComponent.SetPCState))]
    internal static class AssemblerPower
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        internal static void Postfix(ref AssemblerComponent __instance, PowerConsumerComponent[] pcPool)
        {
            int batch = BatchEngine.Multiplier(__instance.recipeExecuteData);
            int pc = __instance.pcId;
            // A pcId of 0 or one past the pool is skipped.
            if (batch > 1 && pc > 0 && pc < pcPool.Length)
            {
                pcPool[pc].requiredEnergy = BatchMath.Energy(pcPool[pc].requiredEnergy, batch);
            }
        }
    }

    [HarmonyPatch(typeof(LabComponent), nameof(LabComponent.SetPCState))]
    internal static class LabPower
    {
        [HarmonyPriority(Priority.Last), HarmonyPostfix]
        internal static void Postfix(ref LabComponent __instance, PowerConsumerComponent[] pcPool)
        {
            // Research mode always uses 1, so its energy is never scaled.
            int batch = __instance.researchMode ? 1 : BatchEngine.Multiplier(__instance.recipeExecuteData);
            int pc = __instance.pcId;
            if (batch > 1 && pc > 0 && pc < pcPool.Length)
            {
                pcPool[pc].requiredEnergy = BatchMath.Energy(pcPool[pc].requiredEnergy, batch);
            }
        }
    }
}
