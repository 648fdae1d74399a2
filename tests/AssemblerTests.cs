/*
 * Tests batch sizing for assemblers and labs from start to finish, using a Host started by
 * Support.Start. Each test places buildings with Build and sizes them either through the panel
 * (OpenAndApply or Apply) or directly with Engine.Request. It then ticks the factory and checks
 * gears per cycle, power draw, input requests and the per-entity state the engine keeps. Every
 * test starts a fresh host, so no sizes or registrations carry from one test to the next, and the
 * engine's States map is expected to empty once buildings are removed.
 */
using System;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

public class AssemblerTests
{
    [Fact]
    public void ApplyingTenThroughThePanelMakesTenTimesPerCycle()
    {
        var host = Support.Start();
        int plain = host.Build(Host.Assembler, Host.GearRecipe);
        Assert.Equal(1, Support.NextCycle(host, Host.Gear));
        // The unscaled assembler is removed before the batched one is built, so the next cycle's
        // gear count comes only from the batched building.
        host.Factory.RemoveEntityWithComponents(plain);
        int batch = host.Build(Host.Assembler, Host.GearRecipe);
        Assert.StartsWith("Active: 10x  |  Selected: 10x", host.OpenAndApply(batch, 10));
        Assert.Equal(10, Support.NextCycle(host, Host.Gear));
        // Power scales linearly with size: the 4500 base figure at one times becomes 45000 at ten
        // times.
        Assert.Equal(4500 * 10, host.PowerOf(host.AssemblerOf(batch).pcId));
    }

    [Fact]
    public void LabInAssembleModeRunsAtItsSize()
    {
        var host = Support.Start();
        int lab = host.Build(Host.Lab, Host.MatrixRecipe);
        Assert.StartsWith("Active: 3x", host.OpenAndApply(lab, 3));
        Assert.Equal(3, Support.NextCycle(host, Host.Matrix));
    }

    [Fact]
    public void NewSizeWaitsForTheRunningCycleAndRecipeChangeAppliesAtOnce()
    {
        var host = Support.Start();
        int a = host.Build(Host.Assembler, Host.GearRecipe);
        // Three ticks start a cycle, so the resize request below arrives while a cycle is running.
        host.Tick(3);
        Assert.True(host.AssemblerOf(a).replicating);
        host.Engine.Request(host.Factory, a, false, 4);
        // The request is only recorded at this point, and Active stays 1 until the running cycle
        // finishes.
        Assert.Equal(1, host.State(a).Active);
        Assert.Equal(1, Support.NextCycle(host, Host.Gear));
        // Once the unscaled cycle has yielded its single gear, two more ticks let the engine adopt
        // the pending size of 4.
        host.Tick(2);
        Assert.Equal(4, host.State(a).Active);

        host.Engine.Request(host.Factory, a, false, 6);
        host.Tick();
        Assert.Equal(4, host.State(a).Active);
        // A recipe change does not wait for the cycle to end: the next tick applies the pending 6
        // and rescales the new recipe's execute data to 6.
        host.AssemblerOf(a).SetRecipe(Host.MatrixRecipe);
        host.Tick();
        Assert.Equal(6, host.State(a).Active);
        Assert.Equal(6, BatchEngine.Multiplier(host.AssemblerOf(a).recipeExecuteData));
    }

    [Fact]
    public void ResearchLabsAreNeverScaled()
    {
        var host = Support.Start();
        int lab = host.Build(Host.Lab, Host.MatrixRecipe);
        // The size is requested before the lab switches to research. After a tick the lab still
        // has multiplier 1 and its unscaled 200 power draw, and the panel refuses to show for it.
        host.Engine.Request(host.Factory, lab, true, 5);
        host.LabOf(lab).SetResearch();
        host.Tick();
        Assert.Equal(1, BatchEngine.Multiplier(host.LabOf(lab).recipeExecuteData));
        Assert.Equal(200, host.PowerOf(host.LabOf(lab).pcId));
        host.Open(lab);
        // A frame step lets the panel's update decide whether it is visible.
        UnityEngine.Frames.Step();
        Assert.False(host.PanelShown());
    }

    [Fact]
    public void ExplicitOneKeepsRequestingUpToTheDoubledBuffer()
    {
        var host = Support.Start();
        int a = host.Build(Host.Assembler, Host.GearRecipe), b = host.Build(Host.Assembler, Host.GearRecipe);
        host.Engine.Request(host.Factory, a, false, 1);
        host.Tick();
        // Both assemblers hold five of their first input, but only a was explicitly set to one
        // times.
        host.AssemblerOf(a).served[0] = host.AssemblerOf(b).served[0] = 5;
        host.Factory.GameTick();
        // Explicit one turns on the doubled input buffer, so at 5 held a still asks for iron while
        // b asks for nothing. At 9 held, a stops asking as well.
        Assert.True(Plugin.UsesDoubleInputBuffer(host.AssemblerOf(a).recipeExecuteData));
        Assert.Equal(Host.Iron, host.AssemblerOf(a).needs[0]);
        Assert.Equal(0, host.AssemblerOf(b).needs[0]);
        host.AssemblerOf(a).served[0] = 9;
        host.Factory.GameTick();
        Assert.Equal(0, host.AssemblerOf(a).needs[0]);
    }

    [Fact]
    public void OutOfRangeEntriesChangeNothing()
    {
        var host = Support.Start();
        int a = host.Build(Host.Assembler, Host.GearRecipe);
        host.OpenAndApply(a, 7);
        // Zero, a non-number and 1001 are each rejected with the same message, and the 7 applied
        // earlier stays in place.
        foreach (var entry in new[] { "0", "abc", "1001" })
        {
            Assert.Equal("Enter a whole number from 1 to 1000.", host.Apply(entry));
            Assert.Equal(7, host.State(a).Requested);
        }
    }

    [Fact]
    public void RequestRefusesOutputPastOneMillion()
    {
        var host = Support.Start();
        // Recipe 90 yields 2000 gears per cycle, so 500x makes exactly 1,000,000 and 501x goes
        // past the one-million limit.
        LDB.recipes.Add(new RecipeProto { ID = 90, Items = new[] { Host.Iron }, ItemCounts = new[] { 1 }, Results = new[] { Host.Gear }, ResultCounts = new[] { 2000 }, TimeSpend = 60 });
        int a = host.Build(Host.Assembler, 90);
        host.Engine.Request(host.Factory, a, false, 500);
        // The refused request throws without overwriting the stored 500, while the panel reports
        // the same refusal as text instead of throwing.
        Assert.Throws<ArgumentOutOfRangeException>(() => host.Engine.Request(host.Factory, a, false, 501));
        Assert.Equal(500, host.State(a).Requested);
        Assert.StartsWith("Could not apply:", host.OpenAndApply(a, 600));
    }

    [Fact]
    public void AnUpgradedBuildingKeepsItsSize()
    {
        var host = Support.Start();
        int a = host.Build(Host.Assembler, Host.GearRecipe);
        host.Engine.Request(host.Factory, a, false, 4);
        // Changing protoId in place to Mk2 keeps the size and updates the stored proto. Once the
        // proto is a lab, the multiplier falls back to 1.
        host.Entity(a).protoId = Host.AssemblerMk2;
        host.Tick();
        Assert.Equal(Host.AssemblerMk2, host.State(a).Proto);
        host.Entity(a).protoId = Host.Lab;
        host.AssemblerOf(a).SetRecipe(Host.MatrixRecipe);
        host.Tick();
        Assert.Equal(1, BatchEngine.Multiplier(host.AssemblerOf(a).recipeExecuteData));
    }

    [Fact]
    public void RemovingTheBuildingDropsItsState()
    {
        var host = Support.Start();
        int a = host.Build(Host.Assembler, Host.GearRecipe), lab = host.Build(Host.Lab, Host.MatrixRecipe);
        host.Engine.Request(host.Factory, a, false, 3);
        host.Engine.Request(host.Factory, lab, true, 3);
        host.Factory.RemoveEntityWithComponents(a);
        host.Factory.RemoveEntityWithComponents(lab);
        // The assembler's entry and the lab's entry both leave with their entities, so States ends
        // empty.
        Assert.Empty(host.Engine.States);
    }

    [Fact]
    public void RecipeOutputProviderScalesAssemblersOfItsRecipeType()
    {
        var host = Support.Start();
        // The provider gives 3 for Assemble recipes and 1 for every other type. Because
        // registration succeeds, an assembler that was never sized makes 3 gears per cycle.
        Assert.True(Plugin.RegisterRecipeOutputProvider(type => type == ERecipeType.Assemble ? 3 : 1, () => 1));
        host.Build(Host.Assembler, Host.GearRecipe);
        Assert.Equal(3, Support.NextCycle(host, Host.Gear));
    }
}
