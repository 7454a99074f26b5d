using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PinData = Minimap.PinData;

namespace NormeNia;

/// <summary>
/// The small counted ring marking a clump, drawn over its icon. Icon only: the clump's name
/// lives on the panel.
///
/// Keyed on the icon element via ConditionalWeakTable. Minimap instances and pins come and go
/// across runs; a plain field would hand a stale badge to a fresh one.
/// </summary>
internal static class ClusterBadge
{
    /// <summary>
    /// Weakly keyed on the marker image, so a badge entry disappears with the marker and the
    /// table never keeps markers alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, GameObject> Badges = new();

    /// <summary>
    /// Bring one pin's badge in line with the clumps.
    /// </summary>
    public static void Sync(PinData pin)
    {
        if (pin?.m_iconElement == null) return;
        // Lone pins keep no badge, and any existing one is removed.
        var member = Clusters.Active && Clusters.CountOf(pin) > 1;

        if (!member)
        {
            if (Badges.TryGetValue(pin.m_iconElement, out var gone))
            {
                // Unity null: the badge may already be destroyed along with its icon.
                if (gone != null) UnityEngine.Object.Destroy(gone);
                Badges.Remove(pin.m_iconElement);
            }
            return;
        }

        if (!Badges.TryGetValue(pin.m_iconElement, out var badge) || badge == null)
        {
            badge = Create(pin.m_iconElement.transform);
            // ConditionalWeakTable.Add throws on an existing key, and the key may still map to a
            // destroyed badge, so drop it first.
            Badges.Remove(pin.m_iconElement);
            Badges.Add(pin.m_iconElement, badge);
        }
        Apply(badge, Clusters.CountOf(pin), Clusters.IsMixed(pin));
    }

    private static GameObject Create(Transform marker)
    {
        var go = new GameObject("LanrorioBadge", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(marker, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(-3f, 5f);   // just inside the icon's bottom-right corner
        rt.sizeDelta = new Vector2(20f, 20f);
        var img = go.GetComponent<Image>();
        img.sprite = IconGrid.Disc();
        img.color = new Color(0.07f, 0.06f, 0.05f, 0.95f);
        // The badge stays click-through, so clicks reach the icon underneath.
        img.raycastTarget = false;

        var ring = new GameObject("Ring", typeof(RectTransform), typeof(Image));
        ring.transform.SetParent(go.transform, false);
        var rrt = (RectTransform)ring.transform;
        rrt.anchorMin = Vector2.zero;
        rrt.anchorMax = Vector2.one;
        rrt.offsetMin = rrt.offsetMax = Vector2.zero;
        var ri = ring.GetComponent<Image>();
        ri.sprite = IconGrid.Ring();
        ri.raycastTarget = false;

        var count = new GameObject("Count", typeof(RectTransform));
        count.transform.SetParent(go.transform, false);
        var crt = (RectTransform)count.transform;
        crt.anchorMin = Vector2.zero;
        crt.anchorMax = Vector2.one;
        // Widens the label 4 units past each side of the 20-unit disc, giving "99+" room on one
        // line.
        crt.offsetMin = new Vector2(-4f, 0f);
        crt.offsetMax = new Vector2(4f, 0f);
        var t = Fonts.AddLabel(count);
        t.alignment = TextAlignmentOptions.Center;
        t.fontSize = 11;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;

        return go;
    }

    private static void Apply(GameObject badge, int count, bool mixed)
    {
        // Mixed clumps always take the teal tint. Otherwise 1–9 gets pale, 10–99 bronze and 100+
        // gold.
        // Tinted by size so dense clusters stand out without reading the number.
        var tint = mixed
            ? new Color(0.45f, 0.75f, 0.8f, 1f)   // mixed clump
            : count >= 100 ? IconGrid.SelectedGold : count >= 10 ? IconGrid.Bronze : new Color(0.85f, 0.82f, 0.74f, 1f);

        var ring = badge.transform.Find("Ring").GetComponent<Image>();
        // Assigned only on change so an unchanged badge isn't marked dirty every sync.
        if (ring.color != tint) ring.color = tint;

        var label = badge.GetComponentInChildren<TextMeshProUGUI>();
        var text = count > 99 ? "99+" : count.ToString();
        if (label.text != text) label.text = text;
        label.color = Color.white;
    }
}

/// <summary>
/// Left-click on a clump: a fanned clump takes its own picks first; otherwise the click opens
/// the fan or the inspector, or halves the zoom and centres the map on the clump. Shift-click
/// keeps the stock behaviour.
/// </summary>
[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
internal static class Patch_Cluster_LeftClick
{
    private static readonly FieldInfo MapOffset = AccessTools.Field(typeof(Minimap), "m_mapOffset");

    /// <summary>
    /// Runs before other prefixes so a cluster click is handled here before anything else.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Minimap __instance)
    {
        // A click on an open fan's pick is consumed here, before any hover logic.
        if (ClusterSpiderfy.TryClick(__instance)) return false;

        var pin = PinHover.Current;

        var shift = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
        // A pin that is now alone but recently led a clump swallows a plain click instead of
        // reaching the stock handler.
        if (Clusters.Active && !shift && pin != null && Clusters.CountOf(pin) <= 1
                  && Clusters.WasRecentLeader(pin))
            return false;

        // Stock behaviour applies when clumping is off, nothing is hovered, the pin is alone, or
        // shift is held.
        if (!Clusters.Active || pin is null
            || Clusters.CountOf(pin) <= 1
            || shift)
            return true;

        if (Plugin.ClusterClickAction.Value != ClusterClick.Zoom)
        {
            // Too many members for the fan, or an action other than Spiderfy, falls back to the
            // inspector.
            if (ClusterSpiderfy.Wants(Clusters.GroupOf(pin).Count))
                ClusterSpiderfy.Open(__instance, pin);
            else
                ClusterInspector.Open(__instance, pin);
            // Returning false skips the game's click handler, so a cluster click never places
            // or edits a pin.
            return false;
        }

        // Halve the zoom and centre the map on the clump.
        __instance.LargeZoom = Mathf.Max(__instance.m_minZoom, __instance.LargeZoom * 0.5f);
        if (Player.m_localPlayer != null && MapOffset != null)
            MapOffset.SetValue(__instance, Clusters.CentreOf(pin) - Player.m_localPlayer.transform.position);
        return false;
    }
}

/// <summary>
/// The fan-out: clicking a clump spreads its members around the leader on radial legs, each on
/// its own pick, so one more click picks a member. The fan is a positioning overlay; the members
/// themselves stay where they are. It closes when the leader moves, the zoom changes, the map
/// leaves large mode, or on a click off the picks.
/// Members are taken from <see cref="Clusters"/> rather than recomputed, so
/// what the minimap shows and what clicking the group expands to are the same.
/// </summary>
internal static class ClusterSpiderfy
{
    private static GameObject? _root;
    /// <summary>
    /// Pooled objects stay parented under _root; each open reuses the first entries and hides
    /// the rest, so Spread and Legs always grow together and keep the same length.
    /// </summary>
    private static readonly List<GameObject> Spread = [];
    private static readonly List<GameObject> Legs = [];
    /// <summary>
    /// Only the spots of the current open, so a click elsewhere closes the spread while a click
    /// on a spot reaches its button.
    /// </summary>
    private static readonly List<RectTransform> Hit = [];
    private static readonly List<PinData> HitPin = [];
    private static IReadOnlyList<PinData>? _group;
    /// <summary>
    /// Null whenever the spread is closed; Tick also reads the open state from the root's
    /// active flag.
    /// </summary>
    private static PinData? _leader;
    private static Vector2 _centre;
    private static float _zoom;

    public static bool IsOpen => _root != null && _root.activeSelf;

    /// <summary>Fan out only when the click action is Spiderfy and the clump has at most the
    /// configured number of members. Spiderfying a cluster of forty pins would blot out the whole map,
    /// so groups larger than the configured limit are not spread.</summary>
    public static bool Wants(int members) => Plugin.ClusterClickAction.Value == ClusterClick.Spiderfy
        && Plugin.SpiderfyMaxPins.Value >= members;

    /// <summary>
    /// Spread the clump open around its leader: each member on its own pick, joined by a leg to
    /// its own spot. A pick closes the fan and focuses that member.
    /// The pins behind can then be reached. Does nothing when the pin is not part of a group or has
    /// no icon.
    /// </summary>
    public static void Open(Minimap map, PinData leader)
    {
        var group = Clusters.GroupOf(leader);
        var seed = leader?.m_iconElement;
        if (group is null || seed == null) return;

        // Hides the previous spread and clears its leader before this one is laid out, so only
        // one group is ever open.
        Close();

        var layer = seed.transform.parent;
        // A different icon layer means a fresh map. The old root takes every pooled leg and pick
        // with it, so both pools start empty.
        if (_root == null || _root.transform.parent != layer)
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = new GameObject("LanrorioPins_Spiderfy", typeof(RectTransform));
            _root.transform.SetParent(layer, false);
            Spread.Clear();
            Legs.Clear();
        }
        _root.SetActive(true);
        // Puts the fan above the map's pins in the same layer.
        _root.transform.SetAsLastSibling();
        _leader = leader;
        _zoom = map.LargeZoom;
        // Saved so Tick can tell when the leader has moved away from where the ring was laid
        // out.
        _centre = ((RectTransform)seed.transform).localPosition;
        Hit.Clear();
        HitPin.Clear();
        _group = group;

        var marker = seed.rectTransform.rect.width * seed.rectTransform.localScale.x;
        // Each pick gets 1.6 markers of arc, so 1.4-wide picks keep a gap, with a floor of 2.4
        // markers. With marker 20: six members give max(48, 30.6) = 48, and twelve give max(48,
        // 61.1) = 61.1.
        var radius = Mathf.Max(marker * 2.4f, group.Count * marker * 1.6f / (Mathf.PI * 2));

        for (var i = 0; i < group.Count; i++)
        {
            var pin = group[i];
            // With four members the order runs down, right, up, left, which is counter-clockwise.
            var a = (Mathf.PI * 2) * i / group.Count - Mathf.PI / 2;   // first one straight down
            var spot = _centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;

            // Each member's own position: its icon's spot minus the clump shift.
            // A member without an icon has its leg drawn back to the centre.
            var icon = pin.m_iconElement != null ? (Vector2)pin.m_iconElement.rectTransform.localPosition - Clusters.ShiftOf(pin) : _centre;

            var leg = Get(Legs, "Leg", i, typeof(Image));   // first, so it paints under every pin
            var d = icon - spot;
            leg.anchorMin = leg.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot sits at the leg's left end, so it starts at the pick and reaches length d
            // toward the member's spot.
            leg.pivot = new Vector2(0f, 0.5f);
            leg.localPosition = spot;
            leg.sizeDelta = new Vector2(d.magnitude, 2f);
            leg.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            var line = leg.GetComponent<Image>();
            line.color = new Color(0.78f, 0.58f, 0.32f, 0.8f);
            // Legs never take clicks, so they cannot hide a spot under them.
            line.raycastTarget = false;

            var pick = Get(Spread, "Pin", i, typeof(Image), typeof(Button));
            pick.anchorMin = pick.anchorMax = new Vector2(0.5f, 0.5f);
            pick.pivot = new Vector2(0.5f, 0.5f);
            pick.localPosition = spot;
            pick.localScale = Vector3.one;
            pick.sizeDelta = new Vector2(marker * 1.4f, marker * 1.4f);   // roomier than the dot
            var disc = pick.GetComponent<Image>();
            disc.sprite = IconGrid.Disc();
            disc.color = new Color(0.07f, 0.06f, 0.05f, 0.92f);
            disc.raycastTarget = true;

            // The icon child is built once per pooled spot and then only has its sprite and
            // colour replaced.
            var icn = pick.Find("Icon");
            if (icn == null)
            {
                var ic = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                ic.transform.SetParent(pick, false);
                var irt = (RectTransform)ic.transform;
                irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
                irt.sizeDelta = new Vector2(marker, marker);
                var iimg = ic.GetComponent<Image>();
                iimg.raycastTarget = false;
                iimg.preserveAspect = true;
                icn = ic.transform;
            }
            var img = icn.GetComponent<Image>();
            img.sprite = pin.m_iconElement != null ? pin.m_iconElement.sprite : pin.m_icon;
            img.color = pin.m_iconElement != null ? pin.m_iconElement.color : Color.white;

            var button = pick.GetComponent<Button>();
            button.targetGraphic = disc;
            // Picks are pooled, so listeners from earlier opens would pile up and each fire on one
            // click.
            button.onClick.RemoveAllListeners();
            // This does the same as TryClick: close first, then focus the member with its whole
            // group.
            button.onClick.AddListener(() => { Close(); ClusterInspector.FocusSeparated(map, pin, group); });
            Hit.Add(pick);
            HitPin.Add(pin);
        }

        // A smaller group leaves surplus legs and picks from an earlier open; hide them.
        for (var i = group.Count; i < Spread.Count; i++)
        {
            Spread[i].SetActive(false);
            Legs[i].SetActive(false);
        }

        // Legs under all picks, picks above every leg.
        for (var i = 0; i < group.Count; i++) Legs[i].transform.SetAsLastSibling();
        for (var i = 0; i < group.Count; i++) Spread[i].transform.SetAsLastSibling();

        // The popup and the spread are not shown together.
        ClusterPopup.Hide();
    }

    public static void Close()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
        // Hit and _group are kept after closing. Every reader checks IsOpen first.
        _leader = null;
    }

    /// <summary>
    /// Called every frame. Closes when the leader has moved or the zoom has changed, and on a
    /// click that misses every pick.
    /// </summary>
    public static void Tick(Minimap map)
    {
        if (!IsOpen) return;
        var icon = _leader?.m_iconElement;
        // Close when the leader's icon has moved more than 2 units (squared distance over 4) or
        // the zoom ratio has drifted more than 0.5%. From 0.1, a zoom of 0.1004 keeps the fan open
        // and 0.101 closes it. A lost icon also closes it.
        if (icon == null || ((Vector2)((RectTransform)icon.transform).localPosition - _centre).sqrMagnitude > 4f || Mathf.Abs(map.LargeZoom / _zoom - 1) > .005f)
            Close();
        // Only a fresh press outside every spot closes it; presses on a spot are left to its
        // button.
        else if (ZInput.GetMouseButtonDown(0) && !Over())
            Close();
    }

    /// <summary>
    /// Called by the left-click patch. Returns whether this click landed on a pick; a pick closes
    /// the fan and focuses its member (<see cref="ClusterInspector.FocusSeparated"/>).
    /// </summary>
    public static bool TryClick(Minimap map)
    {
        if (!IsOpen) return false;
        for (var i = 0; i < Hit.Count; i++)
            if (Hit[i] != null && RectTransformUtility.RectangleContainsScreenPoint(Hit[i], ZInput.pointerPosition))
            {
                var pin = HitPin[i];
                var group = _group;
                Close();
                ClusterInspector.FocusSeparated(map, pin, group);
                return true;
            }
        return false;
    }

    /// <summary>
    /// Whether the mouse is over any pick of the fan.
    /// </summary>
    private static bool Over()
    {
        foreach (var pickRect in Hit) { if (pickRect != null && RectTransformUtility.RectangleContainsScreenPoint(pickRect, ZInput.pointerPosition)) return true; }
        return false;
    }

    /// <summary>Leg and pick objects are pooled separately and created with the given components.
    /// Keeps objects between opens so another one does not have to be
    /// built for this.</summary>
    private static RectTransform Get(List<GameObject> pool, string name, int i, params Type[] parts)
    {
        // Open asks for indices 0..n-1 in order and sets _root beforehand, so the pool grows
        // densely.
        while (pool.Count <= i)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (var part in parts) go.AddComponent(part);
            go.transform.SetParent(_root!.transform, false);
            pool.Add(go);
        }
        // Re-shows entries hidden by an earlier, smaller group.
        pool[i].SetActive(true);
        return (RectTransform)pool[i].transform;
    }
}

/// <summary>Closes the fan when the map leaves large mode.</summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
internal static class Patch_Minimap_SetMapMode_Spiderfy
{
    private static void Postfix(Minimap __instance)
    { if (__instance.m_mode != Minimap.MapMode.Large) ClusterSpiderfy.Close(); }
}
