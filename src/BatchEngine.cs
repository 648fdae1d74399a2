/*
 * Keeps a per-machine batch multiplier for assemblers, labs, fractionators and power exchangers,
 * keyed by planet and entity, and pushes it into the live game components. Get creates a record,
 * Request clamps and stores the requested count, and Sync applies it: fractionators get enlarged
 * buffer capacities, exchangers are bound for ExchangerBindings, and crafting machines have their
 * recipe data swapped for a copy registered in a weak table. Multiplier and Owner map such a copy
 * back to its record. Export and Import move all records through a versioned binary block, and
 * Import validates every record before replacing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    /// <summary>
    /// One record per machine. Requested is what the player asked for and Active is what is
    /// currently applied; for crafting machines the two can differ until the machine is idle.
    /// </summary>
    internal sealed class BatchState
    {
        /// <summary>
        /// BaseInput, BaseFluid and BaseProduct hold the unscaled fractionator capacities that Sync
        /// multiplies, each floored at 1 when captured.
        /// </summary>
        internal int Planet, Entity, Proto, Recipe; internal bool Lab, Bound, Fractionator, Exchanger, DoubleBaseBuffer; internal int BaseInput, BaseFluid, BaseProduct;
        /// <summary>
        /// Original is the recipe data the game assigned; Scaled is the copy handed back to the
        /// machine, and both are compared by reference to notice when the game swaps in new data.
        /// </summary>
        internal RecipeExecuteData Original, Scaled; internal int Requested = 1, Active = 1;
        internal int[] OutputBefore;
    }

    internal sealed class BatchEngine
    {
        /// <summary>
        /// Maps each copy made by UpdateData back to its record. Keys are weak, so discarded copies
        /// drop out, and Clear replaces the table so that copies made before it report a multiplier
        /// of 1.
        /// </summary>
        private static ConditionalWeakTable<RecipeExecuteData, BatchState> owners = new ConditionalWeakTable<RecipeExecuteData, BatchState>();
        internal readonly Dictionary<long, BatchState> States = new Dictionary<long, BatchState>();
        /// <summary>
        /// The same records as States, grouped by planet so SyncFactory touches only one planet.
        /// Track and Remove keep both collections in step.
        /// </summary>
        private readonly Dictionary<int, List<BatchState>> planets = new Dictionary<int, List<BatchState>>();

        private void Track(BatchState state)
        {
            // Dictionary.Add throws on a duplicate key, so callers must know the key is new: Get
            // checks first and Import rejects duplicates.
            States.Add(Key(state.Planet, state.Entity), state);
            List<BatchState> list;
            if (!planets.TryGetValue(state.Planet, out list)) planets.Add(state.Planet, list = new List<BatchState>());
            list.Add(state);
        }

        /// <summary>
        /// Packs the planet into the high 32 bits and the entity into the low 32. For example,
        /// planet 3 and entity 5 give 0x0000000300000005. The uint cast stops a negative entity
        /// from sign-extending over the planet bits.
        /// </summary>
        internal static long Key(int planet, int entity) { return ((long)planet << 32) | (uint)entity; }
        internal static int Multiplier(RecipeExecuteData data)
        {
            BatchState state;
            return data != null && owners.TryGetValue(data, out state) ? state.Active : 1;
        }

        internal static BatchState Owner(RecipeExecuteData data)
        {
            BatchState state;
            return data != null && owners.TryGetValue(data, out state) ? state : null;
        }

        /// <summary>
        /// Returns the existing record or creates and tracks one. Fractionators and exchangers get
        /// Recipe 0; other machines read the recipe from the lab or assembler pool chosen by the
        /// lab flag.
        /// </summary>
        internal BatchState Get(PlanetFactory factory, int entity, bool lab)
        {
            long key = Key(factory.planetId, entity);
            BatchState state;
            if (States.TryGetValue(key, out state)) return state;
            EntityData data = factory.entityPool[entity];
            state = new BatchState { Planet = factory.planetId, Entity = entity, Proto = data.protoId, Lab = lab, Fractionator = data.fractionatorId > 0, Exchanger = data.powerExcId > 0, Recipe = data.fractionatorId > 0 || data.powerExcId > 0 ? 0 : (lab ? factory.factorySystem.labPool[data.labId].recipeId : factory.factorySystem.assemblerPool[data.assemblerId].recipeId) }; Track(state);
            if (state.Fractionator)
            {
                var f = factory.factorySystem.fractionatorPool[data.fractionatorId];
                state.BaseInput = Math.Max(1, f.fluidInputMax);
                state.BaseFluid = Math.Max(1, f.fluidOutputMax);
                state.BaseProduct = Math.Max(1, f.productOutputMax);
            }
            return state;
        }

        /// <summary>
        /// The first Sync refreshes Proto and Original from the live machine. Make then runs only
        /// as a check: it throws when a product count times count is negative or above 1,000,000,
        /// so an oversized request fails before Requested changes. The second Sync applies the new
        /// count.
        /// </summary>
        internal void Request(PlanetFactory factory, int entity, bool lab, int count, bool explicitOne = true)
        {
            var state = Get(factory, entity, lab); Sync(state, factory);
            count = BatchMath.Clamp(count);
            if (state.Original != null) Make(state.Original, count);
            state.Requested = count;
            // The flag survives only for an explicit count of 1, and Sync then doubles a
            // fractionator's input buffer.
            state.DoubleBaseBuffer = count == 1 && explicitOne;
            Sync(state, factory);
        }

        internal void Remove(int planet, int entity)
        {
            BatchState state;
            if (!States.TryGetValue(Key(planet, entity), out state)) return;
            // Missing keys are ignored; otherwise the record leaves both collections.
            States.Remove(Key(planet, entity)); planets[planet].Remove(state);
        }

        internal BatchState FractionState(int planet, int entity)
        {
            BatchState state;
            return States.TryGetValue(Key(planet, entity), out state) && state.Fractionator ? state : null;
        }

        internal void Clear()
        {
            // Bindings are dropped together with the records, so nothing keeps pointing at
            // discarded states.
            States.Clear(); planets.Clear(); owners = new ConditionalWeakTable<RecipeExecuteData, BatchState>();
            FractionPowerBindings.Clear();
            ExchangerBindings.Clear();
        }

        internal void SyncFactory(PlanetFactory factory)
        {
            List<BatchState> list;
            if (factory == null || !planets.TryGetValue(factory.planetId, out list)) return;
            foreach (var state in list) Sync(state, factory);
        }

        /// <summary>
        /// States on planets whose factory is not loaded are skipped and stay untouched until a
        /// later call.
        /// </summary>
        internal void SyncAll(GameData data)
        {
            if (data == null || States.Count == 0) return;
            foreach (var state in States.Values)
            {
                var planet = data.galaxy.PlanetById(state.Planet);
                if (planet != null && planet.factory != null) Sync(state, planet.factory);
            }
        }

        /// <summary>
        /// Scale validates the product counts against n and throws on overflow. A new
        /// RecipeExecuteData is always built, so the result is a reference distinct from source,
        /// which the ReferenceEquals checks in UpdateData depend on.
        /// </summary>
        internal static RecipeExecuteData Make(RecipeExecuteData source, int n)
        {
            BatchMath.Scale(source.productCounts, n);
            return new RecipeExecuteData(source.requires, source.requireCounts, source.products,
                source.productCounts, source.timeSpend, source.extraTimeSpend, source.productive);
        }

        /// <summary>
        /// True when either item lists the other in its Upgrades array, so an in-place building
        /// upgrade keeps its batch record.
        /// </summary>
        private static bool UpgradeRelated(int before, int after)
        {
            var oldProto = LDB.items.Select(before); var newProto = LDB.items.Select(after);
            if (oldProto == null || newProto == null) return false;
            return (oldProto.Upgrades != null && Array.IndexOf(oldProto.Upgrades, after) >= 0) ||
                (newProto.Upgrades != null && Array.IndexOf(newProto.Upgrades, before) >= 0);
        }

        internal void Sync(BatchState state, PlanetFactory factory)
        {
            // Stale records are ignored: an entity outside the pool, or a slot now holding another
            // id, is left alone.
            if (state.Entity <= 0 || state.Entity >= factory.entityPool.Length) return;
            EntityData data = factory.entityPool[state.Entity];
            if (data.id != state.Entity) return;
            // A changed prototype is adopted only for an assembler or lab that is still the same
            // kind and is an upgrade of the old one. Fractionators and exchangers never carry
            // over, and any other change returns without touching the machine.
            if (data.protoId != state.Proto)
            {
                int kind = BlueprintSettings.Kind(factory, state.Entity);
                if (state.Fractionator || state.Exchanger || kind != (state.Lab ? 2 : 1) || !UpgradeRelated(state.Proto, data.protoId)) return;
                state.Proto = data.protoId;
            }
            var fs = factory.factorySystem;

            if (state.Exchanger)
            {
                var powerSystem = factory.powerSystem;
                int id = data.powerExcId;
                if (powerSystem == null || powerSystem.excPool == null || id <= 0 || id >= powerSystem.excPool.Length ||
                    powerSystem.excPool[id].entityId != state.Entity) return;
                // Exchangers apply Requested at once; there is no idle check as there is for
                // recipes.
                state.Active = state.Requested;
                ExchangerBindings.Bind(powerSystem.excPool, id, state);
                return;
            }

            if (state.Fractionator)
            {
                int id = data.fractionatorId; if (id <= 0 || id >= fs.fractionatorPool.Length) return;
                var machine = fs.fractionatorPool[id];
                // Base capacities are refilled from the machine if they are zero, so the
                // multiplier always scales unscaled values rather than earlier results.
                if (state.BaseInput <= 0)
                {
                    state.BaseInput = Math.Max(1, machine.fluidInputMax);
                    state.BaseFluid = Math.Max(1, machine.fluidOutputMax);
                    state.BaseProduct = Math.Max(1, machine.productOutputMax);
                }
                state.Active = state.Requested;
                // With DoubleBaseBuffer at multiplier 1, the input buffer uses factor 2 while the
                // outputs stay at base.
                fs.fractionatorPool[id].fluidInputMax = Capacity(state.BaseInput, state.DoubleBaseBuffer && state.Active == 1 ? 2 : state.Active);
                fs.fractionatorPool[id].fluidOutputMax = Capacity(state.BaseFluid, state.Active);
                fs.fractionatorPool[id].productOutputMax = Capacity(state.BaseProduct, state.Active);
                if (factory.powerSystem != null)
                    FractionPowerBindings.Bind(factory.powerSystem.consumerPool, machine.pcId, state);
                return;
            }

            if (state.Lab)
            {
                int id = data.labId; if (id <= 0 || id >= fs.labPool.Length) return;
                var lab = fs.labPool[id];
                // Research-mode labs are unbound entirely. Bound is set to false, so the next
                // crafting-mode Sync treats the lab's current data as the new original.
                if (lab.researchMode) { state.Bound = false; state.Scaled = null; state.Original = null; state.Recipe = 0; return; }
                UpdateData(state, ref lab.recipeExecuteData, lab.recipeId, lab.replicating, lab.time, lab.extraTime);
                // The lab is held in a local copy, so the replaced reference is written back into
                // the pool slot.
                fs.labPool[id].recipeExecuteData = lab.recipeExecuteData;
            }
            else
            {
                int id = data.assemblerId; if (id <= 0 || id >= fs.assemblerPool.Length) return;
                var asm = fs.assemblerPool[id];
                UpdateData(state, ref asm.recipeExecuteData, asm.recipeId, asm.replicating, asm.time, asm.extraTime);
                fs.assemblerPool[id].recipeExecuteData = asm.recipeExecuteData;
            }
        }

        /// <summary>
        /// Returns the original for n of 1; otherwise it returns original times n, capped at 500000
        /// but never below the original. For example, 20 × 30 gives 600, and 20000 × 50 gives
        /// 1,000,000, which is capped to 500000.
        /// </summary>
        private static int Capacity(int original, int n)
        {
            return n == 1 ? original : Math.Max(original, (int)Math.Min(500000L, (long)original * n));
        }

        /// <summary>
        /// With no data or no recipe, the record is marked bound with nothing scaled and Active is
        /// reset to Requested. When the data the game holds is neither Original nor Scaled, it is
        /// adopted as the new Original. Active jumps to Requested at once only when the recipe
        /// changed; otherwise it waits for SafeToResize. A new copy is made and registered whenever
        /// Scaled was cleared.
        /// </summary>
        private static void UpdateData(BatchState state, ref RecipeExecuteData data, int recipe, bool running, int time, int bonus)
        {
            if (data == null || recipe <= 0) { state.Bound = true; state.Scaled = null; state.Original = null; state.Recipe = 0; state.Active = state.Requested; return; }
            bool externallyReplaced = state.Bound && !ReferenceEquals(data, state.Scaled) && !ReferenceEquals(data, state.Original);
            if (!state.Bound || externallyReplaced)
            {
                if (state.Recipe != recipe) state.Active = state.Requested;
                state.Original = data; state.Recipe = recipe; state.Bound = true; state.Scaled = null;
            }
            if (state.Active != state.Requested && BatchMath.SafeToResize(running, time, bonus))
            {
                state.Active = state.Requested; state.Scaled = null;
            }
            if (state.Scaled == null)
            {
                var scaled = Make(state.Original, state.Active);
                owners.Add(scaled, state);
                state.Scaled = scaled;
            }
            data = state.Scaled;
        }

        internal void Export(BinaryWriter w)
        {
            // Header is magic, format version 4 and record count, followed by each record's fields
            // in the exact order Import reads for version 4.
            w.Write(0x48465346); w.Write(4); w.Write(States.Count);
            foreach (var s in States.Values)
            {
                w.Write(s.Planet); w.Write(s.Entity); w.Write(s.Proto); w.Write(s.Lab);
                w.Write(s.Fractionator); w.Write(s.Exchanger); w.Write(s.Requested); w.Write(s.Active); w.Write(s.Recipe);
                w.Write(s.BaseInput); w.Write(s.BaseFluid); w.Write(s.BaseProduct); w.Write(s.DoubleBaseBuffer);
            }
        }

        internal void Import(BinaryReader r)
        {
            // Read everything before touching live state. A malformed payload
            // must not leave a factory with some machines patched and others not.
            int magic = r.ReadInt32(), version = r.ReadInt32();
            // Versions 1 to 4 are accepted. Version 2 added the fractionator flag and base
            // capacities, version 3 the exchanger flag, and version 4 DoubleBaseBuffer. Fields
            // missing in older data stay false or zero.
            if (magic != 0x48465346 || version < 1 || version > 4) throw new InvalidDataException("Unsupported factory batch save data.");
            int count = r.ReadInt32();
            if (count < 0 || count > 1000000) throw new InvalidDataException("Invalid machine count.");
            var imported = new Dictionary<long, BatchState>();
            for (int i = 0; i < count; i++)
            {
                var s = new BatchState { Planet = r.ReadInt32(), Entity = r.ReadInt32(), Proto = r.ReadInt32(), Lab = r.ReadBoolean() };
                s.Fractionator = version >= 2 && r.ReadBoolean();
                s.Exchanger = version >= 3 && r.ReadBoolean();
                s.Requested = r.ReadInt32(); s.Active = r.ReadInt32(); s.Recipe = r.ReadInt32();
                if (version >= 2) { s.BaseInput = r.ReadInt32(); s.BaseFluid = r.ReadInt32(); s.BaseProduct = r.ReadInt32(); }
                s.DoubleBaseBuffer = version >= 4 && r.ReadBoolean();
                // Rejects non-positive ids, counts outside 1 to HardLimit, negative recipes and
                // repeated planet–entity keys, so Track can add every record without a duplicate.
                if (s.Planet <= 0 || s.Entity <= 0 || s.Proto <= 0 || s.Requested < 1 || s.Requested > BatchMath.HardLimit || s.Active < 1 || s.Active > BatchMath.HardLimit || s.Recipe < 0 || imported.ContainsKey(Key(s.Planet, s.Entity))) throw new InvalidDataException("Invalid machine batch record.");
                // A fractionator must have all three base capacities set and cannot also be a lab.
                if (s.BaseInput < 0 || s.BaseFluid < 0 || s.BaseProduct < 0 || (s.Fractionator && (s.Lab || s.BaseInput == 0 || s.BaseFluid == 0 || s.BaseProduct == 0))) throw new InvalidDataException("Invalid fractionator capacities.");
                if (s.Exchanger && (s.Lab || s.Fractionator || s.Recipe != 0)) throw new InvalidDataException("Invalid exchanger record.");
                imported.Add(Key(s.Planet, s.Entity), s);
            }
            // Imported records start with no Original or Scaled and Bound false, so the next Sync
            // on each machine rebinds it to the live data.
            Clear();
            foreach (var pair in imported) Track(pair.Value);
        }
    }
}
