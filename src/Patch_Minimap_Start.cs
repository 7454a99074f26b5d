/*
 * Harmony postfix on Minimap.Start that, after the game's own Start runs, registers custom icons,
 * builds the icon picker and rebuilds ore tints.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    [HarmonyPatch(typeof(Minimap), "Start")]
    internal static class Patch_Minimap_Start
    {
        /// <summary>
        /// Harmony supplies the patched minimap object through the __instance parameter name.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            CustomIcons.Register(__instance);

            MapIconPicker.Build(__instance);
            PinStyles.RebuildOreTints();
        }
    }
}
