/*
 * Shared helpers for the tests. Start resets the static hooks that other mods may set and loads a
 * fresh Host. The extension methods look up engine state by the key (1, entity). Log captures
 * Console output. Test parallelism is disabled because every test shares Plugin.Instance and these
 * statics.
 */
using System;
using System.IO;
using System.Linq;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support
{
    /// <summary>A new game with the plugin loaded; the statics other mods may set start clear.</summary>
    internal static Host Start(params Type[] before)
    {
        // Clears the external hooks and restores the fractionation cargo limit, so one test's
        // settings never reach the next.
        Plugin.ExternalRecipeOutput = null; Plugin.ExternalLabOutput = null;
        Plugin.RegisterExternalPanel(null, null, null);
        Plugin.RegisterExternalBuildingSettings(null, null);
        Fractionation.CargoLimit = () => 30.0;
        return new Host().Load(before);
    }

    internal static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The finally block restores the original console even if the action throws.
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Ticks until the building finishes a cycle; what that cycle added to the statistics.</summary>
    internal static int NextCycle(this Host host, int item)
    {
        int before = host.Made(item);
        // The 1000-tick cap stops the loop for a building that never finishes a cycle; the result
        // is then 0.
        for (int t = 0; t < 1000 && host.Made(item) == before; t++) host.Tick();
        return host.Made(item) - before;
    }

    internal static BatchState State(this Host host, int entity) { return Plugin.Instance.Engine.States[BatchEngine.Key(1, entity)]; }
    /// <summary>
    /// Returns false when the panel root has been destroyed as well as when it is inactive.
    /// </summary>
    internal static bool PanelShown(this Host host) { var root = host.Panel<UnityEngine.GameObject>("root"); return root != null && root.activeSelf; }
    internal static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Patched() { return HarmonyLib.Harmony.GetAllPatchedMethods().Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0); }
    internal static bool HasState(this Host host, int entity) { return Plugin.Instance.Engine.States.ContainsKey(BatchEngine.Key(1, entity)); }
}
