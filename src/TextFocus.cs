using System.Collections.Generic;
using HarmonyLib;
using TMPro;

namespace NormeNia
{
    // The mod's own text fields count as the game's: while one has focus the game is typing,
    // so the letters do not also walk the player or press the map's keys.
    internal static class TextFocus
    {
        private static readonly List<TMP_InputField> Fields = new List<TMP_InputField>();

        public static void Register(TMP_InputField field)
        {
            Fields.Add(field);
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
        private static class Patch_InTextInput
        {
            private static void Postfix(ref bool __result)
            {
                if (!__result)
                    __result = Fields.Exists(f => f != null && f.isFocused);
            }
        }
    }
}
