using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia;

// Client-side hover over the map pins: the pin nearest the cursor is enlarged and gets a label.
// Only one pin is hovered at a time, so a single label object is enough. Neither the enlarged
// icon nor the label changes any pin data.
internal static class PinHover
{
    public static Minimap.PinData Current { get; private set; }

    // Scale of the hovered pin; every other pin stays at 1.
    private const float Grow = 1.3f;

    // How far to the right of the pointer the label's left edge sits, so the label does not cover
    // the hovered icon.
    private const float CursorGap = 20f;

    public static float ScaleFor(Minimap.PinData pin) => ReferenceEquals(pin, Current) ? Grow : 1f;

    public static void Find(Minimap map, List<Minimap.PinData> pins)
    {
        Minimap.PinData hit = null;
        // Outside the large map, hit stays null, so the hover and label are cleared.
        if (map.m_mode == Minimap.MapMode.Large && pins != null)
        {
            // No hover while the mouse is over one of our own panels.
            if (!ZInput.IsMouseActive() || !PinEditor.PointerOverPanel()
                    && !MapIconPicker.PointerOverUi()
                    && !ClusterInspector.PointerOver())
            {
                // Nearest icon to the pointer, not simply the first one found, so that with two pins close
                // together the hovered one does not depend on the list order. Distances are measured in the
                // icons' own local space.
                Vector2 cursor = new Vector2(float.MaxValue, float.MaxValue);
                float best = float.MaxValue;
                foreach (Minimap.PinData data in pins)
                {
                    Image icon = data?.m_iconElement;
                    // Pins with a world size and hidden or inactive icons are never hovered.
                    if (icon == null || data.m_worldSize > 0f || !icon.enabled || !icon.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // The pointer is converted only once, into the local space of the first usable
                    // icon. The distance check below assumes every icon shares that space.
                    if (cursor.x == float.MaxValue)
                    {
                        cursor = LabelCrowding.CursorIn(icon);
                    }

                    RectTransform rect = icon.rectTransform;
                    // The hit radius is half the icon's width times its current local scale. A
                    // 32-wide icon at scale 1 reacts within 16 units.
                    float radius = rect.rect.width * 0.5f * rect.localScale.x;
                    float distance = Vector2.Distance(rect.localPosition, cursor);
                    if (distance < radius && distance < best)
                    {
                        best = distance;
                        hit = data;
                    }
                }
            }
        }

        // The pin refresh and the label text run only when the hovered pin changes. Moving within
        // the same pin skips them.
        if (!ReferenceEquals(hit, Current))
        {
            Current = hit;
            // A refresh is needed so ScaleFor's new sizes are applied to the old and new pin.
            MinimapAccess.RequestPinUpdate(map);
            if (hit?.m_iconElement != null)
            {
                // Drawn last, the enlarged icon sits above its neighbours.
                hit.m_iconElement.transform.SetAsLastSibling();
            }

            SetTag(hit);
        }

        // The label is placed every call, so it follows the pointer even when the hovered pin
        // stays the same.
        PlaceTag(hit);
    }

    private static TextMeshProUGUI _tag;

    // One shared label, moved next to the hovered icon and hidden when nothing is hovered.
    private static void SetTag(Minimap.PinData pin)
    {
        if (pin?.m_iconElement == null)
        {
            if (_tag != null)
            {
                _tag.gameObject.SetActive(false);
            }

            ClusterPopup.Hide();
            return;
        }

        if (_tag == null)
        {
            _tag = Fonts.AddLabel(new GameObject("LanrorioPins_HoverOrigin", typeof(RectTransform)));
            _tag.alignment = TextAlignmentOptions.Left;
            _tag.textWrappingMode = TextWrappingModes.NoWrap;
            _tag.raycastTarget = false;
            _tag.color = new Color(0.9f, 0.86f, 0.72f, 1f);
            _tag.rectTransform.sizeDelta = new Vector2(160f, 24f);
            // A left-middle pivot makes the label extend rightwards from its position.
            _tag.rectTransform.pivot = new Vector2(0f, 0.5f);
        }

        Transform parent = pin.m_iconElement.transform.parent;
        if (_tag.transform.parent != parent)
        {
            _tag.transform.SetParent(parent, false);
        }

        TMP_Text nameText = pin.m_NamePinData?.PinNameText;
        // The label is 80% of the pin name's font size, so 20 becomes 16. Without a name text it
        // falls back to 14.
        _tag.fontSize = nameText != null ? nameText.fontSize * 0.8f : 14f;

        // A cluster gets a count, and says what a click on it does. The label does not wrap, so it
        // stays on a single line.
        int siblings = Clusters.CountOf(pin);
        _tag.text = siblings > 1
            ? $"{siblings} x {Labels.Localize(pin.m_name)}  (click to {(Plugin.ClusterClickAction.Value == ClusterClick.Inspector ? "list" : "zoom in")})"
            : pin.m_ownerID != 0 ? "Shared pin" : PinRecord.IsOursByName(pin) ? "Auto pin" : "Your pin";

        if (siblings > 1 && ClusterPopup.Show(pin, parent))
        {
            // The popup carries the names, so the label is not shown as well.
            _tag.gameObject.SetActive(false);
            return;
        }

        ClusterPopup.Hide();
        _tag.gameObject.SetActive(true);
        _tag.transform.SetAsLastSibling();
    }

    // Beside the cursor rather than on it, so the label and the cluster popup do not cover the
    // hovered icon.
    private static void PlaceTag(Minimap.PinData pin)
    {
        if (pin?.m_iconElement == null)
        {
            return;
        }

        Vector2 cursor = LabelCrowding.CursorIn(pin.m_iconElement);
        ClusterPopup.Place(new Vector3(cursor.x + CursorGap, cursor.y - 8f, 0f));
        if (_tag == null || !_tag.gameObject.activeSelf)
        {
            return;
        }

        _tag.rectTransform.localPosition = new Vector3(cursor.x + CursorGap, cursor.y, 0f);
    }
}
