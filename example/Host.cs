// The host's part, and no more: the game's data, one planet, the UI, the frames and ticks, the
// sorters and belts around the machines, and the loading of DSPModSave and the plugin.
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using QuavaVex.HoneyIShrunkTheFactory;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds one game's planet and UI and drives it in place of a player. Each instance first tears
/// down what the previous one left in static and scene state, so Hosts can be made one after
/// another in one process. Load must run before Engine, Panel or Status are used, since those read
/// Plugin.Instance.
/// </summary>
public sealed class Host
{
    public const int Iron = 1101, Gear = 1201, Hydrogen = 1120, Deuterium = 1121, Empty = 2206, Full = 2207, Matrix = 6001;
    public const int Assembler = 2303, AssemblerMk2 = 2304, Storage = 2101, Fractionator = 2314, Exchanger = 2209, Lab = 2901;
    public const int GearRecipe = 1, MatrixRecipe = 2, BeltId = 1;
    public readonly PlanetFactory Factory;
    public readonly UIGame Ui;

    /// <summary>
    /// Registers the protos once, when the type loads; ProtoSet.Add stores by ID, so adding the
    /// same ID again replaces the entry. Worked example: GearRecipe's TimeSpend of 60 becomes a
    /// timeSpend of 600000 progress. At speedOverride 10000 and full power, an assembler adds 10000
    /// progress a tick, so one gear takes 60 ticks, about 60 a minute at 1x.
    /// </summary>
    static Host()
    {
        // Energies are per tick: 4500 a tick shows as 4500 * 60 / 1000 = 270 kW in Program's
        // output. Upgrades links the Mk.I assembler to the Mk.II.
        LDB.items.Add(new ItemProto { ID = Assembler, Name = "Assembler", type = BuildingType.Assembler, recipeType = ERecipeType.Assemble, workEnergyPerTick = 4500, idleEnergyPerTick = 200, Upgrades = new[] { AssemblerMk2 } });
        LDB.items.Add(new ItemProto { ID = AssemblerMk2, Name = "Assembler Mk.II", type = BuildingType.Assembler, recipeType = ERecipeType.Assemble, workEnergyPerTick = 7500, idleEnergyPerTick = 250 });
        LDB.items.Add(new ItemProto { ID = Lab, Name = "Lab", type = BuildingType.Lab, workEnergyPerTick = 8000, idleEnergyPerTick = 200 });
        // With produceProb 0.05, about one converted hydrogen in twenty becomes deuterium. The
        // buffer sizes come from ItemProto's defaults.
        LDB.items.Add(new ItemProto { ID = Fractionator, Name = "Fractionator", type = BuildingType.Fractionate, workEnergyPerTick = 12000, idleEnergyPerTick = 300, fluidId = Hydrogen, productId = Deuterium, produceProb = 0.05f });
        // A full accumulator needs maxPoolEnergy, so at the base 45000 a tick one empty item is
        // charged every 10 ticks.
        LDB.items.Add(new ItemProto { ID = Exchanger, Name = "Energy Exchanger", type = BuildingType.PowerExchanger, emptyId = Empty, fullId = Full, exchangeEnergyPerTick = 45000, maxPoolEnergy = 450000 });
        LDB.items.Add(new ItemProto { ID = Storage, Name = "Storage", type = BuildingType.Storage });
        LDB.recipes.Add(new RecipeProto { ID = GearRecipe, Name = "Gear", Type = ERecipeType.Assemble, Items = new[] { Iron }, ItemCounts = new[] { 1 }, Results = new[] { Gear }, ResultCounts = new[] { 1 }, TimeSpend = 60 });
        // A Research-type recipe. A lab given it through Build still runs it in assemble mode,
        // because SetRecipe clears researchMode.
        LDB.recipes.Add(new RecipeProto { ID = MatrixRecipe, Name = "Matrix", Type = ERecipeType.Research, Items = new[] { Iron, Gear }, ItemCounts = new[] { 1, 1 }, Results = new[] { Matrix }, ResultCounts = new[] { 1 }, TimeSpend = 180 });
    }

    /// <summary>A new game: the previous one's plugins and objects go, DSPModSave and the plugin load.</summary>
    public Host()
    {
        // Old plugin components are destroyed before PluginInfos is cleared, so none keeps
        // running. The clearing matters because Chainloader.Load skips any GUID that is already
        // registered.
        foreach (var info in Chainloader.PluginInfos.Values) if (info.Instance != null) Object.Destroy(info.Instance);
        Chainloader.PluginInfos.Clear();
        // The old UI root and GameMain go, so that UIRoot.instance and GameMain.instance end up
        // pointing at the objects built below.
        if (UIRoot.instance != null) Object.Destroy(UIRoot.instance.gameObject);
        if (GameMain.instance != null) Object.Destroy(GameMain.instance.gameObject);
        // Screen size, pointer and the picker flag are reset, so each game starts from the same
        // input state.
        Screen.width = 1920; Screen.height = 1080;
        Input.mousePosition = new Vector3(0f, 0f, 0f);
        UIRecipePicker.isOpened = false;
        Factory = new PlanetFactory(1);
        GameMain.data = new GameData();
        // Planet 1 is registered in the galaxy, so GalaxyData.PlanetById(1) finds this Factory.
        GameMain.data.galaxy.planets.Add(new PlanetData { id = 1, factory = Factory });
        // The component's Awake sets GameMain.instance, and its Update clears the VFInput flags
        // each frame.
        new GameObject("Game Main", typeof(GameMain));
        Ui = UIRoot.Build().uiGame;
    }

    /// <summary>
    /// Chainloader.Load skips a type when a hard dependency is not yet registered or an
    /// incompatible GUID is. The order here therefore decides what loads: the types in before come
    /// first, then DSPModSave, then the plugin. Returns this so calls can be chained.
    /// </summary>
    public Host Load(params System.Type[] before)
    {
        foreach (var type in before) Chainloader.Load(type);
        Chainloader.Load(typeof(crecheng.DSPModSave.DSPModSave));
        Chainloader.Load(typeof(Plugin));
        return this;
    }

    public static Host Start() { return new Host().Load(); }

    /// <summary>
    /// Read through Plugin.Instance, so it is valid only after Load.
    /// </summary>
    internal BatchEngine Engine { get { return Plugin.Instance.Engine; } }
    public int Build(int proto, int recipe = 0) { return Factory.Build(proto, recipe); }
    /// <summary>
    /// Returns a ref, so callers change the pool slot itself; changes to a copy of the struct would
    /// be lost.
    /// </summary>
    public ref EntityData Entity(int id) { return ref Factory.entityPool[id]; }
    /// <summary>
    /// An entity without this kind of machine has id 0, which gives slot 0. The cursors start at 1,
    /// so that slot is never a built machine.
    /// </summary>
    public ref AssemblerComponent AssemblerOf(int id) { return ref Factory.factorySystem.assemblerPool[Entity(id).assemblerId]; }
    public ref LabComponent LabOf(int id) { return ref Factory.factorySystem.labPool[Entity(id).labId]; }
    public ref FractionatorComponent FractionatorOf(int id) { return ref Factory.factorySystem.fractionatorPool[Entity(id).fractionatorId]; }
    public ref PowerExchangerComponent ExchangerOf(int id) { return ref Factory.powerSystem.excPool[Entity(id).powerExcId]; }
    /// <summary>
    /// requiredEnergy is per tick and is set by SetPCState in each GameTick, so it reflects the
    /// last tick that ran.
    /// </summary>
    public long PowerOf(int pcId) { return Factory.powerSystem.consumerPool[pcId].requiredEnergy; }

    /// <summary>Opens the machine's window, as a click on the building does.</summary>
    public void Open(int entity)
    {
        var e = Entity(entity);
        // Only the first non-zero machine id is used. A building with none, such as Storage, opens
        // no window.
        if (e.assemblerId > 0) Ui.assemblerWindow.Open(Factory, e.assemblerId);
        else if (e.labId > 0) Ui.labWindow.Open(Factory, e.labId);
        else if (e.fractionatorId > 0) Ui.fractionatorWindow.Open(Factory, e.fractionatorId);
        else if (e.powerExcId > 0) Ui.exchangerWindow.Open(Factory, e.powerExcId);
    }

    /// <summary>
    /// Close only clears each window's active flag.
    /// </summary>
    public void CloseWindows() { Ui.assemblerWindow.Close(); Ui.labWindow.Close(); Ui.fractionatorWindow.Close(); Ui.exchangerWindow.Close(); }

    /// <summary>One of the panel's parts, by its field name in FactoryPanel.</summary>
    public T Panel<T>(string field) { return Traverse.Create(Plugin.Instance.Panel).Field(field).GetValue<T>(); }
    /// <summary>
    /// Inactive buttons are searched too. First throws when no button has that name.
    /// </summary>
    public Button PanelButton(string name) { return Panel<GameObject>("root").transform.GetComponentsInChildren<Button>(true).First(b => b.name == name); }
    public string Status { get { return Panel<Text>("status").text; } }

    /// <summary>Types an amount into the panel beside the open window, presses Apply; the status it shows.</summary>
    public string Apply(string amount)
    {
        // A frame runs before the amount is typed, so behaviours get an Update with the window
        // that Open just made active.
        Frames.Step();
        Panel<InputField>("amount").text = amount;
        PanelButton("Apply").Click();
        return Status;
    }

    public string OpenAndApply(int entity, int amount) { return OpenAndApply(entity, amount.ToString()); }

    public string OpenAndApply(int entity, string amount)
    {
        // All windows are closed first, so only the requested machine's window is active.
        CloseWindows();
        Open(entity);
        return Apply(amount);
    }

    /// <summary>
    /// Game ticks with the sorters and belts around the machines: inputs topped up, outputs
    /// taken away, empty accumulators kept on the exchangers' belt.
    /// </summary>
    public void Tick(int ticks = 1)
    {
        // Before each game tick, inputs are stocked and outputs emptied. A machine's rate is then
        // limited only by its recipe, speed and power.
        var fs = Factory.factorySystem;
        for (int t = 0; t < ticks; t++)
        {
            for (int i = 1; i < fs.assemblerCursor; i++) Serve(fs.assemblerPool[i].recipeExecuteData, fs.assemblerPool[i].needs, fs.assemblerPool[i].served, fs.assemblerPool[i].produced);
            for (int i = 1; i < fs.labCursor; i++) Serve(fs.labPool[i].recipeExecuteData, fs.labPool[i].needs, fs.labPool[i].served, fs.labPool[i].produced);
            for (int i = 1; i < fs.fractionatorCursor; i++)
            {
                ref var f = ref fs.fractionatorPool[i];
                // Adds stacks of 4 while another one fits. From 0 with fluidInputMax 40, it adds
                // ten stacks, reaching 40 items and a cargo count of 10. At 38 nothing is added,
                // since 42 would pass the max.
                for (; f.fluidInputCount + 4 <= f.fluidInputMax; f.fluidInputCargoCount += 1f) f.fluidInputCount += 4;
                // Emptying both outputs keeps isWorking true; a full buffer would stop the
                // fractionator.
                f.productOutputCount = f.fluidOutputCount = f.fluidOutputInc = 0;
            }
            var power = Factory.powerSystem;
            // Full accumulators are taken away, so fullCount stays below 20. The loop below keeps
            // at least three stacks of four empties on the belt, for the exchanger to pick during
            // PowerSystem.GameTick.
            for (int i = 1; i < power.excCursor; i++) power.excPool[i].fullCount = power.excPool[i].fullInc = 0;
            while (Factory.cargoTraffic.BeltCount(BeltId) < 3) Factory.cargoTraffic.PutOnBelt(BeltId, Empty, 4, 0);
            Factory.GameTick();
        }
    }

    /// <summary>
    /// needs is filled by UpdateNeeds during the previous GameTick. On the first tick after a
    /// recipe is set, every slot is still zero, so nothing is served.
    /// </summary>
    static void Serve(RecipeExecuteData data, int[] needs, int[] served, int[] produced)
    {
        // A machine with no recipe has no data and is skipped.
        if (data == null) return;
        for (int i = 0; i < needs.Length; i++) if (needs[i] != 0) served[i] += 4;
        // Emptying produced means Cycle's cap of ten cycles' output never blocks.
        for (int i = 0; i < produced.Length; i++) produced[i] = 0;
    }

    /// <summary>
    /// A running total in productRegister since the planet was made. Program reads it after exactly
    /// one minute, so there it equals the per-minute rate.
    /// </summary>
    public int Made(int item) { return Factory.productRegister[item]; }
}
