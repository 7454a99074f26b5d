/*
 * Holds fixed tables that map a prefix to a display name, one table per category, plus colour
 * tables keyed by display names. Match walks a table in order and returns the Name of the first
 * entry whose Prefix begins either the prefab name or the location name, comparing ordinally and
 * with case. Several prefixes share one name, such as rock4_copper and MineRock_Copper both giving
 * Copper, so DistinctOf collapses them to offer each kind once. Some location prefixes sit in more
 * than one table, so the kind a location gets depends on which table the caller searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NormeNia
{
    // The kinds the mod tells apart within a category, each found by the start of the game's
    // prefab or location name. Longer prefixes stand before shorter ones they begin with.
    internal static class Subtypes
    {
        /// <summary>
        /// Prefix is the text Match tests against the start of a name; Name is the kind it returns,
        /// and for ores it is also the key into OreColours.
        /// </summary>
        public sealed class Entry
        {
            public readonly string Prefix;
            public readonly string Name;

            public Entry(string prefix, string name)
            {
                Prefix = prefix;
                Name = name;
            }
        }

        /// <summary>
        /// Reads its arguments as prefix, name, prefix, name. Halving with integers drops an
        /// unpaired last string, so five arguments make two entries.
        /// </summary>
        private static Entry[] Table(params string[] pairs)
        {
            var table = new Entry[pairs.Length / 2];
            for (int i = 0; i < table.Length; i++)
            {
                table[i] = new Entry(pairs[2 * i], pairs[2 * i + 1]);
            }
            return table;
        }

        // Prefab names.
        public static readonly Entry[] Ores = Table(
            "rock4_copper", "Copper", "MineRock_Copper", "Copper", "MineRock_Tin", "Tin",
            "mudpile", "Iron", "rock3_silver", "Silver", "silvervein", "Silver",
            "MineRock_Obsidian", "Obsidian", "MineRock_Meteorite", "Flametal", "MineRock_Sulfur", "Sulfur",
            "giant_skull", "Black Marble", "giant_ribs", "Giant Remains", "giant_brain", "Giant Remains",
            "giant_sword", "Giant Armor", "giant_helmet", "Giant Armor");

        // Location names, from here to Traders, except the creatures among the minibosses.
        public static readonly Entry[] Dungeons = Table(
            "Crypt", "Crypt", "SunkenCrypt", "Sunken Crypt", "MountainCave", "Frost Cave",
            "TrollCave", "Troll Cave", "Mistlands_DvergrTownEntrance", "Infested Mine",
            "Mistlands_DvergrBossEntrance", "Infested Citadel", "Hildir_crypt", "Hildir Crypt",
            "Hildir_cave", "Hildir Cave", "PutridHole", "Putrid Hole", "MorgenHole", "Gates of Morkhalla",
            "DarkestHole", "The Darkest Hole", "WindingTunnels", "Winding Tunnels", "BearCave", "Bear Cave",
            "PlaceofMystery", "Place of Mystery");

        public static readonly Entry[] Camps = Table(
            "GoblinCamp", "Fuling Village", "Greydwarf_camp", "Greydwarf Camp",
            "CharredFortress", "Charred Fortress", "CharredRuins", "Ashlands Ruin",
            "WoodVillage", "Abandoned Village", "WoodFarm", "Abandoned Farm",
            "DeepNorth_Village", "Deep North Village", "Hildir_plainsfortress", "Hildir Fortress",
            "Hildir_camp", "Hildir Camp");

        /// <summary>
        /// Mistlands_DvergrBossEntrance1 also begins with the Dungeons prefix
        /// Mistlands_DvergrBossEntrance, so such a location name matches Infested Citadel there and
        /// The Queen here.
        /// </summary>
        public static readonly Entry[] Bosses = Table(
            "Eikthyrnir", "Eikthyr", "GDKing", "The Elder", "Bonemass", "Bonemass", "Dragonqueen", "Moder",
            "GoblinKing", "Yagluth", "Mistlands_DvergrBossEntrance1", "The Queen", "FaderLocation", "Fader",
            "DeepNorth_Boss", "Kall Fimbulbringer", "MemorialSite", "Memorial Site");

        /// <summary>
        /// Hildir_crypt and Hildir_cave are also Dungeons prefixes, and Hildir_plainsfortress is
        /// also a Camps prefix, so these locations get a kind from each table that is searched.
        /// </summary>
        public static readonly Entry[] Minibosses = Table(
            "Hildir_crypt", "Brenna", "Hildir_plainsfortress", "Zil & Thungr", "Hildir_cave", "Geirrhafa",
            "FallenValkyrie", "Fallen Valkyrie", "LordReto", "Lord Reto");

        /// <summary>
        /// StoneTowerRuins must stay ahead of StoneTower. A name such as StoneTowerRuins03 passes
        /// both StartsWith tests, so the first hit gives Stone Tower Ruin; with the two swapped it
        /// would read Stone Tower. StoneCircle and StoneHenge both give Stone Circle.
        /// </summary>
        public static readonly Entry[] Landmarks = Table(
            "ShipWreck", "Shipwreck", "ShipSetting", "Ship Setting", "SwampHut", "Swamp Hut",
            "SwampWell", "Well", "Dolmen", "Dolmen", "StoneCircle", "Stone Circle", "StoneHenge", "Stone Circle",
            "StoneHouse", "Stone House", "WoodHouse", "Abandoned House", "AbandonedLogCabin", "Log Cabin",
            "DeepNorth_Hut", "Deep North Hut", "FireGeyser", "Fire Geyser", "TarPit", "Tar Pit",
            "SulfurArch", "Sulfur Arch", "Mistlands_Viaduct", "Viaduct", "Mistlands_Harbour", "Harbour",
            "Mistlands_Swords", "Giant Sword", "Mistlands_Giant", "Giant Skull",
            "Mistlands_Excavation", "Dvergr Excavation", "Mistlands_Lighthouse", "Lighthouse",
            "Mistlands_GuardTower", "Dvergr Tower", "PetrifiedTroll", "Petrified Troll",
            "LeviathanLava", "Lava Leviathan", "AncientUpgrade", "Ancient Upgrade Station",
            "InfestedTree", "Infested Tree", "StoneTowerRuins", "Stone Tower Ruin", "StoneTower", "Stone Tower",
            "BuriedChest", "Buried Chest", "Maypole", "Maypole");

        // Prefab names.
        public static readonly Entry[] Spawners = Table(
            "Spawner_GreydwarfShaman", "Greydwarf Shaman", "Spawner_GreydwarfNest", "Greydwarf",
            "BonePileSpawner", "Skeleton", "Spawner_DraugrPile", "Draugr", "goblin_totempole", "Fuling",
            "Spawner_Seeker", "Seeker", "Spawner_imp", "Surtling", "Spawner_CharredStone", "Charred",
            "Spawner_DrakeNest", "Drake", "Spawner_Abomination", "Abomination", "Spawner_Morgen", "Morgen",
            "Spawner_Volture", "Volture", "Spawner_Blob", "Tar Blob", "Spawner_Growth", "Growth",
            "Spawner_Boar", "Boar", "Spawner_Fenring", "Fenring", "Spawner_Troll", "Troll",
            "Spawner_Wolf", "Wolf", "Spawner_Ulv", "Ulv", "Spawner_Deathsquito", "Deathsquito",
            "Spawner_Lox", "Lox", "Spawner_Gjall", "Gjall", "Spawner_Tick", "Tick", "Spawner_Wraith", "Wraith",
            "Spawner_StoneGolem", "Stone Golem", "Spawner_Serpent", "Serpent");

        /// <summary>
        /// Hildir_camp is also a Camps prefix, so that location is both a camp and a trader.
        /// </summary>
        public static readonly Entry[] Traders = Table(
            "Vendor_BlackForest", "Haldor", "Hildir_camp", "Hildir", "BogWitch_Camp", "Bog Witch");

        /// <summary>
        /// Values are six-hex-digit strings without a leading mark. The keys cover every name the
        /// Ores table can return.
        /// </summary>
        public static readonly Dictionary<string, string> OreColours = new Dictionary<string, string>
        {
            { "Copper", "C87533" }, { "Tin", "C4CCD2" }, { "Iron", "7A6A5A" }, { "Silver", "D8E0EA" },
            { "Obsidian", "4A3A66" }, { "Flametal", "E8562A" }, { "Sulfur", "E8D44D" },
            { "Black Marble", "3A3A44" }, { "Giant Remains", "D9B8A0" }, { "Giant Armor", "8A9098" },
        };

        /// <summary>
        /// None of the tables in this class returns these keys, so a caller must get the berry name
        /// some other way.
        /// </summary>
        public static readonly Dictionary<string, string> BerryColours = new Dictionary<string, string>
        {
            { "Raspberries", "D93B4A" }, { "Blueberries", "4A6BD9" }, { "Cloudberries", "F2B441" }, { "Vineberry", "7A3FA8" },
        };

        // The first entry whose prefix starts either name wins.
        public static string Match(Entry[] table, string name, string locationName)
        {
            // A null table throws here; an empty table gives null.
            foreach (Entry entry in table)
            {
                // Table order decides the result, not which argument matched. If the location name
                // hits the second entry and the prefab name hits the fifth, the second entry's
                // Name comes back. The ordinal comparison ignores culture and keeps case, so crypt
                // does not match Crypt.
                if ((name != null && name.StartsWith(entry.Prefix, StringComparison.Ordinal))
                    || (locationName != null && locationName.StartsWith(entry.Prefix, StringComparison.Ordinal)))
                {
                    return entry.Name;
                }
            }
            // This is also the result when both names are null.
            return null;
        }

        // One entry per kind, in table order.
        public static IEnumerable<Entry> DistinctOf(Entry[] table)
        {
            // GroupBy yields groups in the order each name first appears, so the 14 Ores entries
            // give 10 kinds, starting with Copper taken from rock4_copper.
            return table.GroupBy(e => e.Name).Select(g => g.First());
        }
    }
}
