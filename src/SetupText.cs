using System.Collections.Generic;

namespace NormeNia
{
    // The explanation shown when the pointer rests on a control, and the names of the pin grid's
    // rows, each with its translation key.
    internal static class SetupText
    {
        /// <summary>
        /// Giant Armor is the only kind whose row name comes from this file rather than from the
        /// game's localization, so it has its own constant and key.
        /// </summary>
        const string GiantArmorName = "Giant swords and helmets";

        /// <summary>
        /// Builds keys like "carturpins_desc_" + Translations.Key("Copper"). For enum parts
        /// ToString gives the member name, so PinCategory.Ore becomes "Ore". A null part throws.
        /// Keys are built from the kind, a prefix and the part's text run through Translations.Key,
        /// so a rename of an enum member or a kind string changes the key and orphans any
        /// translation stored under the old one.
        /// </summary>
        static string Key(string kind, object part)
        {
            return "carturpins_" + kind + "_" + Translations.Key(part.ToString());
        }

        // Every English text here, under its translation key.
        public static void Words(Dictionary<string, string> into)
        {
            // The indexer overwrites, so a key registered twice keeps its last text instead of
            // throwing.
            foreach (KeyValuePair<string, string> pair in Kinds)
            {
                into[Key("desc", pair.Key)] = pair.Value;
            }
            foreach (KeyValuePair<PinCategory, string> pair in Categories)
            {
                into[Key("desc_category", pair.Key)] = pair.Value;
            }
            foreach (KeyValuePair<PickableGroup, string> pair in Groups)
            {
                into[Key("desc_group", pair.Key)] = pair.Value;
            }
            foreach (KeyValuePair<PickableGroup, string> pair in GroupNames)
            {
                into[Key("row_group", pair.Key)] = pair.Value;
            }
            into[Key("row", "Giant Armor")] = GiantArmorName;
            // The Giant Armor row key written just above is the one KindName reads.
            foreach (KeyValuePair<PinCategory, string> pair in RowNames)
            {
                into[Key("row", pair.Key)] = pair.Value;
                // Categories with no settings, or with an empty config description, get no
                // desc_row entry.
                Plugin.CategorySettings settings = Plugin.SettingsFor(pair.Key);
                string configText = settings == null ? null : settings.Enabled.Description.Description;
                if (!string.IsNullOrEmpty(configText))
                {
                    // Registered with the same key and the same first-sentence cut that
                    // ForCategory uses, so the two agree.
                    into[Key("desc_row", pair.Key)] = FirstSentence(configText);
                }
            }
        }

        /// <summary>
        /// Every kind except Giant Armor is named through the game's own tokens. Giant Armor falls
        /// back to its English name when no translation exists.
        /// </summary>
        public static string KindName(string kind)
        {
            // What the Map kinds button puts in front of a row. Plugin names are in English,
            // so English must not be translated nor have its casing broken.
            if (kind != "Giant Armor")
            {
                return Labels.Localize(Translations.Token(kind));
            }
            return Translations.Say(Key("row", kind), GiantArmorName);
        }

        public static string RowName(PinCategory category)
        {
            // The English default is looked up before Say runs, so a category missing from
            // RowNames throws KeyNotFoundException even if a translation exists.
            return Translations.Say(Key("row", category), RowNames[category]);
        }

        public static string GroupName(PickableGroup group)
        {
            // A group missing from GroupNames throws for the same reason.
            return Translations.Say(Key("row_group", group), GroupNames[group]);
        }

        /// <summary>
        /// A description for the kind itself wins over the one for its category. Kind lookup is
        /// case-sensitive. Returns "" when neither has one.
        /// </summary>
        public static string For(string kind, PinCategory category)
        {
            string text;
            if (Kinds.TryGetValue(kind, out text))
            {
                return Translations.Say(Key("desc", kind), text);
            }
            if (Categories.TryGetValue(category, out text))
            {
                return Translations.Say(Key("desc_category", category), text);
            }
            return "";
        }

        public static string ForGroup(PickableGroup group)
        {
            string text;
            if (!Groups.TryGetValue(group, out text))
            {
                return "";
            }
            return Translations.Say(Key("desc_group", group), text);
        }

        public static string ForCategory(PinCategory category, string configText)
        {
            // The key is the category's, not the text's, so a translation stored for it replaces
            // whatever sentence the config currently holds.
            string sentence = FirstSentence(configText);
            if (sentence.Length == 0)
            {
                return "";
            }
            return Translations.Say(Key("desc_row", category), sentence);
        }

        /// <summary>
        /// Keeps text up to the first ". ", including the full stop. "Pins chests. Off by default."
        /// becomes "Pins chests." A final full stop with no space after it is not a cut, so "Pins
        /// chests." stays whole. Text with no ". ", or starting with one (end 0), is returned
        /// whole.
        /// </summary>
        static string FirstSentence(string configText)
        {
            if (string.IsNullOrEmpty(configText))
            {
                return "";
            }
            // A full stop followed by a line break is no sentence end either.
            int end = configText.IndexOf(". ");
            if (end <= 0)
            {
                return configText;
            }
            return configText.Substring(0, end + 1);
        }

        // One entry per pin kind.
        /// <summary>
        /// The keys must match the kind strings the plugin uses, spaces and casing included, since
        /// they are looked up by exact string.
        /// </summary>
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "Copper",          "Copper deposits. Copper and tin smelt into bronze, the first metal you need." },
            { "Tin",             "Tin ore, found along shorelines and riverbeds. Smelt it with copper for bronze." },
            { "Iron",            "Muddy scrap piles, the source of scrap iron." },
            { "Silver",          "Silver veins in the Mountains. A Wishbone helps you find them." },
            { "Obsidian",        "Obsidian deposits in the Mountains." },
            { "Flametal",        "Flametal ore in the Ashlands." },
            { "Sulfur",          "Sulfur rocks in the Ashlands." },
            { "Black Marble",    "Giant skulls and ruins in the Mistlands, mined for black marble." },
            { "Giant Remains",   "Giant remains in the Mistlands, mined for soft tissue." },
            { "Giant Armor",     "The fallen giants' swords and helmets in the Mistlands. Mine them with a pickaxe for iron and copper scrap." },
            { "Crypt",           "Burial chambers in the Black Forest." },
            { "Sunken Crypt",    "Swamp crypts behind an iron gate. You need the Swamp key from The Elder. Scrap iron inside." },
            { "Frost Cave",      "Caves in the Mountains." },
            { "Troll Cave",      "Black Forest caves with a troll inside." },
            { "Infested Mine",   "Dvergr mines in the Mistlands, full of Seekers. Black cores inside." },
            { "Infested Citadel", "The Mistlands citadel where The Queen waits." },
            { "Hildir Crypt",    "One of Hildir's quest dungeons. Brings back one of her chests." },
            { "Hildir Cave",     "One of Hildir's quest dungeons. Brings back one of her chests." },
            { "Fuling Village",  "Fuling villages in the Plains: goblins, totems and loot." },
            { "Greydwarf Camp",  "Greydwarf camps, the most common place in the Black Forest. Off by default: cleared in seconds and rarely worth a trip back." },
            { "Hildir Fortress", "Hildir's quest fortress. Brings back one of her chests." },
            { "Hildir Camp",     "Hildir's own camp, where she trades." },
            { "Eikthyr",         "Where you summon Eikthyr, the first boss." },
            { "The Elder",       "Where you summon The Elder." },
            { "Bonemass",        "Where you summon Bonemass." },
            { "Moder",           "Where you summon Moder." },
            { "Yagluth",         "Where you summon Yagluth." },
            { "The Queen",       "Where you face The Queen." },
            { "Fader",           "Where you summon Fader." },
            { "Haldor",          "Haldor the trader." },
            { "Hildir",          "Hildir the trader: clothing, and quests for her lost chests." },
            { "Bog Witch",       "The Bog Witch, a trader." },
        };

        // Used when a kind has no description of its own.
        static readonly Dictionary<PinCategory, string> Categories = new Dictionary<PinCategory, string>
        {
            { PinCategory.Ore,       "An ore deposit. Pins for mined-out deposits can be removed automatically." },
            { PinCategory.Dungeon,   "A dungeon entrance. Ticked off on the map once you have cleared it." },
            { PinCategory.Camp,      "A camp, village or fortress." },
            { PinCategory.BossAltar, "A boss's summoning place." },
            { PinCategory.Miniboss,  "A miniboss." },
            { PinCategory.Landmark,  "A landmark on the surface, with no cave or crypt to go into." },
            { PinCategory.Spawner,   "A spawner that keeps making creatures until you break it." },
            { PinCategory.Trader,    "A trader." },
            { PinCategory.Portal,    "Your portals, named with the tag you gave them." },
        };

        static readonly Dictionary<PickableGroup, string> Groups = new Dictionary<PickableGroup, string>
        {
            { PickableGroup.HighValue, "Surtling cores, eggs, and wild barley and flax." },
            { PickableGroup.Berries,   "Berry bushes and mushrooms. Each berry bush gets its berry's colour." },
            { PickableGroup.Crops,     "Thistle, dandelion, seeds, carrots, turnips and onions." },
            { PickableGroup.Junk,      "Branches, stones and flint. There are a lot of these: they will carpet the map." },
            { PickableGroup.Other,     "Anything you can pick that Map Pins does not recognise." },
        };

        // Row labels in English; the translation keys are made from the category or group.
        /// <summary>
        /// Every category passed to RowName must have an entry here.
        /// </summary>
        static readonly Dictionary<PinCategory, string> RowNames = new Dictionary<PinCategory, string>
        {
            { PinCategory.Chest,         "Chests" },
            { PinCategory.Beehive,       "Wild beehives" },
            { PinCategory.Runestone,     "Runestones" },
            { PinCategory.LoreStone,     "Lore stones" },
            { PinCategory.Leviathan,     "Leviathans" },
            { PinCategory.Wisp,          "Wisp fountains" },
            { PinCategory.Prop,          "Maypole" },
            { PinCategory.Home,          "Your bed (home)" },
            { PinCategory.Portal,        "Portals" },
        };
        /// <summary>
        /// Must hold every group GroupName is asked for.
        /// </summary>
        static readonly Dictionary<PickableGroup, string> GroupNames = new Dictionary<PickableGroup, string>
        {
            { PickableGroup.HighValue, "Valuable finds" },
            { PickableGroup.Berries,   "Berries and mushrooms" },
            { PickableGroup.Crops,     "Crops and herbs" },
            { PickableGroup.Junk,      "Branches, stones and flint" },
            { PickableGroup.Other,     "Anything else you can pick" },
        };
    }
}
