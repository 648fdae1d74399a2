// Stand-in for HarmonyX, the Harmony that BepInEx ships: its Harmony has UnpatchSelf(), which
// Lib.Harmony lacks. This extension unpatches everything patched under the instance's Id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
