using HarmonyLib;

namespace NormeNia
{
    // Which pins the large map shows (HidePinsKey steps All, Yours, Auto, None) and whether their
    // names are drawn (HideLabelsKey); Crowding and LabelCrowding apply both each frame.
    internal static class PinHiding
    {
        /// <summary>Yours is the hand-placed pins only, Auto the mod's own pins only.</summary>
        public enum Shown
        {
            All,
            Yours,
            Auto,
            None,
        }

        public static Shown Cycle;
        public static bool LabelsHidden;
    }

    // The large map's per-frame work that the game's own Update drives: the fan, the inspector,
    // the key hints, and the setup and hiding keys, which are left alone while a text field types.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Patch_Minimap_Update
    {
        private static void Postfix(Minimap __instance)
        {
            ClusterSpiderfy.Tick(__instance);
            ClusterInspector.Tick();
            MapHints.Tick(__instance);
            if (__instance.m_mode != Minimap.MapMode.Large || Minimap.InTextInput())
            {
                return;
            }
            if (Plugin.SetupKey.Value.IsDown())
            {
                SetupMenu.Open();
            }
            if (Plugin.HidePinsKey.Value.IsDown())
            {
                PinHiding.Cycle = (PinHiding.Shown)(((int)PinHiding.Cycle + 1) % 4);
            }
            if (Plugin.HideLabelsKey.Value.IsDown())
            {
                PinHiding.LabelsHidden = !PinHiding.LabelsHidden;
            }
        }
    }
}
