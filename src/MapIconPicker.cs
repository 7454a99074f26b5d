using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    // The panel of the mod's icons on the large map, with the pin filter above them. Choosing an
    // icon gives it to the next pin placed by hand; Shift+click gives it to a pin already there.
    // The panel is dragged by its edge and remembers where it was left.
    internal static class MapIconPicker
    {
        // CustomIcons registers icon n as pin type 100 + n; the game's own types all sit below.
        private const int TypeBase = 100;
        private const int Columns = 6;
        private const float Height = 372f;
        private const float FilterH = 28f;

        private static readonly MethodInfo SelectIcon = AccessTools.Method(typeof(Minimap), "SelectIcon");

        private static GameObject _panel;
        private static List<Image> _cells;
        private static Camera _camera;
        private static int _chosen = -1;

        public static RectTransform PanelRect { get; private set; }

        public static void Build(Minimap map)
        {
            if (map.m_largeRoot == null)
                return;

            _chosen = -1;
            _panel = new GameObject("LanrorioPins_IconPicker", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(map.m_largeRoot.transform, false);
            PanelRect = (RectTransform)_panel.transform;
            PanelRect.anchorMin = PanelRect.anchorMax = PanelRect.pivot = new Vector2(1f, 0f);
            PanelRect.anchoredPosition = new Vector2(-Plugin.MapPickerRight.Value, Plugin.MapPickerBottom.Value);
            PanelRect.sizeDelta = new Vector2(IconGrid.PanelWidth(Columns), Height);
            _panel.GetComponent<Image>().color = new Color(0.04f, 0.035f, 0.03f, 0.92f);
            _panel.AddComponent<PanelDrag>().Init(PanelRect, () =>
            {
                Plugin.MapPickerRight.Value = -PanelRect.anchoredPosition.x;
                Plugin.MapPickerBottom.Value = PanelRect.anchoredPosition.y;
            });

            var rail = new GameObject("Rail", typeof(RectTransform), typeof(Image));
            rail.transform.SetParent(PanelRect, false);
            var railRect = (RectTransform)rail.transform;
            railRect.anchorMin = new Vector2(0f, 1f);
            railRect.anchorMax = Vector2.one;
            railRect.pivot = new Vector2(0.5f, 1f);
            railRect.sizeDelta = new Vector2(0f, 2f);
            rail.GetComponent<Image>().color = IconGrid.Bronze;
            rail.GetComponent<Image>().raycastTarget = false;

            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(PanelRect, false);
            var titleRect = (RectTransform)titleGo.transform;
            titleRect.anchorMin = titleRect.anchorMax = titleRect.pivot = new Vector2(0f, 1f);
            titleRect.anchoredPosition = new Vector2(14f, -12f);
            titleRect.sizeDelta = new Vector2(IconGrid.PanelWidth(Columns) - 28f, 26f);
            TextMeshProUGUI title = Fonts.AddLabel(titleGo);
            title.text = "Pin icons";
            title.fontSize = 18f;
            title.color = new Color(0.95f, 0.92f, 0.82f, 1f);
            title.raycastTarget = false;

            // The filter: pins whose names lack it fade, and those that hold it leave their clusters.
            TMP_InputField filter = PinEditor.AddNameInput(map, PanelRect);
            if (filter != null)
            {
                filter.name = "Filter";
                var rt = (RectTransform)filter.transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 1f);
                rt.offsetMin = new Vector2(14f, 0f);
                rt.offsetMax = new Vector2(-14f, 0f);
                rt.anchoredPosition = new Vector2(0f, -44f);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, FilterH);
                if (filter.placeholder is TMP_Text hint)
                    hint.text = "Filter pins";
                filter.text = PinFilter.Text;
                TextFocus.Register(filter);
                filter.onValueChanged.AddListener(text =>
                {
                    PinFilter.Text = text;
                    MinimapAccess.RequestPinUpdate(map);
                });
            }

            _cells = IconGrid.Build(_panel, IconGrid.FindTemplateButton(map), code => Pick(map, code), 46f, FilterH + 4f);
            _camera = IconGrid.CameraFor(_panel);

            Plugin.MapPicker.SettingChanged -= Toggle;
            Plugin.MapPicker.SettingChanged += Toggle;
            Toggle(null, null);
        }

        private static void Toggle(object sender, System.EventArgs e)
        {
            if (_panel != null)
                _panel.SetActive(Plugin.MapPicker.Value);
        }

        // The map's own pin-type choice, set to the icon's type, places the next pin with it.
        private static void Pick(Minimap map, int code)
        {
            SelectIcon?.Invoke(map, new object[] { (Minimap.PinType)(TypeBase + code) });
            _chosen = code;
            Mark();
        }

        private static void Mark()
        {
            for (int i = 0; i < _cells.Count; i++)
            {
                if (_cells[i] != null)
                    IconGrid.SetCellSelected(_cells[i], i == _chosen);
            }
        }

        public static bool PointerOverPanel()
        {
            return IconGrid.PointerOver(_panel, PanelRect, _camera);
        }

        // Any of the mod's windows on the map: this panel, or the setup menu laid over it.
        public static bool PointerOverUi()
        {
            return PointerOverPanel() || SetupMenu.IsOpen;
        }

        /// <summary>Shift+click on a pin gives it the chosen icon; true when it took the click.</summary>
        public static bool TryEditPinUnderCursor(Minimap map)
        {
            Minimap.PinData pin = PinHover.Current;
            if (_chosen < 0 || pin == null
                || !ZInput.GetKey(KeyCode.LeftShift, false) && !ZInput.GetKey(KeyCode.RightShift, false))
                return false;
            return PinRecord.Repoint(map, pin, (Minimap.PinType)(TypeBase + _chosen));
        }

        /// <summary>Choosing one of the game's own pin types takes the mark off the chosen icon.</summary>
        public static void ClearHighlightsIfVanilla(Minimap.PinType type)
        {
            if ((int)type >= TypeBase || _cells == null)
                return;
            _chosen = -1;
            Mark();
        }
    }
}
