using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>
    /// A breakdown of what a cluster is made of: one row per pin name with how many pins carry it and
    /// how far the nearest of them is.
    /// </summary>
    internal static class ClusterPopup
    {
        /// <summary>
        /// At most this many kinds get a row of their own; any further kinds are summed up in the
        /// closing "more" line.
        /// </summary>
        private const int Rows = 8;
        private const float NameW = 190f;
        private const float CountW = 44f;
        private const float DistW = 64f;
        private const float RowH = 22f;
        private static GameObject _panel;
        private static TextMeshProUGUI _head;
        private static TextMeshProUGUI _more;
        private static readonly Row[] Lines = new Row[Rows];

        /// <summary>Fills and shows the breakdown beside a hovered cluster; false when nothing was shown
        /// (inspector open, leader not clustered, or the panel could not be built), so the caller
        /// can fall back to the normal pin tooltip. Positioning happens per frame from the hover update.</summary>
        public static bool Show(Minimap.PinData leader, Transform root)
        {
            var group = Clusters.GroupOf(leader);
            // A pin that leads no cluster gets null from GroupOf, so nothing is built or shown for
            // it.
            if (ClusterInspector.IsOpen || group == null || group.Count == 0) return false;
            // The panel is rebuilt whenever the map root changes, because the positions Place
            // receives are local to that root, and a panel parented under an old root would be
            // destroyed or invisible with it.
            if (_panel == null || _panel.transform.parent != root) Build(root);
            if (_panel == null) return false;
            // Distances are measured from the local player when one exists, otherwise from the
            // leader itself, so the nearest distance of the leader's own kind reads 0 m.
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : leader.m_pos;

            // One row per kind of thing in it, keeping the nearest as the thing to go and look at.
            var kinds = new Dictionary<string, KeyValuePair<int, float>>();
            var total = 0;
            foreach (var pin in group)
            {
                var name = Labels.Localize(string.IsNullOrEmpty(pin.m_name) ? "Pin" : pin.m_name);
                // A pin standing for merged repeats counts as that many, so row counts and the
                // total match the badge number rather than the member list length. A group of
                // three pins, one of which merges four, totals 6 pins.
                var count = Crowding.MergedCount(pin);
                var distance = Utils.DistanceXZ(player, pin.m_pos);
                // Pins whose localized names match share one row. Their counts add up, and the
                // smallest distance is kept.
                if (kinds.TryGetValue(name, out var known))
                    kinds[name] = new KeyValuePair<int, float>(known.Key + count, Mathf.Min(known.Value, distance));
                else
                    kinds[name] = new KeyValuePair<int, float>(count, distance);
                total += count;
            }
            _head.text = $"<color=#C79452>{total} pins</color>";

            // Kinds are ordered most numerous first, then by name, so the same group lists its
            // rows in the same order on every hover.
            var rows = kinds
                .OrderByDescending(k => k.Value.Key).ThenBy(k => k.Key)
                .Take(Rows).ToList();
            // Every row is visited so that rows left over from a larger earlier group are switched
            // off.
            for (var i = 0; i < Rows; i++)
            {
                var shown = i < rows.Count;
                Lines[i].Go.SetActive(shown);
                if (!shown) continue;
                Lines[i].Name.text = rows[i].Key;
                Lines[i].Count.text = $"x{rows[i].Value.Key}";
                Lines[i].Dist.text = $"{Mathf.RoundToInt(rows[i].Value.Value)} m";
            }
            // With 11 kinds, 8 rows are shown and this line reads "+ 3 more kinds".
            _more.gameObject.SetActive(kinds.Count > Rows);
            if (kinds.Count > Rows) _more.text = $"+ {kinds.Count - Rows} more kinds";

            _panel.SetActive(true);
            // Moved last among its siblings so it draws over the other children of the root.
            _panel.transform.SetAsLastSibling();
            return true;
        }

        public static void Place(Vector3 localPosition)
        {
            if (_panel != null && _panel.activeSelf) _panel.transform.localPosition = localPosition;
        }

        public static void Hide()
        {
            if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
        }

        private static void Build(Transform root)
        {
            // The old panel is destroyed before its rows in Lines are overwritten below.
            if (_panel != null) Object.Destroy(_panel);
            _panel = new GameObject("LanrorioPins_ClusterPopup", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(root, false);
            var rect = (RectTransform)_panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The top-left pivot makes the position given to Place the panel's top-left corner, so
            // the panel grows down and to the right from it.
            rect.pivot = new Vector2(0f, 1f);

            var background = _panel.GetComponent<Image>();
            background.color = new Color(0.04f, 0.035f, 0.03f, 0.97f);
            // The panel is not a raycast target, so it takes no pointer events from the map
            // beneath it.
            background.raycastTarget = false;
            // Its own canvas, sorted 10 above the root canvas on the same sorting layer, keeps the
            // panel above the rest of the map UI.
            var top = _panel.AddComponent<Canvas>();
            top.overrideSorting = true;
            var parent = root.GetComponentInParent<Canvas>()?.rootCanvas;
            top.sortingLayerID = parent != null ? parent.sortingLayerID : 0;
            top.sortingOrder = (parent != null ? parent.sortingOrder : 0) + 10;

            // The panel sizes itself to its content, so its width follows the fixed column widths
            // and its height follows the rows that are active.
            var sizer = _panel.AddComponent<ContentSizeFitter>();
            sizer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var stack = _panel.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(10, 10, 8, 8);
            stack.spacing = 2;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = stack.childForceExpandHeight = false;

            _head = Label(_panel.transform, "Head", 17f, TextAlignmentOptions.Left);
            for (var i = 0; i < Rows; i++)
            {
                var line = new Row { Go = new GameObject($"Row{i}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement)) };
                line.Go.transform.SetParent(_panel.transform, false);
                var rowBack = line.Go.GetComponent<Image>();
                // Rows are striped; odd rows keep a fully transparent image so every row has the
                // same components.
                rowBack.color = i % 2 == 0 ? new Color(1f, 1f, 1f, 0.07f) : new Color(1f, 1f, 1f, 0f);
                rowBack.raycastTarget = false;
                line.Go.GetComponent<LayoutElement>().minHeight = RowH;
                var row = line.Go.GetComponent<HorizontalLayoutGroup>();
                row.padding = new RectOffset(4, 4, 0, 0);
                row.spacing = 6f;
                row.childAlignment = TextAnchor.MiddleLeft;
                row.childControlWidth = row.childControlHeight = true;
                row.childForceExpandWidth = row.childForceExpandHeight = false;
                line.Name = Cell(line.Go.transform, "Name", NameW, TextAlignmentOptions.MidlineLeft, new Color(0.95f, 0.92f, 0.82f, 1f));
                line.Count = Cell(line.Go.transform, "Count", CountW, TextAlignmentOptions.MidlineRight, new Color(0.78f, 0.58f, 0.32f, 1f));
                line.Dist = Cell(line.Go.transform, "Dist", DistW, TextAlignmentOptions.MidlineRight, new Color(0.95f, 0.92f, 0.82f, 0.6f));
                Lines[i] = line;
            }
            _more = Label(_panel.transform, "More", 14f, TextAlignmentOptions.Left);
            _more.color = new Color(0.95f, 0.92f, 0.82f, 0.6f);

            var rail = new GameObject("Rail", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            rail.transform.SetParent(_panel.transform, false);
            // The rail is left out of the layout and stretched along the top edge as a 2-pixel
            // band.
            rail.GetComponent<LayoutElement>().ignoreLayout = true;
            var railRect = (RectTransform)rail.transform;
            railRect.anchorMin = new Vector2(0f, 1f);
            railRect.anchorMax = new Vector2(1f, 1f);
            railRect.pivot = new Vector2(0.5f, 1f);
            railRect.sizeDelta = new Vector2(0f, 2f);
            railRect.anchoredPosition = Vector2.zero;
            rail.GetComponent<Image>().color = IconGrid.Bronze;
            rail.GetComponent<Image>().raycastTarget = false;

            // The panel is built hidden; only Show turns it on.
            _panel.SetActive(false);
        }

        private static TextMeshProUGUI Label(Transform parent, string name, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = Fonts.AddLabel(go);
            tmp.fontSize = size;
            tmp.color = new Color(0.95f, 0.92f, 0.82f, 1f);
            tmp.alignment = align;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.raycastTarget = false;
            return tmp;
        }

        private static TextMeshProUGUI Cell(Transform parent, string name, float width, TextAlignmentOptions align, Color colour)
        {
            var tmp = Label(parent, name, 16f, align);
            tmp.color = colour;
            // Long names are cut with an ellipsis instead of widening the column.
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            var sizer = tmp.gameObject.AddComponent<LayoutElement>();
            // Minimum and preferred widths are equal, so the columns line up across all rows.
            sizer.minWidth = sizer.preferredWidth = width;
            return tmp;
        }

        private sealed class Row
        {
            public GameObject Go;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Count;
            public TextMeshProUGUI Dist;
        }
    }
}
