using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>Compact breakdown for clustered pins: total count plus nearest distance for the most common kinds.</summary>
    internal static class ClusterPopup
    {
        const int Rows = 8;

        static GameObject _panel;
        static TextMeshProUGUI _text;

        /// <summary>
        /// Builds the hover summary for a cluster leader and returns false when nothing was shown
        /// (inspector open, leader not clustered, or the panel could not be built), so the caller
        /// can fall back to the normal pin tooltip.
        /// </summary>
        public static bool Show(Minimap.PinData leader, Transform root)
        {
            var members = Clusters.GroupOf(leader);
            if (ClusterInspector.IsOpen || members == null || members.Count == 0)
                return false;
            // The panel is rebuilt whenever the map root changes, because a panel parented under
            // an old root would be destroyed or invisible with it.
            if (_panel == null || _panel.transform.parent != root)
                Build(root);
            if (_panel == null)
                return false;

            var player = Player.m_localPlayer;
            // Distances are measured from the local player when one exists, otherwise from the
            // leader itself, so the nearest distance of the leader's own kind reads 0 m.
            Vector3 reference = player != null ? player.transform.position : leader.m_pos;
            var kinds = new Dictionary<string, KeyValuePair<int, float>>();
            int total = 0;
            foreach (var member in members)
            {
                // Rows are keyed by the localized label, so different pins that localize to the
                // same text share one row; unnamed pins fall under "Pin".
                string label = Labels.Localize(string.IsNullOrEmpty(member.m_name) ? "Pin" : member.m_name);
                // A merged pin counts for every pin it stands for, so row counts and the total
                // match the badge number rather than the member list length.
                int represented = Crowding.MergedCount(member);
                float distance = Utils.DistanceXZ(reference, member.m_pos);
                if (kinds.TryGetValue(label, out var row))
                    kinds[label] = new KeyValuePair<int, float>(row.Key + represented, Mathf.Min(row.Value, distance));
                else
                    kinds[label] = new KeyValuePair<int, float>(represented, distance);
                total += represented;
            }

            var summary = new StringBuilder();
            summary.Append("<color=#C79452>").Append(total).Append(" pins</color>");
            // Most common kinds first, ties broken alphabetically so the order stays stable
            // between hovers; only the first eight are listed.
            foreach (var kind in kinds.OrderByDescending(row => row.Value.Key).ThenBy(row => row.Key).Take(Rows))
                summary.Append('\n').Append(kind.Key).Append("  <color=#C79452>x").Append(kind.Value.Key).Append("</color>  <alpha=#99>").Append(Mathf.RoundToInt(kind.Value.Value)).Append(" m");
            // For example 11 kinds gives eight rows plus "+ 3 more kinds".
            if (kinds.Count > Rows)
                summary.Append("\n<alpha=#99>+ ").Append(kinds.Count - Rows).Append(" more kinds");
            _text.text = summary.ToString();
            _panel.SetActive(true);
            // Drawn last among its siblings so the popup sits above every marker.
            _panel.transform.SetAsLastSibling();
            return true;
        }

        public static void Place(Vector3 localPosition)
        {
            if (_panel != null && _panel.activeSelf)
                _panel.transform.localPosition = localPosition;
        }

        public static void Hide()
        {
            if (_panel != null && _panel.activeSelf)
                _panel.SetActive(false);
        }

        static void Build(Transform root)
        {
            if (_panel != null)
                UnityEngine.Object.Destroy(_panel);
            _panel = new GameObject("LanrorioPins_ClusterPopup", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(root, false);
            var rect = (RectTransform)_panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivot at the top-left corner, so Place positions the popup's corner and it grows
            // down and to the right.
            rect.pivot = new Vector2(0f, 1f);
            var image = _panel.GetComponent<Image>();
            image.color = new Color(0.04f, 0.035f, 0.03f, 0.94f);
            // Neither the panel nor its children take raycasts, so the popup never steals hover or
            // clicks from the markers under it.
            image.raycastTarget = false;
            var fit = _panel.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 8, 8);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            var textObj = new GameObject("Text", typeof(RectTransform));
            textObj.transform.SetParent(_panel.transform, false);
            _text = Fonts.AddLabel(textObj);
            _text.fontSize = 16f;
            _text.color = new Color(0.95f, 0.92f, 0.82f, 1f);
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.raycastTarget = false;

            var rail = new GameObject("Rail", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            rail.transform.SetParent(_panel.transform, false);
            // The rail is kept out of the vertical layout so it stays a 2 px strip pinned across
            // the top edge instead of becoming a row.
            rail.GetComponent<LayoutElement>().ignoreLayout = true;
            var railRect = (RectTransform)rail.transform;
            railRect.anchorMin = new Vector2(0f, 1f);
            railRect.anchorMax = new Vector2(1f, 1f);
            railRect.pivot = new Vector2(0.5f, 1f);
            railRect.sizeDelta = new Vector2(0f, 2f);
            railRect.anchoredPosition = Vector2.zero;
            rail.GetComponent<Image>().color = IconGrid.Bronze;
            rail.GetComponent<Image>().raycastTarget = false;
            _panel.SetActive(false);
        }
    }
}
