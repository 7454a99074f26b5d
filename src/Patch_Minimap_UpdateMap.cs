using System;
using HarmonyLib;

namespace NormeNia
{
    /// <summary>
    /// Smooth map zoom: the prefix moves the zoom part of the way to where the wheel put it, and
    /// the finalizer clears the flag however the update ended.
    /// This prefix runs before UpdateMap each frame, so the base reads the zoom and offset set
    /// here.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class Patch_Minimap_UpdateMap
    {
        // Log once; it would otherwise repeat every frame, for as long as the
        // game runs.
        static bool _warned;

        static void Prefix(Minimap __instance, Player player, bool takeInput)
        {
            try
            {
                SmoothZoom.Tick(__instance, player, takeInput);
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the game's own zoom handle this update. The warning is
                // logged only on the first failure.
                SmoothZoom.Suppress = false;
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Smooth zoom failed, the game's own zoom runs instead: " + ex);
                }
            }
        }

        /// <summary>
        /// A finalizer runs even when UpdateMap throws, so Suppress never outlasts a single update.
        /// </summary>
        static void Finalizer()
        {
            SmoothZoom.Suppress = false;
        }
    }
}
