using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace NormeNia
{
    // Text fields for the mod's panels, copied from the map's own pin name input so they look
    // and type like the game's.
    internal static class PinEditor
    {
        private static readonly List<TMP_InputField> Fields = new List<TMP_InputField>();

        /// <summary>A copy of the map's name input under the parent, empty; null when the map has none.</summary>
        public static TMP_InputField AddNameInput(Minimap map, Transform parent)
        {
            if (map.m_nameInput == null)
                return null;

            TMP_InputField field = Object.Instantiate(map.m_nameInput, parent);
            field.name = "Search";
            field.gameObject.SetActive(true);
            // Fresh events, so ending an edit here never names the map's pin.
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.text = string.Empty;
            Fields.Add(field);
            return field;
        }

        /// <summary>Whether the pointer is over a shown panel that holds one of these fields.</summary>
        public static bool PointerOverPanel()
        {
            foreach (TMP_InputField field in Fields)
            {
                if (field != null && field.transform.parent is RectTransform panel
                    && IconGrid.PointerOver(panel.gameObject, panel, IconGrid.CameraFor(panel.gameObject)))
                    return true;
            }
            return false;
        }
    }
}
