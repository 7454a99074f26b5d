using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia;

/// <summary>
/// Adds the mod's own hints to the key strip along the bottom of the full map:
/// Hide Pins, Labels, Setup and Change Icon. The strip is found by its path,
/// and the new hints are copies of Valheim's own Ping and Add Pin hints.
/// </summary>
internal static class MapHints
{
    private static GameObject _hide, _labels, _setup, _change;
    private static TextMeshProUGUI _hideLabel, _hideKey, _labelsLabel,
        _labelsKey, _setupLabel, _setupKey;
    private static KeyboardShortcut _labelsShown, _setupShown;
    private static Minimap _built;
    private static RectTransform _hints, _row;

    // Space kept clear of the strip's edges, and the padding round a key cap's text.
    private const float EdgeMargin = 14f;
    // The narrowest and widest the gap between two hints may be.
    private const float MinGap = 26f, MaxGap = 60f;
    // The smallest a hint's text may be dropped to before the gap gives ground.
    private const float MinFont = 0.7f;
    // What separates the key face from the text around it.
    private const float SpritePadding = 2f;
    // The height of a key cap, and the width of a square one.
    private const float CapHeight = 30f;

    /// <summary>
    /// Called every frame the map is open.
    /// </summary>
    public static void Tick(Minimap map)
    {
        if (map == null || map.m_mode != Minimap.MapMode.Large || map.m_largeRoot == null)
            return;

        // Rebuilt when a different map carries the strip, or the hints are gone.
        if (_built != map || _hide == null)
        {
            _built = map;
            Build(map);
        }
        // Build returns early when the strip's path is missing, leaving the labels unset.
        if (_hideLabel == null)
            return;

        Spread(map);

        var state = CurrentState();
        // Text is only assigned when it differs, since setting it makes TextMeshPro rebuild its
        // mesh every frame.
        if (_hideLabel.text != state)
            _hideLabel.text = state;

        var hideKey = KeyName(Plugin.HidePinsKey.Value.MainKey);
        if (_hideKey != null && _hideKey.text != hideKey)
            SetCap(_hideKey, hideKey);

        var labels = PinHiding.LabelsHidden ? "Labels Off" : "Labels On";
        if (_labelsLabel != null && _labelsLabel.text != labels)
            _labelsLabel.text = labels;

        // A binding changed in the config has to reach the hint as well.
        if (_labelsKey != null && !_labelsShown.Equals(Plugin.HideLabelsKey.Value))
            SetCap(_labelsKey, KeyName(_labelsShown = Plugin.HideLabelsKey.Value));
        if (_setupKey != null && !_setupShown.Equals(Plugin.SetupKey.Value))
            SetCap(_setupKey, KeyName(_setupShown = Plugin.SetupKey.Value));
    }

    private static string CurrentState()
    {
        switch (PinHiding.Cycle)
        {
            case PinHiding.Shown.Yours: return "Mine Only";
            case PinHiding.Shown.Auto:  return "Auto Only";
            case PinHiding.Shown.None:  return "None";
            default:                    return "All Pins";
        }
    }

    /// <summary>
    /// The key's own name - "G", "F", "End", ... - with KeyCode's "Alpha" dropped
    /// and the modifiers shortened.
    /// </summary>
    private static string KeyName(KeyCode key) =>
        key == KeyCode.None ? "-" : key.ToString().Replace("Alpha", "") switch
        {
            var s when s.EndsWith("Shift") => "Shift",
            var s when s.EndsWith("Control") => "Ctrl",
            var s when s.EndsWith("Alt") => "Alt",
            var s => s,
        };

    /// <summary>
    /// A shortcut, its modifiers first - "Shift+L", or "L" for an unmodified key.
    /// </summary>
    private static string KeyName(KeyboardShortcut shortcut) =>
        string.Join("+", shortcut.Modifiers.Select(KeyName)
            .Concat(new[] { KeyName(shortcut.MainKey) }));

    private static void SetCap(TextMeshProUGUI key, string text)
    {
        key.text = text;
        var face = key.transform.parent.GetComponent<LayoutElement>();
        face.preferredWidth = face.minWidth =
            Mathf.Max(CapHeight, key.GetPreferredValues(text).x + EdgeMargin);
    }

    /// <summary>
    /// A hint copies a template so it picks up Valheim's own font and layout;
    /// the label is set, the gap widened and the key cap rebuilt.
    /// </summary>
    private static GameObject Entry(Transform row, Transform template,
        string name, string text, string cap,
        out TextMeshProUGUI label, out TextMeshProUGUI key)
    {
        var entry = Object.Instantiate(template.gameObject, row);
        entry.name = name;
        label = entry.transform.Find("Label").GetComponent<TextMeshProUGUI>();
        label.text = text;
        AddGap(entry);
        key = KeyCap(entry.transform.Find("keyboard_hint").GetComponent<Image>(), cap,
            CapHeight, true);
        // SetCap then widens the cap to fit the text it was given.
        SetCap(key, cap);
        return entry;
    }

    private static void Build(Minimap map)
    {
        var hints = map.m_largeRoot.transform.Find("KeyHints/keyboard_hints");
        var pingPanel = hints?.Find("PingPanel");
        var addPin = hints?.Find("AddPin");
        if (hints == null || pingPanel == null || addPin == null)
        {
            Plugin.Log.LogWarning(
                "Map hint bar not found - the Hide Pins, Labels, Setup and Change Icon hints are off.");
            return;
        }

        // Hints from an earlier build are removed first so a rebuild never leaves duplicates in
        // the strip.
        foreach (var hint in new[] { _hide, _labels, _setup, _change })
            if (hint != null) Object.Destroy(hint);

        // The first three are copies of the Ping hint, so each picks up its
        // font and its key cap.
        _hide = Entry(hints, pingPanel, "LanrorioHidePins", CurrentState(),
            KeyName(Plugin.HidePinsKey.Value.MainKey), out _hideLabel, out _hideKey);

        _labelsShown = Plugin.HideLabelsKey.Value;
        _labels = Entry(hints, pingPanel, "LanrorioHideLabels",
            PinHiding.LabelsHidden ? "Labels Off" : "Labels On",
            KeyName(_labelsShown), out _labelsLabel, out _labelsKey);

        _setupShown = Plugin.SetupKey.Value;
        _setup = Entry(hints, pingPanel, "LanrorioSetup", "Setup",
            KeyName(_setupShown), out _setupLabel, out _setupKey);

        // Change Icon is a copy of the Add Pin hint, keeping its click sprite.
        _change = Object.Instantiate(addPin.gameObject, hints);
        // These names set the mod's entries apart from the strip's own children.
        _change.name = "LanrorioChangeIcon";
        _change.transform.Find("Label").GetComponent<TextMeshProUGUI>().text = "Change Icon";
        AddGap(_change);
        var changeCap = _change.transform.Find("keyboard_hint").GetComponent<Image>();

        // A group holding a "Shift" key cap with the click sprite laid over its
        // right end, placed where the original sprite was.
        var shiftHint = new GameObject("ShiftClick",
            typeof(RectTransform), typeof(LayoutElement));
        shiftHint.transform.SetParent(_change.transform, false);
        // The group takes the original sprite's place in the entry's layout order before the
        // sprite is moved into it.
        shiftHint.transform.SetSiblingIndex(changeCap.transform.GetSiblingIndex());

        var shiftCap = new GameObject("Cap", typeof(RectTransform), typeof(Image));
        shiftCap.transform.SetParent(shiftHint.transform, false);
        var face = (RectTransform)shiftCap.transform;
        // Anchored at the left middle, the cap grows rightward from the group's start.
        face.anchorMin = face.anchorMax = face.pivot = new Vector2(0f, 0.5f);
        var shiftText = KeyCap(shiftCap.GetComponent<Image>(), "Shift", 0f, false);
        shiftText.alignment = TextAlignmentOptions.MidlineLeft;
        shiftText.rectTransform.offsetMin = new Vector2(7f, 0f);
        var textWidth = shiftText.GetPreferredValues("Shift").x;
        // The cap is the 7 inset, the text, SpritePadding, a CapHeight-wide square for the click
        // sprite and 4 more on the right; with "Shift" measuring 40 that is 7 + 40 + 2 + 30 + 4 =
        // 83.
        var shiftWidth = 7f + textWidth + SpritePadding + CapHeight + 4f;
        face.sizeDelta = new Vector2(shiftWidth, CapHeight);
        face.anchoredPosition = Vector2.zero;

        // The click sprite moves into the group, after the "Shift" text.
        changeCap.transform.SetParent(shiftHint.transform, false);
        var clickRect = (RectTransform)changeCap.transform;
        clickRect.anchorMax = clickRect.anchorMin = new Vector2(0f, 0.5f);
        clickRect.pivot = new Vector2(0.5f, 0.5f);
        clickRect.sizeDelta = new Vector2(CapHeight, CapHeight);
        // The sprite's pivot is centred, so placing its centre at 7 + text + 2 + 15 (half of
        // CapHeight) puts its left edge right after the text's padding, matching the width worked
        // out for the cap.
        clickRect.anchoredPosition = new Vector2(7f + textWidth + SpritePadding + 15f, 0f);
        changeCap.transform.SetAsLastSibling();
        // Only the visual copy remains, so the sprite no longer catches clicks meant for the map.
        changeCap.raycastTarget = false;

        var sizer = shiftHint.GetComponent<LayoutElement>();
        sizer.preferredWidth = shiftWidth;
        // The fixed sizes let the entry's layout reserve room for the hand-positioned children.
        sizer.preferredHeight = 32f;

        // Entries that started as the row's last one are no longer, and the
        // spacing below measures the row's children.
        foreach (Transform entry in hints)
        {
            var layout = entry.GetComponent<HorizontalLayoutGroup>();
            // The template's right padding belonged to the row's last entry. Leaving it on the
            // copies would add width that Spread counts as part of each entry.
            if (layout != null) layout.padding.right = 0;
        }

        CentreBar(hints);
    }

    private static float _spreadAt = -10f;
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly Dictionary<TextMeshProUGUI, float> BaseFont = new Dictionary<TextMeshProUGUI, float>();

    /// <summary>
    /// Fits the hint row between the map's edges, or the icon picker's panel
    /// when it is open: the labels' fonts shrink down to MinFont first, then the
    /// gaps are spread between MinGap and MaxGap. Re-measured at most twice a second.
    /// </summary>
    private static void Spread(Minimap map)
    {
        if (_row == null || _hints == null || map.m_largeRoot == null)
            return;
        // Unscaled time keeps the half-second re-measure running while game time is paused or
        // slowed.
        if (Time.unscaledTime - _spreadAt < 0.5f)
            return;
        _spreadAt = Time.unscaledTime;

        var scale = _hints.lossyScale.x;
        // World offsets are divided by this scale below, so a zero scale would give infinities.
        if (scale <= 0f)
            return;

        // Where the strip may run from and to.
        ((RectTransform)map.m_largeRoot.transform).GetWorldCorners(Corners);
        var leftEdge = Corners[0].x + EdgeMargin * scale;
        var rightEdge = Corners[2].x - EdgeMargin * scale;
        var panel = MapIconPicker.PanelRect;
        if (panel != null && panel.gameObject.activeInHierarchy)
        {
            panel.GetWorldCorners(Corners);
            // With the picker open, its left side becomes the right bound so the hints stay clear
            // of it.
            rightEdge = Corners[0].x - EdgeMargin * scale;
        }
        _hints.GetWorldCorners(Corners);
        // Both shifts are world distances turned into the strip's local units, so they can be
        // added to its offsets.
        var leftShift = (leftEdge - Corners[0].x) / scale;
        var rightShift = (rightEdge - Corners[2].x) / scale;
        // The strip is only moved when it is off by more than half a unit, which stops it being
        // nudged on every pass.
        if (Mathf.Abs(leftShift) > 0.5f || Mathf.Abs(rightShift) > 0.5f)
        {
            _hints.offsetMin += new Vector2(leftShift, 0f);
            _hints.offsetMax += new Vector2(rightShift, 0f);
        }
        var width = (rightEdge - leftEdge) / scale;

        var entries = new List<RectTransform>();
        foreach (Transform entry in _row)
            if (entry.gameObject.activeSelf &&
                entry.GetComponent<HorizontalLayoutGroup>() != null)
                entries.Add((RectTransform)entry);
        // Fewer than two entries leave no gap to spread, and the division by Count - 1 needs at
        // least two.
        if (entries.Count < 2)
            return;
        var layout = _row.GetComponent<HorizontalLayoutGroup>();
        if (layout == null)
            return;

        // Labels go back to full size before measuring, so natural and labels are full-size widths
        // and the factor can grow again once there is room.
        SetFont(entries, 1f);
        LayoutRebuilder.ForceRebuildLayoutImmediate(_row);

        float labels = 0f, natural = 0f;
        foreach (var entry in entries)
        {
            natural += LayoutUtility.GetPreferredWidth(entry);
            var label = LabelOf(entry);
            if (label != null)
                labels += label.preferredWidth;
        }

        // The smaller font, but kept at least MinFont of its size so no hint's
        // text disappears outright.
        var factor = Mathf.Clamp(
            (width - MinGap * (entries.Count - 1) - (natural - labels)) / Mathf.Max(1f, labels),
            MinFont, 1f);
        if (factor < 1f)
        {
            SetFont(entries, factor);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_row);
            natural = 0f;
            foreach (var entry in entries)
                natural += LayoutUtility.GetPreferredWidth(entry);
        }
        // Gaps share whatever the row leaves over. For example, width 800, natural 680 and five
        // entries give 120 / 4 = 30. A row wider than the space gets MinGap and overflows rather
        // than overlapping.
        var gap = Mathf.Clamp((width - natural) / (entries.Count - 1), MinGap, MaxGap);

        if (!Mathf.Approximately(layout.spacing, gap))
        {
            layout.spacing = gap;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_row);
        }
    }

    private static TextMeshProUGUI LabelOf(Transform entry) =>
        entry.Find("Label") is Transform label ? label.GetComponent<TextMeshProUGUI>() : null;

    private static void SetFont(List<RectTransform> entries, float factor)
    {
        foreach (var entry in entries)
        {
            var label = LabelOf(entry);
            if (label == null) continue;
            // The first size seen counts as the base, so factors always scale that size and never
            // compound on an already shrunk one.
            if (!BaseFont.TryGetValue(label, out var baseSize))
                BaseFont[label] = baseSize = label.fontSize;
            if (!Mathf.Approximately(label.fontSize, baseSize * factor))
                label.fontSize = baseSize * factor;
        }
    }

    /// <summary>
    /// Remembers the row and its parent for Spread, and centres the row's
    /// children horizontally while keeping their vertical alignment.
    /// </summary>
    private static void CentreBar(Transform row)
    {
        _row = row as RectTransform;
        _hints = row.parent as RectTransform;

        var layout = row.GetComponent<HorizontalLayoutGroup>();
        if (layout == null)
            return;

        var anchor = layout.childAlignment;
        // TextAnchor runs Upper 0-2, Middle 3-5, Lower 6-8, so this keeps the row and changes only
        // the column to centre.
        layout.childAlignment = (int)anchor <= 2 ? TextAnchor.UpperCenter
            : (int)anchor <= 5 ? TextAnchor.MiddleCenter : TextAnchor.LowerCenter;
    }

    /// <summary>
    /// Widens the spacing inside a copied entry by 2.
    /// </summary>
    private static void AddGap(GameObject entry)
    {
        var layout = entry.GetComponent<HorizontalLayoutGroup>();
        if (layout == null) return;
        layout.spacing += 2f;
    }

    /// <summary>
    /// One key cap - a dark face with the grid border round it. Inside a layout
    /// it takes the given width and CapHeight; on its own it is sized by the caller.
    /// </summary>
    private static TextMeshProUGUI KeyCap(Image face, string text, float width, bool inLayout)
    {
        face.sprite = null;
        face.color = new Color(0.1f, 0.09f, 0.08f, 0.95f);

        if (inLayout)
        {
            var layout = face.GetComponent<LayoutElement>() ?? face.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = CapHeight;
            layout.minWidth = width;
            layout.minHeight = CapHeight;
        }

        var frame = new GameObject("Frame", typeof(RectTransform), typeof(Image));
        frame.transform.SetParent(face.transform, false);
        var border = (RectTransform)frame.transform;
        border.anchorMin = Vector2.zero;
        border.anchorMax = Vector2.one;
        border.offsetMin = border.offsetMax = Vector2.zero;
        var image = frame.GetComponent<Image>();
        image.sprite = IconGrid.Border;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
        image.raycastTarget = false;

        // The text sits in its own child stretched over the face.
        var textGo = new GameObject("Key", typeof(RectTransform));
        textGo.transform.SetParent(face.transform, false);
        var textRect = (RectTransform)textGo.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        var label = Fonts.AddLabel(textGo);
        label.text = text;
        label.fontSize = 18f;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        return label;
    }
}
