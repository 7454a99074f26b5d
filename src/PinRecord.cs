using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NormeNia
{
    // The index of the mod's own ("auto") pins in the current world: position -> "Category:subtype".
    // Each world keeps it, with the pins' styles, in its own file in the config folder, read on
    // first use in that world and written by FlushNow; a line is "x;y;z;colour;alpha;key".
    internal static class PinRecord
    {
        private static readonly Dictionary<Vector3, string> Keys = new Dictionary<Vector3, string>();
        // Null until this world's file has been read.
        private static string _file;

        public static int Count
        {
            get { Load(); return Keys.Count; }
        }

        internal static void Load()
        {
            if (_file != null || ZNet.instance == null)
            {
                return;
            }
            _file = Path.Combine(BepInEx.Paths.ConfigPath, "carturpins_pins_" + ZNet.instance.GetWorldUID() + ".txt");
            if (!File.Exists(_file))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(_file))
            {
                string[] part = line.Split(new[] { ';' }, 6);
                if (part.Length < 6)
                {
                    continue;
                }
                var pos = new Vector3(Number(part[0]), Number(part[1]), Number(part[2]));
                if (part[5].Length > 0)
                {
                    Keys[pos] = part[5];
                }
                PinStyles.Set(pos, new PinStyles.Style { Colour = int.Parse(part[3], CultureInfo.InvariantCulture), Alpha = Number(part[4]) });
            }
        }

        // Round-trip text, so a position read back is the same key as the pin's.
        internal static string Text(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        public static void Add(string category, Vector3 pos, string subtype)
        {
            Load();
            Keys[pos] = category + ":" + subtype;
            if (Plugin.NewDefaultColours.Value && Enum.TryParse(category, out PinCategory kind))
            {
                Color? colour = KindColours.For(kind, subtype);
                PinStyles.Set(pos, new PinStyles.Style
                {
                    Colour = colour.HasValue ? PinStyles.ToCode(colour.Value) : 0,
                    Alpha = KindColours.OpacityFor(kind, subtype)
                });
            }
        }

        // Records of the category within radius (across the ground) whose subtype agrees.
        private static List<Vector3> Near(PinCategory category, Vector3 pos, float radius, string subtype)
        {
            Load();
            string prefix = category + ":";
            return Keys.Where(k => k.Value.StartsWith(prefix, StringComparison.Ordinal)
                    && Utils.DistanceXZ(k.Key, pos) <= radius
                    && (string.IsNullOrEmpty(subtype) || k.Value.Length == prefix.Length || k.Value.Substring(prefix.Length) == subtype))
                .Select(k => k.Key).ToList();
        }

        public static bool HasCategoryNear(PinCategory category, Vector3 pos, float radius)
        {
            return Near(category, pos, radius, null).Count > 0;
        }

        // Drops the matching records with their styles, and the map pins standing on them.
        public static bool Forget(PinCategory category, Vector3 pos, float radius, string subtype)
        {
            List<Vector3> gone = Near(category, pos, radius, subtype);
            List<Minimap.PinData> pins = MinimapAccess.GetPins(Minimap.instance);
            foreach (Vector3 at in gone)
            {
                Keys.Remove(at);
                PinStyles.Styles.Remove(at);
                pins?.FindAll(p => p != null && p.m_pos == at).ForEach(p => Minimap.instance.RemovePin(p));
            }
            return gone.Count > 0;
        }

        // False when the map has no icon for the type; the pin is left as it was.
        public static bool Repoint(Minimap map, Minimap.PinData pin, Minimap.PinType type)
        {
            Minimap.SpriteData icon = map.m_icons.Find(s => s.m_name == type);
            if (pin == null || icon == null)
            {
                return false;
            }
            pin.m_type = type;
            pin.m_icon = icon.m_icon;
            if (pin.m_iconElement != null)
            {
                pin.m_iconElement.sprite = icon.m_icon;
            }
            MinimapAccess.RequestPinUpdate(map);
            return true;
        }

        public static string KeyOfIndexed(Minimap.PinData pin)
        {
            Load();
            return pin != null && Keys.TryGetValue(pin.m_pos, out string key) ? key : null;
        }

        public static bool IsIndexedOurs(Minimap.PinData pin)
        {
            return KeyOfIndexed(pin) != null;
        }

        // A pin another player shared is never ours, whatever stands at its position.
        public static bool IsOursByName(Minimap.PinData pin)
        {
            return pin != null && pin.m_ownerID == 0L && IsIndexedOurs(pin);
        }

        public static HashSet<Minimap.PinData> OwnPins(Minimap map)
        {
            Load();
            return new HashSet<Minimap.PinData>((MinimapAccess.GetPins(map) ?? new List<Minimap.PinData>())
                .Where(p => p != null && Keys.ContainsKey(p.m_pos)));
        }

        public static IReadOnlyDictionary<Vector3, string> AllPositionsAndKeys()
        {
            Load();
            return Keys;
        }

        public static void FlushNow()
        {
            if (_file == null)
            {
                return;
            }
            File.WriteAllLines(_file, Keys.Keys.Union(PinStyles.Styles.Keys).Select(pos =>
            {
                PinStyles.Style style = PinStyles.For(pos);
                Keys.TryGetValue(pos, out string key);
                return string.Join(";", Text(pos.x), Text(pos.y), Text(pos.z),
                    style.Colour.ToString(CultureInfo.InvariantCulture), Text(style.Alpha), key);
            }).ToList());
        }

        // The next world reads its own file when it is first asked.
        public static void Unload()
        {
            Keys.Clear();
            PinStyles.Styles.Clear();
            _file = null;
        }
    }
}
