using System;
using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // What each frame leaves off the map before clusters and labels are worked out: pins out of
    // sight (too far off, named in HiddenPins, or left out by the PinHiding cycle) and repeats of
    // one name sitting together, which one pin stands for ("x N").
    internal static class Crowding
    {
        /// <summary>
        /// Same-name pins this close are repeats of one thing. Well under an icon's width at any
        /// zoom, so merging never swallows the pins a cluster would gather.
        /// </summary>
        private const float Together = 5f;

        private static readonly HashSet<Minimap.PinData> Hidden = new HashSet<Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, int> Merged = new Dictionary<Minimap.PinData, int>();
        private static readonly Dictionary<(string, int, int), List<Minimap.PinData>> Kept = new Dictionary<(string, int, int), List<Minimap.PinData>>();
        private static HashSet<string> _names = new HashSet<string>();
        private static string _namesFrom = string.Empty;

        /// <summary>Whether the pin is left off the map this frame, a repeat merged into another included.</summary>
        public static bool OutOfSight(Minimap.PinData pin)
        {
            return Hidden.Contains(pin);
        }

        /// <summary>How many pins this one stands for; 1 for a plain pin.</summary>
        public static int MergedCount(Minimap.PinData pin)
        {
            int count;
            return pin != null && Merged.TryGetValue(pin, out count) ? count : 1;
        }

        /// <summary>Hides the pin's icon and its name for this frame; the game lays both out again on
        /// the next.</summary>
        public static void MarkNotDrawn(Minimap.PinData pin)
        {
            if (pin?.m_uiElement != null)
            {
                pin.m_uiElement.gameObject.SetActive(false);
            }
            if (pin?.m_NamePinData?.PinNameRectTransform != null)
            {
                pin.m_NamePinData.PinNameRectTransform.gameObject.SetActive(false);
            }
        }

        /// <summary>The metres one pin icon covers on the large map at its current zoom.</summary>
        public static float IconMetres(Minimap map)
        {
            float height = map.m_mapImageLarge.rectTransform.rect.height;
            // The image's height shows zoom times the texture's metres.
            return height > 0f ? map.m_pinSizeLarge / height * map.LargeZoom * map.m_textureSize * map.m_pixelSize : 0f;
        }

        public static void Measure(List<Minimap.PinData> pins)
        {
            Hidden.Clear();
            Merged.Clear();
            Kept.Clear();
            if ((Plugin.HiddenPins.Value ?? string.Empty) != _namesFrom)
            {
                _namesFrom = Plugin.HiddenPins.Value ?? string.Empty;
                _names = new HashSet<string>(Array.ConvertAll(_namesFrom.Split(','), name => name.Trim()), StringComparer.OrdinalIgnoreCase);
                _names.Remove(string.Empty);
            }
            float beyond = Plugin.HidePinsBeyond.Value;
            Player player = Player.m_localPlayer;
            PinHiding.Shown cycle = PinHiding.Cycle;

            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null)
                {
                    continue;
                }
                // Yours leaves out the auto pins and those shared by others, as the hover tells them.
                bool ours = PinRecord.IsIndexedOurs(pin);
                if (cycle == PinHiding.Shown.None || cycle == PinHiding.Shown.Auto && !ours
                    || cycle == PinHiding.Shown.Yours && (ours || pin.m_ownerID != 0L)
                    || beyond > 0f && player != null && Utils.DistanceXZ(player.transform.position, pin.m_pos) > beyond
                    || _names.Count > 0 && pin.m_name != null && (_names.Contains(pin.m_name) || _names.Contains(Labels.Localize(pin.m_name))))
                {
                    Hidden.Add(pin);
                    MarkNotDrawn(pin);
                    continue;
                }
                if (!Plugin.MergeRepeatedPins.Value || string.IsNullOrEmpty(pin.m_name))
                {
                    continue;
                }

                // A repeat of a pin already kept folds into it. The kept pins are filed by name and
                // by cell, a cell as wide as Together, so only the 3x3 cells round a pin can hold one.
                int cellX = Mathf.FloorToInt(pin.m_pos.x / Together);
                int cellZ = Mathf.FloorToInt(pin.m_pos.z / Together);
                Minimap.PinData into = null;
                for (int dx = -1; dx <= 1 && into == null; dx++)
                {
                    for (int dz = -1; dz <= 1 && into == null; dz++)
                    {
                        List<Minimap.PinData> near;
                        if (Kept.TryGetValue((pin.m_name, cellX + dx, cellZ + dz), out near))
                        {
                            into = near.Find(k => Utils.DistanceXZ(k.m_pos, pin.m_pos) <= Together);
                        }
                    }
                }
                if (into != null)
                {
                    Merged[into] = MergedCount(into) + 1;
                    Hidden.Add(pin);
                    MarkNotDrawn(pin);
                    continue;
                }
                List<Minimap.PinData> cell;
                if (!Kept.TryGetValue((pin.m_name, cellX, cellZ), out cell))
                {
                    Kept[(pin.m_name, cellX, cellZ)] = cell = new List<Minimap.PinData>();
                }
                cell.Add(pin);
            }
        }
    }
}
