/*
 * Gives reflection access to two private fields of the map. GetPins returns the map's own list
 * object, so adding or removing pins there changes the map itself. Both methods do nothing, or
 * give null, when the map is null or the field lookup found nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace NormeNia
{
    // The map's private pin list and redraw flag, reached by their game names.
    internal static class MinimapAccess
    {
        private static readonly FieldInfo Pins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo UpdateRequired = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        public static List<Minimap.PinData> GetPins(Minimap map)
        {
            return map == null ? null : Pins?.GetValue(map) as List<Minimap.PinData>;
        }

        public static void RequestPinUpdate(Minimap map)
        {
            if (map != null)
            {
                UpdateRequired?.SetValue(map, true);
            }
        }
    }
}
