/*
 * Moves pins that another map plugin saved for the current world over to this plugin's own pin
 * categories. The saved records are read from the local player's custom data. Each record is
 * matched to a saved, unowned pin already on the minimap and gets a new icon. The pin is then
 * added to PinRecord. Run returns how many pins were taken over and does nothing when the player,
 * minimap or network is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;

namespace NormeNia
{
    // Takes over the pins that Better Map saved for this world, unless a Better Map build is loaded.
    internal static class BetterMapImport
    {
        /// <summary>
        /// This key in the player's custom data holds '|'-separated records of the form
        /// world;category;x;z.
        /// </summary>
        private const string Key = "BetterMap.pinned";

        public static int Run()
        {
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null || ZNet.instance == null) return 0;

            // Any loaded plugin whose GUID starts with this prefix stops the import completely.
            foreach (string guid in Chainloader.PluginInfos.Keys)
                if (guid.StartsWith("xtav1m.", StringComparison.Ordinal)) return 0;
            if (!player.m_customData.TryGetValue(Key, out string data) || string.IsNullOrEmpty(data)) return 0;

            List<Minimap.PinData> pins = MinimapAccess.GetPins(map);
            if (pins == null) return 0;
            // The invariant culture keeps the world UID text comparable with the first field of
            // each record, so records from other worlds are skipped.
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            int taken = 0, skipped = 0;

            // For example, "42;7;10.5;-3" names world 42 and category 7, which maps to Ore, with a
            // pin near x 10.5 and z -3.
            foreach (string piece in data.Split('|'))
            {
                string[] part = piece.Split(';');
                int their;
                float x, z;
                // A record that is malformed or belongs to another world is dropped without being
                // counted as skipped.
                if (part.Length != 4 || part[0] != world || !int.TryParse(part[1],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out their)
                    || !float.TryParse(part[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(part[3], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out z)) continue;

                // A saved, unowned pin of a matching type lying within a unit of the recorded position.
                Minimap.PinData theirs = pins.FirstOrDefault(p => p != null && p.m_save && p.m_ownerID == 0
                    && (p.m_type == Minimap.PinType.Icon3 || ((int)p.m_type >= 18 && (int)p.m_type < 100))
                    && Mathf.Abs(p.m_pos.x - x) < 1f && Mathf.Abs(p.m_pos.z - z) < 1f);
                if (theirs == null) continue;

                string ours = Ours(their, theirs.m_name);
                // Only categories with no mapping here count as skipped; every later failure is
                // dropped silently.
                if (ours == null) { skipped++; continue; }
                if (!Enum.TryParse<PinCategory>(ours, out PinCategory category)) continue;
                // A pin of the same category already recorded within 2 units blocks the import, so
                // running it again adds no duplicates.
                if (PinRecord.HasCategoryNear(category, theirs.m_pos, 2f)) continue;
                Plugin.CategorySettings cat = Plugin.SettingsFor(category);
                if (cat == null) continue;
                if (!PinRecord.Repoint(map, theirs, PinPlacer.IconFor(category, null, cat))) continue;

                // Recorded only once the pin has been repointed.
                PinRecord.Add(ours, theirs.m_pos, null);
                taken++;
            }

            if (taken + skipped > 0)
                Plugin.Log.LogInfo("Better Map import: took over " + taken + " pin(s); " + skipped
                    + " of its pins have no kind here and stay as they are.");
            return taken;
        }

        // Maps a Better Map category to the name of one of ours; null where there is none.
        private static string Ours(int category, string name)
        {
            // Category 0 depends on the pin name. For example, "Copper deposit" matches the
            // case-insensitive pattern and gives Ore. Unlisted categories such as 3 and 8 give
            // null.
            switch (category)
            {
                case 0: return name == "Leviathan" ? "Leviathan"
                    : (name != null && Regex.IsMatch(name, "ore|scrap|deposit", RegexOptions.IgnoreCase) ? "Ore" : null);
                case 1: return "Pickable";
                case 2: return "Dungeon";
                case 4: return "Spawner";
                case 5: return "Runestone";
                case 6: return "Beehive";
                case 7: return "Ore";
                case 9: return "BossAltar";
                default: return null;
            }
        }
    }
}
