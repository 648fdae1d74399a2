/*
 * Tests of the plugin's save data: a round trip through DSPModSave and a temp file, imports of
 * hand-built payloads in older versions, rejection of malformed payloads, and a save with no
 * plugin data. Payload writes bytes in the order Import reads them, and Import passes them
 * straight to Plugin.Instance.Import. Results are checked in BatchEngine's states and, after Tick,
 * in the assembler's multiplier.
 */
using System;
using System.IO;
using crecheng.DSPModSave;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

public class SaveTests
{
    /// <summary>A payload: magic, version, count, then each record as the version wrote it.</summary>
    static byte[] Payload(int version, int magic, params object[][] records)
    {
        var data = new MemoryStream();
        using (var w = new BinaryWriter(data))
        {
            w.Write(magic); w.Write(version); w.Write(records.Length);
            foreach (var record in records)
                foreach (var field in record)
                    if (field is bool flag) w.Write(flag); else w.Write((int)field);
        }
        // Disposing the writer flushes it; MemoryStream.ToArray still works on the closed stream.
        return data.ToArray();
    }

    static void Import(byte[] payload) { Plugin.Instance.Import(new BinaryReader(new MemoryStream(payload))); }

    [Fact]
    public void SizesComeBackAfterSaveAndLoad()
    {
        var host = Support.Start();
        int assembler = host.Build(Host.Assembler, Host.GearRecipe), fractionator = host.Build(Host.Fractionator);
        host.OpenAndApply(assembler, 6);
        host.OpenAndApply(fractionator, 3);
        // A tick before saving turns the requested sizes into active ones.
        host.Tick();
        string path = Path.GetTempFileName();
        try
        {
            DSPModSave.Save(path);
            // After switching to another save, the multiplier is back to 1, so the 6 seen after
            // loading must come from the file.
            Plugin.Instance.IntoOtherSave();
            Assert.Equal(1, BatchEngine.Multiplier(host.AssemblerOf(assembler).recipeExecuteData));
            DSPModSave.Load(path);
        }
        finally { File.Delete(path); }
        host.Tick();
        Assert.Equal(6, BatchEngine.Multiplier(host.AssemblerOf(assembler).recipeExecuteData));
        Assert.Equal(3, host.State(fractionator).Active);
        Assert.Equal((120, 60, 60), (host.FractionatorOf(fractionator).fluidInputMax, host.FractionatorOf(fractionator).fluidOutputMax, host.FractionatorOf(fractionator).productOutputMax));
        // The next finished cycle adds 6 gears to the statistics, so the loaded size drives real
        // output.
        Assert.Equal(6, host.NextCycle(Host.Gear));
    }

    [Fact]
    public void OlderVersionsLoadWithTheFieldsTheyHad()
    {
        Support.Start();
        // Version 1 records carry seven fields, version 2 records eleven and version 3 records
        // twelve. Each import replaces the whole state set, so only the version 3 entity remains
        // at the end.
        Import(Payload(1, 0x48465346, new object[] { 1, 5, Host.Assembler, false, 4, 4, Host.GearRecipe }));
        Assert.Equal((4, Host.GearRecipe, false), (Plugin.Instance.Engine.States[BatchEngine.Key(1, 5)].Requested, Plugin.Instance.Engine.States[BatchEngine.Key(1, 5)].Recipe, Plugin.Instance.Engine.States[BatchEngine.Key(1, 5)].Fractionator));
        Import(Payload(2, 0x48465346, new object[] { 1, 6, Host.Fractionator, false, true, 3, 2, 0, 40, 20, 20 }));
        var f = Plugin.Instance.Engine.States[BatchEngine.Key(1, 6)];
        Assert.Equal((true, 3, 2, 40, 20, 20), (f.Fractionator, f.Requested, f.Active, f.BaseInput, f.BaseFluid, f.BaseProduct));
        Import(Payload(3, 0x48465346, new object[] { 1, 7, Host.Exchanger, false, false, true, 8, 8, 0, 0, 0, 0 }));
        var e = Plugin.Instance.Engine.States[BatchEngine.Key(1, 7)];
        Assert.Equal((true, 8, false), (e.Exchanger, e.Requested, e.DoubleBaseBuffer));
        Assert.Single(Plugin.Instance.Engine.States);
    }

    [Fact]
    public void MalformedPayloadsAreRejectedWhole()
    {
        var host = Support.Start();
        int assembler = host.Build(Host.Assembler, Host.GearRecipe);
        host.Engine.Request(host.Factory, assembler, false, 5);
        // Builds a 13-field record of the current version with Requested and Active both set to
        // size.
        object[] Record(int entity, int size, int recipe, bool exchanger) { return new object[] { 1, entity, Host.Assembler, false, false, exchanger, size, size, recipe, 0, 0, 0, false }; }
        // The rejected payloads, in order: wrong magic, unknown version 5, size 1001, size 0, the
        // same entity twice, and an exchanger flag on an assembler.
        var bad = new[]
        {
            Payload(4, 0x12345678, Record(9, 2, 1, false)),
            Payload(5, 0x48465346, Record(9, 2, 1, false)),
            Payload(4, 0x48465346, Record(9, 1001, 1, false)),
            Payload(4, 0x48465346, Record(9, 0, 1, false)),
            Payload(4, 0x48465346, Record(9, 2, 1, false), Record(9, 3, 1, false)),
            Payload(4, 0x48465346, Record(9, 2, 1, true)),
        };
        foreach (var payload in bad)
        {
            // Each failure throws and leaves the earlier state of 5 as the only entry, so a bad
            // payload changes nothing.
            Assert.Throws<InvalidDataException>(() => Import(payload));
            Assert.Equal(5, host.State(assembler).Requested);
            Assert.Single(host.Engine.States);
        }
    }

    [Fact]
    public void LoadingASaveWithoutThePluginsDataClearsEverySize()
    {
        var host = Support.Start();
        int assembler = host.Build(Host.Assembler, Host.GearRecipe);
        host.Engine.Request(host.Factory, assembler, false, 5);
        string path = Path.GetTempFileName();
        try
        {
            // Four zero bytes form a save with no plugin data; loading it clears every state, and
            // the multiplier returns to 1.
            File.WriteAllBytes(path, BitConverter.GetBytes(0));
            DSPModSave.Load(path);
        }
        finally { File.Delete(path); }
        Assert.Empty(host.Engine.States);
        host.Tick();
        Assert.Equal(1, BatchEngine.Multiplier(host.AssemblerOf(assembler).recipeExecuteData));
    }
}
