/*
 * Tests that batch sizes survive copy, paste and blueprint round trips. BuildingParameters copies
 * a building's settings, and ToParamsArray and FromParamsArray carry them through the flat int
 * array a blueprint stores. Inside that array, BlueprintSettings.Stamp writes a tag and Read finds
 * and validates it. AddPrebuild followed by BuildFinally places a building from a preview, and the
 * tag in the preview's parameters decides the new building's starting state. Paste rules differ by
 * building: assemblers must share the recipe, fractionators the building kind, and storage the
 * exact proto.
 */
using System.Collections.Generic;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

public class BlueprintTests
{
    /// <summary>
    /// Copies an existing building's settings and fails the test if the copy is refused.
    /// </summary>
    static BuildingParameters Copy(Host host, int entity)
    {
        var settings = new BuildingParameters();
        Assert.True(settings.CopyFromFactoryObject(entity, host.Factory));
        return settings;
    }

    [Fact]
    public void SizeTravelsThroughABlueprintIntoANewBuilding()
    {
        var host = Support.Start();
        int source = host.Build(Host.Assembler, Host.GearRecipe);
        host.OpenAndApply(source, 7);
        var copy = Copy(host, source);
        int[] blueprint = null; int count = 0;
        copy.ToParamsArray(ref blueprint, ref count);
        // The count of nine matches the Stamp test below, where two ordinary ints plus one tag
        // also make nine.
        Assert.Equal(9, count);
        var placed = new BuildingParameters { type = BuildingType.Assembler, itemId = Host.Assembler };
        placed.FromParamsArray(blueprint);
        // The source is removed before placing, so the placed building is the only gear maker
        // counted.
        host.Factory.RemoveEntityWithComponents(source);
        int built = host.Factory.BuildFinally(host.Factory.AddPrebuild(new BuildPreview { protoId = placed.itemId, recipeId = placed.recipeId, parameters = placed.parameters }));
        host.Tick();
        // The size of 7 reaches the new building only through the blueprint array.
        Assert.Equal(7, BatchEngine.Multiplier(host.AssemblerOf(built).recipeExecuteData));
        Assert.Equal(7, host.NextCycle(Host.Gear));
    }

    [Fact]
    public void PasteMatchesRecipeForAssemblersAndKindForFractionators()
    {
        var host = Support.Start();
        int source = host.Build(Host.Assembler, Host.GearRecipe), same = host.Build(Host.AssemblerMk2, Host.GearRecipe), other = host.Build(Host.AssemblerMk2, Host.MatrixRecipe);
        host.Engine.Request(host.Factory, source, false, 5);
        var settings = Copy(host, source);
        Assert.True(settings.CanPasteToFactoryObject(same, host.Factory));
        Assert.True(settings.PasteToFactoryObject(same, host.Factory));
        Assert.Equal(5, host.State(same).Requested);
        // Paste requires the same recipe, so the matrix-recipe target is refused and gets no state
        // at all.
        Assert.False(settings.CanPasteToFactoryObject(other, host.Factory));
        Assert.False(settings.PasteToFactoryObject(other, host.Factory));
        Assert.False(host.HasState(other));

        int fractionator = host.Build(Host.Fractionator), target = host.Build(Host.Fractionator);
        host.Engine.Request(host.Factory, fractionator, false, 3);
        var fluid = Copy(host, fractionator);
        // Fractionator settings match by building kind: pasting onto an assembler is refused,
        // while another fractionator receives the 3.
        Assert.False(fluid.PasteToFactoryObject(source, host.Factory));
        Assert.True(fluid.PasteToFactoryObject(target, host.Factory));
        Assert.Equal(3, host.State(target).Requested);

        var preview = new BuildPreview { protoId = Host.Fractionator, parameters = fluid.parameters };
        int prebuild = host.Factory.AddPrebuild(new BuildPreview { protoId = Host.Fractionator });
        var placing = new BuildingParameters();
        placing.CopyFromBuildPreview(preview);
        // A negative id addresses the prebuild rather than an entity. The pasted size is held
        // until BuildFinally and then shows on the finished entity.
        Assert.True(placing.PasteToFactoryObject(-prebuild, host.Factory));
        Assert.Equal(3, host.State(host.Factory.BuildFinally(prebuild)).Requested);
    }

    [Fact]
    public void TagsNeverStackAndOrdinaryArraysAreNotTags()
    {
        int[] once = BlueprintSettings.Stamp(new[] { 4, 5 }, 2, 1, Host.Assembler, 7);
        // Stamping an already tagged array replaces the tag instead of adding a second one. The
        // length stays 9, and Read reports the new value 9 and the original payload length 2.
        int[] twice = BlueprintSettings.Stamp(once, once.Length, 1, Host.Assembler, 9);
        Assert.Equal(9, twice.Length);
        Assert.True(BlueprintSettings.Read(twice, out var tag));
        Assert.Equal((9, 2), (tag.Value, tag.Length));
        // A leading zero moves the tag away from where Read expects it, so the tag is not
        // recognized.
        var shifted = new List<int> { 0 };
        shifted.AddRange(once);
        Assert.False(BlueprintSettings.Read(shifted.ToArray(), out _));
        int[] forged = (int[])once.Clone();
        // Changing a single int inside the tag is enough for Read to reject it.
        forged[6] = 8;
        Assert.False(BlueprintSettings.Read(forged, out _));
        // An array that only repeats the tag's first ints, without the rest of the tag, is not
        // read as a tag.
        Assert.False(BlueprintSettings.Read(new[] { 0x4846534D, 1, 1, Host.Assembler, 7 }, out _));
        // The trailing true asks for the doubled-buffer flag. It reads back for an assembler tag
        // but not for a storage tag.
        int[] doubled = BlueprintSettings.Stamp(null, 0, 1, Host.Assembler, 1, true);
        Assert.True(BlueprintSettings.Read(doubled, out tag) && tag.DoubleBaseBuffer);
        Assert.False(BlueprintSettings.Read(BlueprintSettings.Stamp(null, 0, 5, Host.Storage, 1, true), out tag) && tag.DoubleBaseBuffer);
    }

    [Fact]
    public void FinishedBuildingsStartAtOneWithTheDoubledBufferUnlessTagged()
    {
        var host = Support.Start();
        // With no tag, a finished fractionator starts at one times with the doubled base buffer,
        // so its fluid input cap is 80.
        int plain = host.Factory.BuildFinally(host.Factory.AddPrebuild(new BuildPreview { protoId = Host.Fractionator }));
        Assert.Equal(1, host.State(plain).Requested);
        Assert.True(host.State(plain).DoubleBaseBuffer);
        Assert.Equal(80, host.FractionatorOf(plain).fluidInputMax);
        int[] tag = BlueprintSettings.Stamp(null, 0, 3, Host.Fractionator, 6);
        int tagged = host.Factory.BuildFinally(host.Factory.AddPrebuild(new BuildPreview { protoId = Host.Fractionator, parameters = tag }));
        // A tag written without the flag gives the requested 6 and leaves the doubled buffer off.
        Assert.Equal(6, host.State(tagged).Requested);
        Assert.False(host.State(tagged).DoubleBaseBuffer);
    }

    [Fact]
    public void StorageTagsReachTheExternalHandlerOnlyForTheSameProto()
    {
        var host = Support.Start();
        // Item 2102 registers a second storage proto, distinct from Host.Storage.
        LDB.items.Add(new ItemProto { ID = 2102, type = BuildingType.Storage });
        var applied = new List<(int, int)>();
        // The reader returns 12 for every building, and the writer records each id it is handed
        // along with the value.
        Plugin.RegisterExternalBuildingSettings((f, id) => 12, (f, id, value) => applied.Add((id, value)));
        int source = host.Build(Host.Storage), same = host.Build(Host.Storage), other = host.Build(2102);
        var settings = Copy(host, source);
        Assert.True(settings.PasteToFactoryObject(same, host.Factory));
        Assert.False(settings.PasteToFactoryObject(other, host.Factory));
        // Only the storage building with the same proto reached the external handler.
        Assert.Equal(new[] { (same, 12) }, applied);
    }
}
