/*
 * Turns a setting, named by its logical section and key, into one plain English sentence. For
 * tries three lookups in one case-sensitive (ordinal) dictionary, from most to least specific: a
 * "@Section/Key" entry, then a bare key shared by every section, then a "@Section" entry that
 * covers every key in sections whose keys are item names, such as the ore, dungeon and boss lists.
 * The "@" prefix keeps section entries apart from bare keys, so a key spelled like a section name
 * cannot pick up the section's sentence. When nothing matches, the result is null.
 */
using System.Collections.Generic;

namespace NormeNia
{
    /// <summary>One short, plain sentence for every setting this mod adds.</summary>
    internal static class ConfigPlain
    {
        /// <summary>The sentence for a key, preferring the section's own wording. Null when there is none.</summary>
        public static string For(string logicalSection, string key)
        {
            // The most specific form, built as "@" + section + "/" + key. For example, For("Ores",
            // "TintByType") first looks for "@Ores/TintByType" and would return that entry ahead
            // of the generic "TintByType" sentence. Because the comparer is ordinal,
            // "@ores/TintByType" would not match. A null section or key still builds a string
            // here, since concatenation treats null as empty, giving for instance "@/TintByType".
            if (English.TryGetValue("@" + logicalSection + "/" + key, out string specific))
                return specific;

            // A bare key applies in every section that uses it. For example, "Enabled" returns
            // "Turn automatic pins for this on or off." for any per-place section. This lookup
            // runs before the section-wide one, so a named setting inside a list-like section
            // keeps its own wording. A null key fails here, because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            if (English.TryGetValue(key, out string generic))
                return generic;

            // The section-wide fallback for sections whose keys are item names. For example,
            // For("Ore Types", "Copper") finds neither "@Ore Types/Copper" nor a bare "Copper"
            // entry among those listed, so it returns "Pin this kind of ore." The section must
            // match exactly, with the same spaces and case, because the comparer is ordinal.
            if (English.TryGetValue("@" + logicalSection, out string section))
                return section;

            // The result is null, not an empty string, so callers must check for null before using
            // the sentence.
            return null;
        }

        /// <summary>Sentences keyed by the setting's key within its section.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            // ----- General --------------------------------------------------------------
            { "ApplyPreset",        "Turn many pin kinds on or off at once. It returns to None after it runs." },
            { "OpenSetup",          "Open Hugin's setup menu, where you choose what gets a pin, its icon and its colour." },
            { "ConfirmDelete",      "Ask before a right-click deletes a pin." },

            { "ZoomedInPinScale",   "How big pins are when the map is zoomed in." },
            { "ZoomedOutPinScale",  "How small pins get when the map is zoomed all the way out." },
            { "ShrinkPinsFromZoom", "How far you zoom out before pins begin to shrink." },
            { "HidePinsBeyond",     "Hide pins that are far from your character. 0 shows every pin." },
            { "MergeRepeatedPins",  "Draw one pin where several pins with the same name sit together." },
            { "PriorityZoomOut",    "When zoomed far out, keep only the pins worth the walk and hide the rest." },
            { "HiddenPins",         "Hide every pin with one of these names. They stay on your map and in your save." },
            { "PinSharing",         "Choose which of your pins a cartography table shares with other players." },
            { "NewDefaultColours",  "Give new pins the colour of what they mark." },
            { "SmoothMapZoom",      "Make the large map's mouse-wheel zoom smooth and zoom towards the pointer." },
            { "MapZoomStepPercent", "How much one turn of the mouse wheel zooms the map." },
            { "MapZoomDurationMs",  "How long a zoom takes to settle, in thousandths of a second." },
            { "ZoomPreset",         "Pick a ready-made wheel speed. It returns to None after it is applied." },
            { "PrecisionZoomPercent", "How much one wheel turn zooms while the precision key is held." },
            { "PrecisionZoomKey",   "Hold this key while using the wheel for finer zoom steps." },
            { "CursorCenteredZoom", "Zoom towards the mouse pointer instead of the middle of the map." },
            { "ClusterPins",        "Group crowded pins into one pin with a number on it when you zoom out." },
            { "ClusterClickAction", "What happens when you click a group's number." },
            { "MixedCategoryClusters", "Let different kinds of pins share one group." },
            { "SpiderfyMaxPins",    "The biggest group that fans out. Bigger groups open the list." },
            { "ShrinkCrowdedPins",  "Make pins that overlap smaller so you can tell them apart." },
            { "ShowPinLabels",      "Show the name under each pin this mod places." },
            { "HideCollidingLabels","Hide a name when it would be drawn on top of another name." },
            { "SmartLabelPlacement","Try moving a name above or beside its pin before hiding it." },
            { "HideGroupedLabels",  "Don't show the name on a group's pin until you point at it." },
            { "LabelScale",         "How big pin names are drawn." },
            { "HideLabelsFromZoom", "Stop showing pin names once you zoom out past this point." },
            { "AutoPinning",        "Place pins automatically. Off pauses it." },
            { "AutoPinningKey",     "The key that turns automatic pinning on or off while you play." },
            { "HidePinsKey",        "On the large map, the key that steps through all pins, mine only, auto only and none." },
            { "HideLabelsKey",      "On the large map, the key that hides or shows every pin's name." },
            { "SetupKey",           "On the large map, the key that opens Hugin's setup menu." },
            { "DiscoveryRadius",    "How close you must get, in metres, before something is pinned." },
            { "ScanIntervalSeconds","How often the mod checks what is near you, in seconds." },
            { "ResetPins",          "Remove every pin this mod placed in this world so they are pinned again. Returns to No." },
            { "MapPicker",          "Show the grid of custom pin icons on the large map." },
            { "MapPickerRight",     "How far from the right edge the icon grid sits." },
            { "MapPickerBottom",    "How far from the bottom edge the icon grid sits." },
            { "AutoProbeOnSpawn",   "Write a large diagnostics file a few seconds after loading. For mod developers." },

            // Per-place kinds
            { "Enabled",            "Turn automatic pins for this on or off." },
            { "Icon",               "Which icon the pins use on the map." },
            { "PinTypeFallback",    "The game's own pin icon used when the custom icons are off." },
            { "MinimumSpacing",     "Don't place a second pin closer than this many metres to the first." },

            // Ores
            { "TintByType",         "Colour each pin by what it is." },
            { "ForgetMined",        "Remove an ore pin once that deposit has been mined out." },

            // Pickables
            { "TintBerriesByType",  "Colour each berry pin by its berry." },
            { "HighValue",          "Pin the valuable pickables." },
            { "BerriesAndMushrooms","Pin berry bushes and mushrooms." },
            { "CropsAndHerbs",      "Pin wild crops and herbs." },
            { "BranchesStonesFlint","Pin branches, stones and flint." },
            { "HighValueIcon",      "The icon valuable pickables use." },
            { "BerriesIcon",        "The icon berry bushes use." },
            { "MushroomsIcon",      "The icon mushrooms use." },
            { "CropsIcon",          "The icon wild crops and herbs use." },
            { "JunkIcon",           "The icon branches, stones and flint use." },
            { "OtherIcon",          "The icon other pickables use." },
            { "Unrecognised",       "Pin pickables the mod does not have a name for." },

            // Dungeons and camps
            { "TickWhenLooted",     "Tick a dungeon's pin off once you have looted it." },
            { "LootedIcon",         "The icon an emptied chest gets." },
            { "LootedDisplay",      "How a looted chest's pin looks: faded, a new icon, or removed." },

            // Beds and things that move
            { "ReplaceBedMarker",   "Draw the mod's own icon for your bed." },
            { "Boats",              "Keep a pin on each of your boats as it moves." },
            { "Carts",              "Keep a pin on each of your carts as it moves." },
            { "Tames",              "Keep a pin on your named tames and anything you can ride." },
            { "Wild",               "Keep a pin on bears you have come across." },
            { "CartIcon",           "The icon for your carts." },
            { "ForgetRadius",       "How close you must be to a tracked thing's last spot to accept that it is gone." },

            // Icon lists
            { "@Ore Types",         "Pin this kind of ore." },
            { "@Ore Icons",         "The icon this kind of ore uses." },
            { "@Pickable Kinds",    "Pin this kind of pickable." },
            { "@Pickable Icons",    "The icon this kind of pickable uses." },
            { "@Dungeon Kinds",     "Pin this kind of dungeon." },
            { "@Dungeon Types",     "The icon this kind of dungeon uses." },
            { "@Dungeon Tick",      "Tick this kind of dungeon off once you have looted it." },
            { "@Camp Kinds",        "Pin this kind of camp." },
            { "@Camp Types",        "The icon this kind of camp uses." },
            { "@Landmark Kinds",    "Pin this kind of landmark." },
            { "@Landmark Icons",    "The icon this kind of landmark uses." },
            { "@Prop Kinds",        "Pin this kind of prop." },
            { "@Prop Icons",        "The icon this kind of prop uses." },
            { "@Spawner Kinds",     "Pin this kind of spawner." },
            { "@Spawner Icons",     "The icon this kind of spawner uses." },
            { "@Miniboss Kinds",    "Pin this miniboss." },
            { "@Miniboss Icons",    "The icon this miniboss uses." },
            { "@Boss Kinds",        "Pin this boss altar." },
            { "@Boss Icons",        "The icon this boss altar uses." },
            { "@Chest Site Kinds",  "Pin this kind of chest site." },
            { "@Chest Site Icons",  "The icon this kind of chest site uses." },
            { "@Trader Kinds",      "Pin this trader." },
            { "@Trader Icons",      "The icon this trader uses." },
            { "@Boat Icons",        "The icon this kind of boat uses." },
            { "@Tame Icons",        "The icon this tame uses." },
            { "@Wild Icons",        "The icon this wild animal uses." },
            { "@Kind Colours",      "The colour new pins of this kind are given. Empty for none." },
            { "@Kind Opacity",      "How solid new pins of this kind are, in percent." }
        };
    }
}
