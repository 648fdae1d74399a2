// The start: `dotnet run --project example -- N` loads DSPModSave and the plugin through the
// loader stand-in, builds one planet, types N into the panel beside each
// machine's window, runs a minute of game time and prints what each building did; then saves,
// loads the save into the running game and prints the sizes restored.
using System;
using System.IO;
using QuavaVex.HoneyIShrunkTheFactory;

/// <summary>
/// Runs one demonstration. It returns 0, or 1 when the plugin did not load.
/// </summary>
static class Program
{
    const int Minute = 3600;

    static int Main(string[] args)
    {
        // The amount stays text, so whatever is typed reaches the panel as it is; it is 10 when no
        // argument is given.
        string n = args.Length > 0 ? args[0] : "10";
        var host = Host.Start();
        // Plugin.Instance stays null when Chainloader skipped the plugin, for example because a
        // hard dependency was missing.
        if (Plugin.Instance == null || Plugin.Instance.Panel == null) { Console.WriteLine("The plugin did not load."); return 1; }

        int assembler = host.Build(Host.Assembler, Host.GearRecipe);
        // Built with a recipe, the lab leaves research mode, so it runs MatrixRecipe as an
        // assembler would.
        int lab = host.Build(Host.Lab, Host.MatrixRecipe);
        int fractionator = host.Build(Host.Fractionator);
        int exchanger = host.Build(Host.Exchanger);
        // The exchanger is pointed at the belt that Tick keeps stocked. InputCaps charges only
        // when targetState is above 0 and state is exactly 1.
        host.ExchangerOf(exchanger).beltId = Host.BeltId;
        host.ExchangerOf(exchanger).targetState = host.ExchangerOf(exchanger).state = 1f;

        foreach (var (name, entity) in new[] { ("Assembler", assembler), ("Lab (assemble mode)", lab), ("Fractionator", fractionator), ("Charging exchanger", exchanger) })
            Console.WriteLine(name + " panel after Apply " + n + ":\n  " + host.OpenAndApply(entity, n).Replace("\n", "\n  "));
        host.CloseWindows();

        // 3600 ticks at 60 a second is one minute of game time.
        host.Tick(Minute);
        Console.WriteLine("After one minute of game time:");
        // requiredEnergy per tick * 60 / 1000 gives kW: for example, 4500 a tick is 270 kW.
        Console.WriteLine("  Assembler: " + host.Made(Host.Gear) + " gears per minute, drawing " + host.PowerOf(host.AssemblerOf(assembler).pcId) * 60 / 1000 + " kW");
        Console.WriteLine("  Lab: " + host.Made(Host.Matrix) + " matrices per minute, drawing " + host.PowerOf(host.LabOf(lab).pcId) * 60 / 1000 + " kW");
        var f = host.FractionatorOf(fractionator);
        // Every converted item goes to either product or fluid output, so the two totals add up to
        // the hydrogen used.
        Console.WriteLine("  Fractionator: " + (f.productOutputTotal + f.fluidOutputTotal) + " hydrogen converted, " + host.Made(Host.Deuterium) + " deuterium made, buffers " +
            f.fluidInputMax + "/" + f.fluidOutputMax + "/" + f.productOutputMax + ", drawing " + host.PowerOf(f.pcId) * 60 / 1000 + " kW");
        // currEnergyPerTick holds only the last tick's intake, so this is not an average over the
        // minute.
        Console.WriteLine("  Charging exchanger: " + host.Made(Host.Full) + " full accumulators made, " + host.ExchangerOf(exchanger).currEnergyPerTick * 60 / 1000 + " kW taken on the last tick");

        // The process id keeps runs that happen at the same time from sharing a save file.
        string save = Path.Combine(Path.GetTempPath(), "example-" + Environment.ProcessId + ".sav");
        crecheng.DSPModSave.DSPModSave.Save(save);
        Plugin.Instance.IntoOtherSave();
        crecheng.DSPModSave.DSPModSave.Load(save);
        File.Delete(save);
        // Ten ticks run on the loaded state before the windows are read.
        host.Tick(10);
        Console.WriteLine("After saving and loading the save:");
        foreach (var (name, entity) in new[] { ("Assembler", assembler), ("Lab", lab), ("Fractionator", fractionator), ("Charging exchanger", exchanger) })
        {
            host.CloseWindows();
            host.Open(entity);
            UnityEngine.Frames.Step();
            // Only the first line of the status is printed.
            Console.WriteLine("  " + name + ": " + host.Status.Split('\n')[0]);
        }
        return 0;
    }
}
