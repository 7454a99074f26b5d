/*
 * Resolves per-subtype pin colours and opacities from config and applies them to map pins that
 * have no style of their own. A built-in default table seeds the colour keys. KeyFor maps a pin's
 * category and subtype to a single config key, and For and OpacityFor read the configured values
 * under that key. ApplyToExisting walks every recorded pin, fills in only the colour or alpha that
 * is still at its default, writes the result back through PinStyles, then flags the minimap so it
 * redraws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    internal static class KindColours
    {
        /// <summary>
        /// Reflection handle on the minimap's private redraw flag. It is null if the field is not
        /// found, which is why the later SetValue call is null-conditional.
        /// </summary>
        private static readonly FieldInfo UpdateRequired =
            AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        // Default subtype colours for every curated vanilla pin type, keyed by the
        // vanilla pin name (so the type name doubles as its config key).
        public static readonly Dictionary<string, string> Table = Build();

        /// <summary>
        /// Built once, when the static Table field is first initialised.
        /// </summary>
        private static Dictionary<string, string> Build()
        {
            var d = new Dictionary<string, string>();

            // Ore and berry colours are copied in first. Because the dictionary indexer
            // overwrites, any later literal entry with the same key replaces them.
            foreach (var kv in Subtypes.OreColours) d[kv.Key] = kv.Value;
            foreach (var kv in Subtypes.BerryColours) d[kv.Key] = kv.Value;

            d["Mushroom"] = "D94B3C";
            d["Yellow Mushroom"] = "E8D44D";
            d["Magecap"] = "6FA8F0";
            d["Jotun Puffs"] = "D8C8E6";
            d["Smoke Puff"] = "A8A8A8";

            // These look like aggregate category names, which KeyFor produces when a pin has no
            // subtype, so they sit alongside the individual pin types.
            d["HighValue"] = "F28A2E";
            d["Berries"] = "C45C8A";
            d["Mushrooms"] = "D94B3C";
            d["Crops"] = "86C46B";
            d["Junk"] = "8A8A8A";

            d["Crypt"] = "8C8F94";
            d["Sunken Crypt"] = "6F9A68";
            d["Frost Cave"] = "9FD4EE";
            d["Troll Cave"] = "9A7A58";
            d["Infested Mine"] = "9A7BC4";
            d["Infested Citadel"] = "9A7BC4";
            d["Hildir Crypt"] = "C9473A";
            d["Hildir Cave"] = "C9473A";
            d["Putrid Hole"] = "8FA55A";
            d["Gates of Morkhalla"] = "A5604A";
            d["The Darkest Hole"] = "7A7A96";
            d["Winding Tunnels"] = "8A6C48";
            d["Bear Cave"] = "8A6C48";
            d["Place of Mystery"] = "C9A0FF";

            d["Fuling Village"] = "D98A3B";
            d["Greydwarf Camp"] = "6FA55A";
            d["Charred Fortress"] = "E0662A";
            d["Ashlands Ruin"] = "A5705A";
            d["Abandoned Village"] = "B8A27C";
            d["Abandoned Farm"] = "B8A27C";
            d["Deep North Village"] = "BFD7EA";
            d["Hildir Fortress"] = "C9473A";
            d["Hildir Camp"] = "C9473A";

            d["Eikthyr"] = "7FD0FF";
            d["The Elder"] = "7FBF6A";
            d["Bonemass"] = "A9B85A";
            d["Moder"] = "BFE6F5";
            d["Yagluth"] = "FF7A2E";
            d["The Queen"] = "A98BE6";
            d["Fader"] = "E0524A";
            d["Kall Fimbulbringer"] = "BFE6F5";
            d["Memorial Site"] = "C8C8C8";

            d["Brenna"] = "E0662A";
            d["Zil & Thungr"] = "8FB0E0";
            d["Geirrhafa"] = "9FD4EE";
            d["Fallen Valkyrie"] = "EDE8D4";
            d["Lord Reto"] = "E0662A";
            d["Haldor"] = "E8C25A";
            d["Hildir"] = "C9473A";
            d["Bog Witch"] = "7FBF6A";

            d["Shipwreck"] = "9A7A58";
            d["Ship Setting"] = "B8A27C";
            d["Swamp Hut"] = "8A7A52";
            d["Well"] = "7FB0E0";
            d["Dolmen"] = "A8A090";
            d["Stone Circle"] = "A8A090";
            d["Stone House"] = "A8A090";
            d["Abandoned House"] = "B8A27C";
            d["Log Cabin"] = "9A7A58";
            d["Deep North Hut"] = "BFD7EA";
            d["Fire Geyser"] = "E8562A";
            d["Tar Pit"] = "8A8274";
            d["Sulfur Arch"] = "E8D44D";
            d["Viaduct"] = "A8A090";
            d["Harbour"] = "9A7A58";
            d["Giant Sword"] = "E0D2AC";
            d["Giant Skull"] = "E0D2AC";
            d["Dvergr Excavation"] = "9A7BC4";
            d["Lighthouse"] = "E8D44D";
            d["Dvergr Tower"] = "9A7BC4";
            d["Petrified Troll"] = "9A9A9A";
            d["Lava Leviathan"] = "E8562A";
            d["Ancient Upgrade Station"] = "C9A0FF";
            d["Infested Tree"] = "8FA55A";
            d["Stone Tower Ruin"] = "A8A090";
            d["Stone Tower"] = "A8A090";
            d["Buried Chest"] = "D9A840";
            d["Maypole"] = "D95B4A";

            d["Greydwarf Shaman"] = "7FBF6A";
            d["Greydwarf"] = "6FA55A";
            d["Skeleton"] = "EDE8D4";
            d["Draugr"] = "9AB394";
            d["Fuling"] = "D98A3B";
            d["Seeker"] = "9A7BC4";
            d["Surtling"] = "F28A2E";
            d["Charred"] = "E0662A";
            d["Drake"] = "BFE6F5";
            d["Abomination"] = "8FA55A";
            d["Morgen"] = "A5705A";
            d["Volture"] = "9A8A7A";
            d["Tar Blob"] = "8A8274";
            d["Growth"] = "9AC96A";
            d["Boar"] = "9A6C48";
            d["Fenring"] = "C8CED8";
            d["Troll"] = "7FA58A";
            d["Wolf"] = "A8AEB8";
            d["Ulv"] = "A8AEB8";
            d["Deathsquito"] = "D0D86A";
            d["Lox"] = "9A7A58";
            d["Gjall"] = "C9A0FF";
            d["Tick"] = "9A8A7A";
            d["Wraith"] = "BFE6F5";

            d["Stone Golem"] = "9A9A9A";
            d["Serpent"] = "6FA8D0";

            d["Portal"] = "8FA0FF";
            d["Chest"] = "D9A840";
            d["Beehive"] = "F2C33D";
            d["Runestone"] = "7FB0E0";
            d["LoreStone"] = "7FB0E0";
            d["Leviathan"] = "5FA0D0";
            d["Wisp"] = "9CE8FF";
            d["Home"] = "EDE0B8";

            return d;
        }

        // The config key that a pin's subtype is stored under: the pin type itself,
        // or the category name (e.g. "Mushroom") for an aggregate pin with no type.
        public static string KeyFor(PinCategory category, string subtype)
        {
            // A null or empty subtype falls back to the enum name. For example, category Mushroom
            // with subtype "" gives the key "Mushroom".
            return string.IsNullOrEmpty(subtype) ? category.ToString() : subtype;
        }

        // The colour a pin's subtype should use, or null when that subtype has no
        // colour configured (in which case the caller falls back to the category's).
        public static Color? For(PinCategory category, string subtype)
        {
            // A null entry means no config exists for this key at all, as distinct from one that
            // holds an unparseable value.
            var entry = Plugin.KindColourEntry(KeyFor(category, subtype));
            if (entry == null) return null;
            // Surrounding whitespace and any leading '#' characters are stripped, then exactly one
            // '#' is re-added. So " #D94B3C " and "D94B3C" both parse as "#D94B3C". Text that
            // fails to parse yields null, just like a missing entry.
            var hex = entry.Value.Trim().TrimStart('#');
            return ColorUtility.TryParseHtmlString("#" + hex, out var c) ? (Color?)c : null;
        }

        // The opacity (0-1) a pin's subtype should use, falling back to fully opaque
        // when that subtype has no opacity configured.
        public static float OpacityFor(PinCategory category, string subtype)
        {
            var entry = Plugin.KindOpacityEntry(KeyFor(category, subtype));
            // The configured percentage is clamped to 10–100 before scaling. For example, 5
            // becomes 0.1, 150 becomes 1.0, and 60 becomes 0.6, so a configured pin can never
            // become fully invisible.
            return entry == null ? 1f : Mathf.Clamp(entry.Value, 10, 100) / 100f;
        }

        // Walks every live pin and restyles in place those without their own
        // colour or opacity. `pending` and `pendingOpacity` carry unsaved edits;
        // returns how many pins were restyled.
        public static int ApplyToExisting(Dictionary<string, int> pending = null, Dictionary<string, int> pendingOpacity = null)
        {
            int changed = 0;
            foreach (var pair in PinRecord.AllPositionsAndKeys())
            {
                var style = PinStyles.For(pair.Key);
                // A colour code of 0 is treated as "no colour of its own"; a non-zero code is left
                // untouched.
                bool colourUnstyled = style.Colour == 0;
                // Alpha counts as unset when it is approximately 1, so a pin deliberately set to
                // full opacity cannot be told apart from an unstyled one.
                bool alphaUnstyled = Mathf.Approximately(style.Alpha, 1f);

                if (colourUnstyled || alphaUnstyled)
                {
                    // The pin key is expected as "Category:subtype". Splitting into at most two
                    // parts keeps any further colons inside the subtype. A null key, or one with
                    // no colon, fails the length check and the pin is skipped.
                    var parts = (pair.Value ?? string.Empty).Split(new[] { ':' }, 2);
                    // Enum.TryParse here is case-sensitive, so a category name whose case does not
                    // match is skipped.
                    if (parts.Length == 2 && Enum.TryParse<PinCategory>(parts[0], out var cat))
                    {
                        var key = KeyFor(cat, parts[1]);

                        // An unsaved edit takes precedence over config even when its code is 0. In
                        // that case the colour becomes null and the pin's colour is left as it is,
                        // rather than falling back to the saved config.
                        Color? pendingColour =
                            pending != null && pending.TryGetValue(key, out int code)
                                ? (code != 0 ? (Color?)PinStyles.FromCode(code) : null)
                                : For(cat, parts[1]);
                        // A pending opacity is only divided by 100 and is not clamped the way
                        // OpacityFor clamps config values.
                        float opacity = pendingOpacity != null && pendingOpacity.TryGetValue(key, out int o)
                                ? o / 100f
                                : OpacityFor(cat, parts[1]);

                        bool touched = false;
                        if (colourUnstyled && pendingColour != null)
                        {
                            style.Colour = PinStyles.ToCode(pendingColour.Value);
                            touched = true;
                        }
                        // Only an opacity below 1 is written, since an unstyled pin is already at
                        // 1.
                        if (alphaUnstyled && opacity < 1f)
                        {
                            style.Alpha = opacity;
                            touched = true;
                        }
                        if (touched)
                        {
                            // Once written, the pin's colour is non-zero, so later calls treat it
                            // as having its own colour and leave it alone.
                            PinStyles.Set(pair.Key, style);
                            changed++;
                        }
                    }
                }
            }
            // Ask Valheim to rebuild the pins, but only when something changed.
            if (changed > 0 && Minimap.instance != null)
            {
                // Setting the flag on the live minimap instance makes it redraw its pins on its
                // next update. The call is skipped when no pins changed or no minimap exists.
                UpdateRequired?.SetValue(Minimap.instance, true);
            }
            return changed;
        }
    }
}
