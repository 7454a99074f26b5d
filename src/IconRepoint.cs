using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace NormeNia
{
    // When the icon setting of a kind (or of a whole category) changes, that kind's pins already
    // on the map take the new icon. Changes made with no map open wait; a new world drops them.
    internal static class IconRepoint
    {
        private static readonly HashSet<ConfigEntry<PinIcon>> Pending = new HashSet<ConfigEntry<PinIcon>>();

        static IconRepoint()
        {
            foreach (ConfigEntry<PinIcon> icon in SetupMenu.Entries().OfType<ConfigEntry<PinIcon>>())
            {
                icon.SettingChanged += (sender, args) =>
                {
                    Pending.Add(icon);
                    Apply();
                };
            }
        }

        public static void Reset()
        {
            Pending.Clear();
        }

        private static void Apply()
        {
            Minimap map = Minimap.instance;
            List<Minimap.PinData> pins = MinimapAccess.GetPins(map);
            if (pins == null)
            {
                return;
            }
            foreach (Minimap.PinData pin in pins)
            {
                string[] key = (PinRecord.KeyOfIndexed(pin) ?? "").Split(new[] { ':' }, 2);
                if (key.Length < 2 || !Enum.TryParse(key[0], out PinCategory category))
                {
                    continue;
                }
                Plugin.CategorySettings settings = Plugin.SettingsFor(category);
                string subtype = key[1].Length > 0 ? key[1] : null;
                // A kind's own icon, or its category's, is the setting that draws it.
                if ((subtype != null && Pending.Contains(Plugin.KindIcon(subtype)))
                    || (settings != null && Pending.Contains(settings.IconIndex)))
                {
                    PinRecord.Repoint(map, pin, PinPlacer.IconFor(category, subtype, settings));
                }
            }
            Pending.Clear();
            PinStyles.RebuildOreTints();
        }
    }
}
