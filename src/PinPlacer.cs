using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace NormeNia
{
    // Puts the mod's own pins on the map (and in the record) for the world's events, and says
    // which pin type, and so which icon, a kind is drawn with.
    internal static class PinPlacer
    {
        // The same 12 units the discovery patch counts as one place.
        private const float SamePlace = 12f;
        // A tombstone comes to rest a few metres from where its owner fell.
        private const float TombReach = 10f;

        // Custom icons are pin types 100 + the icon's number (CustomIcons registers them).
        public static Minimap.PinType IconFor(PinCategory category, string subtype, Plugin.CategorySettings settings)
        {
            ConfigEntry<PinIcon> own = string.IsNullOrEmpty(subtype) ? null : Plugin.KindIcon(subtype);
            PinIcon icon = own != null && own.Value != PinIcon.Default ? own.Value
                : settings != null ? settings.IconIndex.Value : PinIcon.Default;
            if (icon != PinIcon.Default)
            {
                return (Minimap.PinType)(100 + (int)icon);
            }
            return category == PinCategory.BossAltar ? Minimap.PinType.Boss
                : category == PinCategory.Home ? Minimap.PinType.Bed : Minimap.PinType.Icon3;
        }

        // There is one home: an earlier Home pin goes when another bed becomes the spawn point.
        public static void PinHome(Vector3 pos, string name)
        {
            Plugin.CategorySettings settings = Plugin.SettingsFor(PinCategory.Home);
            if (Minimap.instance == null || settings == null || !settings.Enabled.Value)
            {
                return;
            }
            PinRecord.Forget(PinCategory.Home, pos, float.MaxValue, null);
            Place(PinCategory.Home, null, pos, name, settings);
        }

        public static bool PinDiscovered(string boss, Vector3 pos, string name)
        {
            Plugin.CategorySettings settings = Plugin.SettingsFor(PinCategory.BossAltar);
            ConfigEntry<bool> on = Plugin.KindSwitch(PinCategory.BossAltar, boss);
            if (Minimap.instance == null || settings == null || !settings.Enabled.Value || (on != null && !on.Value))
            {
                return false;
            }
            if (!PinRecord.HasCategoryNear(PinCategory.BossAltar, pos, SamePlace))
            {
                Place(PinCategory.BossAltar, boss, pos, name, settings);
            }
            return true;
        }

        private static void Place(PinCategory category, string subtype, Vector3 pos, string name, Plugin.CategorySettings settings)
        {
            Minimap.instance.AddPin(pos, IconFor(category, subtype, settings), name, true, false, 0L, default(Splatform.PlatformUserID));
            PinRecord.Add(category.ToString(), pos, subtype);
        }

        public static void ClearDeathPin(Vector3 pos)
        {
            List<Minimap.PinData> pins = MinimapAccess.GetPins(Minimap.instance);
            pins?.FindAll(p => p != null && p.m_type == Minimap.PinType.Death && Utils.DistanceXZ(p.m_pos, pos) <= TombReach)
                .ForEach(p => Minimap.instance.RemovePin(p));
        }

        // None when looted chests keep their icon.
        public static Minimap.PinType LootedChestType()
        {
            PinIcon icon = Plugin.LootedIcon.Value;
            return icon == PinIcon.Default ? Minimap.PinType.None : (Minimap.PinType)(100 + (int)icon);
        }

        // Null when the prefab is catalogued as something else, or is nothing the mod pins.
        public static string SubtypeFor(PinCategory category, int prefabHash, GameObject go)
        {
            KeyValuePair<PinCategory, string> kind;
            bool known = PinCatalog.ByHash.TryGetValue(prefabHash, out kind) || PinCatalog.Classify(go, out kind);
            return known && kind.Key == category ? kind.Value : null;
        }

        // Everything placed lives in PinRecord, which unloads with the world, so nothing is kept here.
        public static void Clear()
        {
        }
    }
}
