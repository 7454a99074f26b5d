using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>
    /// Tracks, per map marker, whether its pin is the leader of a cluster, and if so keeps a
    /// count badge on it.
    /// </summary>
    internal static class ClusterBadge
    {
        /// <summary>
        /// Weakly keyed on the marker image, so a badge entry disappears with the marker and the
        /// table never keeps markers alive.
        /// </summary>
        static readonly ConditionalWeakTable<Image, GameObject> Badges = new();        // Image -> badge

        public static void Sync(Minimap.PinData pin)
        {
            if (pin?.m_iconElement == null) return;
            bool clustered = Clusters.Active && Clusters.CountOf(pin) > 1;

            if (!clustered)
            {
                if (Badges.TryGetValue(pin.m_iconElement, out var keep))
                {
                    // The Unity object can already be destroyed while the table entry remains,
                    // hence the null check.
                    if (keep != null) UnityEngine.Object.Destroy(keep);
                    Badges.Remove(pin.m_iconElement);
                }
                return;
            }
            if (!Badges.TryGetValue(pin.m_iconElement, out var badge) || badge == null)
            {
                badge = Create(pin.m_iconElement.transform);
                // Clears any entry whose badge was destroyed, since Add throws on an existing key.
                Badges.Remove(pin.m_iconElement);
                Badges.Add(pin.m_iconElement, badge);
            }
            Apply(badge, Clusters.CountOf(pin), Clusters.IsMixed(pin));
        }

        static GameObject Create(Transform marker)
        {
            var badge = new GameObject("LanrorioBadge", typeof(RectTransform), typeof(Image));
            badge.transform.SetParent(marker, false);
            var rect = (RectTransform)badge.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(-3f, 5f);
            rect.sizeDelta = new Vector2(20f, 20f);
            var dot = badge.GetComponent<Image>();
            dot.sprite = IconGrid.Disc();
            dot.color = new Color(0.07f, 0.06f, 0.05f, 0.95f);
            dot.raycastTarget = false;

            var ring = new GameObject("Ring", typeof(RectTransform), typeof(Image));
            ring.transform.SetParent(badge.transform, false);
            var ringRect = (RectTransform)ring.transform;
            ringRect.anchorMin = Vector2.zero; ringRect.anchorMax = Vector2.one;
            ringRect.offsetMin = ringRect.offsetMax = Vector2.zero;
            var ringImage = ring.GetComponent<Image>();
            ringImage.sprite = IconGrid.Ring();
            ringImage.raycastTarget = false;

            var labelObj = new GameObject("Count", typeof(RectTransform));
            labelObj.transform.SetParent(badge.transform, false);
            var labelRect = (RectTransform)labelObj.transform;
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            // Widened 4 px to each side so "99+" fits in the 20 px disc without wrapping.
            labelRect.offsetMin = new Vector2(-4f, 0f); labelRect.offsetMax = new Vector2(4f, 0f);   // "99+" runs past a 20px disc otherwise
            var label = Fonts.AddLabel(labelObj);
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = 11f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return badge;
        }

        static void Apply(GameObject badge, int count, bool mixed)
        {
            // Tinted by size so dense clusters stand out without reading the number.
            Color color = mixed ? new Color(0.45f, 0.75f, 0.80f, 1f)   // group holds more than one pin type
                : count >= 100 ? IconGrid.SelectedGold : count >= 10 ? IconGrid.Bronze : new Color(0.85f, 0.82f, 0.74f, 1f);
            var ring = badge.transform.Find("Ring").GetComponent<Image>();
            // Assigned only on change so an unchanged badge isn't marked dirty every sync.
            if (ring.color != color) ring.color = color;
            var label = badge.GetComponentInChildren<TextMeshProUGUI>();
            string text = count > 99 ? "99+" : count.ToString();
            if (label.text != text) label.text = text;
            label.color = Color.white;
        }
    }
}
