using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>The colour wheel used when tinting a pin: a colour wheel and brightness slider,
    /// laid side by side so the menu stays short.
    ///
    /// A conic hue wheel, the black-to-colour brightness bar, five recents
    /// remembered between sessions, and the "ORIGINAL" tile for no tint. Builds its
    /// own textures and sprites rather than asking Valheim for one it was not
    /// guaranteed to have.
    ///
    /// The wheel gives hue and saturation. The slider gives brightness, because the wheel's rim
    /// is already the strongest hue and cannot be made darker than that. The slider's fill is
    /// painted directly into a small texture.</summary>
    internal sealed class ColourWheel : MonoBehaviour
    {
        /// <summary>
        /// Width is RightX plus RightWidth (134 + 124 = 258). Height 140 fits the right column,
        /// whose last button ends 134 units below the top.
        /// </summary>
        public const float Width = 258f;
        public const float Height = 140f;
        /// <summary>
        /// The wheel texture is 128 pixels square but is drawn at 120 units, so it is scaled down
        /// slightly.
        /// </summary>
        private const int WheelPixels = 128;
        private const float WheelSize = 120f;

        // The brightness slider and the recent colours both span to this width.
        private const float RightX = 134f;
        private const float RightWidth = 124f;

        private static readonly Color Warm = new Color(0.95f, 0.92f, 0.82f, 1f);
        /// <summary>
        /// Shared by every wheel, and read from the file at most once (see Recent).
        /// </summary>
        private static readonly List<Color> RecentList = new List<Color>();

        private Action<int> _onPick;
        /// <summary>
        /// Hue, saturation and value, each 0..1. Clearing the colour leaves them unchanged, so the
        /// wheel tint keeps the last brightness.
        /// </summary>
        private float _h, _s = 1f, _v = 1f;
        /// <summary>
        /// False means no colour is set: both marks are hidden and the preview reads ORIGINAL.
        /// </summary>
        private bool _has;

        private Image _wheel;
        private Image _wheelMark;
        private Image _barMark;
        private Image _preview;
        private TextMeshProUGUI _previewText;
        private Texture2D _barTexture;
        private readonly Image[] _recent = new Image[Recents];

        public const int Recents = 5;

        /// <summary>Builds a wheel and a brightness slider, and returns the component that owns them.</summary>
        public static ColourWheel Build(Transform parent, float y, Action<int> onPick)
        {
            GameObject go = new GameObject("ColourWheel", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(0f, y);
            r.sizeDelta = new Vector2(Width, Height);

            ColourWheel cw = go.AddComponent<ColourWheel>();
            cw._onPick = onPick;
            cw.BuildUi(r);
            return cw;
        }

        /// <summary>Shows <paramref name="code"/>, or clears it when zero.</summary>
        public void Show(int code)
        {
            // Zero is the code for "no colour". The Original button reports it too.
            // Code 0 leaves the last hue, saturation and value in place, so the wheel reopens
            // where it was but with no mark.
            _has = code != 0;
            if (_has) Color.RGBToHSV(PinStyles.FromCode(code), out _h, out _s, out _v);
            Refresh();
        }

        private void Pick()
        {
            _has = true;
            Refresh();
            // A wheel built without a callback still updates its own display.
            _onPick?.Invoke(PinStyles.ToCode(Current));
        }

        private Color Current => Color.HSVToRGB(_h, _s, _v);

        private void Refresh()
        {
            // Hue runs round the rim, saturation outwards.
            // Uses the same angle convention as the texture and WheelInput, so the mark lands on
            // the pixel that was clicked.
            float a = _h * Mathf.PI * 2f, dist = _s * (WheelSize * 0.5f);
            // The mark is anchored at the wheel's centre. For example, hue 0.25 points straight
            // up, and saturation 0.5 puts the mark 30 units out on the 60-unit radius.
            _wheelMark.rectTransform.anchoredPosition = new Vector2(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist);
            _wheelMark.enabled = _has;
            // The texture is drawn at full brightness, and tinting by _v darkens the whole wheel;
            // _v 0.5 halves every channel.
            _wheel.color = new Color(_v, _v, _v, 1f);

            // RGB scales linearly with value, so blending from black to the value-1 colour at t
            // gives the colour at value t. Pixel i of 32 sits at i/31, so pixel 0 is black and
            // pixel 31 is full.
            Color strong = Color.HSVToRGB(_h, _s, 1f);
            for (int i = 0; i < _barTexture.width; i++)
                _barTexture.SetPixel(i, 0, Color.Lerp(Color.black, strong, i / (float)(_barTexture.width - 1)));
            _barTexture.Apply();

            // The mark is anchored at the bar's left middle, so x is the distance from the left
            // edge; value 0.5 lands at 62.
            _barMark.rectTransform.anchoredPosition = new Vector2(_v * RightWidth, 0f);
            _barMark.enabled = _has;

            _preview.color = _has ? Current : new Color(1f, 1f, 1f, 0.12f);
            _previewText.text = _has ? "#" + ColorUtility.ToHtmlStringRGB(Current) : "ORIGINAL";
            // Light colours get black text, because above 0.55 grayscale the warm label would be
            // hard to read.
            _previewText.color = _has && Current.grayscale > 0.55f ? Color.black : Warm;

            IReadOnlyList<Color> recent = Recent;
            for (int i = 0; i < _recent.Length; i++)
            {
                // When fewer than five colours are stored, the remaining swatches stay hidden.
                _recent[i].enabled = i < recent.Count;
                if (i < recent.Count) _recent[i].color = recent[i];
            }
        }

        private sealed class WheelInput : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public ColourWheel Owner;

            public void OnPointerDown(PointerEventData e) => Set(e);
            public void OnDrag(PointerEventData e) => Set(e);

            private void Set(PointerEventData e)
            {
                RectTransform r = (RectTransform)transform;
                // Points that cannot be mapped onto the rectangle's plane are ignored.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out Vector2 p)) return;

                // The pivot is the top-left corner, so local points are taken relative to
                // rect.center, here (60, -60). They are then divided by the 60-unit radius to land
                // in the unit disc.
                float max = WheelSize * 0.5f, x = p.x - r.rect.center.x, y = p.y - r.rect.center.y;
                Vector2 v = new Vector2(x, y) / max;
                // A drag outside the rim keeps its angle but holds saturation at 1.
                float dist = Mathf.Min(v.magnitude, 1f);

                // Atan2 gives -π..π; dividing by 2π and wrapping with +1 % 1 maps that to 0..1.
                // Straight down gives -0.25, which becomes 0.75. This must match the formula in
                // BuildUi so a click picks the colour drawn under it.
                Owner._h = (Mathf.Atan2(v.y, v.x) / (Mathf.PI * 2f) + 1f) % 1f;
                Owner._s = dist;
                Owner.Pick();
            }
        }

        private sealed class BarInput : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public ColourWheel Owner;

            public void OnPointerDown(PointerEventData e) => Set(e);
            public void OnDrag(PointerEventData e) => Set(e);

            private void Set(PointerEventData e)
            {
                RectTransform r = (RectTransform)transform;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out Vector2 p)) return;
                // Clamped, so dragging past either end holds 0 or 1.
                Owner._v = Mathf.Clamp01((p.x - r.rect.xMin) / r.rect.width);
                Owner.Pick();
            }
        }

        // ------------------------------------------------------------------ recents

        /// <summary>The colours chosen recently, newest first.</summary>
        public static IReadOnlyList<Color> Recent
        {
            get
            {
                // The flag is set before reading, so a missing or unreadable file is tried only
                // once. After that, callers see whatever Remember has added.
                if (!_recentLoaded)
                {
                    _recentLoaded = true;
                    try
                    {
                        if (File.Exists(RecentPath))
                        {
                            foreach (string line in File.ReadAllLines(RecentPath))
                            {
                                // The file holds bare hex, one colour per line. Lines that do not
                                // parse are skipped, and at most five colours are kept.
                                if (ColorUtility.TryParseHtmlString("#" + line.Trim(), out Color c) && RecentList.Count < Recents)
                                    RecentList.Add(c);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Could not read the recent colours: {e.Message}");
                    }
                }
                // This is the live list that Remember edits, not a copy.
                return RecentList;
            }
        }

        private static bool _recentLoaded;
        private static string RecentPath => Path.Combine(Paths.ConfigPath, "carturpins_recent_colours.txt");

        /// <summary>Records a colour so the menu can offer it back: puts it at the front of the
        /// recent ones, newest first, and saves them as RGB.</summary>
        public static void Remember(int code)
        {
            // Zero means the original colour and is never recorded.
            if (code == 0) return;
            Color c = PinStyles.FromCode(code);
            // The swatch shows the colour solid, whatever alpha the code carries.
            c.a = 1f;
            // Loads the file first. Without this, the write below would replace the stored colours
            // with this one, and the next read of Recent would add it a second time.
            _ = Recent;
            // Colours are compared as 8-bit RGB hex, so any that round to the same value, or that
            // differ only in alpha, count as one. The match is moved to the front.
            RecentList.RemoveAll(x => ColorUtility.ToHtmlStringRGB(x) == ColorUtility.ToHtmlStringRGB(c));
            RecentList.Insert(0, c);
            // Keeps the newest five; the oldest falls off the end.
            while (RecentList.Count > Recents) RecentList.RemoveAt(RecentList.Count - 1);
            try
            {
                List<string> lines = new List<string>();
                foreach (Color r in RecentList) lines.Add(ColorUtility.ToHtmlStringRGB(r));
                // The whole list is rewritten, newest first. A failure is only logged, and the
                // in-memory list keeps the change.
                File.WriteAllLines(RecentPath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not write the recent colours: {e.Message}");
            }
        }

        // ---------------------------------------------------------------- layout

        private void BuildUi(RectTransform root)
        {
            // ----- the wheel -------------------------------------------------------
            Texture2D tex = new Texture2D(WheelPixels, WheelPixels, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int row = 0; row < WheelPixels; row++)
            {
                for (int col = 0; col < WheelPixels; col++)
                {
                    // Pixel centres are mapped to -1..1; column 0 gives (0.5 - 64) / 64 ≈ -0.99.
                    float nx = (col + 0.5f - WheelPixels / 2f) / (WheelPixels / 2f);
                    float ny = (row + 0.5f - WheelPixels / 2f) / (WheelPixels / 2f);
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    // Uses the same hue formula as WheelInput. Saturation grows with radius and is
                    // capped at 1 past the rim. Value stays at 1, and Refresh darkens the wheel by
                    // tint instead.
                    Color c = Color.HSVToRGB((Mathf.Atan2(ny, nx) / (Mathf.PI * 2f) + 1f) % 1f, Mathf.Min(dist, 1f), 1f);
                    // Soften the outer edge so the disc does not look cut out.
                    // Alpha is (1 - dist) × 32: opaque inside, fading to zero over the last two
                    // pixels of the 64-pixel radius. The clamp turns the negative values outside
                    // the rim into 0.
                    c.a = Mathf.Clamp01((1f - dist) * WheelPixels / 2f * 0.5f);
                    tex.SetPixel(col, row, c);
                }
            }
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, WheelPixels, WheelPixels), new Vector2(0.5f, 0.5f), 100f);

            GameObject wheelGo = new GameObject("Wheel", typeof(RectTransform), typeof(Image), typeof(WheelInput));
            wheelGo.transform.SetParent(root, false);
            RectTransform wheel = (RectTransform)wheelGo.transform;
            wheel.anchorMin = wheel.anchorMax = wheel.pivot = new Vector2(0f, 1f);
            wheel.anchoredPosition = new Vector2(2f, -2f);
            wheel.sizeDelta = new Vector2(WheelSize, WheelSize);

            _wheel = wheelGo.GetComponent<Image>();
            _wheel.sprite = sprite;
            wheelGo.GetComponent<WheelInput>().Owner = this;

            // Centre-anchored, so Refresh can place it as an offset from the wheel's middle.
            _wheelMark = Ring(wheelGo.transform, 12f);

            // ----- brightness, and the preview -------------------------------------
            float y = -2f;
            // What would be applied now.
            _preview = Box(root, "Preview", new Vector2(RightX, y), new Vector2(RightWidth, 24f), new Color(1, 1, 1, 0.12f));
            _previewText = LabelOn(_preview.transform, 13f, TextAlignmentOptions.Center);
            // Each step down leaves room for the row above plus its gap, since all rows hang from
            // the top edge.
            y -= 32f;

            LabelAt(root, "BRIGHTNESS", new Vector2(RightX, y), 9f);
            y -= 12f;

            // A RawImage, because the bar shows a texture that Refresh repaints in place.
            GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(RawImage), typeof(BarInput));
            bar.transform.SetParent(root, false);
            RectTransform barRect = (RectTransform)bar.transform;
            barRect.anchorMin = barRect.anchorMax = barRect.pivot = new Vector2(0f, 1f);
            barRect.anchoredPosition = new Vector2(RightX, y);
            barRect.sizeDelta = new Vector2(RightWidth, 16f);
            _barTexture = new Texture2D(32, 1, TextureFormat.RGBA32, false);
            _barTexture.wrapMode = TextureWrapMode.Clamp;
            bar.GetComponent<RawImage>().texture = _barTexture;
            bar.GetComponent<BarInput>().Owner = this;

            // Taller than the bar (22 against 16) so it shows above and below it.
            _barMark = Box(barRect, "Mark", Vector2.zero, new Vector2(4f, 22f), Warm);
            _barMark.rectTransform.anchorMin = _barMark.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _barMark.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _barMark.raycastTarget = false;

            y -= 26f;
            LabelAt(root, "LAST USED", new Vector2(RightX, y), 9f);
            y -= 12f;
            for (int i = 0; i < Recents; i++)
            {
                // A copy per iteration. Without it, every lambda would capture the shared loop
                // variable and see 5 on each click.
                int index = i;
                // Swatches are 21 units wide and placed every 25 units, so the fifth ends at 134 +
                // 100 + 21 = 255, inside the 258 width.
                Image swatch = Box(root, "Recent" + i, new Vector2(RightX + i * 25f, y), new Vector2(21f, 21f), Color.white);
                Image ring = Box(swatch.transform, "Frame", Vector2.zero, Vector2.zero, IconGrid.Resting);
                ring.sprite = IconGrid.Border;
                ring.type = Image.Type.Sliced;
                ring.raycastTarget = false;
                ring.rectTransform.anchorMin = Vector2.zero;
                ring.rectTransform.anchorMax = Vector2.one;
                // Stretches the frame over the whole swatch.
                ring.rectTransform.offsetMax = ring.rectTransform.offsetMin = Vector2.zero;

                Button b = swatch.gameObject.AddComponent<Button>();
                b.targetGraphic = swatch;
                b.onClick.AddListener(() =>
                {
                    IReadOnlyList<Color> now = Recent;
                    // Ignores slots with no stored colour.
                    if (index >= now.Count) return;
                    Color.RGBToHSV(now[index], out _h, out _s, out _v);
                    // Goes through Pick so a recent colour is reported the same way as a wheel
                    // pick.
                    Pick();
                });
                swatch.gameObject.AddComponent<CellHover>().Bind(null);
                _recent[i] = swatch;
            }

            y -= 28f;
            Image original = Box(root, "Original", new Vector2(RightX, y), new Vector2(RightWidth, 22f), new Color(0.18f, 0.14f, 0.10f, 0.95f));
            TextMeshProUGUI originalText = LabelOn(original.transform, 12f, TextAlignmentOptions.Center);
            originalText.text = "ORIGINAL";
            Button keep = original.gameObject.AddComponent<Button>();
            keep.targetGraphic = original;
            // Reports 0, which Show reads as no colour.
            keep.onClick.AddListener(() => { _has = false; Refresh(); _onPick?.Invoke(0); });
            original.gameObject.AddComponent<CellHover>().Bind(null);

            // Lays out the marks and recents once before the first Show.
            // Runs last, because Refresh uses every image and the bar texture created above.
            Refresh();
        }

        private static Image Ring(Transform parent, float size)
        {
            Image image = Box(parent, "Mark", Vector2.zero, new Vector2(size, size), Color.white);
            image.sprite = IconGrid.Border;
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return image;
        }

        private static Image Box(Transform parent, string name, Vector2 at, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = at;
            r.sizeDelta = size;

            Image image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        private static TextMeshProUGUI LabelOn(Transform parent, float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;

            TextMeshProUGUI t = Fonts.AddLabel(go);
            t.fontSize = size;
            t.alignment = align;
            t.color = Warm;
            t.raycastTarget = false;
            return t;
        }

        private static void LabelAt(Transform parent, string text, Vector2 at, float size)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = at;
            r.sizeDelta = new Vector2(RightWidth, 12f);

            TextMeshProUGUI t = Fonts.AddLabel(go);
            t.text = text;
            t.fontSize = size;
            t.characterSpacing = 4f;
            t.color = new Color(0.95f, 0.92f, 0.82f, 0.55f);
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.raycastTarget = false;
        }
    }
}
