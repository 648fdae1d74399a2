/*
 * Tests batch fractionation: panel sizing, capacity scaling, power, binomial sampling of outputs,
 * and a cargo limit supplied by another plugin. The FactoryOverclock namespace declares a plugin
 * class with that plugin's GUID and a BeltPatcher whose GetFractionatorLimit returns 60. The
 * plugin reads that limit when the host is started with the class. Fractionation.CargoLimit is
 * static, so the test that changes it puts the default back.
 */
using BepInEx;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

namespace FactoryOverclock
{
    [BepInPlugin("com.Valoneu.FactoryOverclock", "FactoryOverclock", "1.0.0")]
    public sealed class OverclockPlugin : BaseUnityPlugin { }
    public static class BeltPatcher { public static double GetFractionatorLimit() { return 60.0; } }
}

public class FractionatorTests
{
    /// <summary>
    /// Adds product output to fluid output, giving the total converted.
    /// </summary>
    static long Converted(FractionatorComponent f) { return f.productOutputTotal + f.fluidOutputTotal; }

    [Fact]
    public void ApplyingFiveThroughThePanelConvertsFiveTimesAsMuch()
    {
        var host = Support.Start();
        int plain = host.Build(Host.Fractionator), batch = host.Build(Host.Fractionator);
        Assert.StartsWith("Active: 5x  |  Selected: 5x", host.OpenAndApply(batch, 5));
        host.Tick(1200);
        var f = host.FractionatorOf(batch);
        // The base caps of 40, 20 and 20 times five give 200, 100 and 100.
        Assert.Equal((200, 100, 100), (f.fluidInputMax, f.fluidOutputMax, f.productOutputMax));
        double ratio = (double)Converted(f) / Converted(host.FractionatorOf(plain));
        // Conversion is random, so the ratio may stray four percent either side of five.
        Assert.InRange(ratio, 4.8, 5.2);
        Assert.True(host.Made(Host.Deuterium) > 0);
    }

    [Fact]
    public void BaseCapacitiesAreCapturedOnceAndExplicitOneDoublesOnlyInput()
    {
        var host = Support.Start();
        int id = host.Build(Host.Fractionator);
        host.Engine.Request(host.Factory, id, false, 5);
        host.Tick(5);
        // Capacities are recalculated from the base values captured at the start, not from the 5x
        // ones, so 3x gives 120, 60 and 60.
        host.Engine.Request(host.Factory, id, false, 3);
        host.Tick(5);
        Assert.Equal((120, 60, 60), (host.FractionatorOf(id).fluidInputMax, host.FractionatorOf(id).fluidOutputMax, host.FractionatorOf(id).productOutputMax));
        host.Engine.Request(host.Factory, id, false, 1);
        host.Tick(5);
        // Explicit one doubles only the input cap, from 40 to 80, and leaves both outputs at 20.
        Assert.Equal((80, 20, 20), (host.FractionatorOf(id).fluidInputMax, host.FractionatorOf(id).fluidOutputMax, host.FractionatorOf(id).productOutputMax));
    }

    [Fact]
    public void PowerFollowsTheWorkedFigure()
    {
        var host = Support.Start();
        int id = host.Build(Host.Fractionator);
        host.Engine.Request(host.Factory, id, false, 3);
        ref var f = ref host.FractionatorOf(id);
        f.fluidInputCargoCount = 90f; f.fluidInputCount = 360; f.isWorking = true;
        f.SetPCState(host.Factory.powerSystem.consumerPool);
        // The expected draw is the single-building figure for these cargo and count values,
        // multiplied by the size of 3.
        Assert.Equal(12000L * 5500 / 1000 * 3, host.PowerOf(f.pcId));
    }

    [Fact]
    public void BinomialStaysInRangeAndHandlesItsEdges()
    {
        uint seed = 12345;
        // n of 0 gives 0, p of 0 gives 0, and p of 1 gives n.
        Assert.Equal(0, FractionRandom.Binomial(0, 0.5, ref seed));
        Assert.Equal(0, FractionRandom.Binomial(100, 0, ref seed));
        Assert.Equal(100, FractionRandom.Binomial(100, 1, ref seed));
        for (int i = 0; i < 200; i++) Assert.InRange(FractionRandom.Binomial(40, 0.3, ref seed), 0, 40);
        long sum = 0;
        // Over fifty draws with a large n, the mean must land within 0.15 percent of n × p =
        // 700000.
        for (int i = 0; i < 50; i++) sum += FractionRandom.Binomial(1000000, 0.7, ref seed);
        Assert.InRange(sum / 50.0, 699000, 701000);
        Assert.InRange(FractionRandom.Binomial(100000000, 1e-9, ref seed), 0, 10);
    }

    [Fact]
    public void FactoryOverclockSuppliesTheCargoLimitProcessUses()
    {
        var host = Support.Start(typeof(FactoryOverclock.OverclockPlugin));
        try
        {
            Assert.NotNull(Plugin.Instance.Panel);
            var f = new FractionatorComponent { fluidId = Host.Hydrogen, productId = Host.Deuterium, fluidInputCount = 400, fluidInputCargoCount = 100f, fluidInputMax = 400, fluidOutputMax = 100, productOutputMax = 100, produceProb = 0.5f };
            // With the limit of 60 in force, one step of size one leaves 396 of the 400 fluid.
            Fractionation.Process(ref f, 1, 1f, host.Factory.productRegister, host.Factory.consumeRegister);
            Assert.Equal(396, f.fluidInputCount);
        }
        finally { Fractionation.CargoLimit = () => 30.0; }
    }

    [Fact]
    public void RemovingTheBuildingDropsItsStateAndPowerBinding()
    {
        var host = Support.Start();
        int id = host.Build(Host.Fractionator);
        host.Engine.Request(host.Factory, id, false, 4);
        int pc = host.FractionatorOf(id).pcId;
        // Before removal the power binding in the consumer pool reports the size of 4, and
        // afterwards the same pc id reads 1.
        Assert.Equal(4, FractionPowerBindings.Multiplier(host.Factory.powerSystem.consumerPool, pc));
        host.Factory.RemoveEntityWithComponents(id);
        Assert.False(host.HasState(id));
        Assert.Equal(1, FractionPowerBindings.Multiplier(host.Factory.powerSystem.consumerPool, pc));
    }
}
