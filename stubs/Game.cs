// Stand-in for the game the plugin runs in (global namespace, as the plugin names its types).
// Only the types and members that the plugin uses, the pieces a host needs to build a planet,
// and the one game tick (PlanetFactory.GameTick). Every machine follows plain 1x rules, enough
// that it really makes, uses and draws something for the plugin to scale; the numbers in
// Cargo's tables and in the host's protos are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum ERecipeType { None, Smelt, Assemble, Research, Fractionate }
public enum BuildingType { None, Storage, Assembler, Lab, Fractionate, PowerExchanger }

public class Proto { public int ID; public string Name; }

/// <summary>An item, and for a building the machine it places with its 1x figures.</summary>
public class ItemProto : Proto
{
    public BuildingType type;
    public int[] Upgrades;
    public ERecipeType recipeType;
    public long workEnergyPerTick, idleEnergyPerTick;
    public int fluidId, productId, fluidInputMax = 40, fluidOutputMax = 20, productOutputMax = 20;
    public float produceProb;
    public int emptyId, fullId;
    public long exchangeEnergyPerTick, maxPoolEnergy;
}

/// <summary>timeSpend is in ticks; a cycle takes timeSpend * 10000 progress.</summary>
public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public int TimeSpend;
}

public class ProtoSet<T> where T : Proto
{
    readonly Dictionary<int, T> protos = new Dictionary<int, T>();
    public T Select(int id) { T proto; return protos.TryGetValue(id, out proto) ? proto : null; }
    public void Add(T proto) { protos[proto.ID] = proto; }
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
}

/// <summary>Spray tables, indexed by spray level 0 to 10.</summary>
public static class Cargo
{
    public static double[] accTableMilli = Table(0.0, 0.1);
    public static double[] incTableMilli = Table(0.0, 0.025);
    public static double[] powerTableRatio = Table(1.0, 0.1);
    static double[] Table(double start, double step)
    {
        var table = new double[11];
        for (int i = 0; i < table.Length; i++) table[i] = start + step * i;
        return table;
    }
}

public class RecipeExecuteData
{
    public int[] requires, requireCounts, products, productCounts;
    public int timeSpend, extraTimeSpend;
    public bool productive;
    public RecipeExecuteData(int[] requires, int[] requireCounts, int[] products, int[] productCounts, int timeSpend, int extraTimeSpend, bool productive)
    {
        this.requires = requires; this.requireCounts = requireCounts; this.products = products; this.productCounts = productCounts;
        this.timeSpend = timeSpend; this.extraTimeSpend = extraTimeSpend; this.productive = productive;
    }

    internal static RecipeExecuteData From(int recipeId)
    {
        var r = LDB.recipes.Select(recipeId);
        return r == null ? null : new RecipeExecuteData(r.Items, r.ItemCounts, r.Results, r.ResultCounts, r.TimeSpend * 10000, r.TimeSpend * 10000, true);
    }
}

public struct EntityData
{
    public int id, protoId, assemblerId, labId, fractionatorId, powerExcId;
}

public struct PrebuildData
{
    public int id, protoId, recipeId, paramCount;
    public int[] parameters;
}

public class BuildPreview
{
    public int protoId, recipeId;
    public int[] parameters;
}

public struct AnimData
{
    public uint state;
    public float power;
}

public struct PowerConsumerComponent
{
    public int id;
    public long workEnergyPerTick, idleEnergyPerTick, requiredEnergy;

    /// <summary>permillage 1000 is the full work energy.</summary>
    public void SetRequiredEnergy(bool working, int permillage)
    {
        requiredEnergy = working ? workEnergyPerTick * permillage / 1000 : idleEnergyPerTick;
    }
}

/// <summary>The 1x production cycle shared by assemblers and labs.</summary>
static class Production
{
    static int[] Slots(int[] items) { return new int[items == null ? 0 : items.Length]; }

    /// <summary>The recipe's data, with empty input and output slots for it.</summary>
    internal static RecipeExecuteData Load(int recipe, out int[] served, out int[] needs, out int[] produced)
    {
        var data = RecipeExecuteData.From(recipe);
        served = Slots(data?.requires); needs = Slots(data?.requires); produced = Slots(data?.products);
        return data;
    }

    /// <summary>A slot asks for its item while it holds less than target cycles' worth.</summary>
    internal static void Needs(RecipeExecuteData data, int[] served, int[] needs, Func<int, long> target)
    {
        for (int i = 0; i < needs.Length; i++)
            needs[i] = data != null && i < data.requires.Length && served[i] < target(data.requireCounts[i]) ? data.requires[i] : 0;
    }

    /// <summary>
    /// Idle, it takes one cycle's ingredients from served; running, time advances by power times
    /// speed; a finished cycle adds its products to produced and to the register while the output
    /// holds fewer than ten cycles' worth.
    /// </summary>
    internal static uint Cycle(RecipeExecuteData data, float power, int speed, ref bool replicating, ref int time, int[] served, int[] produced, int[] register)
    {
        if (data == null || power < 0.1f) return 0;
        if (!replicating)
        {
            for (int i = 0; i < data.requireCounts.Length; i++) if (served[i] < data.requireCounts[i]) return 0;
            for (int i = 0; i < data.requireCounts.Length; i++) served[i] -= data.requireCounts[i];
            replicating = true;
        }
        if (time < data.timeSpend) time += (int)(power * speed);
        if (time < data.timeSpend) return 1;
        for (int i = 0; i < produced.Length; i++) if (produced[i] + data.productCounts[i] > 10 * data.productCounts[i]) return 0;
        for (int i = 0; i < produced.Length; i++)
        {
            produced[i] += data.productCounts[i];
            lock (register) register[data.products[i]] += data.productCounts[i];
        }
        time = 0;
        replicating = false;
        return 1;
    }
}

public struct AssemblerComponent
{
    public int id, entityId, pcId, recipeId, time, extraTime, speed, speedOverride, extraSpeed;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public bool replicating;
    public int[] served, needs, produced;

    public void SetRecipe(int recipe)
    {
        recipeId = recipe;
        recipeExecuteData = Production.Load(recipe, out served, out needs, out produced);
        replicating = false; time = extraTime = 0;
    }

    /// <summary>Asks for each ingredient while it holds less than the cycles a 3-second buffer needs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        var data = recipeExecuteData;
        long cycles = data == null ? 0 : Math.Max(2L, speedOverride * 180L / data.timeSpend + 1L);
        Production.Needs(data, served, needs, count => cycles * count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool) { pcPool[pcId].SetRequiredEnergy(replicating, 1000); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(float power, int[] productRegister)
    {
        return Production.Cycle(recipeExecuteData, power, speedOverride, ref replicating, ref time, served, produced, productRegister);
    }
}

public struct LabComponent
{
    public int id, entityId, pcId, recipeId, time, extraTime, speed, speedOverride, extraSpeed;
    public RecipeExecuteData recipeExecuteData;
    public bool researchMode, replicating;
    public int[] served, needs, produced;

    public void SetRecipe(int recipe)
    {
        researchMode = false;
        recipeId = recipe;
        recipeExecuteData = Production.Load(recipe, out served, out needs, out produced);
        replicating = false; time = extraTime = 0;
    }

    /// <summary>Research needs no recipe: the lab drops it.</summary>
    public void SetResearch() { SetRecipe(0); researchMode = true; }

    /// <summary>Asks for each ingredient while it holds fewer than 3 per 10000 speed, plus 3.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeedsAssemble()
    {
        long items = 3L * ((speedOverride + 5001L) / 10000L) + 3L;
        Production.Needs(recipeExecuteData, served, needs, count => items);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool) { pcPool[pcId].SetRequiredEnergy(replicating, 1000); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdateAssemble(float power, int[] productRegister)
    {
        return Production.Cycle(recipeExecuteData, power, speedOverride, ref replicating, ref time, served, produced, productRegister);
    }
}

public struct FractionatorComponent
{
    public int id, entityId, pcId, fluidId, productId, incLevel;
    public float produceProb, fluidInputCargoCount;
    public int fluidInputCount, fluidInputInc, fluidInputMax, fluidOutputCount, fluidOutputInc, fluidOutputMax;
    public int productOutputCount, productOutputMax, progress;
    public long productOutputTotal, fluidOutputTotal;
    public uint seed;
    public bool fractionSuccess, isWorking, incUsed;

    /// <summary>
    /// Progress grows by power * 1000/6 per input item held (up to 120) plus 0.75; each 10000
    /// converts one item, into product at produceProb and into fluid output otherwise, within
    /// the buffers. Returns 1 while working.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(PlanetFactory factory, float power, int[] productRegister, int[] consumeRegister)
    {
        isWorking = fluidInputCount > 0 && productOutputCount < productOutputMax && fluidOutputCount < fluidOutputMax;
        if (power < 0.1f || !isWorking) return 0;
        double perCargo = fluidInputCargoCount > 0.0001f ? fluidInputCount / fluidInputCargoCount : 4.0;
        progress = (int)Math.Min(100000L, progress + (long)(power * (1000.0 / 6.0) * Math.Min(fluidInputCount, 120) + 0.75));
        fractionSuccess = false;
        for (; progress >= 10000 && fluidInputCount > 0 && productOutputCount < productOutputMax && fluidOutputCount < fluidOutputMax; progress -= 10000)
        {
            int inc = fluidInputInc / fluidInputCount;
            fluidInputCount--; fluidInputInc -= inc;
            fluidInputCargoCount = (float)Math.Max(0.0, fluidInputCargoCount - 1.0 / perCargo);
            incUsed |= inc > 0;
            seed = seed * 1103515245u + 12345u;
            if ((seed >> 8) / 16777216.0 < produceProb)
            {
                productOutputCount++; productOutputTotal++; fractionSuccess = true;
                lock (productRegister) productRegister[productId]++;
                lock (consumeRegister) consumeRegister[fluidId]++;
            }
            else { fluidOutputCount++; fluidOutputInc += inc; fluidOutputTotal++; }
        }
        if (fluidInputCount == 0) fluidInputCargoCount = 0f;
        return 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        pcPool[pcId].SetRequiredEnergy(isWorking, (int)(1000.0 * Cargo.powerTableRatio[incLevel]));
    }
}

public struct PowerExchangerComponent
{
    public int id, entityId, emptyId, fullId, beltId;
    public short emptyCount, emptyInc, fullCount, fullInc;
    public float targetState, state;
    public long energyPerTick, maxPoolEnergy, currPoolEnergy, currEnergyPerTick, capsCurrentTick;

    /// <summary>energyPerTick, raised by the spray level of the items being charged (or discharged).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long CalculateActualEnergyPerTick(bool isOutput)
    {
        int count = isOutput ? fullCount : emptyCount, inc = isOutput ? fullInc : emptyInc;
        int level = count > 0 ? Math.Max(0, Math.Min(10, inc / count)) : 0;
        return (long)(energyPerTick * (1.0 + Cargo.accTableMilli[level]));
    }

    /// <summary>What a charging exchanger can take this tick: its rate, within the pool's room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long InputCaps()
    {
        bool charging = targetState > 0f && state == 1f && emptyCount > 0 && fullCount < 20;
        capsCurrentTick = charging ? Math.Min(CalculateActualEnergyPerTick(false), maxPoolEnergy - currPoolEnergy) : 0L;
        return capsCurrentTick;
    }

    /// <summary>Takes energy into the pool; a full pool turns one empty item into a full one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long InputUpdate(long remaining, AnimData[] animPool, int[] productRegister, int[] consumeRegister)
    {
        long energy = Math.Max(0L, Math.Min(remaining, capsCurrentTick));
        currPoolEnergy += energy;
        if (currPoolEnergy >= maxPoolEnergy && emptyCount > 0 && fullCount < 20)
        {
            short inc = (short)(emptyInc / emptyCount);
            emptyCount--; emptyInc -= inc; fullCount++; fullInc += inc;
            currPoolEnergy -= maxPoolEnergy;
            lock (productRegister) productRegister[fullId]++;
            lock (consumeRegister) consumeRegister[emptyId]++;
        }
        currEnergyPerTick = energy;
        animPool[entityId].state = energy > 0 ? 1u : 0u;
        animPool[entityId].power = maxPoolEnergy > 0 ? (float)currPoolEnergy / maxPoolEnergy : 0f;
        return energy;
    }

    /// <summary>Takes a stack of the empty item from the belt while fewer than 5 are held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PickItemFromBelt(CargoTraffic cargoTraffic, int beltId)
    {
        if (emptyId <= 0 || emptyCount >= 5) return false;
        if (cargoTraffic.TryPickItemAtRear(beltId, emptyId, null, out byte stack, out byte inc) != emptyId) return false;
        emptyCount += stack; emptyInc += inc;
        return true;
    }

    internal bool Pick(CargoTraffic cargoTraffic) { return PickItemFromBelt(cargoTraffic, beltId); }
}

/// <summary>Belts as queues of stacks; the host puts stacks on, exchangers take from the rear.</summary>
public class CargoTraffic
{
    public PlanetFactory factory;
    readonly Dictionary<int, Queue<(int item, byte stack, byte inc)>> belts = new Dictionary<int, Queue<(int, byte, byte)>>();

    public void PutOnBelt(int beltId, int item, byte stack, byte inc)
    {
        if (!belts.TryGetValue(beltId, out var belt)) belts.Add(beltId, belt = new Queue<(int, byte, byte)>());
        belt.Enqueue((item, stack, inc));
    }

    public int BeltCount(int beltId) { return belts.TryGetValue(beltId, out var belt) ? belt.Count : 0; }

    /// <summary>Takes the rear stack when it is the filter item; returns its item, or 0.</summary>
    public int TryPickItemAtRear(int beltId, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = inc = 0;
        // needs is never read here; only filter decides what is taken. In the game, with no
        // filter, only an item listed in needs is taken.
        if (!belts.TryGetValue(beltId, out var belt) || belt.Count == 0 || (filter > 0 && belt.Peek().item != filter)) return 0;
        var cargo = belt.Dequeue();
        stack = cargo.stack; inc = cargo.inc;
        return cargo.item;
    }
}

public class FactorySystem
{
    public PlanetFactory factory;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[PlanetFactory.Capacity];
    public LabComponent[] labPool = new LabComponent[PlanetFactory.Capacity];
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[PlanetFactory.Capacity];
    public int assemblerCursor = 1, labCursor = 1, fractionatorCursor = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAssemblerComponent(int id) { assemblerPool[id] = default(AssemblerComponent); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveLabComponent(int id) { labPool[id] = default(LabComponent); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFractionatorComponent(int id) { fractionatorPool[id] = default(FractionatorComponent); }
}

/// <summary>
/// The planet's grid: generationPerTick is set by the host. GameTick gives the machines the
/// share of their demand it covers (satisfaction, used on the next tick) and feeds the surplus
/// to charging exchangers.
/// </summary>
public class PowerSystem
{
    public PlanetFactory factory;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[PlanetFactory.Capacity];
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[PlanetFactory.Capacity];
    public int consumerCursor = 1, excCursor = 1;
    /// <summary>
    /// One fixed generation for the whole planet, as if it were a single grid. The game works out
    /// generation each tick from the generators on each power network.
    /// </summary>
    public long generationPerTick = 1000000000L;
    public float satisfaction = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick()
    {
        long demand = 0;
        for (int i = 1; i < consumerCursor; i++) if (consumerPool[i].id == i) demand += consumerPool[i].requiredEnergy;
        satisfaction = demand <= generationPerTick ? 1f : (float)generationPerTick / demand;
        long surplus = Math.Max(0L, generationPerTick - demand);
        for (int i = 1; i < excCursor; i++)
        {
            // Only charging runs here: an exchanger with targetState at or below 0 is skipped, so
            // none ever discharges. In the game, a negative target state turns full items back
            // into power.
            if (excPool[i].id != i || excPool[i].targetState <= 0f) continue;
            excPool[i].Pick(factory.cargoTraffic);
            excPool[i].InputCaps();
            surplus -= excPool[i].InputUpdate(surplus, factory.entityAnimPool, factory.productRegister, factory.consumeRegister);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveExchangerComponent(int id) { excPool[id] = default(PowerExchangerComponent); }
}

public struct BuildingParameters
{
    public BuildingType type;
    public int itemId, recipeId, mode0;
    public int[] parameters;

    /// <summary>The building's kind, proto and recipe; mode0 is 2 for a lab in research, 1 for other labs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory)
    {
        if (!factory.IsEntity(objectId)) return false;
        var e = factory.entityPool[objectId];
        var fs = factory.factorySystem;
        type = LDB.items.Select(e.protoId).type;
        itemId = e.protoId;
        recipeId = e.assemblerId > 0 ? fs.assemblerPool[e.assemblerId].recipeId : e.labId > 0 ? fs.labPool[e.labId].recipeId : 0;
        mode0 = e.labId > 0 ? (fs.labPool[e.labId].researchMode ? 2 : 1) : 0;
        // parameters is always null here, and only the recipe and the lab mode are copied. The
        // game's BuildingParameters also carry the settings of other buildings, such as stations.
        parameters = null;
        return true;
    }

    /// <summary>The blueprint's parameters: recipe, then mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToParamsArray(ref int[] _parameters, ref int _paramCount)
    {
        _parameters = new[] { recipeId, mode0 };
        _paramCount = 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FromParamsArray(int[] _parameters)
    {
        recipeId = _parameters != null && _parameters.Length > 0 ? _parameters[0] : 0;
        mode0 = _parameters != null && _parameters.Length > 1 ? _parameters[1] : 0;
        parameters = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyFromBuildPreview(BuildPreview bp)
    {
        var proto = LDB.items.Select(bp.protoId);
        type = proto == null ? BuildingType.None : proto.type;
        itemId = bp.protoId; recipeId = bp.recipeId; mode0 = 0;
        parameters = null;
    }

    /// <summary>Settings paste onto a building (or a prebuild, as a negative id) of the same proto.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        if (objectId < 0) return -objectId < factory.prebuildCursor && factory.prebuildPool[-objectId].id == -objectId && factory.prebuildPool[-objectId].protoId == itemId;
        return factory.IsEntity(objectId) && factory.entityPool[objectId].protoId == itemId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        if (!CanPasteToFactoryObject(objectId, factory)) return false;
        if (objectId < 0) { factory.prebuildPool[-objectId].recipeId = recipeId; return true; }
        var e = factory.entityPool[objectId];
        if (e.assemblerId > 0 && factory.factorySystem.assemblerPool[e.assemblerId].recipeId != recipeId)
            factory.factorySystem.assemblerPool[e.assemblerId].SetRecipe(recipeId);
        if (e.labId > 0 && mode0 != 2 && factory.factorySystem.labPool[e.labId].recipeId != recipeId)
            factory.factorySystem.labPool[e.labId].SetRecipe(recipeId);
        return true;
    }

    /// <summary>The stand-in's buildings keep no parameters of their own beyond the prebuild's recipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int[] parameters, PlanetFactory factory) { }
}

public class PlanetFactory
{
    /// <summary>
    /// The pools here stay at this size and never grow, so the 256th entity, or the 256th machine
    /// of one kind, runs past its array. The game enlarges its pools as buildings are added.
    /// </summary>
    internal const int Capacity = 256;
    public int planetId;
    public EntityData[] entityPool = new EntityData[Capacity];
    public PrebuildData[] prebuildPool = new PrebuildData[Capacity];
    public AnimData[] entityAnimPool = new AnimData[Capacity];
    public int entityCursor = 1, prebuildCursor = 1;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    /// <summary>Production and consumption statistics per item id.</summary>
    public int[] productRegister = new int[12000], consumeRegister = new int[12000];

    public PlanetFactory(int planetId)
    {
        this.planetId = planetId;
        factorySystem = new FactorySystem { factory = this };
        powerSystem = new PowerSystem { factory = this };
        cargoTraffic = new CargoTraffic { factory = this };
    }

    internal bool IsEntity(int id) { return id > 0 && id < entityCursor && entityPool[id].id == id; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick() { }

    /// <summary>One game tick, the way the game runs it.</summary>
    public void GameTick()
    {
        BeforeGameTick();
        var fs = factorySystem;
        var pc = powerSystem.consumerPool;
        float power = powerSystem.satisfaction;
        for (int i = 1; i < fs.assemblerCursor; i++)
        {
            if (fs.assemblerPool[i].id != i) continue;
            fs.assemblerPool[i].UpdateNeeds();
            fs.assemblerPool[i].SetPCState(pc);
            fs.assemblerPool[i].InternalUpdate(power, productRegister);
        }
        for (int i = 1; i < fs.labCursor; i++)
        {
            if (fs.labPool[i].id != i) continue;
            // A lab in research mode does no work here: it neither asks for nor uses items, and
            // only draws idle power. In the game, research consumes matrices.
            if (!fs.labPool[i].researchMode) fs.labPool[i].UpdateNeedsAssemble();
            fs.labPool[i].SetPCState(pc);
            if (!fs.labPool[i].researchMode) fs.labPool[i].InternalUpdateAssemble(power, productRegister);
        }
        for (int i = 1; i < fs.fractionatorCursor; i++)
        {
            if (fs.fractionatorPool[i].id != i) continue;
            fs.fractionatorPool[i].SetPCState(pc);
            fs.fractionatorPool[i].InternalUpdate(this, power, productRegister, consumeRegister);
        }
        powerSystem.GameTick();
    }

    int Consumer(ItemProto proto)
    {
        int id = powerSystem.consumerCursor++;
        powerSystem.consumerPool[id] = new PowerConsumerComponent { id = id, workEnergyPerTick = proto.workEnergyPerTick, idleEnergyPerTick = proto.idleEnergyPerTick };
        return id;
    }

    /// <summary>Adds the entity and the machine its proto places; the recipe comes from the prebuild.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = entityCursor++;
        entity.id = id;
        var proto = LDB.items.Select(entity.protoId);
        int recipe = prebuildId > 0 ? prebuildPool[prebuildId].recipeId : 0;
        var fs = factorySystem;
        switch (proto.type)
        {
            case BuildingType.Assembler:
                entity.assemblerId = fs.assemblerCursor++;
                fs.assemblerPool[entity.assemblerId] = new AssemblerComponent { id = entity.assemblerId, entityId = id, pcId = Consumer(proto), recipeType = proto.recipeType, speed = 10000, speedOverride = 10000 };
                fs.assemblerPool[entity.assemblerId].SetRecipe(recipe);
                break;
            case BuildingType.Lab:
                entity.labId = fs.labCursor++;
                fs.labPool[entity.labId] = new LabComponent { id = entity.labId, entityId = id, pcId = Consumer(proto), speed = 10000, speedOverride = 10000 };
                if (recipe > 0) fs.labPool[entity.labId].SetRecipe(recipe); else fs.labPool[entity.labId].SetResearch();
                break;
            case BuildingType.Fractionate:
                entity.fractionatorId = fs.fractionatorCursor++;
                fs.fractionatorPool[entity.fractionatorId] = new FractionatorComponent
                {
                    id = entity.fractionatorId, entityId = id, pcId = Consumer(proto), fluidId = proto.fluidId, productId = proto.productId,
                    produceProb = proto.produceProb, fluidInputMax = proto.fluidInputMax, fluidOutputMax = proto.fluidOutputMax,
                    productOutputMax = proto.productOutputMax, seed = (uint)id
                };
                break;
            case BuildingType.PowerExchanger:
                entity.powerExcId = powerSystem.excCursor++;
                powerSystem.excPool[entity.powerExcId] = new PowerExchangerComponent
                {
                    id = entity.powerExcId, entityId = id, emptyId = proto.emptyId, fullId = proto.fullId,
                    energyPerTick = proto.exchangeEnergyPerTick, maxPoolEnergy = proto.maxPoolEnergy
                };
                break;
        }
        entityPool[id] = entity;
        return id;
    }

    /// <summary>Places a prebuild from a preview; its parameters are kept as the preview has them.</summary>
    public int AddPrebuild(BuildPreview preview)
    {
        int id = prebuildCursor++;
        int[] parameters = preview.parameters == null ? null : (int[])preview.parameters.Clone();
        prebuildPool[id] = new PrebuildData { id = id, protoId = preview.protoId, recipeId = preview.recipeId, parameters = parameters, paramCount = parameters == null ? 0 : parameters.Length };
        return id;
    }

    /// <summary>Finishes a prebuild: the entity and its machine, then the prebuild's parameters.</summary>
    public int BuildFinally(int prebuildId)
    {
        var prebuild = prebuildPool[prebuildId];
        int id = AddEntityDataWithComponents(new EntityData { protoId = prebuild.protoId }, prebuildId);
        BuildingParameters.ApplyPrebuildParametersToEntity(id, prebuild.parameters, this);
        prebuildPool[prebuildId] = default(PrebuildData);
        return id;
    }

    /// <summary>A building that stands on the planet already, as a host loads its starting planet.</summary>
    public int Build(int protoId, int recipeId = 0)
    {
        int id = AddEntityDataWithComponents(new EntityData { protoId = protoId }, 0);
        if (recipeId > 0 && entityPool[id].assemblerId > 0) factorySystem.assemblerPool[entityPool[id].assemblerId].SetRecipe(recipeId);
        if (recipeId > 0 && entityPool[id].labId > 0) factorySystem.labPool[entityPool[id].labId].SetRecipe(recipeId);
        return id;
    }

    /// <summary>
    /// Only the machine slot and the entity are cleared. The power consumer stays in consumerPool
    /// and still counts in demand, and no id is recycled. The game frees the consumer too and
    /// reuses freed ids.
    /// </summary>
    public void RemoveEntityWithComponents(int id)
    {
        var e = entityPool[id];
        if (e.assemblerId > 0) factorySystem.RemoveAssemblerComponent(e.assemblerId);
        if (e.labId > 0) factorySystem.RemoveLabComponent(e.labId);
        if (e.fractionatorId > 0) factorySystem.RemoveFractionatorComponent(e.fractionatorId);
        if (e.powerExcId > 0) powerSystem.RemoveExchangerComponent(e.powerExcId);
        entityPool[id] = default(EntityData);
    }
}

public class PlanetData { public int id; public PlanetFactory factory; }

public class GalaxyData
{
    public List<PlanetData> planets = new List<PlanetData>();
    public PlanetData PlanetById(int id) { return planets.Find(p => p.id == id); }
}

public class GameData
{
    public GalaxyData galaxy = new GalaxyData();
}

/// <summary>The game's own behaviour: each frame it works out the input flags.</summary>
public class GameMain : MonoBehaviour
{
    public static GameData data;
    public static GameMain instance;
    public bool isMenuDemo;
    void Awake() { instance = this; }
    void Update() { VFInput.UpdateGameStates(); }
}

public static class VFInput
{
    public static bool onGUI, onGUIOperate, inScrollView, inputing;

    /// <summary>The stand-in has no pointer over the game's own UI: every flag starts clear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates() { onGUI = onGUIOperate = inScrollView = inputing = false; }
}

public static class UIRecipePicker { public static bool isOpened; }

/// <summary>A machine window: active while open, drawn at windowTrans.</summary>
public class UIWindow : MonoBehaviour
{
    public bool active;
    public RectTransform windowTrans;
    public RectTransform rectTransform { get { return transform as RectTransform; } }
    public void Close() { active = false; }
}

public class UIButton : MonoBehaviour { public Button button; }

public class UIAssemblerWindow : UIWindow
{
    public PlanetFactory factory;
    public int assemblerId;
    public UIButton copyButton;
    public void Open(PlanetFactory factory, int assemblerId) { this.factory = factory; this.assemblerId = assemblerId; active = true; }
}

public class UILabWindow : UIWindow
{
    PlanetFactory factory;
    public int labId;
    public void Open(PlanetFactory factory, int labId) { this.factory = factory; this.labId = labId; active = true; }
}

public class UIFractionatorWindow : UIWindow
{
    public PlanetFactory factory;
    public int fractionatorId;
    public void Open(PlanetFactory factory, int fractionatorId) { this.factory = factory; this.fractionatorId = fractionatorId; active = true; }
}

/// <summary>Each frame while open, it shows the exchanger's rate (rateText).</summary>
public class UIPowerExchangerWindow : UIWindow
{
    public PlanetFactory factory;
    public PowerSystem powerSystem;
    public int exchangerId;
    public string rateText = "";
    public void Open(PlanetFactory factory, int exchangerId) { this.factory = factory; powerSystem = factory.powerSystem; this.exchangerId = exchangerId; active = true; }
    void Update() { if (active) _OnUpdate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void _OnUpdate()
    {
        var machine = powerSystem.excPool[exchangerId];
        rateText = (machine.CalculateActualEnergyPerTick(machine.targetState < 0f) * 60L / 1000L) + " kW";
    }
}

public class UIStationWindow : MonoBehaviour { }
public class UIComboBox : MonoBehaviour { public RectTransform m_DropDownList; public Scrollbar m_Scrollbar; }
public class UIControlPanelFilterPanel : MonoBehaviour { public UIComboBox sortFilterBox; }
public class UIControlPanelWindow : MonoBehaviour { public Font FONT_SAIRASB; public UIControlPanelFilterPanel filterPanel; }

public class UIGame : MonoBehaviour
{
    public UIAssemblerWindow assemblerWindow;
    public UILabWindow labWindow;
    public UIFractionatorWindow fractionatorWindow;
    public UIPowerExchangerWindow exchangerWindow;
    public UIStationWindow stationWindow;
    public UIControlPanelWindow controlPanelWindow;
}

/// <summary>The game's UI: Build makes its canvas, the machine windows and the widgets the plugin copies.</summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    static T Node<T>(string name, Transform parent, float x, float y, float width, float height, params Type[] parts) where T : Component
    {
        var types = new List<Type> { typeof(RectTransform), typeof(Image) };
        types.AddRange(parts);
        var go = new GameObject(name, types.ToArray());
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return go.GetComponent<T>();
    }

    static T Window<T>(string name, Transform parent, float x) where T : UIWindow
    {
        var window = Node<T>(name, parent, x, 0f, 600f, 500f, typeof(T));
        window.windowTrans = window.rectTransform;
        Node<Image>("Background", window.transform, 0f, 0f, 600f, 500f);
        return window;
    }

    public static UIRoot Build()
    {
        var canvas = new GameObject("UI Root", typeof(RectTransform), typeof(Canvas), typeof(UIRoot), typeof(UIGame));
        instance = canvas.GetComponent<UIRoot>();
        var game = instance.uiGame = canvas.GetComponent<UIGame>();
        var root = canvas.transform;
        game.assemblerWindow = Window<UIAssemblerWindow>("Assembler Window", root, -300f);
        game.assemblerWindow.copyButton = Node<UIButton>("Copy", game.assemblerWindow.transform, 0f, -200f, 80f, 24f, typeof(Button), typeof(UIButton));
        game.assemblerWindow.copyButton.button = game.assemblerWindow.copyButton.GetComponent<Button>();
        game.labWindow = Window<UILabWindow>("Lab Window", root, -300f);
        game.fractionatorWindow = Window<UIFractionatorWindow>("Fractionator Window", root, -300f);
        game.exchangerWindow = Window<UIPowerExchangerWindow>("Exchanger Window", root, -300f);
        game.stationWindow = Node<UIStationWindow>("Station Window", root, 0f, 0f, 600f, 500f, typeof(UIStationWindow));
        var slider = Node<Slider>("Max Charge Slider", game.stationWindow.transform, 0f, 0f, 200f, 20f, typeof(Slider));
        slider.handleRect = Node<RectTransform>("Handle", slider.transform, 0f, 0f, 10f, 20f);
        game.stationWindow.gameObject.SetActive(false);
        game.controlPanelWindow = Node<UIControlPanelWindow>("Control Panel Window", root, 0f, 0f, 600f, 500f, typeof(UIControlPanelWindow), typeof(UIControlPanelFilterPanel));
        game.controlPanelWindow.FONT_SAIRASB = new Font { name = "SAIRASB" };
        game.controlPanelWindow.filterPanel = game.controlPanelWindow.GetComponent<UIControlPanelFilterPanel>();
        var combo = game.controlPanelWindow.filterPanel.sortFilterBox = Node<UIComboBox>("Sort Filter", game.controlPanelWindow.transform, 0f, 0f, 200f, 30f, typeof(UIComboBox));
        combo.m_DropDownList = Node<RectTransform>("Drop Down List", combo.transform, 0f, -100f, 200f, 180f);
        combo.m_Scrollbar = Node<Scrollbar>("Scrollbar", combo.m_DropDownList, 95f, 0f, 8f, 180f, typeof(Scrollbar));
        Node<Image>("Down Arrow", combo.transform, 90f, 0f, 12f, 12f);
        game.controlPanelWindow.gameObject.SetActive(false);
        return instance;
    }
}
