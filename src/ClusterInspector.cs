/*
 * Shows a scrollable, filterable list of the pins in one map cluster and lets the player jump to
 * one of them. Open fills All from the cluster, sorted by distance. Refilter copies the entries
 * that match the search text into Shown and sizes the panel. Layout binds a fixed pool of row
 * objects to whichever Shown entries are in view, and rebinds them on scroll and from Tick every
 * half second. A row click reads its entry, closes the panel and passes the cluster's pins to
 * FocusSeparated. The UI is built on the first Open and kept in static fields, and a Harmony
 * postfix closes the panel when the map leaves large mode.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    // A cluster of pins opened in a box: a name, an icon, the category and the distance
    // from the player for each pin. Clicking one zooms the map until it stands apart from
    // the others and centres it.
    internal static class ClusterInspector
    {
        private const float Width = 340f;
        private const float RowH = 26f;
        private const float HeaderH = 30f;
        private const float SearchH = 30f;
        /// <summary>
        /// Kept as a float so the panel height arithmetic in Refilter and Build stays in floats.
        /// </summary>
        private const float Visible = 12f;
        private const float Pad = 8f;
        /// <summary>
        /// Fourteen rows cover the twelve visible ones plus a partly scrolled row at each edge.
        /// Only these objects are ever created, however many pins the cluster holds.
        /// </summary>
        private const int Pool = 14;
        /// <summary>
        /// Divisor used by FocusSeparated: the gap to the nearest neighbour is divided by this
        /// before it is compared with the icon's size in metres.
        /// </summary>
        private const float Separation = 2.6f;

        private static GameObject _panel;
        private static RectTransform _rect;
        private static RectTransform _content;
        private static ScrollRect _scroll;
        private static TMP_InputField _search;
        private static TextMeshProUGUI _title;
        private static Camera _camera;
        private static Minimap _map;
        /// <summary>
        /// Unscaled time after which Tick next rebinds the rows. It starts at zero, so the first
        /// Tick after opening refreshes at once.
        /// </summary>
        private static float _refreshAt;

        public static bool IsOpen
        {
            get { return _panel != null && _panel.activeSelf; }
        }

        public static bool PointerOver()
        {
            // Hit-tests the pointer against the panel's rect with the camera cached at build time.
            // Tick uses it to tell an inside click from an outside one.
            return IsOpen && IconGrid.PointerOver(_panel, _rect, _camera);
        }

        /// <summary>Open it on this cluster, placed beside the pointer.</summary>
        public static void Open(Minimap map, Minimap.PinData leader)
        {
            // A missing or empty group leaves the panel in whatever state it was in.
            IReadOnlyList<Minimap.PinData> group = Clusters.GroupOf(leader);
            if (group == null || group.Count == 0)
            {
                return;
            }
            _map = map;
            // Build returns without creating anything when the large map root is missing. The
            // second null check catches that case, so later calls can try again.
            if (_panel == null)
            {
                Build(map);
            }
            if (_panel == null)
            {
                return;
            }

            // Distances are measured from the local player, or from the clicked pin when there is
            // no player, which puts that pin first.
            Vector3 me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : leader.m_pos;
            All.Clear();
            foreach (Minimap.PinData pin in group)
            {
                string key = PinRecord.KeyOfIndexed(pin);
                // The category is the part of the pin's key before the first colon.
                int kind = key != null ? key.IndexOf(':') : -1;
                All.Add(new Entry
                {
                    Pin = pin,
                    Name = Labels.Localize(string.IsNullOrEmpty(pin.m_name) ? "Pin" : pin.m_name),
                    Category = kind > 0 ? key.Substring(0, kind) : "Pin",
                    Weight = Crowding.MergedCount(pin),
                });
            }
            // Nearest first.
            All.Sort((a, b) => Utils.DistanceXZ(me, a.Pin.m_pos).CompareTo(Utils.DistanceXZ(me, b.Pin.m_pos)));

            // Breakdown reads All, so the title has to be set after the loop above has refilled
            // it.
            _title.text = string.Format("<color=#C79452>{0} pins</color>{1}", Clusters.CountOf(leader), Breakdown(leader));
            if (_search != null)
                _search.text = string.Empty;
            Refilter();

            _panel.SetActive(true);
            // The box's pivot is its top-left corner, so it opens 24 units to the right of the
            // pointer, top edge level with it.
            _rect.position = LabelCrowding.Pointer + new Vector3(24f, 0f, 0f);
            Clamp();
            // Last sibling draws above the other children of the large map root.
            _panel.transform.SetAsLastSibling();
            // One panel at a time keeps the outside-click rule a single test.
            ClusterPopup.Hide();
        }

        // A mixed cluster says in the title how many of each category it holds.
        private static string Breakdown(Minimap.PinData leader)
        {
            if (!Clusters.IsMixed(leader))
            {
                return string.Empty;
            }
            // Counts entries per category. A new category starts at zero because TryGetValue
            // leaves n at its default when the key is absent.
            var counts = new Dictionary<string, int>();
            foreach (Entry entry in All)
            {
                counts.TryGetValue(entry.Category, out int n);
                counts[entry.Category] = n + 1;
            }
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> c in counts)
            {
                parts.Add(string.Format("{0} {1}", c.Key, c.Value));
            }
            // The tags are not closed, so the smaller, faded style runs to the end of the title
            // string.
            return "  <size=12><alpha=#99>" + string.Join(", ", parts);
        }

        public static void Close()
        {
            if (_panel != null && _panel.activeSelf)
            {
                _panel.SetActive(false);
            }
            // Clearing the lists drops the pin references while the panel is hidden. Rows keep
            // their last Index, but Pick bounds-checks it against the now-empty Shown.
            All.Clear();
            Shown.Clear();
        }

        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }
            // A left click anywhere outside the panel closes it. Clicks inside fall through to the
            // row and button handlers.
            if (ZInput.GetMouseButtonDown(0) && !PointerOver())
            {
                Close();
                return;
            }
            // Distances change as the player walks; refresh them twice a second.
            if (Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = Time.unscaledTime + 0.5f;
                // Forced so the rows are rebound even when the scroll position has not changed,
                // which rewrites the distance text.
                Layout(force: true);
            }
        }

        // ------------------------------------------------------------------ rows

        private static void Refilter()
        {
            // Matching is a case-insensitive substring test on the localized name. An empty query
            // keeps every entry, in All's distance order.
            Shown.Clear();
            string query = _search != null ? _search.text : string.Empty;
            foreach (Entry entry in All)
            {
                if (query.Length == 0 || entry.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Shown.Add(entry);
                }
            }
            // The content height equals all matches times the row height, so the ScrollRect's
            // range covers rows that are not bound to a pooled object.
            _content.sizeDelta = new Vector2(0f, Shown.Count * RowH);

            // The panel fits the rows that are shown, up to Visible of them; the rest scroll.
            _rect.sizeDelta = new Vector2(Width, HeaderH + SearchH + Mathf.Max(1, Mathf.Min(Shown.Count, Visible)) * RowH + Pad);
            // Resets to the top, so an offset left from a longer list cannot point past the end of
            // a shorter one.
            _content.anchoredPosition = Vector2.zero;
            Layout(force: true);
        }

        private static void Layout(bool force)
        {
            // Example: a scroll offset of 80 gives 80 / 26 = 3.07, so pool rows show Shown[3] to
            // Shown[16]. A negative overscroll is held at row 0.
            int first = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / RowH));
            // Scroll events call this unforced, so the rows are rebound only when the top row
            // index changes.
            if (!force && first == _firstRow)
            {
                return;
            }
            _firstRow = first;

            Vector3 me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            for (int i = 0; i < Pool; i++)
            {
                Row row = Rows[i];
                int index = first + i;
                // Pool rows past the end of Shown are hidden and marked with -1, which Pick treats
                // as no entry.
                if (index >= Shown.Count)
                {
                    if (row.Go.activeSelf)
                    {
                        row.Go.SetActive(false);
                    }
                    row.Index = -1;
                    continue;
                }

                Entry entry = Shown[index];
                row.Index = index;
                // Each row sits at its absolute list position inside the content, not at its pool
                // slot, so it scrolls with the content.
                row.Rect.anchoredPosition = new Vector2(0f, -index * RowH);

                // Prefers the sprite the map currently shows for the pin. The icon image is
                // disabled when neither source has a sprite.
                Sprite icon = entry.Pin.m_iconElement != null ? entry.Pin.m_iconElement.sprite : entry.Pin.m_icon;
                row.Icon.sprite = icon;
                row.Icon.enabled = icon != null;
                // A pin that stands for several merged ones shows their count.
                row.Name.text = entry.Weight > 1
                    ? string.Format("{0}  <color=#C79452>x{1}</color>", entry.Name, entry.Weight)
                    : entry.Name;
                // The distance is horizontal only and rounded to whole metres. It is recomputed on
                // every forced Layout, so it follows the player.
                row.Meta.text = string.Format(
                    "<alpha=#99>{0}  <alpha=#FF><color=#C79452>{1} m",
                    entry.Category, Mathf.RoundToInt(Utils.DistanceXZ(me, entry.Pin.m_pos)));
                if (!row.Go.activeSelf)
                {
                    row.Go.SetActive(true);
                }
            }
        }

        // ----------------------------------------------------------------- picking

        private static void Pick(Row row)
        {
            // Index is read at click time, so a row that was rebound since it was built picks the
            // entry it currently shows.
            if (row.Index < 0 || row.Index >= Shown.Count || _map == null)
            {
                return;
            }
            Minimap.PinData picked = Shown[row.Index].Pin;
            // The pin and the list are both taken before Close, because Close empties All and
            // Shown.
            List<Minimap.PinData> all = AllPins();
            Close();
            FocusSeparated(_map, picked, all);
        }

        private static List<Minimap.PinData> AllPins()
        {
            var pins = new List<Minimap.PinData>();
            foreach (Entry entry in All)
            {
                pins.Add(entry.Pin);
            }
            return pins;
        }

        /// <summary>
        /// Zooms in until the pin stands apart from the nearest other pin of the group,
        /// measured against the icon size at the current zoom, then centres it.
        /// </summary>
        public static void FocusSeparated(Minimap map, Minimap.PinData pin, IReadOnlyList<Minimap.PinData> group)
        {
            // Starts at the largest float, so a pin with no other pin in the group leaves required
            // unchanged and the zoom is not altered.
            float required = float.MaxValue;
            foreach (Minimap.PinData other in group)
            {
                // The test is by reference, so a different pin at the same position counts as a
                // neighbour at distance 0.
                if (!ReferenceEquals(other, pin))
                {
                    required = Mathf.Min(required, Utils.DistanceXZ(pin.m_pos, other.m_pos));
                }
            }

            float iconMetres = Crowding.IconMetres(map);
            float targetZoom = map.LargeZoom;
            if (required < float.MaxValue && iconMetres > 0f)
            {
                // Example: at a zoom of 0.1, a nearest neighbour 10 m away and 5 m icons, the
                // result is 0.1 * (10 / 2.6) / 5 = 0.077. The Min keeps the target at or below the
                // current zoom, so this call never zooms out.
                targetZoom = Mathf.Min(targetZoom, targetZoom * (required / Separation) / iconMetres);
            }
            SmoothZoom.FocusOn(map, pin.m_pos, targetZoom);
        }

        // ----------------------------------------------------------------- layout

        // The whole box is kept inside the screen.
        private static void Clamp()
        {
            Vector3[] corners = new Vector3[4];
            // World corners come in the order bottom-left, top-left, top-right, bottom-right, so
            // index 0 is the lower-left and index 2 the upper-right.
            _rect.GetWorldCorners(corners);
            float dx = 0f;
            float dy = 0f;
            if (corners[2].x > Screen.width)
            {
                // Example: with its right edge at 1950 on a 1920-wide screen, the box moves 30
                // left.
                dx -= corners[2].x - Screen.width;
            }
            if (corners[0].x + dx < 0f)
            {
                // Checked after the right-edge shift, so a box wider than the screen ends up flush
                // with the left edge.
                dx = -corners[0].x;
            }
            if (corners[0].y < 0f)
            {
                // The bottom is raised first. The top test then includes that shift, so if the box
                // is taller than the screen its top edge wins.
                dy -= corners[0].y;
            }
            if (corners[2].y + dy > Screen.height)
            {
                dy -= corners[2].y + dy - Screen.height;
            }
            _rect.position += new Vector3(dx, dy, 0f);
        }

        // ------------------------------------------------------------------ build

        private static void Build(Minimap map)
        {
            if (map.m_largeRoot == null)
            {
                return;
            }
            // The title, the search box below it, and the list under that.
            const float height = HeaderH + SearchH + Visible * RowH + Pad;

            _panel = new GameObject("LanrorioPins_ClusterInspector", typeof(RectTransform), typeof(Image));
            // Parented to the large map root, so the panel shows and hides with the large map.
            _panel.transform.SetParent(map.m_largeRoot.transform, false);
            _rect = (RectTransform)_panel.transform;
            // Both anchors sit at the bottom-left of the parent. Open then positions the panel
            // through its world position.
            _rect.anchorMin = _rect.anchorMax = Vector2.zero;
            _rect.pivot = new Vector2(0f, 1f);
            _rect.sizeDelta = new Vector2(Width, height);
            _panel.GetComponent<Image>().color = new Color(0.04f, 0.035f, 0.03f, 0.96f);

            // A bronze line along the top edge of the panel.
            var rail = new GameObject("Rail", typeof(RectTransform), typeof(Image));
            rail.transform.SetParent(_panel.transform, false);
            RectTransform railRect = (RectTransform)rail.transform;
            railRect.anchorMin = new Vector2(0f, 1f);
            railRect.anchorMax = new Vector2(1f, 1f);
            railRect.pivot = new Vector2(0.5f, 1f);
            railRect.sizeDelta = new Vector2(0f, 2f);
            rail.GetComponent<Image>().color = IconGrid.Bronze;
            rail.GetComponent<Image>().raycastTarget = false;

            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(_panel.transform, false);
            RectTransform titleRect = (RectTransform)titleGo.transform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            // Clear of the rail, and of the close button's column.
            titleRect.offsetMin = new Vector2(10f, -HeaderH);
            // The -30 right inset leaves room for the 24-unit close button, centred 17 units in
            // from the top-right corner.
            titleRect.offsetMax = new Vector2(-30f, -2f);

            _title = Fonts.AddLabel(titleGo);
            _title.fontSize = 16f;
            _title.color = Text;
            _title.alignment = TextAlignmentOptions.Left;
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            _title.raycastTarget = false;

            AddButton(_panel.transform, "Close", "X", new Vector2(1f, 1f), new Vector2(-17f, -17f), new Vector2(24f, 24f), Close);

            // A name filter for the cluster, under the title.
            _search = PinEditor.AddNameInput(map, _panel.transform);
            if (_search != null)
            {
                RectTransform searchRect = (RectTransform)_search.transform;
                searchRect.anchorMin = new Vector2(0f, 1f);
                searchRect.anchorMax = new Vector2(1f, 1f);
                searchRect.pivot = new Vector2(0.5f, 1f);
                searchRect.offsetMin = new Vector2(8f, 0f);
                searchRect.offsetMax = new Vector2(-8f, 0f);
                // Placed directly under the header strip, one row tall.
                searchRect.anchoredPosition = new Vector2(0f, -HeaderH);
                searchRect.sizeDelta = new Vector2(searchRect.sizeDelta.x, RowH);
                // TextFocus.Register is called for the filter field as soon as it is created.
                TextFocus.Register(_search);
                _search.onValueChanged.AddListener(_ =>
                {
                    if (IsOpen)
                    {
                        Refilter();
                    }
                });
            }

            var view = new GameObject("View", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(_panel.transform, false);
            RectTransform viewRect = (RectTransform)view.transform;
            // The list fills the panel below the title and the search box.
            viewRect.anchorMin = Vector2.zero;
            viewRect.anchorMax = Vector2.one;
            viewRect.offsetMin = new Vector2(8f, 4f);
            // The top inset equals the header plus the search strip, so the list starts under the
            // filter field.
            viewRect.offsetMax = new Vector2(-8f, -(HeaderH + SearchH));
            // Near-transparent but still a raycast target, so the empty list area receives pointer
            // events for dragging.
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(view.transform, false);
            _content = (RectTransform)content.transform;
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);

            _scroll = view.GetComponent<ScrollRect>();
            _scroll.viewport = viewRect;
            _scroll.content = _content;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel scrolling by the ScrollRect itself is switched off. The SmoothScroll component
            // bound below with the row height handles the wheel instead.
            _scroll.scrollSensitivity = 0f;
            view.AddComponent<IconGrid.SmoothScroll>().Bind(_scroll, RowH);
            // Every scroll change asks for an unforced Layout, which returns early unless the top
            // row index moved.
            _scroll.onValueChanged.AddListener(_ => Layout(force: false));

            for (int i = 0; i < Pool; i++)
            {
                Rows[i] = BuildRow(_content);
            }

            // The camera is looked up once here and reused by PointerOver for each hit test.
            _camera = IconGrid.CameraFor(_panel);
            _panel.SetActive(false);
        }

        private static Row BuildRow(Transform parent)
        {
            var row = new Row();
            row.Go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button));
            row.Go.transform.SetParent(parent, false);
            row.Rect = (RectTransform)row.Go.transform;
            row.Rect.anchorMin = new Vector2(0f, 1f);
            row.Rect.anchorMax = new Vector2(1f, 1f);
            row.Rect.pivot = new Vector2(0f, 1f);
            // Rows are 24 units tall on a 26-unit pitch, leaving a 2-unit gap between them.
            row.Rect.sizeDelta = new Vector2(0f, 24f);

            row.Back = row.Go.GetComponent<Image>();
            row.Back.color = new Color(1f, 1f, 1f, 0.04f);

            Button button = row.Go.GetComponent<Button>();
            button.targetGraphic = row.Back;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            // These tints multiply the faint white background, so hover and press show as warm
            // tones behind the row.
            colors.highlightedColor = new Color(1f, 0.85f, 0.55f, 1f);
            colors.pressedColor = new Color(0.8f, 0.6f, 0.3f, 1f);
            button.colors = colors;
            // The lambda captures this Row object, so the click always refers to whatever entry
            // Layout last bound to it.
            button.onClick.AddListener(() => Pick(row));

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(row.Go.transform, false);
            RectTransform iconRect = (RectTransform)iconGo.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(3f, 0f);
            iconRect.sizeDelta = new Vector2(20f, 20f);
            row.Icon = iconGo.GetComponent<Image>();
            row.Icon.raycastTarget = false;
            row.Icon.preserveAspect = true;

            // The name is left-aligned after the icon; the category and distance are
            // right-aligned at the far edge.
            row.Name = AddText(row.Go.transform, "Name", 15f, TextAlignmentOptions.Left, RowH, 0f, 0.58f);
            // The name takes the left 58 percent of the row and the category and distance take the
            // rest.
            row.Meta = AddText(row.Go.transform, "Meta", 13f, TextAlignmentOptions.Right, 0f, 0.58f, 1f);

            row.Go.SetActive(false);
            return row;
        }

        private static TextMeshProUGUI AddText(Transform parent, string name, float size, TextAlignmentOptions align, float left, float from, float to)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            // A positive left inset steps around the icon; anything else starts at the anchor.
            rect.anchorMin = new Vector2(from, 0f);
            rect.anchorMax = new Vector2(to, 1f);
            // Negative insets are treated like zero. Every label keeps a 4-unit margin on its
            // right.
            rect.offsetMin = new Vector2(left > 0f ? left : 0f, 0f);
            rect.offsetMax = new Vector2(-4f, 0f);
            TextMeshProUGUI text = Fonts.AddLabel(go);
            text.fontSize = size;
            text.color = Text;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Text that is too long for its share of the row ends in an ellipsis instead of
            // wrapping or spilling over.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        private static void AddButton(Transform parent, string name, string caption, Vector2 anchor, Vector2 at, Vector2 size, Action click)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            // One anchor point, so at and size are an offset and a fixed size relative to that
            // point.
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            image.color = new Color(0.24f, 0.22f, 0.2f, 0.95f);
            go.GetComponent<Button>().targetGraphic = image;
            // Wrapped in a lambda so any Action, including the Close method group, can be attached
            // as a click handler.
            go.GetComponent<Button>().onClick.AddListener(() => click());

            var captionGo = new GameObject("Caption", typeof(RectTransform));
            captionGo.transform.SetParent(go.transform, false);
            RectTransform captionRect = (RectTransform)captionGo.transform;
            captionRect.anchorMin = Vector2.zero;
            captionRect.anchorMax = Vector2.one;
            captionRect.offsetMin = captionRect.offsetMax = Vector2.zero;
            TextMeshProUGUI text = Fonts.AddLabel(captionGo);
            text.text = caption;
            text.fontSize = 14f;
            text.color = Text;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
        }

        /// <summary>
        /// All holds the whole cluster, and Shown holds the filtered subset in the same order. The
        /// rows index into Shown.
        /// </summary>
        private static readonly List<Entry> All = new List<Entry>();
        private static readonly List<Entry> Shown = new List<Entry>();
        private static readonly Row[] Rows = new Row[Pool];
        /// <summary>
        /// -1 matches no real top row, so the first unforced Layout also rebinds.
        /// </summary>
        private static int _firstRow = -1;
        private static readonly Color Text = new Color(0.95f, 0.92f, 0.82f, 1f);

        private sealed class Entry
        {
            public Minimap.PinData Pin;
            public string Name;
            public string Category;
            /// <summary>
            /// Number of pins merged into this one, from Crowding.MergedCount. Values above 1 are
            /// shown after the name.
            /// </summary>
            public int Weight;
        }

        private sealed class Row
        {
            public GameObject Go;
            public RectTransform Rect;
            public Image Icon;
            public Image Back;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Meta;
            /// <summary>
            /// Position in Shown that this pooled row currently shows, or -1 when it is hidden.
            /// </summary>
            public int Index = -1;
        }
    }

    // Leaving the large map closes the inspector.
    [HarmonyLib.HarmonyPatch(typeof(Minimap), "SetMapMode")]
    internal static class Patch_Minimap_SetMapMode_Inspector
    {
        /// <summary>
        /// Runs after every map mode change. Any mode other than Large closes the inspector, even
        /// when it is already closed.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            if (__instance.m_mode != Minimap.MapMode.Large)
            {
                ClusterInspector.Close();
            }
        }
    }
}
