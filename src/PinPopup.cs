using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>
    /// The colour wheel used when tinting a pin.
    ///
    /// A conic hue wheel, the black-to-colour brightness bar, five recents
    /// remembered between sessions, and the "ORIGINAL" tile for no tint. Builds its
    /// own textures and sprites rather than asking Valheim for one it was not
    /// guaranteed to have.
    /// </summary>
    internal sealed class ColourWheel : MonoBehaviour
    {
        private static readonly Color Warm = new Color(0.95f, 0.92f, 0.82f);
        public const float Width = 258f;
        public const float Height = 140f;
        private const int WheelPixels = 128;
        private const float WheelSize = 120f;
        private const float RightX = 134f;
        private const float RightWidth = Width - RightX;
        public const int Recents = 5;

        /// <summary>
        /// Shared by every wheel and loaded lazily on the first read of Recent.
        /// </summary>
        private static readonly List<Color> RecentList = new List<Color>();
        private static bool _recentLoaded;

        private Action<int> _onPick;
        /// <summary>
        /// Hue, saturation and value, each 0 to 1. _has false means no tint, and the marks are
        /// hidden.
        /// </summary>
        private float _h, _s = 1f, _v = 1f;
        private bool _has;
        private readonly Image[] _recent = new Image[Recents];

        private Image _wheel;
        private Image _wheelMark;
        private Image _barMark;
        private Image _preview;
        private TextMeshProUGUI _previewText;
        private Texture2D _barTexture;

        public static ColourWheel Build(Transform parent, float y, Action<int> onPick)
        {
            GameObject go = new GameObject("ColourWheel", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(Width, Height);

            ColourWheel wheel = go.AddComponent<ColourWheel>();
            wheel._onPick = onPick;
            wheel.BuildUi(rt);
            return wheel;
        }

        /// <summary>Positions the wheel at the given colour code; 0 means no tint.</summary>
        public void Show(int code)
        {
            // Code 0 leaves the last hue, saturation and value in place, so the wheel reopens
            // where it was but with no mark.
            _has = code != 0;
            if (_has) { Color.RGBToHSV(PinStyles.FromCode(code), out _h, out _s, out _v); }
            Refresh();
        }

        /// ================================================================ state

        private void Pick()
        {
            _has = true;
            Refresh();
            // The listener is given the packed code, and 0 is kept for no tint.
            _onPick?.Invoke(PinStyles.ToCode(Current));
        }

        private Color Current => Color.HSVToRGB(_h, _s, _v);

        private void Refresh()
        {
            // Uses the same angle convention as the texture and WheelInput, so the mark lands on
            // the pixel that was clicked.
            float angle = _h * Mathf.PI * 2f;
            float r = _s * (WheelSize / 2f);
            _wheelMark.rectTransform.anchoredPosition = new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            _wheelMark.enabled = _has;

            // The wheel texture is built at full brightness; tinting it grey by _v shows the
            // current brightness without rebuilding it.
            _wheel.color = new Color(_v, _v, _v);

            Color hue = Color.HSVToRGB(_h, _s, 1f);
            // The bar runs from black to the current hue at full value. With a 32 wide texture, x
            // = 31 gives exactly the hue.
            for (int x = 0; x < _barTexture.width; x++)
            {
                _barTexture.SetPixel(x, 0, Color.Lerp(Color.black, hue, x / (float)(_barTexture.width - 1)));
            }
            _barTexture.Apply();
            // RightWidth is 258 − 134 = 124, so _v = 0.5 puts the mark at 62.
            _barMark.rectTransform.anchoredPosition = new Vector2(_v * RightWidth, 0f);
            _barMark.enabled = _has;

            _preview.color = _has ? Current : new Color(1f, 1f, 1f, 0.12f);
            _previewText.text = _has ? "#" + ColorUtility.ToHtmlStringRGB(Current) : "ORIGINAL";
            // Light colours get black text so the hex code stays readable.
            _previewText.color = _has && Current.grayscale > 0.55f ? Color.black : Warm;

            IReadOnlyList<Color> recents = Recent;
            for (int i = 0; i < _recent.Length; i++)
            {
                // Squares past the saved count are hidden rather than left showing stale colours.
                _recent[i].enabled = i < recents.Count;
                if (i < recents.Count) { _recent[i].color = recents[i]; }
            }
        }

        /// ================================================================ recents

        private static string RecentPath => Path.Combine(BepInEx.Paths.ConfigPath, "carturpins_recent_colours.txt");

        public static IReadOnlyList<Color> Recent
        {
            get
            {
                if (!_recentLoaded)
                {
                    // Set before the read so that a failed or partial read is not retried on every
                    // call.
                    _recentLoaded = true;
                    try
                    {
                        if (File.Exists(RecentPath))
                        {
                            foreach (string line in File.ReadAllLines(RecentPath))
                            {
                                // Lines that do not parse are skipped, and at most five are kept
                                // even if the file holds more.
                                if (ColorUtility.TryParseHtmlString("#" + line.Trim(), out Color c) && RecentList.Count < Recents)
                                {
                                    RecentList.Add(c);
                                }
                            }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Could not read the recent colours: {e.Message}"); }
                }
                return RecentList;
            }
        }

        /// <summary>Puts a colour at the front of the recent ones, newest first, and
        /// saves them as RGB.</summary>
        public static void Remember(int code)
        {
            if (code == 0) { return; }
            Color c = PinStyles.FromCode(code); c.a = 1f;
            // Forces the lazy load first; otherwise a later load would append the file's colours
            // after this one.
            _ = Recent;
            // Compared as RGB hex, so colours that differ only in alpha count as one entry.
            RecentList.RemoveAll(x => ColorUtility.ToHtmlStringRGB(x) == ColorUtility.ToHtmlStringRGB(c));
            RecentList.Insert(0, c);
            // Keeps the newest five; the oldest falls off the end.
            while (RecentList.Count > Recents) { RecentList.RemoveAt(RecentList.Count - 1); }
            try
            {
                List<string> lines = new List<string>();
                foreach (Color x in RecentList) { lines.Add(ColorUtility.ToHtmlStringRGB(x)); }
                // Write failures are only logged, and the list in memory stays updated.
                File.WriteAllLines(RecentPath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not write the recent colours: {e.Message}"); }
        }

        /// ================================================================ ui

        private void BuildUi(RectTransform root)
        {
            // Hue around the wheel, saturation out from the centre, value 1.
            Texture2D texture = new Texture2D(WheelPixels, WheelPixels, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            float centre = WheelPixels / 2f;
            for (int y = 0; y < WheelPixels; y++)
            {
                for (int x = 0; x < WheelPixels; x++)
                {
                    // Pixel centres mapped to −1..1 about the middle of the texture, so r = 1 at
                    // the rim.
                    float dx = (x + 0.5f - centre) / centre;
                    float dy = (y + 0.5f - centre) / centre;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2 gives −π..π; dividing by 2π, adding 1 and taking the remainder maps it
                    // to 0..1. Saturation is capped at 1 beyond the rim.
                    Color colour = Color.HSVToRGB((Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 1f) % 1f, Mathf.Min(r, 1f), 1f);
                    // Soften the outer edge so the disc does not look cut out.
                    colour.a = Mathf.Clamp01((1f - r) * centre * 0.5f);
                    texture.SetPixel(x, y, colour);
                }
            }
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, WheelPixels, WheelPixels), new Vector2(0.5f, 0.5f), 100f);

            GameObject wheelGo = new GameObject("Wheel", typeof(RectTransform), typeof(Image), typeof(WheelInput));
            wheelGo.transform.SetParent(root, false);
            RectTransform wheelRt = (RectTransform)wheelGo.transform;
            wheelRt.anchorMin = wheelRt.anchorMax = wheelRt.pivot = new Vector2(0f, 1f);
            wheelRt.anchoredPosition = new Vector2(2f, -2f);
            wheelRt.sizeDelta = new Vector2(WheelSize, WheelSize);
            _wheel = wheelGo.GetComponent<Image>();
            _wheel.sprite = sprite;
            wheelGo.GetComponent<WheelInput>().Owner = this;

            _wheelMark = Ring(wheelGo.transform, 12f);

            float right = -2f;

            // What would be applied now.
            _preview = Box(root, "Preview", new Vector2(RightX, right), new Vector2(RightWidth, 24f), new Color(1f, 1f, 1f, 0.12f));
            _previewText = LabelOn(_preview.transform, 13f, TextAlignmentOptions.Center);
            // Each step down leaves room for the row above plus its gap, since all rows hang from
            // the top edge.
            right -= 32f;

            LabelAt(root, "BRIGHTNESS", new Vector2(RightX, right), 9f);
            right -= 12f;
            GameObject barGo = new GameObject("Bar", typeof(RectTransform), typeof(RawImage), typeof(BarInput));
            barGo.transform.SetParent(root, false);
            RectTransform barRt = (RectTransform)barGo.transform;
            barRt.anchorMin = barRt.anchorMax = barRt.pivot = new Vector2(0f, 1f);
            barRt.anchoredPosition = new Vector2(RightX, right);
            barRt.sizeDelta = new Vector2(RightWidth, 16f);
            _barTexture = new Texture2D(32, 1, TextureFormat.RGBA32, false);
            _barTexture.wrapMode = TextureWrapMode.Clamp;
            barGo.GetComponent<RawImage>().texture = _barTexture;
            barGo.GetComponent<BarInput>().Owner = this;
            _barMark = Box(barRt, "Mark", Vector2.zero, new Vector2(4f, 22f), Warm);
            _barMark.rectTransform.anchorMin = _barMark.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _barMark.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _barMark.raycastTarget = false;

            right -= 26f;

            LabelAt(root, "LAST USED", new Vector2(RightX, right), 9f);
            right -= 12f;
            for (int i = 0; i < Recents; i++)
            {
                // Copied so each listener keeps its own slot rather than the loop variable's final
                // value.
                int index = i;
                Image square = Box(root, "Recent" + i, new Vector2(RightX + i * 25f, right), new Vector2(21f, 21f), Color.white);
                Image frame = Box(square.transform, "Frame", Vector2.zero, Vector2.zero, IconGrid.Resting);
                frame.sprite = IconGrid.Border;
                frame.type = Image.Type.Sliced;
                frame.raycastTarget = false;
                RectTransform frameRt = frame.rectTransform;
                frameRt.anchorMin = Vector2.zero; frameRt.anchorMax = Vector2.one;
                frameRt.offsetMax = frameRt.offsetMin = Vector2.zero;
                Button button = square.gameObject.AddComponent<Button>();
                button.targetGraphic = square;
                button.onClick.AddListener(() =>
                {
                    IReadOnlyList<Color> recents = Recent;
                    // Clicking a slot that has no saved colour does nothing.
                    if (index >= recents.Count) { return; }
                    Color.RGBToHSV(recents[index], out _h, out _s, out _v);
                    Pick();
                });
                square.gameObject.AddComponent<CellHover>().Bind(null);
                _recent[i] = square;
            }
            right -= 28f;

            Image original = Box(root, "Original", new Vector2(RightX, right), new Vector2(RightWidth, 22f), new Color(0.18f, 0.14f, 0.1f, 0.95f));
            LabelOn(original.transform, 12f, TextAlignmentOptions.Center).text = "ORIGINAL";
            Button b = original.gameObject.AddComponent<Button>();
            b.targetGraphic = original;
            // Clearing the tint leaves hue, saturation and value untouched and reports code 0.
            b.onClick.AddListener(() => { _has = false; Refresh(); _onPick?.Invoke(0); });
            original.gameObject.AddComponent<CellHover>().Bind(null);

            // Lays out the marks and recents once before the first Show.
            Refresh();
        }

        private static Image Ring(Transform parent, float size)
        {
            Image ring = Box(parent, "Mark", Vector2.zero, new Vector2(size, size), Color.white);
            ring.sprite = IconGrid.Border;
            ring.type = Image.Type.Sliced;
            ring.raycastTarget = false;
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            ring.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return ring;
        }

        private static Image Box(Transform parent, string name, Vector2 at, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        private static TextMeshProUGUI LabelOn(Transform parent, float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            TextMeshProUGUI text = Fonts.AddLabel(go);
            text.fontSize = size;
            text.alignment = align;
            text.color = Warm;
            text.raycastTarget = false;
            return text;
        }

        private static void LabelAt(Transform parent, string text, Vector2 at, float size)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = new Vector2(RightWidth, 12f);
            TextMeshProUGUI t = Fonts.AddLabel(go);
            t.text = text;
            t.fontSize = size;
            t.characterSpacing = 4f;
            t.color = new Color(Warm.r, Warm.g, Warm.b, 0.55f);
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.raycastTarget = false;
        }

        private sealed class WheelInput : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler
        {
            public ColourWheel Owner;
            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { Set(e); }
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { Set(e); }

            private void Set(UnityEngine.EventSystems.PointerEventData e)
            {
                RectTransform rt = (RectTransform)transform;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 p)) { return; }
                float radius = WheelSize / 2f;
                // Offset from the rect's centre in units of the wheel radius, so 1 is the rim.
                Vector2 d = new Vector2(p.x - rt.rect.center.x, p.y - rt.rect.center.y) / radius;
                // Presses outside the disc but inside the square pick the colour on the rim in
                // that direction.
                float s = Mathf.Min(d.magnitude, 1f);
                Owner._h = (Mathf.Atan2(d.y, d.x) / (Mathf.PI * 2f) + 1f) % 1f;
                Owner._s = s;
                Owner.Pick();
            }
        }

        private sealed class BarInput : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler
        {
            public ColourWheel Owner;
            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { Set(e); }
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { Set(e); }

            private void Set(UnityEngine.EventSystems.PointerEventData e)
            {
                RectTransform rt = (RectTransform)transform;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 p)) { return; }
                // Position across the bar as 0..1; drags past either end are clamped.
                Owner._v = Mathf.Clamp01((p.x - rt.rect.xMin) / rt.rect.width);
                Owner.Pick();
            }
        }
    }

    /// <summary>
    /// Minimal stand-in for the parts of ConfigurationManager's ConfigurationManagerAttributes
    /// class that this mod uses. ConfigurationManager reads these public fields by name via
    /// reflection, so only the field names need to agree; no ConfigurationManager assembly is
    /// required next to this mod.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? IsAdvanced;
        public int? Order;
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public string DispName;

        public ConfigurationManagerAttributes Copy() { return (ConfigurationManagerAttributes)MemberwiseClone(); }
    }
}
