/*
 * Tests how the plugin behaves at load. When it loads normally, every Harmony patch class is
 * applied under the plugin's GUID and the panel is built. Without DSPModSave the Chainloader loads
 * nothing. When a plugin with the multiplayer GUID is present, the plugin stays inert with no
 * panel or patches. When an overclock plugin lacks the expected limit method, batch support
 * switches itself off.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

/// <summary>
/// Declares a plugin with the multiplayer GUID, so Support.Start can load it beside the plugin
/// under test.
/// </summary>
[BepInPlugin("dsp.nebula-multiplayer", "Nebula", "1.0.0")]
public sealed class NebulaPlugin : BaseUnityPlugin { }

public class LoadTests
{
    [Fact]
    public void PluginLoadsAppliesEveryPatchAndBuildsItsPanel()
    {
        string log = Support.Log(() => Support.Start());
        Assert.Contains("0.3.3 ready.", log);
        Assert.NotNull(Plugin.Instance.Panel);
        var patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes<HarmonyPatch>().Any());
        var patched = Support.Patched().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        // The totals match only if the classes carrying HarmonyPatch and the methods patched under
        // Plugin.Guid line up in number.
        Assert.Equal(patches, patched);
    }

    [Fact]
    public void LoaderSkipsPluginWithoutDSPModSave()
    {
        new Host();
        // Loading straight through the Chainloader returns null and registers no plugin info under
        // the plugin's GUID.
        Assert.Null(BepInEx.Bootstrap.Chainloader.Load(typeof(Plugin)));
        Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
    }

    [Fact]
    public void UnderNebulaThePluginStaysInert()
    {
        string log = Support.Log(() => Support.Start(typeof(NebulaPlugin)));
        Assert.Contains("supports single-player only", log);
        Assert.Null(Plugin.Instance.Panel);
        // While inert, the plugin refuses provider registration and applies no patches.
        Assert.False(Plugin.RegisterRecipeOutputProvider(t => 2, () => 2));
        Assert.Empty(Support.Patched());
    }

    [Fact]
    public void FactoryOverclockWithoutItsLimitDisablesBatchSupport()
    {
        // Builds an assembly at runtime with a plugin class carrying the overclock GUID but no
        // BeltPatcher, so the limit cannot be found.
        var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OtherOverclock"), AssemblyBuilderAccess.Run).DefineDynamicModule("OtherOverclock");
        var type = module.DefineType("OverclockPlugin", TypeAttributes.Public | TypeAttributes.Sealed, typeof(BaseUnityPlugin));
        type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { "com.Valoneu.FactoryOverclock", "FactoryOverclock", "1.0.0" }));
        type.DefineDefaultConstructor(MethodAttributes.Public);
        string log = Support.Log(() => Support.Start(type.CreateType()));
        Assert.Contains("Batch support could not be enabled", log);
        Assert.Null(Plugin.Instance.Panel);
        Assert.Empty(Support.Patched());
    }
}
