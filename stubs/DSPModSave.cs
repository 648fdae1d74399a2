// Stand-in for DSPModSave, the mod that keeps other mods' data in the game's save. Save writes
// each loaded IModCanSave plugin's Export under its GUID into the file the host names; Load calls
// Import where the file holds that plugin's data and IntoOtherSave where it does not.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    [BepInPlugin(GUID, "DSPModSave", "1.0.0")]
    public sealed class DSPModSave : BaseUnityPlugin
    {
        public const string GUID = "crecheng.DSPModSave";

        public static void Save(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                var savers = new List<KeyValuePair<string, IModCanSave>>();
                foreach (var info in Chainloader.PluginInfos.Values)
                    if (info.Instance is IModCanSave saver) savers.Add(new KeyValuePair<string, IModCanSave>(info.Metadata.GUID, saver));
                w.Write(savers.Count);
                foreach (var pair in savers)
                {
                    var data = new MemoryStream();
                    using (var part = new BinaryWriter(data)) pair.Value.Export(part);
                    byte[] bytes = data.ToArray();
                    w.Write(pair.Key);
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
            }
        }

        public static void Load(string path)
        {
            var saved = new Dictionary<string, byte[]>();
            using (var r = new BinaryReader(File.OpenRead(path)))
                for (int count = r.ReadInt32(), i = 0; i < count; i++)
                {
                    string guid = r.ReadString();
                    saved[guid] = r.ReadBytes(r.ReadInt32());
                }
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (!(info.Instance is IModCanSave saver)) continue;
                if (saved.TryGetValue(info.Metadata.GUID, out byte[] bytes))
                    using (var r = new BinaryReader(new MemoryStream(bytes))) saver.Import(r);
                else saver.IntoOtherSave();
            }
        }
    }
}
