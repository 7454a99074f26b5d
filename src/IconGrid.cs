using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    // The grid of pin icons shared by the map's picker and the setup menu's, with the colours
    // and the plain round and framed sprites every panel of the mod draws with.
    internal static class IconGrid
    {
        public static readonly Color Bronze = new Color(0.78f, 0.58f, 0.32f, 1f);
        public static readonly Color SelectedGold = new Color(1f, 0.82f, 0.3f, 1f);
        public static readonly Color Resting = new Color(0.95f, 0.92f, 0.82f, 0.3f);

        // Room above the grid for a panel's title and its button, and the inset round it.
        private const float Header = 52f;
        private const float Pad = 14f;
        private const float Cell = 46f;

        private static Sprite _disc, _ring, _border;

        public static Sprite Disc() => _disc ??= Round(-1f);

        public static Sprite Ring() => _ring ??= Round(26f);

        /// <summary>A thin square frame, drawn sliced so it stays thin at any size.</summary>
        public static Sprite Border
        {
            get
            {
                if (_border == null)
                {
                    var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                            tex.SetPixel(x, y, new Color(1f, 1f, 1f, Math.Min(Math.Min(x, y), Math.Min(15 - x, 15 - y)) < 2 ? 1f : 0f));
                    tex.Apply();
                    _border = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f));
                }
                return _border;
            }
        }

        // A white circle with a one-pixel soft rim, hollow inside the given radius.
        private static Sprite Round(float inner)
        {
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(n / 2f - d) * Mathf.Clamp01(d - inner)));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        public static bool PointerOver(GameObject panel, RectTransform rect, Camera camera)
        {
            return panel != null && panel.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition, camera);
        }

        // Screen-space overlay canvases take no camera for their hit tests.
        public static Camera CameraFor(GameObject panel)
        {
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        /// <summary>The width of a panel that holds a grid of this many columns.</summary>
        public static float PanelWidth(int columns) => columns * Cell + 2f * Pad;

        /// <summary>The button the map places its pin types with; each cell's icon is a copy of it, sounds and all.</summary>
        public static Button FindTemplateButton(Minimap map)
        {
            Transform icon = map.m_largeRoot.transform.Find("IconPanel/Icon0");
            return icon != null ? icon.GetComponent<Button>() : null;
        }

        /// <summary>Gives a button the game's click sound, taken from the map's pin-type buttons.</summary>
        public static void SlotSounds(GameObject go)
        {
            Button template = Minimap.instance != null ? FindTemplateButton(Minimap.instance) : null;
            ButtonSfx sfx = template != null ? template.GetComponent<ButtonSfx>() : null;
            if (sfx != null && go.GetComponent<ButtonSfx>() == null)
                go.AddComponent<ButtonSfx>().m_sfxPrefab = sfx.m_sfxPrefab;
        }

        /// <summary>
        /// Fills the parent, below its header and <paramref name="top"/> more, with a scrolling grid
        /// of one cell per icon. The list holds each cell's icon image at the icon's number, null
        /// where there is no sprite.
        /// </summary>
        public static List<Image> Build(GameObject parent, Button template, Action<int> onPick, float cell, float top)
        {
            var view = new GameObject("Icons", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(parent.transform, false);
            var viewRect = (RectTransform)view.transform;
            viewRect.anchorMin = Vector2.zero;
            viewRect.anchorMax = Vector2.one;
            viewRect.offsetMin = new Vector2(Pad, Pad);
            viewRect.offsetMax = new Vector2(-Pad, -(Header + top));
            // Nearly clear, but a raycast target, so the wheel and drags land on the list.
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(view.transform, false);
            var contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);

            ScrollRect scroll = view.GetComponent<ScrollRect>();
            scroll.viewport = viewRect;
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 0f;
            view.AddComponent<SmoothScroll>().Bind(scroll, cell);

            int columns = Mathf.Max(1, Mathf.FloorToInt(viewRect.rect.width / cell));
            var cells = new List<Image>();
            int placed = 0;
            foreach (PinIcon icon in Enum.GetValues(typeof(PinIcon)))
            {
                if (icon < 0)
                    continue;
                int code = (int)icon;
                while (cells.Count <= code)
                    cells.Add(null);
                Sprite sprite = CustomIcons.SpriteForPicker(code);
                if (sprite == null)
                    continue;

                // A cell holds the icon, a copy of the map's pin-type button, and a frame over it.
                var cellGo = new GameObject("Cell", typeof(RectTransform));
                cellGo.transform.SetParent(content.transform, false);
                var rt = (RectTransform)cellGo.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(placed % columns * cell, -(placed / columns) * cell);
                rt.sizeDelta = new Vector2(cell, cell);
                placed++;

                GameObject go = template != null
                    ? UnityEngine.Object.Instantiate(template.gameObject, cellGo.transform)
                    : new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(cellGo.transform, false);
                // Named after the icon, so a cell can be told apart by name.
                go.name = icon.ToString();
                go.SetActive(true);
                Image image = Part(go, 7f);
                image.sprite = sprite;
                image.preserveAspect = true;
                var frameGo = new GameObject("Frame", typeof(RectTransform), typeof(Image));
                frameGo.transform.SetParent(cellGo.transform, false);
                Image frame = Part(frameGo, 1f);
                frame.sprite = Border;
                frame.type = Image.Type.Sliced;
                frame.color = Resting;
                frame.raycastTarget = false;

                // A fresh event, so the template's own click does not come along.
                Button button = go.GetComponent<Button>();
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => onPick(code));
                go.AddComponent<CellHover>().Bind(frame);
                cells[code] = image;
            }

            contentRect.sizeDelta = new Vector2(0f, Mathf.CeilToInt(placed / (float)columns) * cell);
            return cells;
        }

        // Lays an image over the whole cell, inset by the given margin.
        private static Image Part(GameObject go, float inset)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return go.GetComponent<Image>();
        }

        /// <summary>Marks a cell, given by its icon image, as the chosen one or not.</summary>
        public static void SetCellSelected(Image cell, bool selected)
        {
            cell.transform.parent.Find("Frame").GetComponent<Image>().color = selected ? SelectedGold : Resting;
        }

        /// <summary>
        /// Scrolls a list by whole rows, eased, with the raw wheel while the pointer is over it;
        /// the game's wheel reads 0 over the mod's panels, and the ScrollRect's own is off.
        /// </summary>
        public sealed class SmoothScroll : MonoBehaviour
        {
            private const float RowsPerNotch = 3f;
            private const float Speed = 14f;

            private ScrollRect _scroll;
            private float _row;
            private float _target;
            private bool _moving;

            public void Bind(ScrollRect scroll, float row)
            {
                _scroll = scroll;
                _row = row;
            }

            private void Update()
            {
                RectTransform content = _scroll.content;
                RectTransform view = (RectTransform)transform;
                float max = Mathf.Max(0f, content.rect.height - view.rect.height);
                float y = content.anchoredPosition.y;
                // At rest the target follows the list, so a list reset or resized elsewhere is
                // where the next notch starts from.
                if (!_moving)
                    _target = y;

                float wheel = Input.mouseScrollDelta.y;
                if (wheel != 0f && PointerOver(gameObject, view, CameraFor(gameObject)))
                {
                    _target = Mathf.Clamp(_target - wheel * RowsPerNotch * _row, 0f, max);
                    _moving = true;
                }
                if (!_moving)
                    return;

                // Frame-rate independent easing on unscaled time, snapping the last half unit.
                float next = Mathf.Lerp(y, _target, 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime));
                y = Mathf.Abs(_target - next) < 0.5f ? _target : next;
                _moving = y != _target;
                // The ScrollRect sees the content move and reports it through onValueChanged.
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
            }
        }
    }
}
