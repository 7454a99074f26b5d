// Stand-in for the game engine's text (TextMeshPro): text and input fields as data, with a simple
// size estimate: each character half the font size wide, a line 1.2 times the font size tall,
// rich-text tags left out, words wrapped within a given width.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, MidlineLeft = 4097, MidlineRight = 4100
    }

    [Flags]
    public enum FontStyles { Bold = 1, Italic = 2 }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Ellipsis = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public float characterSpacing { get; set; }

        /// <summary>The longest line, unwrapped.</summary>
        public float preferredWidth => Measure(_text, float.PositiveInfinity).x;
        /// <summary>The height wrapped within the rect's width.</summary>
        public float preferredHeight => Measure(_text, rectTransform.rect.width).y;

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        internal float Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;

        private Vector2 Measure(string s, float width)
        {
            s = Regex.Replace(s ?? "", "<[^>]*>", "");
            if (s.Length == 0)
                return Vector2.zero;
            float glyph = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f;
            foreach (string line in s.Split('\n'))
            {
                int n = 0;
                foreach (string word in wrap ? line.Split(' ') : new[] { line })
                {
                    int added = n == 0 ? word.Length : n + 1 + word.Length;
                    if (n > 0 && added * glyph > width)
                    {
                        widest = Math.Max(widest, n * glyph);
                        lines++;
                        added = word.Length;
                    }
                    n = added;
                }
                widest = Math.Max(widest, n * glyph);
                lines++;
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// Focused by a click on it (it becomes the selection), unfocused by a click elsewhere or
    /// DeactivateInputField, which ends the edit (onEndEdit). Text comes in through the text
    /// property or Host.Type.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        [NonSerialized] private bool _focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused => _focused;

        /// <summary>Setting a new text shows it and fires onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text)
                    return;
                _text = value;
                if (textComponent != null)
                    textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void DeactivateInputField()
        {
            if (!_focused)
                return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }

        internal override void Select(bool on)
        {
            if (on)
                _focused = true;
            else
                DeactivateInputField();
        }
    }
}
