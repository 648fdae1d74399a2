/*
 * Installs every Harmony patch in this assembly and creates the factory panel, unless Nebula
 * Multiplayer is loaded. It ticks the panel each frame and passes DSPModSave data to the batch
 * engine. Other mods use static hooks to register output providers, an external panel, or
 * per-building multiplier read/apply delegates. They can also ask whether a recipe or exchanger is
 * using a doubled input buffer. Instance is set in Awake and cleared in OnDestroy. Panel stays
 * null whenever setup was skipped or failed, and RegisterRecipeOutputProvider checks for that.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    [BepInPlugin(Guid, "Honey I Shrunk the Factory", "0.3.3")]
    [BepInDependency("com.Valoneu.FactoryOverclock", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.marvis.energyexchangertweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.mandao.CondensedProduction")]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Guid = "QuavaVex.HoneyIShrunkTheFactory";
        internal static Plugin Instance;
        internal readonly BatchEngine Engine = new BatchEngine();
        internal FactoryPanel Panel;
        /// <summary>
        /// Bound in Awake to the range 1 to BatchMath.HardLimit, with the hard limit as its
        /// default.
        /// </summary>
        internal ConfigEntry<int> Maximum;
        Harmony harmony;
        /// <summary>
        /// Set once the panel throws in LateUpdate. After that, this instance never updates the
        /// panel again.
        /// </summary>
        bool failed;

        internal static Func<ERecipeType, int> ExternalRecipeOutput;
        internal static Func<int> ExternalLabOutput;
        internal static Func<UnityEngine.RectTransform> ExternalAnchor;
        internal static Func<int> ExternalMultiplier;
        internal static Action<int> ExternalApply;
        internal static Func<PlanetFactory, int, int> ReadExternalMultiplier;
        internal static Action<PlanetFactory, int, int> ApplyExternalMultiplier;

        public static bool RegisterRecipeOutputProvider(Func<ERecipeType, int> recipe, Func<int> lab)
        {
            // ReferenceEquals tests the raw reference and bypasses Unity's overloaded null check.
            // A null Panel means Awake stopped early for Nebula or a setup error, so false tells
            // the caller batch support is not running.
            if (ReferenceEquals(Instance, null) || Instance.Panel == null) return false;
            ExternalRecipeOutput = recipe;
            ExternalLabOutput = lab;
            return true;
        }

        public static void RegisterExternalPanel(Func<UnityEngine.RectTransform> anchor, Func<int> multiplier, Action<int> apply)
        {
            // Unlike RegisterRecipeOutputProvider, this never refuses, even when the plugin is
            // disabled. A later call replaces the earlier delegates.
            ExternalAnchor = anchor;
            ExternalMultiplier = multiplier;
            ExternalApply = apply;
        }

        public static bool UsesDoubleInputBuffer(RecipeExecuteData recipe)
        {
            BatchState state = BatchEngine.Owner(recipe);
            // True only when the recipe has an owning batch, that batch's Active is exactly 1, and
            // it is flagged to double its base buffer. A recipe with no owner gives false.
            return state != null && state.Active == 1 && state.DoubleBaseBuffer;
        }

        public static bool UsesDoubleChargeInputBuffer(PlanetFactory factory, int entityId)
        {
            Plugin p = Instance;
            BatchState state;
            // Finds the building by planet id and entity id rather than by recipe, and also
            // requires the state to be an exchanger. A missing instance, a null factory or an
            // unknown key all give false.
            return !ReferenceEquals(p, null) && factory != null && p.Engine.States.TryGetValue(BatchEngine.Key(factory.planetId, entityId), out state) && state.Exchanger && state.Active == 1 && state.DoubleBaseBuffer;
        }

        public static void RegisterExternalBuildingSettings(Func<PlanetFactory, int, int> read,
            Action<PlanetFactory, int, int> apply)
        {
            ReadExternalMultiplier = read;
            ApplyExternalMultiplier = apply;
        }

        void Awake()
        {
            // Bound before the Nebula check, so the config entry exists even when the plugin
            // disables itself.
            Maximum = Config.Bind("Production", "MaximumMultiplier", BatchMath.HardLimit, new ConfigDescription(
                "Maximum selectable machines per physical building. Existing paid batches retain their size until the recipe is reset. Does not change recipes globally, research speed, storage or belt stacks.",
                new AcceptableValueRange<int>(1, BatchMath.HardLimit)));
            Instance = this;
            // Returning here leaves harmony and Panel null, so LateUpdate does nothing and
            // RegisterRecipeOutputProvider refuses.
            if (Chainloader.PluginInfos.ContainsKey("dsp.nebula-multiplayer"))
            {
                Logger.LogError("Honey I Shrunk the Factory supports single-player only; disabled while Nebula Multiplayer is loaded.");
                return;
            }
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("com.Valoneu.FactoryOverclock", out PluginInfo overclock))
                {
                    // If FactoryOverclock lacks the type or method, the throw below lands in the
                    // catch. Nothing has been patched yet at that point.
                    Type patcher = overclock.Instance.GetType().Assembly.GetType("FactoryOverclock.BeltPatcher");
                    MethodInfo fractionator = patcher == null ? null : AccessTools.Method(patcher, "GetFractionatorLimit");
                    if (fractionator == null) throw new InvalidOperationException("FactoryOverclock fractionator adapter could not resolve its throughput limit.");
                    // CreateDelegate needs a static, parameterless method returning double. A
                    // mismatched signature also throws into the catch.
                    Fractionation.CargoLimit = (Func<double>)Delegate.CreateDelegate(typeof(Func<double>), fractionator);
                }
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Panel = new FactoryPanel(this);
            }
            catch (Exception error)
            {
                // PatchAll or the panel constructor may fail after some methods were already
                // patched. Unpatching removes them so no partial install stays active.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError("Batch support could not be enabled: " + error);
                return;
            }
            Logger.LogInfo("Honey I Shrunk the Factory 0.3.3 ready. Per-building batch production only; no wireless, storage or belt changes.");
        }

        void LateUpdate()
        {
            if (Panel == null || failed) return;
            // Any exception disposes the panel and sets failed, so it is not retried or rethrown
            // on every frame.
            try { Panel.Update(); }
            catch (Exception error) { failed = true; Panel.Dispose(); Logger.LogError("Factory panel disabled: " + error); }
        }

        public void Export(BinaryWriter w) { Engine.Export(w); }

        public void Import(BinaryReader r) { Engine.Import(r); }

        public void IntoOtherSave() { Engine.Clear(); }

        void OnDestroy()
        {
            if (Panel != null) Panel.Dispose();
            if (harmony != null) harmony.UnpatchSelf();
            // Clears Instance only if it still points to this object.
            if (Instance == this) Instance = null;
        }
    }
}
