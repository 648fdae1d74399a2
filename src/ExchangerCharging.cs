/*
 * Takes over the charging side of power exchangers when a building's batch multiplier is above
 * one, and shows a batch settings panel beside the game's machine windows. Harmony prefixes on the
 * power tick and the exchanger window put the relevant exchanger pool into
 * ExchangerBindings.Context, and their finalizers restore the previous value, so Multiplier can
 * resolve a component while those methods run. The rate, caps and input-update patches then defer
 * to ExchangerCharging. There, Rate scales tick energy by n, Capacity bounds it by free pool space
 * plus convertible items, and Process turns the granted energy into full items.
 * FactoryPanel.Update picks the open machine window, builds the UI lazily on first use, and writes
 * choices to the batch engine or to an external handler.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    /// <summary>
    /// Arithmetic on a single exchanger component passed by ref; of these methods only Process
    /// writes back to it.
    /// </summary>
    internal static class ExchangerCharging
    {
        /// <summary>
        /// Upper bound for every energy value produced here, which keeps the double-to-long casts
        /// and the saturating sums in Capacity within range.
        /// </summary>
        private const long MaxRate = 8796093022207L;

        /// <summary>
        /// Charge energy for one tick: energyPerTick (negative treated as 0) times one plus the
        /// spray bonus for the current level, times BatchMath.Clamp(n). For example, if the table
        /// entry were 0.25 and Clamp returned 4, an energyPerTick of 1000 would give 5000.
        /// </summary>
        internal static long Rate(ref PowerExchangerComponent machine, int n)
        {
            // Average spray increments per empty item, clamped to 0..10 to index accTableMilli;
            // for example emptyInc 8 over emptyCount 4 gives level 2. With no empty items the
            // unsprayed entry 0 is used.
            int level = machine.emptyCount > 0
                ? Math.Max(0, Math.Min(10, machine.emptyInc / machine.emptyCount))
                : 0;
            double value = Math.Max(0L, machine.energyPerTick) *
                (1d + Cargo.accTableMilli[level]) * BatchMath.Clamp(n);
            // NaN maps to 0, and any other value is clamped to 0..MaxRate before the cast, so the
            // conversion to long cannot overflow.
            return double.IsNaN(value)
                ? 0L : (long)Math.Min((double)MaxRate, Math.Max(0d, value));
        }

        /// <summary>
        /// Number of empty items that can become full this tick. It is limited by the empties held,
        /// by the free full slots below 20, and, when the empties carry spray, by the room left in
        /// fullInc below 32767.
        /// </summary>
        internal static int Conversions(ref PowerExchangerComponent machine)
        {
            int count = Math.Max(0, Math.Min(machine.emptyCount, 20 - machine.fullCount));
            if (machine.emptyCount > 0 && machine.emptyInc > 0)
            {
                // Ceiling of the average increments per empty item, so each conversion is assumed
                // to move the larger share. For example, emptyInc 7 over 3 empties gives 3, and
                // fullInc 32760 then allows 7 / 3 = 2 conversions.
                int increments = (machine.emptyInc + machine.emptyCount - 1) / machine.emptyCount;
                count = Math.Min(count, Math.Max(0, 32767 - machine.fullInc) / increments);
            }
            return count;
        }

        /// <summary>
        /// Most energy the exchanger may accept this tick: the smaller of Rate and the free pool
        /// space plus one full pool per possible conversion. It returns 0 when the machine is not
        /// charging, its state is not exactly 1, or any pool or item counter is out of range.
        /// </summary>
        internal static long Capacity(ref PowerExchangerComponent machine, int n)
        {
            if (machine.targetState <= 0f || machine.state != 1f ||
                machine.maxPoolEnergy <= 0L || machine.currPoolEnergy < 0L ||
                machine.currPoolEnergy > machine.maxPoolEnergy ||
                machine.emptyCount < 0 || machine.fullCount < 0 ||
                machine.emptyInc < 0 || machine.fullInc < 0)
                return 0L;
            long space = machine.maxPoolEnergy - machine.currPoolEnergy;
            int conversions = Conversions(ref machine);
            // Saturating multiply: if maxPoolEnergy * conversions would exceed MaxRate, MaxRate is
            // used instead. With 0 conversions the divisor becomes 1 and the product is 0.
            long possible = machine.maxPoolEnergy > MaxRate / Math.Max(1, conversions)
                ? MaxRate : machine.maxPoolEnergy * conversions;
            // Saturating add of the same kind. For example, a pool of max 1000 holding 400 with 2
            // conversions gives 600 + 2000 = 2600.
            space = space > MaxRate - possible ? MaxRate : space + possible;
            return Math.Min(Rate(ref machine, n), space);
        }

        /// <summary>
        /// Applies one tick of batched charging. It takes up to Capacity from the offered energy,
        /// fills the pool, turns whole pools into full items, moves the matching spray increments,
        /// and adds the counts to the product and consume registers. It returns the energy taken,
        /// which is also stored as currEnergyPerTick.
        /// </summary>
        internal static long Process(ref PowerExchangerComponent machine, int n,
            long remaining, int[] products, int[] consumed)
        {
            if (machine.targetState <= 0f || machine.state != 1f ||
                machine.maxPoolEnergy <= 0L || machine.currPoolEnergy < 0L ||
                machine.currPoolEnergy > machine.maxPoolEnergy)
                return 0L;
            // Both item ids must be positive and must index their registers; otherwise nothing is
            // charged.
            if (machine.emptyId <= 0 || machine.fullId <= 0 ||
                products == null || consumed == null ||
                machine.fullId >= products.Length || machine.emptyId >= consumed.Length)
                return 0L;
            long energy = Math.Min(Math.Max(0L, remaining), Capacity(ref machine, n));
            if (machine.maxPoolEnergy <= 0L)
                return 0L;
            // Energy splits into whole pools plus a remainder that is added to the current pool.
            // If the remainder fills the pool, that counts as one more conversion and the overflow
            // starts the new pool. For example, max 1000, pool 700, energy 2500: 2 conversions and
            // rest 500; since 500 >= 300 there are 3 conversions and the pool ends at 200.
            long conversions = energy / machine.maxPoolEnergy;
            long rest = energy % machine.maxPoolEnergy;
            long pool = machine.currPoolEnergy;
            if (rest >= machine.maxPoolEnergy - pool)
            {
                conversions++;
                pool = rest - (machine.maxPoolEnergy - pool);
            }
            else pool += rest;
            // Conversions that the item counts cannot absorb are put back into the pool as energy
            // instead of producing items.
            int count = (int)Math.Min(conversions, Conversions(ref machine));
            pool += (conversions - count) * machine.maxPoolEnergy;
            if (count > 0)
            {
                // Spray moves with the converted items. Each converted item takes the floor
                // average, and the remainder (emptyInc minus base times empty) moves only as far
                // as it cannot stay on the empties left behind. For example, 5 empties with 12
                // increments, converting 4: base 2, remainder 2, one empty stays, so 1 extra
                // moves, the decrement is 9, and 3 stay on the last empty.
                int empty = machine.emptyCount, increment = machine.emptyInc;
                int baseIncrement = empty > 0 ? increment / empty : 0;
                int remainder = increment - baseIncrement * empty;
                int staleRemainder = Math.Max(0, remainder - (empty - count));
                int decrement = baseIncrement * count + staleRemainder;
                machine.emptyCount = (short)(machine.emptyCount - count);
                machine.emptyInc = (short)(machine.emptyInc - decrement);
                machine.fullCount = (short)(machine.fullCount + count);
                machine.fullInc = (short)(machine.fullInc + decrement);
                // Each register array serves as its own lock around the increment.
                lock (products)
                    products[machine.fullId] += count;
                lock (consumed)
                    consumed[machine.emptyId] += count;
            }
            machine.currPoolEnergy = pool;
            machine.currEnergyPerTick = energy;
            return energy;
        }
    }

    /// <summary>
    /// Makes this power system's exchanger pool the current context for the whole GameTick, saving
    /// the previous context in __state.
    /// </summary>
    [HarmonyPatch(typeof(PowerSystem), "GameTick")]
    internal static class ExchangerPowerContext
    {
        [HarmonyPrefix]
        internal static void Prefix(PowerSystem __instance,
            out PowerExchangerComponent[] __state)
        {
            __state = ExchangerBindings.Context;
            ExchangerBindings.Context = __instance.excPool;
        }

        /// <summary>
        /// A finalizer runs even when GameTick throws, so the prior context is restored in both
        /// cases; returning __exception passes any exception on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        internal static Exception Finalizer(PowerExchangerComponent[] __state,
            Exception __exception)
        {
            ExchangerBindings.Context = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Same context handling around the exchanger window's update; the context is null when the
    /// window has no power system.
    /// </summary>
    [HarmonyPatch(typeof(UIPowerExchangerWindow), "_OnUpdate")]
    internal static class ExchangerWindowContext
    {
        [HarmonyPrefix]
        private static void Prefix(UIPowerExchangerWindow __instance,
            out PowerExchangerComponent[] __state)
        {
            __state = ExchangerBindings.Context;
            ExchangerBindings.Context = __instance.powerSystem == null
                ? null : __instance.powerSystem.excPool;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(PowerExchangerComponent[] __state,
            Exception __exception)
        {
            ExchangerBindings.Context = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Replaces the charge rate reported by CalculateActualEnergyPerTick with the batched Rate when
    /// the multiplier is above 1 and the exchanger is charging; output results are left untouched.
    /// </summary>
    [HarmonyPatch(typeof(PowerExchangerComponent), nameof(PowerExchangerComponent.CalculateActualEnergyPerTick))]
    internal static class ExchangerChargeRate
    {
        const string ExchangerTweaksGuid = "com.marvis.energyexchangertweaks";

        /// <summary>
        /// Ordered after the patch identified by ExchangerTweaksGuid and at the lowest priority, so
        /// this result overwrites theirs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyAfter(ExchangerTweaksGuid)]
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(ref PowerExchangerComponent __instance, bool isOutput,
            ref long __result)
        {
            int n = ExchangerBindings.Multiplier(ref __instance);
            if (!isOutput && __instance.targetState > 0f && n > 1)
                __result = ExchangerCharging.Rate(ref __instance, n);
        }
    }

    [HarmonyPatch(typeof(PowerExchangerComponent), nameof(PowerExchangerComponent.InputCaps))]
    internal static class ExchangerChargeCaps
    {
        /// <summary>
        /// Returning true lets the original InputCaps run for unbatched or non-charging exchangers;
        /// otherwise Capacity is reported and mirrored into capsCurrentTick.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ref PowerExchangerComponent __instance, ref long __result)
        {
            int n = ExchangerBindings.Multiplier(ref __instance);
            if (n <= 1 || __instance.targetState <= 0f) return true;
            __result = ExchangerCharging.Capacity(ref __instance, n);
            __instance.capsCurrentTick = __result;
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerExchangerComponent), nameof(PowerExchangerComponent.InputUpdate))]
    internal static class ExchangerChargeBatch
    {
        /// <summary>
        /// Replaces InputUpdate for batched charging exchangers, and also updates the building's
        /// animation entry.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ref PowerExchangerComponent __instance, long remaining,
            AnimData[] animPool, int[] productRegister, int[] consumeRegister, ref long __result)
        {
            int n = ExchangerBindings.Multiplier(ref __instance);
            if (n <= 1 || __instance.targetState <= 0f) return true;
            // A charging exchanger that is not fully on takes no energy, and the original method
            // is still skipped.
            if (__instance.state != 1f) { __result = 0L; return false; }
            __result = ExchangerCharging.Process(ref __instance, n, remaining,
                productRegister, consumeRegister);
            // Animation state is the percent of the batched rate actually taken, capped at 100;
            // for example, 3000 taken of a 12000 rate gives 25. Power is the pool fill fraction.
            if (animPool != null && __instance.entityId > 0 && __instance.entityId < animPool.Length)
            {
                long capacity = ExchangerCharging.Rate(ref __instance, n);
                animPool[__instance.entityId].state = capacity > 0L
                    ? (uint)Math.Min(100d, __result * 100d / capacity) : 0u;
                animPool[__instance.entityId].power = __instance.maxPoolEnergy > 0L
                    ? (float)((double)__instance.currPoolEnergy / __instance.maxPoolEnergy) : 0f;
            }
            return false;
        }
    }

    /// <summary>
    /// Takes an extra stack of the empty item from the belt rear when the exchanger is charging,
    /// holds 5 to 9 empties, and its building is flagged by UsesDoubleChargeInputBuffer. In every
    /// other case it defers to the game's own pickup.
    /// </summary>
    [HarmonyPatch(typeof(PowerExchangerComponent), "PickItemFromBelt")]
    internal static class ExchangerInputBuffer
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static bool Prefix(ref PowerExchangerComponent __instance,
            CargoTraffic cargoTraffic, int beltId, ref bool __result)
        {
            if (__instance.targetState <= 0f || __instance.emptyId <= 0 ||
                __instance.emptyCount < 5 ||
                __instance.emptyCount >= 10 ||
                cargoTraffic == null ||
                !Plugin.UsesDoubleChargeInputBuffer(
                    cargoTraffic.factory, __instance.entityId))
                return true;
            int expectedItem = __instance.emptyId;
            // The pick must return the expected item id; any other result falls back to the
            // original method.
            if (cargoTraffic.TryPickItemAtRear(beltId, expectedItem,
                    null, out byte count, out byte increment) != expectedItem)
                return true;
            // Both the picked count and its spray increments are added to the empty buffer.
            __instance.emptyCount += count;
            __instance.emptyInc += increment;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.RemoveExchangerComponent))]
    internal static class RemoveExchanger
    {
        /// <summary>
        /// Before the game removes an exchanger, drops its binding and the batch engine's record
        /// for its entity on this planet.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PowerSystem __instance, int id)
        {
            // Skipped when there is no plugin instance or the id is outside excPool.
            if (ReferenceEquals(Plugin.Instance, null) || id <= 0 ||
                id >= __instance.excPool.Length) return;
            ExchangerBindings.Remove(__instance.excPool, id);
            Plugin.Instance.Engine.Remove(__instance.factory.planetId,
                __instance.excPool[id].entityId);
        }
    }

    /// <summary>
    /// Overlay canvas shown next to the open assembler, fractionator, charging exchanger or
    /// non-research lab window, or next to an external anchor, where the user sets a batch
    /// multiplier from 1 to Maximum.
    /// </summary>
    internal sealed class FactoryPanel : IDisposable
    {
        private readonly Plugin plugin;
        private GameObject root;
        private RectTransform panel;
        private Canvas canvas;
        private Text status, range;
        private InputField amount;
        private Slider slider;
        private PresetMenu presets;
        private NativeSkin skin;
        private Font font;
        private PlanetFactory factory;
        /// <summary>
        /// Reflective handle on the lab window's factory field, read in Update.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LabFactory =
            AccessTools.Field(typeof(UILabWindow), "factory");
        /// <summary>
        /// releaseFrame keeps Blocking true through the frame after a mouse release that began on
        /// the panel; -1 means none pending.
        /// </summary>
        private int entity, releaseFrame = -1;
        private bool lab, refreshing, pointerHeld, external;
        /// <summary>
        /// Key of the machine whose value was last loaded into the controls; -1 means none, which
        /// forces a reload.
        /// </summary>
        private long selected = -1;
        private RectTransform selectedExternalAnchor;
        /// <summary>
        /// Last requested value written into the controls, so a change made elsewhere also triggers
        /// a reload.
        /// </summary>
        private int displayedRequested = -1;
        private readonly Vector3[] corners = new Vector3[4];

        internal FactoryPanel(Plugin plugin) { this.plugin = plugin; }
        internal bool Editing { get { return root != null && root.activeSelf && amount.isFocused; } }
        /// <summary>
        /// True while the panel is shown and the user is typing, holding the mouse from a press on
        /// it, using the preset menu, is within the frame after a release, or has the pointer over
        /// the panel.
        /// </summary>
        internal bool Blocking
        {
            get
            {
                return root != null && root.activeSelf &&
                    (Editing || pointerHeld || presets.Blocking || Time.frameCount <= releaseFrame ||
                     RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null));
            }
        }

        /// <summary>
        /// Anchors and pivot sit at the top-left, so x and y are offsets right and down from the
        /// parent's top-left corner; y is negated because the Unity UI y axis points up.
        /// </summary>
        private static RectTransform Place(GameObject go, Transform parent,
            float x, float y, float width, float height)
        {
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Labels ignore raycasts, so clicks reach the surface underneath.
        /// </summary>
        private Text Label(Transform parent, string text, float x, float y,
            float width, float height, int size)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            Place(go, parent, x, y, width, height);
            Text label = go.GetComponent<Text>();
            label.font = font;
            label.text = text;
            label.fontSize = size;
            label.color = Color.white;
            label.raycastTarget = false;
            label.alignment = TextAnchor.MiddleLeft;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        private GameObject Surface(string name, Transform parent, float x, float y,
            float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            Place(go, parent, x, y, width, height);
            Image image = go.GetComponent<Image>();
            image.color = new Color(0.1f, 0.21f, 0.26f, 1f);
            image.raycastTarget = true;
            return go;
        }

        /// <summary>
        /// Creates a 30-unit-tall skinned button on the panel with a centred label that invokes
        /// click.
        /// </summary>
        private void Button(string title, float x, float y, float width, Action click)
        {
            GameObject go = Surface(title, panel, x, y, width, 30f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            skin.Button(button);
            button.onClick.AddListener(() => click());
            Text label = Label(go.transform, title, 0f, 0f, width, 30f, 16);
            label.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Builds the whole widget tree once, on the first Update that has a target; nativeWindow
        /// is passed only to the skin's Frame call.
        /// </summary>
        private void Create(RectTransform nativeWindow)
        {
            font = UIRoot.instance.uiGame.controlPanelWindow.FONT_SAIRASB;
            skin = new NativeSkin();
            root = new GameObject("Honey I Shrunk the Factory panel",
                typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            // The root survives scene loads; Dispose is what destroys it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower orders.
            canvas.sortingOrder = 32750;
            panel = Surface("Factory batch settings", root.transform,
                0f, 0f, 500f, 386f).GetComponent<RectTransform>();
            panel.GetComponent<Image>().color = Color.clear;
            skin.Frame(nativeWindow, panel);
            Label(panel, "Honey I Shrunk the Factory", 40f, 32f, 420f, 30f, 17);
            range = Label(panel, "Machines in one building",
                40f, 84f, 420f, 26f, 15);
            GameObject amountField = Surface("Batch amount", panel,
                40f, 122f, 274f, 30f);
            amount = amountField.AddComponent<InputField>();
            skin.Input(amountField.GetComponent<Image>());
            Text input = Label(amountField.transform, "1",
                8f, 0f, 258f, 30f, 15);
            amount.textComponent = input;
            amount.targetGraphic = amountField.GetComponent<Image>();
            // Integer content and a four-character limit keep the text short; the range check
            // against 1..Maximum happens in Apply.
            amount.contentType = InputField.ContentType.IntegerNumber;
            amount.characterLimit = 4;
            Button("Apply", 330f, 122f, 130f, Apply);
            GameObject spin = Surface("Multiplier", panel, 40f, 166f,
                420f, 26f);
            spin.GetComponent<Image>().color = Color.clear;
            slider = spin.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = plugin.Maximum.Value;
            slider.wholeNumbers = true;
            Image track = Surface("Track", spin.transform, 0f, 11f, 420f, 4f)
                .GetComponent<Image>();
            GameObject area = new GameObject("Handle slide area", typeof(RectTransform));
            Place(area, spin.transform, 6f, 4f, 408f, 18f);
            GameObject handle = Surface("Handle", area.transform, 0f, 0f,
                12f, 0f);
            handle.GetComponent<Image>().color = new Color(0.5f, 0.86f, 0.9f, 1f);
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.targetGraphic = handle.GetComponent<Image>();
            skin.Slider(slider, track);
            // Moving the slider copies its value into the text box, except during Set, where
            // refreshing suppresses the callback.
            slider.onValueChanged.AddListener(value =>
            {
                if (!refreshing) amount.text = ((int)value).ToString();
            });
            // Choosing a preset calls Set with its value.
            presets = new PresetMenu(panel, root.transform, font, skin, Set);
            status = Label(panel, "", 40f, 254f, 420f, 94f, 15);
            status.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Loads n, capped at Maximum, into both the text box and the slider; refreshing stops the
        /// slider callback from writing the text a second time.
        /// </summary>
        private void Set(int n)
        {
            amount.text = Math.Min(n, plugin.Maximum.Value).ToString();
            refreshing = true;
            slider.value = Math.Min(n, plugin.Maximum.Value);
            refreshing = false;
        }

        /// <summary>
        /// Validates the typed value against 1..Maximum, then sends it to the external handler or
        /// to the engine for the selected machine and refreshes the status. Exceptions are shown as
        /// a status message instead of propagating.
        /// </summary>
        private void Apply()
        {
            int n;
            if (!int.TryParse(amount.text, out n) || n < 1 || n > plugin.Maximum.Value)
            {
                status.text = "Enter a whole number from 1 to " + plugin.Maximum.Value + ".";
                return;
            }
            try
            {
                if (external)
                {
                    Plugin.ExternalApply(n);
                    UpdateExternalStatus();
                }
                else
                {
                    plugin.Engine.Request(factory, entity, lab, n, true);
                    UpdateStatus();
                }
            }
            catch (Exception e) { status.text = "Could not apply: " + e.Message; }
        }

        private void UpdateExternalStatus()
        {
            range.text = "Output and speed  |  1 - " + plugin.Maximum.Value;
            status.text = "Selected: " + Plugin.ExternalMultiplier() +
                "x\nApplies to all recipe slots on their next batch.";
        }

        /// <summary>
        /// Picks the text by machine kind from the engine state: exchangers, then fractionators,
        /// then everything else. The last case also says whether Active has caught up with
        /// Requested.
        /// </summary>
        private void UpdateStatus()
        {
            BatchState state = plugin.Engine.Get(factory, entity, lab);
            range.text = "Machines in one building  |  1 - " + plugin.Maximum.Value;
            if (state.Exchanger)
            {
                range.text = "Charging exchangers in one building  |  1 - " + plugin.Maximum.Value;
                status.text = "Charge: " + state.Requested + "x\n" +
                    "Uses real grid surplus and empty accumulators. Discharge is unchanged. " +
                    "Above 1x, Honey replaces EnergyExchangerTweaks' charge multiplier.";
                return;
            }
            if (state.Fractionator)
            {
                status.text = "Active: " + state.Active + "x  |  Selected: " + state.Requested +
                    "x\nFractionation chance is unchanged. Unconverted input retains its spray points. " +
                    "Supply and power must keep up.";
                return;
            }
            range.text = "Output and speed  |  1 - " + plugin.Maximum.Value;
            status.text = "Active: " + state.Active + "x  |  Selected: " + state.Requested + "x\n" +
                (state.Active != state.Requested ?
                "Waiting for a clean batch. Clear/reselect the recipe to apply now (normal game reset)." :
                "More output per cycle and faster cycles. Each cycle uses the normal ingredient amounts.");
        }

        /// <summary>
        /// Chooses a target window in priority order: assembler, then fractionator, charging
        /// exchanger, then a lab not in research mode. An external anchor overrides all of them.
        /// With no target the panel hides and the selection resets; otherwise the panel is created
        /// if needed, refreshed and placed beside the anchor.
        /// </summary>
        internal void Update()
        {
            // While the recipe picker is open the panel is hidden and pointer tracking is cleared.
            if (UIRecipePicker.isOpened)
            {
                if (root != null)
                {
                    presets.Close();
                    root.SetActive(false);
                }
                pointerHeld = false; releaseFrame = -1;
                return;
            }
            UIRoot ui = UIRoot.instance;
            RectTransform anchor = null;
            PlanetFactory target = null;
            int targetEntity = 0;
            bool targetLab = false;
            if (GameMain.data != null && GameMain.instance != null &&
                !GameMain.instance.isMenuDemo && ui != null && ui.uiGame != null)
            {
                UIAssemblerWindow assembler = ui.uiGame.assemblerWindow;
                if (assembler != null && assembler.active && assembler.factory != null &&
                    assembler.assemblerId > 0 &&
                    assembler.assemblerId < assembler.factory.factorySystem.assemblerPool.Length)
                {
                    target = assembler.factory;
                    targetEntity = target.factorySystem.assemblerPool[assembler.assemblerId].entityId;
                    anchor = assembler.windowTrans;
                }
                else
                {
                    UIFractionatorWindow fractionator = ui.uiGame.fractionatorWindow;
                    if (fractionator != null && fractionator.active && fractionator.factory != null &&
                        fractionator.fractionatorId > 0 &&
                        fractionator.fractionatorId < fractionator.factory.factorySystem.fractionatorPool.Length)
                    {
                        target = fractionator.factory;
                        targetEntity = target.factorySystem.fractionatorPool[fractionator.fractionatorId].entityId;
                        anchor = fractionator.transform as RectTransform;
                    }
                    UIPowerExchangerWindow exchanger = ui.uiGame.exchangerWindow;
                    if (target == null && exchanger != null && exchanger.active &&
                        exchanger.factory != null && exchanger.powerSystem != null &&
                        exchanger.exchangerId > 0 &&
                        exchanger.exchangerId < exchanger.powerSystem.excPool.Length)
                    {
                        PowerExchangerComponent machine =
                            exchanger.powerSystem.excPool[exchanger.exchangerId];
                        // Only exchangers set to charge (targetState above 0) get the panel.
                        if (machine.targetState > 0f)
                        {
                            target = exchanger.factory;
                            targetEntity = machine.entityId;
                            anchor = exchanger.rectTransform;
                        }
                    }
                    UILabWindow labWindow = ui.uiGame.labWindow;
                    if (target == null && labWindow != null && labWindow.active && labWindow.labId > 0)
                    {
                        target = (PlanetFactory)LabFactory.GetValue(labWindow);
                        if (target != null && labWindow.labId < target.factorySystem.labPool.Length &&
                            !target.factorySystem.labPool[labWindow.labId].researchMode)
                        {
                            targetEntity = target.factorySystem.labPool[labWindow.labId].entityId;
                            anchor = labWindow.windowTrans;
                            targetLab = true;
                        }
                    }
                }
            }
            // External mode needs an anchor to be returned and all three Plugin hooks to be set.
            RectTransform externalParent =
                Plugin.ExternalAnchor == null ? null : Plugin.ExternalAnchor();
            external = externalParent != null && Plugin.ExternalMultiplier != null &&
                Plugin.ExternalApply != null;
            if (external) anchor = externalParent;
            else if (target == null || targetEntity <= 0 || anchor == null)
            {
                if (root != null)
                {
                    presets.Close();
                    root.SetActive(false);
                }
                pointerHeld = false; selected = -1; selectedExternalAnchor = null;
                return;
            }
            if (root == null) Create(anchor);
            root.SetActive(true);
            factory = target; entity = targetEntity; lab = targetLab;
            // The slider follows a changed maximum, as the presets do; programmatic changes leave
            // the text alone.
            refreshing = true; slider.maxValue = plugin.Maximum.Value; refreshing = false;
            if (external)
            {
                int shared = Plugin.ExternalMultiplier();
                if (selectedExternalAnchor != anchor || displayedRequested != shared)
                {
                    presets.Close();
                    selectedExternalAnchor = anchor;
                    displayedRequested = shared;
                    Set(shared);
                }
                selected = -1;
                UpdateExternalStatus();
            }
            else
            {
                selectedExternalAnchor = null;
                long key = BatchEngine.Key(target.planetId, targetEntity);
                BatchState state = plugin.Engine.Get(factory, entity, lab);
                // Controls reload only when the machine changes or its requested value changes
                // elsewhere, so text being typed is not overwritten on each call.
                if (selected != key || displayedRequested != state.Requested)
                {
                    presets.Close();
                    selected = key;
                    displayedRequested = state.Requested;
                    Set(state.Requested);
                }
                UpdateStatus();
            }
            // The on-screen width of the anchor's top edge divided by its local width gives the UI
            // scale, clamped to 0.5..2. For example, a 400-unit window spanning 600 pixels gives
            // 1.5.
            anchor.GetWorldCorners(corners);
            Canvas windowCanvas = anchor.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use
            // the canvas's world camera.
            Camera windowCamera = windowCanvas != null &&
                windowCanvas.renderMode != RenderMode.ScreenSpaceOverlay ?
                windowCanvas.worldCamera : null;
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(
                windowCamera, corners[2]);
            Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(
                windowCamera, corners[1]);
            float scale = anchor.rect.width > 0f ?
                Mathf.Clamp(Mathf.Abs(topRight.x - topLeft.x) /
                    anchor.rect.width, 0.5f, 2f) : 1f;
            canvas.scaleFactor = scale;
            // The panel goes 2 units right of the window's top-right corner in canvas units; y is
            // converted from bottom-up screen space to a top-down offset.
            float x = topRight.x / scale + 2f;
            float y = (Screen.height - topRight.y) / scale;
            // If the 500-unit panel would run past the right edge, it moves to the window's left
            // side with the same 2-unit gap (hence 502).
            if (x + 500f > Screen.width / scale)
            {
                topRight = RectTransformUtility.WorldToScreenPoint(
                    windowCamera, corners[1]);
                x = topRight.x / scale - 502f;
            }
            panel.anchoredPosition = new Vector2(
                Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width / scale - 500f)), -y);
            presets.Update(scale, plugin.Maximum.Value, amount.text);
            // pointerHeld starts only on presses inside the panel; on release, releaseFrame keeps
            // Blocking set through the next frame.
            if (Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null))
                pointerHeld = true;
            if (Input.GetMouseButtonUp(0) && pointerHeld)
            {
                pointerHeld = false;
                releaseFrame = Time.frameCount + 1;
            }
        }

        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
        }
    }
}
