using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NormeNia
{
    // Tracked pins of the current world, by name with their last spot. Written on quitting,
    // dropped with the world.
    internal static class Trackers
    {
        private static readonly Dictionary<string, Vector3> Tracked = new Dictionary<string, Vector3>();

        public static void SaveNow()
        {
            if (Tracked.Count == 0 || ZNet.instance == null)
            {
                return;
            }
            File.WriteAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "carturpins_trackers_" + ZNet.instance.GetWorldUID() + ".txt"),
                Tracked.Select(t => t.Key + ";" + PinRecord.Text(t.Value.x) + ";" + PinRecord.Text(t.Value.z)));
        }

        public static void Unload()
        {
            Tracked.Clear();
        }
    }
}
