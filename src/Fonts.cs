using TMPro;
using UnityEngine;

namespace NormeNia
{
    /// <summary>Texts of the mod's own panels, in the font the game's texts use.</summary>
    internal static class Fonts
    {
        private static TMP_FontAsset _game;

        public static TextMeshProUGUI AddLabel(GameObject go)
        {
            // Taken from a text already in the scene, which is the game's own until the mod makes any.
            if (_game == null)
                foreach (TextMeshProUGUI text in Object.FindObjectsOfType<TextMeshProUGUI>())
                    if (text.font != null) { _game = text.font; break; }
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            if (_game != null) label.font = _game;
            return label;
        }
    }
}
