/*
 * Tests batch charging for power exchangers. Charging builds a belt-fed exchanger already in a
 * given state, and Machine builds a standalone component for the static ExchangerCharging helpers.
 * Conversions, Capacity and Process in those helpers work out how much energy can be taken and how
 * many empties become fulls, given the pool, the items held and the room left.
 * ExchangerBindings.Multiplier reads the engine's size through the static Context pool. That pool
 * must be set before the call and cleared afterwards, which is why each use sits in try/finally.
 */
using QuavaVex.HoneyIShrunkTheFactory;
using UnityEngine;
using Xunit;

public class ExchangerTests
{
    /// <summary>
    /// Setting both target and current state puts the exchanger in that mode at once, with no ramp.
    /// </summary>
    static int Charging(Host host, float target = 1f)
    {
        int id = host.Build(Host.Exchanger);
        host.ExchangerOf(id).beltId = Host.BeltId;
        host.ExchangerOf(id).targetState = host.ExchangerOf(id).state = target;
        return id;
    }

    /// <summary>
    /// Builds a component with 1000 energy per tick and a pool of 100, which is also the energy one
    /// conversion consumes in Process.
    /// </summary>
    static PowerExchangerComponent Machine(short empty, short emptyInc, short fullInc, long pool)
    {
        return new PowerExchangerComponent { id = 1, emptyId = Host.Empty, fullId = Host.Full, targetState = 1f, state = 1f, energyPerTick = 1000, maxPoolEnergy = 100, currPoolEnergy = pool, emptyCount = empty, emptyInc = emptyInc, fullInc = fullInc };
    }

    [Fact]
    public void ApplyingFourThroughThePanelChargesFourTimesAsFast()
    {
        var host = Support.Start();
        int plain = Charging(host), batch = Charging(host);
        Assert.StartsWith("Charge: 4x", host.OpenAndApply(batch, 4));
        Frames.Step();
        // At 4x the draw is 4 × 45000 = 180000 per tick, and 60 ticks per second gives the
        // displayed 10800 kW.
        Assert.Equal("10800 kW", host.Ui.exchangerWindow.rateText);
        long plainMade = 0, batchMade = 0;
        for (int t = 0; t < 600; t++)
        {
            host.Tick();
            plainMade += host.ExchangerOf(plain).fullCount;
            batchMade += host.ExchangerOf(batch).fullCount;
        }
        Assert.Equal(45000, host.ExchangerOf(plain).currEnergyPerTick);
        Assert.Equal(4 * 45000, host.ExchangerOf(batch).currEnergyPerTick);
        Assert.Equal(60, plainMade);
        // The plain exchanger fills 60 over 600 ticks, and the batched one must fill four times
        // that, allowing for a one-item rounding shortfall.
        Assert.InRange(batchMade, 4 * plainMade - 1, 4 * plainMade);
    }

    [Fact]
    public void ChargingIsCappedBySurplusEmptiesAndRoom()
    {
        var machine = Machine(3, 7, 32761, 30);
        // With three empties there are two conversions. Capacity 270 equals those two conversions
        // of 100 plus the 70 that tops the pool up from 30 to 100.
        Assert.Equal(2, ExchangerCharging.Conversions(ref machine));
        Assert.Equal(270, ExchangerCharging.Capacity(ref machine, 1));
        machine.fullCount = 19;
        // Nineteen fulls leave room for only one conversion at size 4, which gives 100 + 70 = 170.
        // A state of 0.5 then gives no capacity at all.
        Assert.Equal(170, ExchangerCharging.Capacity(ref machine, 4));
        machine.state = 0.5f;
        Assert.Equal(0, ExchangerCharging.Capacity(ref machine, 4));

        var host = Support.Start();
        int id = Charging(host);
        host.Engine.Request(host.Factory, id, false, 4);
        // At 4x the draw would be 180000 per tick, so a generation of 100000 becomes the limit the
        // exchanger draws at.
        host.Factory.powerSystem.generationPerTick = 100000;
        host.Tick(30);
        Assert.Equal(100000, host.ExchangerOf(id).currEnergyPerTick);
    }

    [Fact]
    public void SprayIncrementsMoveWithTheConvertedItems()
    {
        int[] made = new int[12000], used = new int[12000];
        var machine = Machine(5, 12, 0, 30);
        // A pool of 30 plus 280 offered energy pays for three conversions of 100 and leaves 10.
        // The empties' spray 12 falls by 6 and the fulls gain those 6.
        Assert.Equal(280, ExchangerCharging.Process(ref machine, 1000, 280, made, used));
        Assert.Equal((2, 6, 3, 6, 10L), (machine.emptyCount, machine.emptyInc, machine.fullCount, machine.fullInc, machine.currPoolEnergy));
        machine = Machine(5, 12, 0, 30);
        // 30 + 370 pays for exactly four conversions, leaving the pool at 0. The made and used
        // counters add up across both calls: 3 + 4 = 7.
        ExchangerCharging.Process(ref machine, 1000, 370, made, used);
        Assert.Equal((1, 3, 4, 9, 0L), (machine.emptyCount, machine.emptyInc, machine.fullCount, machine.fullInc, machine.currPoolEnergy));
        Assert.Equal((7, 7), (made[Host.Full], used[Host.Empty]));
    }

    [Fact]
    public void DischargingAndOneTimesAreLeftToTheGame()
    {
        var host = Support.Start();
        int one = Charging(host), discharging = Charging(host, -1f);
        host.Engine.Request(host.Factory, one, false, 1);
        host.Engine.Request(host.Factory, discharging, false, 4);
        host.Tick(3);
        Assert.Equal(45000, host.ExchangerOf(one).currEnergyPerTick);
        ExchangerBindings.Context = host.Factory.powerSystem.excPool;
        try
        {
            // The discharging exchanger reports size 4, yet its energy stays at the one-times
            // 45000 and it requests no input.
            Assert.Equal(4, ExchangerBindings.Multiplier(ref host.ExchangerOf(discharging)));
            Assert.Equal(45000, host.ExchangerOf(discharging).CalculateActualEnergyPerTick(false));
            Assert.Equal(0, host.ExchangerOf(discharging).InputCaps());
            // Pointing entityId at the one-times exchanger changes the multiplier to 1, which
            // shows the lookup goes through entityId.
            host.ExchangerOf(discharging).entityId = one;
            Assert.Equal(1, ExchangerBindings.Multiplier(ref host.ExchangerOf(discharging)));
        }
        finally { ExchangerBindings.Context = null; }
        host.Open(discharging);
        Frames.Step();
        Assert.False(host.PanelShown());
    }

    [Fact]
    public void ExplicitOnePicksTheSecondStackOnlyForFiveToNineHeld()
    {
        var host = Support.Start();
        int one = Charging(host), plain = Charging(host);
        host.Engine.Request(host.Factory, one, false, 1);
        Assert.True(Plugin.UsesDoubleChargeInputBuffer(host.Factory, one));
        // Each pair is the empties held before a tick and the count expected after it. Explicit
        // one takes 4 more for 3 to 9 held, while the plain exchanger takes 4 only below 5.
        foreach (var (held, after) in new (short, int)[] { (3, 7), (5, 9), (9, 13), (10, 10) })
        {
            host.ExchangerOf(one).emptyCount = host.ExchangerOf(plain).emptyCount = held;
            host.Tick();
            Assert.Equal(after, host.ExchangerOf(one).emptyCount);
            Assert.Equal(held < 5 ? held + 4 : held, host.ExchangerOf(plain).emptyCount);
        }
    }

    [Fact]
    public void RemovingTheBuildingDropsItsStateAndBinding()
    {
        var host = Support.Start();
        int id = Charging(host);
        host.Engine.Request(host.Factory, id, false, 4);
        var pool = host.Factory.powerSystem.excPool;
        int exc = host.Entity(id).powerExcId;
        host.Factory.RemoveEntityWithComponents(id);
        Assert.False(host.HasState(id));
        // After removal the slot is filled with the same ids again, and the multiplier reads 1
        // rather than 4.
        pool[exc].id = exc; pool[exc].entityId = id;
        ExchangerBindings.Context = pool;
        try { Assert.Equal(1, ExchangerBindings.Multiplier(ref pool[exc])); }
        finally { ExchangerBindings.Context = null; }
    }
}
