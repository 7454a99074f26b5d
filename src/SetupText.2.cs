using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    static class SetupText
    {
        const string GiantArmorName = "Giant swords and helmets";

        /// <summary>
        /// Keys are built from the kind, a prefix and the part's text run through Translations.Key,
        /// so a rename of an enum member or a kind string changes the key and orphans any
        /// translation stored under the old one.
        /// </summary>
        static string Key(string kind, object part) => "carturpins_" + kind + "_" + Translations.Key(part.ToString());

        // The dictionary the plugin hands to the base to translate with, in the chosen language.
        public static void Words(Dictionary<string, string> into)
        {
            // Later writes win, so a key produced by two of these loops keeps only the value
            // written last.
            foreach (var kind in Kinds) into[Key("desc", kind.Key)] = kind.Value;
            foreach (var category in Categories) into[Key("desc_category", category.Key)] = category.Value;
            foreach (var group in Groups) into[Key("desc_group", group.Key)] = group.Value;
            foreach (var group in GroupNames) into[Key("row_group", group.Key)] = group.Value;

            // The kind is stored in English as its key, so the Map kinds button turns
            // it into the row name itself, not the prettified kind: "Giant remains",
            // not "Giant Remains".
            into[Key("row", "Giant Armor")] = GiantArmorName;
            foreach (var row in RowNames)
            {
                into[Key("row", row.Key)] = row.Value;

                // A row with no settings, or settings without a description, gets no description
                // entry; the lookup falls back to the empty string.
                string text = Plugin.SettingsFor(row.Key)?.Enabled.Description.Description;
                string tip  = FirstSentence(text);
                // An empty first sentence is skipped rather than stored, so an empty string is
                // never offered for translation.
                if (!string.IsNullOrEmpty(tip)) into[Key("desc_row", row.Key)] = tip;
            }
        }

        // What the Map kinds button puts in front of a row. Plugin names are in English,
        // so English must not be translated nor have its casing broken.
        public static string KindName(string kind) =>
            kind == "Giant Armor" ? Translations.Say(Key("row", kind), GiantArmorName) : Labels.Localize(Translations.Token(kind));

        /// <summary>
        /// RowNames has no entry for most categories, so this throws for any category outside that
        /// table; callers may only pass the rows listed there.
        /// </summary>
        public static string RowName(PinCategory category) => Translations.Say(Key("row", category), RowNames[category]);

        /// <summary>
        /// The same holds for groups: only those in GroupNames may be passed.
        /// </summary>
        public static string GroupName(PickableGroup group) => Translations.Say(Key("row_group", group), GroupNames[group]);

        public static string For(string kind, PinCategory category)
        {
            // A kind with its own text wins; otherwise the category's text is used, and a category
            // in neither table gives an empty string.
            if (!Kinds.TryGetValue(kind, out var text))
                return Categories.TryGetValue(category, out var plain) ? Translations.Say(Key("desc_category", category), plain) : "";

            return Translations.Say(Key("desc", kind), text);
        }

        public static string ForGroup(PickableGroup group) =>
            Groups.TryGetValue(group, out var text) ? Translations.Say(Key("desc_group", group), text) : "";

        public static string ForCategory(PinCategory category, string configText)
        {
            // The key is the category's, not the text's, so a translation stored for it replaces
            // whatever sentence the config currently holds.
            string text = FirstSentence(configText);
            return text.Length == 0 ? "" : Translations.Say(Key("desc_row", category), text);
        }

        // The config describes the whole category, one of several things finds in it.
        static string FirstSentence(string configText)
        {
            if (string.IsNullOrEmpty(configText)) return "";

            // Only a full stop followed by a space counts as a sentence end, so a full stop at the
            // very end, or one followed by a line break, leaves the text whole. "Pins for ore. Off
            // by default." gives "Pins for ore."; an index of zero is treated as no end at all.
            int end = configText.IndexOf(". ");
            return end > 0 ? configText.Substring(0, end + 1) : configText;
        }

        /// <summary>
        /// The keys must match the kind strings the plugin uses, spaces and casing included, since
        /// they are looked up by exact string.
        /// </summary>
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "Copper",         "Copper deposits. Copper and tin smelt into bronze, the first metal you need." },
            { "Tin",            "Tin ore, found along shorelines and riverbeds. Smelt it with copper for bronze." },
            { "Iron",           "Muddy scrap piles, the source of scrap iron." },
            { "Silver",         "Silver veins in the Mountains. A Wishbone helps you find them." },
            { "Obsidian",       "Obsidian deposits in the Mountains." },
            { "Flametal",       "Flametal ore in the Ashlands." },
            { "Sulfur",         "Sulfur rocks in the Ashlands." },
            { "Black Marble",   "Giant skulls and ruins in the Mistlands, mined for black marble." },
            { "Giant Remains",  "Giant remains in the Mistlands, mined for soft tissue." },
            { "Giant Armor",    "The fallen giants' swords and helmets in the Mistlands. Mine them with a pickaxe for iron and copper scrap." },
            { "Crypt",          "Burial chambers in the Black Forest." },
            { "Sunken Crypt",   "Swamp crypts behind an iron gate. You need the Swamp key from The Elder. Scrap iron inside." },
            { "Frost Cave",     "Caves in the Mountains." },
            { "Troll Cave",     "Black Forest caves with a troll inside." },
            { "Infested Mine",  "Dvergr mines in the Mistlands, full of Seekers. Black cores inside." },
            { "Infested Citadel", "The Mistlands citadel where The Queen waits." },
            { "Hildir Crypt",   "One of Hildir's quest dungeons. Brings back one of her chests." },
            { "Hildir Cave",    "One of Hildir's quest dungeons. Brings back one of her chests." },
            { "Fuling Village", "Fuling villages in the Plains: goblins, totems and loot." },
            { "Greydwarf Camp", "Greydwarf camps, the most common place in the Black Forest. Off by default: cleared in seconds and rarely worth a trip back." },
            { "Hildir Fortress","Hildir's quest fortress. Brings back one of her chests." },
            { "Hildir Camp",    "Hildir's own camp, where she trades." },

            { "Eikthyr",        "Where you summon Eikthyr, the first boss." },
            { "The Elder",      "Where you summon The Elder." },
            { "Bonemass",       "Where you summon Bonemass." },
            { "Moder",          "Where you summon Moder." },
            { "Yagluth",        "Where you summon Yagluth." },
            { "The Queen",      "Where you face The Queen." },
            { "Fader",          "Where you summon Fader." },

            { "Haldor",         "Haldor the trader." },
            { "Hildir",         "Hildir the trader: clothing, and quests for her lost chests." },
            { "Bog Witch",      "The Bog Witch, a trader." }
        };

        /// <summary>
        /// Categories missing here, such as Chest or Landmark-like rows not listed, fall through to
        /// an empty description.
        /// </summary>
        static readonly Dictionary<PinCategory, string> Categories = new Dictionary<PinCategory, string>
        {
            { PinCategory.Ore,      "An ore deposit. Pins for mined-out deposits can be removed automatically." },
            { PinCategory.Dungeon,  "A dungeon entrance. Ticked off on the map once you have cleared it." },
            { PinCategory.Camp,     "A camp, village or fortress." },
            { PinCategory.BossAltar,"A boss's summoning place." },
            { PinCategory.Miniboss, "A miniboss." },
            { PinCategory.Landmark, "A landmark with nothing inside it." },
            { PinCategory.Spawner,  "A spawner that keeps making creatures until you break it." },
            { PinCategory.Trader,   "A trader." },
            { PinCategory.Portal,   "Your portals, named with the tag you gave them." }
        };

        static readonly Dictionary<PickableGroup, string> Groups = new Dictionary<PickableGroup, string>
        {
            { PickableGroup.HighValue, "Surtling cores, eggs, and wild barley and flax." },
            { PickableGroup.Berries,   "Berry bushes and mushrooms. Each berry bush gets its berry's colour." },
            { PickableGroup.Crops,     "Thistle, dandelion, seeds, carrots, turnips and onions." },
            { PickableGroup.Junk,      "Branches, stones and flint. There are a lot of these: they will carpet the map." },
            { PickableGroup.Other,     "Anything you can pick that Map Pins does not recognise." }
        };

        /// <summary>
        /// Every category passed to RowName must have an entry here.
        /// </summary>
        static readonly Dictionary<PinCategory, string> RowNames = new Dictionary<PinCategory, string>
        {
            { PinCategory.Chest,      "Chests" },
            { PinCategory.Beehive,    "Wild beehives" },
            { PinCategory.Runestone,  "Runestones" },
            { PinCategory.LoreStone,  "Lore stones" },
            { PinCategory.Leviathan,  "Leviathans" },
            { PinCategory.Wisp,       "Wisp fountains" },
            { PinCategory.Prop,       "Maypole" },
            { PinCategory.Home,       "Your bed (home)" },
            { PinCategory.Portal,     "Portals" }
        };

        static readonly Dictionary<PickableGroup, string> GroupNames = new Dictionary<PickableGroup, string>
        {
            { PickableGroup.HighValue, "Valuable finds" },
            { PickableGroup.Berries,   "Berries and mushrooms" },
            { PickableGroup.Crops,     "Crops and herbs" },
            { PickableGroup.Junk,      "Branches, stones and flint" },
            { PickableGroup.Other,     "Anything else you can pick" }
        };
    }
}
