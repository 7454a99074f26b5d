/*
 * Binds the plug-in's settings into the loader's config file and keeps them in static fields and
 * dictionaries, which the rest of the program reads directly or through the lookup methods at the
 * end. Awake does the whole setup in one fixed order: general settings, one page per category, the
 * pickable groups, two pages per kind table, then a colour and an opacity for each distinct colour
 * key, followed by a single save. Only once all entries exist does it turn OpenSetup into a
 * button, write and apply the translated texts, hook language changes and apply the Harmony
 * patches. Per-category and per-group data sit in arrays indexed by enum value, so their order
 * must follow the enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    /// <summary>
    /// The plug-in the loader starts: binds every setting the other classes read, words them
    /// in the game's language and applies the Harmony patches.
    /// </summary>
    [BepInPlugin(Guid, "Carturpins", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plug-in id and as the Harmony instance id in Awake, so changing it
        /// renames the owner of the patches as well.
        /// </summary>
        public const string Guid = "lanrorio.carturpins";

        /// <summary>Who may see our pins at a cartography table. Off is the older name of Everything.</summary>
        internal enum PinSharingMode { Everything, HandPlacedOnly, Nothing, Off = Everything }

        /// <summary>The page of one category: its master switch and the icon its pins fall back to.</summary>
        internal sealed class CategorySettings
        {
            /// <summary>
            /// Filled once per category in Awake and reached through SettingsFor.
            /// </summary>
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<PinIcon> IconIndex;
        }

        /// <summary>
        /// Assigned at the start of Awake, so it is null for any code that runs before then.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Each is assigned once in Awake and is null until it runs; other classes read these
        /// fields directly.
        /// </summary>
        internal static ConfigEntry<bool> OpenSetup, NewDefaultColours, MergeRepeatedPins, SmoothMapZoom, CursorCenteredZoom,
            ClusterPins, MixedCategoryClusters, MapPicker;
        internal static ConfigEntry<DeleteConfirm> ConfirmDelete;
        internal static ConfigEntry<PinSharingMode> PinSharing;
        /// <summary>
        /// Holds the comma-separated names as one raw string; the entry itself does no splitting.
        /// </summary>
        internal static ConfigEntry<string> HiddenPins;
        internal static ConfigEntry<int> HidePinsBeyond, MapZoomStepPercent, MapZoomDurationMs, PrecisionZoomPercent,
            SpiderfyMaxPins, HideLabelsScale, HideLabelsFromZoom;
        internal static ConfigEntry<float> MapPickerRight, MapPickerBottom;
        internal static ConfigEntry<KeyboardShortcut> PrecisionZoomKey, HidePinsKey, HideLabelsKey, SetupKey;
        internal static ConfigEntry<ClusterClick> ClusterClickAction;
        internal static ConfigEntry<PinIcon> LootedIcon;

        /// <summary>
        /// Filled in Awake with one entry per PinCategory value; SettingsFor yields null for any
        /// category missing here.
        /// </summary>
        private static readonly Dictionary<PinCategory, CategorySettings> Categories = new Dictionary<PinCategory, CategorySettings>();
        // Keyed "Category/kind": one kind may stand in two tables, each with its own switch.
        private static readonly Dictionary<string, ConfigEntry<bool>> KindSwitches = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Keyed by kind name alone, which is why KindIcon takes no category.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<PinIcon>> KindIcons = new Dictionary<string, ConfigEntry<PinIcon>>();
        private static readonly Dictionary<PickableGroup, ConfigEntry<bool>> GroupSwitches = new Dictionary<PickableGroup, ConfigEntry<bool>>();
        private static readonly Dictionary<PickableGroup, ConfigEntry<PinIcon>> GroupIcons = new Dictionary<PickableGroup, ConfigEntry<PinIcon>>();
        /// <summary>
        /// Both are keyed by the colour keys Awake gathers: KindColours.KeyFor keys, category
        /// names, pickable group names and KindColours.Table's keys.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> Colours = new Dictionary<string, ConfigEntry<string>>();
        private static readonly Dictionary<string, ConfigEntry<int>> Opacities = new Dictionary<string, ConfigEntry<int>>();

        // Per category, in PinCategory order: the icon its pins use, and what its switch pins.
        private static readonly PinIcon[] CategoryIcons =
        {
            PinIcon.OreGeneric, PinIcon.PlantBlueberry, PinIcon.DungeonStairs, PinIcon.UtilCampfire, PinIcon.UtilBossAltar,
            PinIcon.UtilWarning, PinIcon.PoiStoneTower, PinIcon.SpawnerPentagram, PinIcon.UtilCoins, PinIcon.UtilChest,
            PinIcon.UtilBeehive, PinIcon.PoiRunestone, PinIcon.UtilQuestion, PinIcon.PoiLeviathan, PinIcon.PoiYggRoot,
            PinIcon.PoiMaypole, PinIcon.UtilBaseBed, PinIcon.PoiPortal
        };
        /// <summary>
        /// Same length and order as CategoryIcons, 18 entries: Awake indexes both by the category's
        /// int value, so a PinCategory value of 18 or more would throw there.
        /// </summary>
        private static readonly string[] CategoryText =
        {
            "Ore deposits and other things worth mining.", "Plants and items you can pick up.", "Dungeon entrances.",
            "Camps, villages and fortresses.", "Boss altars, where bosses are summoned.", "Minibosses.", "Landmarks on the surface.",
            "Creature spawners.", "Traders.", "Chests out in the world.", "Wild beehives, for honey and queen bees.",
            "Runestones with lore to read.", "Lore stones.", "Leviathans, the great sea creatures you can mine.",
            "Wisp fountains in the Mistlands.", "The maypole.", "Your bed: one pin where you wake up.", "Your portals, named with their tag."
        };
        // Per pickable group: the switch's key and its icon.
        private static readonly string[] GroupKeys = { "HighValue", "BerriesAndMushrooms", "CropsAndHerbs", "BranchesStonesFlint", "Unrecognised" };
        /// <summary>
        /// Indexed by the group's int value, like GroupKeys, so both need one entry per
        /// PickableGroup in enum order.
        /// </summary>
        private static readonly PinIcon[] GroupIconDefaults =
            { PinIcon.OreSurtlingCore, PinIcon.PlantRaspberry, PinIcon.PlantCarrot, PinIcon.ResourceBranch, PinIcon.UtilQuestion };

        private void Awake()
        {
            // Copied to a static field so classes without a plug-in instance can log.
            Log = Logger;
            // Saved once at the end, not once per bind.
            Config.SaveOnConfigSet = false;

            // The drawer set later in Awake shows this entry as a button rather than a checkbox.
            OpenSetup = Bind("01 General", "OpenSetup", false, "A button; it works while you are in a world.");
            ConfirmDelete = Bind("01 General", "ConfirmDelete", DeleteConfirm.AutoPinsOnly,
                "AutoPinsOnly asks for a second right-click within 2 seconds before an auto pin is deleted, All asks for every pin, Off deletes at once. Ctrl+Z on the large map brings the last deleted pins back.");
            PinSharing = Bind("01 General", "PinSharing", PinSharingMode.Everything,
                "Everything shares all your pins, as the game does; HandPlacedOnly keeps the auto pins to yourself; Nothing shares none of your pins. Off is the same as Everything.");
            NewDefaultColours = Bind("01 General", "NewDefaultColours", true, "New auto pins take their kind's colour and opacity (the Kind Colours and Kind Opacity pages).");
            HiddenPins = Bind("01 General", "HiddenPins", "", "Pin names, separated by commas.");
            HidePinsBeyond = Bind("01 General", "HidePinsBeyond", 0, "In metres.", new AcceptableValueRange<int>(0, 20000));
            MergeRepeatedPins = Bind("01 General", "MergeRepeatedPins", true, "Pins of one name within 5 m of each other are drawn as one, named with how many there are.");

            SmoothMapZoom = Bind("02 Map Zoom", "SmoothMapZoom", true, "Off gives the game's own wheel zoom back.");
            MapZoomStepPercent = Bind("02 Map Zoom", "MapZoomStepPercent", 20, "Percent of the zoom per wheel notch.", new AcceptableValueRange<int>(5, 100));
            MapZoomDurationMs = Bind("02 Map Zoom", "MapZoomDurationMs", 150, "0 jumps at once.", new AcceptableValueRange<int>(0, 1000));
            PrecisionZoomPercent = Bind("02 Map Zoom", "PrecisionZoomPercent", 5, "Percent of the zoom per wheel notch.", new AcceptableValueRange<int>(1, 50));
            PrecisionZoomKey = Bind("02 Map Zoom", "PrecisionZoomKey", new KeyboardShortcut(KeyCode.LeftShift), "LeftShift also accepts RightShift.");
            CursorCenteredZoom = Bind("02 Map Zoom", "CursorCenteredZoom", true, "The point under the pointer stays where it is while the map zooms.");

            ClusterPins = Bind("03 Clusters", "ClusterPins", true, "Three or more auto pins of one kind close together become one pin with a count.");
            ClusterClickAction = Bind("03 Clusters", "ClusterClickAction", ClusterClick.Zoom,
                "Zoom zooms in on the group, Inspector lists its pins, Spiderfy fans them out round it. Shift+click keeps the game's own click.");
            SpiderfyMaxPins = Bind("03 Clusters", "SpiderfyMaxPins", 12, "Bigger groups open the list instead.", new AcceptableValueRange<int>(2, 50));
            MixedCategoryClusters = Bind("03 Clusters", "MixedCategoryClusters", false, "Groups then form by how much the pins are worth the walk, not by kind.");

            // Stored under the key LabelScale, not the field's name, so the file and the settings
            // window show LabelScale.
            HideLabelsScale = Bind("04 Labels", "LabelScale", 100, "In percent; 0 shows no labels.", new AcceptableValueRange<int>(0, 200));
            HideLabelsFromZoom = Bind("04 Labels", "HideLabelsFromZoom", 60, "Percent of the zoom range; 100 never hides them.", new AcceptableValueRange<int>(0, 100));

            HidePinsKey = Bind("05 Keys", "HidePinsKey", new KeyboardShortcut(KeyCode.H), "");
            HideLabelsKey = Bind("05 Keys", "HideLabelsKey", new KeyboardShortcut(KeyCode.L), "");
            SetupKey = Bind("05 Keys", "SetupKey", new KeyboardShortcut(KeyCode.P), "");

            MapPicker = Bind("06 Icon Picker", "MapPicker", true, "Choose an icon for your next pin; Shift+click a pin to give it that icon.");
            MapPickerRight = Bind("06 Icon Picker", "MapPickerRight", 20f, "In pixels; dragging the panel sets it.");
            MapPickerBottom = Bind("06 Icon Picker", "MapPickerBottom", 120f, "In pixels; dragging the panel sets it.");

            // One page per category, numbered from 10 so the general pages come first.
            foreach (PinCategory category in Enum.GetValues(typeof(PinCategory)))
            {
                // The int value picks the page number and both array entries: a category whose
                // value is 3 lands on the page "13 " followed by its enum name.
                string page = Page(10 + (int)category, category.ToString());
                Categories[category] = new CategorySettings
                {
                    Enabled = Bind(page, "Enabled", true, CategoryText[(int)category]),
                    IconIndex = Bind(page, "Icon", CategoryIcons[(int)category], "")
                };
            }
            // Builds the same page string the loop built for Chest, so the looted icon joins the
            // Chest page instead of starting a new section.
            LootedIcon = Bind(Page(10 + (int)PinCategory.Chest, "Chest"), "LootedIcon", PinIcon.UtilChestOpen, "");
            string pickables = Page(10 + (int)PinCategory.Pickable, "Pickable");
            // Each group gets a switch under its GroupKeys name and an icon under its enum name
            // plus "Icon", both on the Pickable page.
            foreach (PickableGroup group in Enum.GetValues(typeof(PickableGroup)))
            {
                // Branches, stones and flint would carpet the map, so they start off.
                GroupSwitches[group] = Bind(pickables, GroupKeys[(int)group], group != PickableGroup.Junk, "");
                GroupIcons[group] = Bind(pickables, group + "Icon", GroupIconDefaults[(int)group], "");
            }

            // Two pages per kind table, its switches and its icons; each name block is the start of the
            // PinIcon names a kind's own icon is looked for under.
            var tables = new (PinCategory Category, Subtypes.Entry[] Table, string Kinds, string Icons, string Blocks)[]
            {
                (PinCategory.Ore, Subtypes.Ores, "Ore Types", "Ore Icons", "Ore|Resource"),
                (PinCategory.Dungeon, Subtypes.Dungeons, "Dungeon Kinds", "Dungeon Types", "Dungeon|Poi"),
                (PinCategory.Camp, Subtypes.Camps, "Camp Kinds", "Camp Types", "Poi|Dungeon"),
                (PinCategory.BossAltar, Subtypes.Bosses, "Boss Kinds", "Boss Icons", "Boss"),
                (PinCategory.Miniboss, Subtypes.Minibosses, "Miniboss Kinds", "Miniboss Icons", "Creature|Npc"),
                (PinCategory.Landmark, Subtypes.Landmarks, "Landmark Kinds", "Landmark Icons", "Poi|Dungeon|Spawner"),
                (PinCategory.Spawner, Subtypes.Spawners, "Spawner Kinds", "Spawner Icons", "Spawner"),
                (PinCategory.Trader, Subtypes.Traders, "Trader Kinds", "Trader Icons", "Npc")
            };
            List<string> colourKeys = new List<string>();
            // Table i takes pages 30 + 2i and 31 + 2i: Ore (i = 0) gets 30 and 31, Trader (i = 7)
            // gets 44 and 45, which leaves 46 and 47 for the colour pages below.
            for (int i = 0; i < tables.Length; i++)
                foreach (Subtypes.Entry entry in Subtypes.DistinctOf(tables[i].Table))
                {
                    // The one kind cleared in seconds and rarely worth a trip back starts off.
                    KindSwitches[tables[i].Category + "/" + entry.Name] = Bind(Page(30 + 2 * i, tables[i].Kinds), entry.Name, entry.Name != "Greydwarf Camp", "");
                    // Only the first table that lists a name binds its icon, with that table's
                    // blocks; a later table listing the same name gets a switch of its own but
                    // shares this icon entry.
                    if (!KindIcons.ContainsKey(entry.Name))
                        KindIcons[entry.Name] = Bind(Page(31 + 2 * i, tables[i].Icons), entry.Name, IconNamed(entry.Name, tables[i].Blocks), "");
                    // May gather repeats here; the Distinct below drops them before anything is
                    // bound.
                    colourKeys.Add(KindColours.KeyFor(tables[i].Category, entry.Name));
                }

            // Colours for every kind, every category and pickable group the setup menu shows, and every
            // pin type the default table colours.
            colourKeys.AddRange(Enum.GetNames(typeof(PinCategory)));
            colourKeys.AddRange(Enum.GetNames(typeof(PickableGroup)));
            colourKeys.AddRange(KindColours.Table.Keys);
            // Distinct keeps the first occurrence of each key, so a kind key that is also in
            // KindColours.Table or matches an enum name is bound only once.
            foreach (string key in colourKeys.Distinct())
            {
                // The default colour is the table's hex string when the key is found there and an
                // empty string otherwise; the opacity starts at 100 within 0 to 100.
                Colours[key] = Bind(Page(46, "Kind Colours"), key, KindColours.Table.TryGetValue(key, out string hex) ? hex : "", "");
                Opacities[key] = Bind(Page(47, "Kind Opacity"), key, 100, "", new AcceptableValueRange<int>(0, 100));
            }

            // Restored so that values changed later, for instance in the settings window, are
            // written at once; the explicit Save then writes all entries bound above in one go.
            Config.SaveOnConfigSet = true;
            Config.Save();

            // The settings window draws this one as a button, at the top of the first page, as the setup
            // menu's own text promises.
            ConfigurationManagerAttributes button = ConfigText.TagOf(OpenSetup);
            button.Order = int.MaxValue;
            // The drawer replaces the checkbox, so clicking never changes the entry's bool value;
            // it only calls SetupMenu.Open.
            button.CustomDrawer = entry =>
            {
                if (GUILayout.Button("Open setup menu", GUILayout.ExpandWidth(true)))
                    SetupMenu.Open();
            };

            // Runs after all binds so the texts can cover each entry; Apply then words them in the
            // current language, and the handler below repeats that whenever the language changes.
            Translations.WriteTemplate();
            ConfigText.AppendTemplate(Config, Paths.ConfigPath);
            ConfigText.Apply(Config, Localization.instance.GetSelectedLanguage());
            Localization.OnLanguageChange += () => ConfigText.Apply(Config, Localization.instance.GetSelectedLanguage());

            // Patched last, so no patched method can run this plug-in's code before the settings
            // it reads are bound.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo("Loaded " + Config.Keys.Count + " settings.");
        }

        /// <summary>
        /// A null range leaves the value unchecked; with an AcceptableValueRange, BepInEx clamps
        /// values into it, so a HidePinsBeyond of 30000 in the file is read as 20000.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null) =>
            Config.Bind(section, key, value, new ConfigDescription(description, range));

        /// <summary>
        /// The two-digit number keeps sections sorting by number as text: Page(5, "X") gives "05
        /// X", which comes before "10 ...", whereas "5 X" would sort after it.
        /// </summary>
        private static string Page(int number, string name) => number.ToString("00") + " " + name;

        /// <summary>
        /// A kind's own icon: the first PinIcon named after it under one of the blocks, e.g. "Copper" gives
        /// OreCopper and "Greydwarf" SpawnerGreydwarfNest. Default, the category's icon, where none is.
        /// </summary>
        private static PinIcon IconNamed(string kind, string blocks)
        {
            // Removes every "The " followed by a space, then all remaining spaces: "The Elder"
            // becomes "Elder", and with the block "Boss" the test looks for a name starting with
            // "BossElder", ignoring case.
            string name = kind.Replace("The ", "").Replace(" ", "");
            // Values come in ascending order and a prefix match also accepts longer names, so when
            // several icons start with the same text, the one with the lowest value wins.
            foreach (PinIcon icon in Enum.GetValues(typeof(PinIcon)))
                if (blocks.Split('|').Any(block => icon.ToString().StartsWith(block + name, StringComparison.OrdinalIgnoreCase)))
                    return icon;
            return PinIcon.Default;
        }

        /// <summary>
        /// These lookups return null for an unknown key instead of throwing, so callers have to
        /// check the result.
        /// </summary>
        internal static CategorySettings SettingsFor(PinCategory category) => Categories.GetValueOrDefault(category);
        /// <summary>
        /// The key must be built exactly as in Awake: the category's enum name, a slash, then the
        /// kind name.
        /// </summary>
        internal static ConfigEntry<bool> KindSwitch(PinCategory category, string kind) => KindSwitches.GetValueOrDefault(category + "/" + kind);
        internal static ConfigEntry<PinIcon> KindIcon(string kind) => KindIcons.GetValueOrDefault(kind);
        internal static ConfigEntry<bool> PickableSwitch(PickableGroup group) => GroupSwitches.GetValueOrDefault(group);
        internal static ConfigEntry<PinIcon> PickableIcon(PickableGroup group) => GroupIcons.GetValueOrDefault(group);
        /// <summary>
        /// Colour and opacity entries share one key set, so a key found by one lookup is found by
        /// the other.
        /// </summary>
        internal static ConfigEntry<string> KindColourEntry(string key) => Colours.GetValueOrDefault(key);
        internal static ConfigEntry<int> KindOpacityEntry(string key) => Opacities.GetValueOrDefault(key);
    }
}
