using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace NormeNia
{
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class Patch_Cluster_LeftClick
    {
        static readonly FieldInfo MapOffset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
        /// <summary>
        /// Runs before other prefixes so a cluster click is handled here before anything else.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Minimap __instance)
        {
            var pin = PinHover.Current;
            // Falls through to the game's own handling for plain pins and whenever Shift is held.
            if (!Clusters.Active || pin == null || Clusters.CountOf(pin) <= 1 ||
                ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false))
                return true;
            if (Plugin.ClusterClickAction.Value != ClusterClick.Zoom)
            {
                if (Plugin.ClusterClickAction.Value == ClusterClick.Spiderfy
                    && ClusterSpiderfy.Wants(Clusters.GroupOf(pin).Count))
                    ClusterSpiderfy.Open(__instance, pin);
                else
                    ClusterInspector.Open(__instance, pin);
                // Returning false skips the game's click handler, so a cluster click never places
                // or edits a pin.
                return false;
            }
            // Halves the zoom value to zoom in, but never below the map's minimum zoom.
            __instance.LargeZoom = Mathf.Max(__instance.m_minZoom, __instance.LargeZoom * 0.5f);
            if (Player.m_localPlayer != null && MapOffset != null)
                MapOffset.SetValue(__instance, pin.m_pos - Player.m_localPlayer.transform.position);
            return false;
        }
    }
}
