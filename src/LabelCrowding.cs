using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    // The pin names on the large map: drawn at LabelScale, all hidden by HideLabelsKey or once the
    // map is zoomed out past HideLabelsFromZoom, and a name that would cover one drawn before it
    // left out, so the names that stay can be read.
    internal static class LabelCrowding
    {
        private static readonly List<Rect> Drawn = new List<Rect>();
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>The pointer in world space; on the screen-space canvas that is its screen
        /// position.</summary>
        public static Vector3 Pointer
        {
            get { return ZInput.pointerPosition; }
        }

        /// <summary>The pointer in the local space of the image's parent, the space its localPosition
        /// is in.</summary>
        public static Vector2 CursorIn(Image image)
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)image.transform.parent, ZInput.pointerPosition, null, out local);
            return local;
        }

        public static void Apply(List<Minimap.PinData> pins)
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_mode != Minimap.MapMode.Large)
            {
                return;
            }
            float scale = Plugin.HideLabelsScale.Value / 100f;
            float hideFrom = Plugin.HideLabelsFromZoom.Value;
            bool hidden = PinHiding.LabelsHidden || scale <= 0f
                || hideFrom < 100f && map.LargeZoom > ZoomMath.ZoomAtLogPercent(hideFrom, map.m_minZoom, map.m_maxZoom);

            Drawn.Clear();
            foreach (Minimap.PinData pin in pins)
            {
                TMP_Text label = pin?.m_NamePinData?.PinNameText;
                if (label == null || !label.gameObject.activeInHierarchy || string.IsNullOrEmpty(label.text))
                {
                    continue;
                }
                bool show = !hidden;
                if (show)
                {
                    label.rectTransform.localScale = Vector3.one * scale;
                    // The label's box on the screen, as wide as its text rather than its rect.
                    Vector2 size = label.GetPreferredValues(label.text) * label.rectTransform.lossyScale.x;
                    label.rectTransform.GetWorldCorners(Corners);
                    Vector3 middle = (Corners[0] + Corners[2]) * 0.5f;
                    Rect box = new Rect(middle.x - size.x * 0.5f, middle.y - size.y * 0.5f, size.x, size.y);
                    show = !Drawn.Exists(other => other.Overlaps(box));
                    if (show)
                    {
                        Drawn.Add(box);
                    }
                }
                label.gameObject.SetActive(show);
            }
        }
    }
}
