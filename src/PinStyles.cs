using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // A pin's own colour and opacity, kept by position and saved with the records, and the
    // tints whole pin types take (each ore kind's icon its ore's colour).
    internal static class PinStyles
    {
        public struct Style
        {
            // A packed colour (ToCode), 0 for none of its own.
            public int Colour;
            public float Alpha;
        }

        // Only pins with a style of their own are kept; the rest read as no colour, fully opaque.
        internal static readonly Dictionary<Vector3, Style> Styles = new Dictionary<Vector3, Style>();
        private static readonly Dictionary<Minimap.PinType, Color> Tints = new Dictionary<Minimap.PinType, Color>();

        public static Style For(Vector3 pos)
        {
            PinRecord.Load();
            return Styles.TryGetValue(pos, out Style style) ? style : new Style { Alpha = 1f };
        }

        public static void Set(Vector3 pos, Style style)
        {
            PinRecord.Load();
            if (style.Colour == 0 && style.Alpha >= 1f)
            {
                Styles.Remove(pos);
            }
            else
            {
                Styles[pos] = style;
            }
        }

        // Null when the style changes nothing; an opacity without a colour fades the icon's white.
        public static Color? ColourFor(Style style)
        {
            if (style.Colour == 0)
            {
                return style.Alpha < 1f ? new Color(1f, 1f, 1f, style.Alpha) : (Color?)null;
            }
            Color colour = FromCode(style.Colour);
            colour.a = style.Alpha;
            return colour;
        }

        public static bool TintFor(Minimap.PinType type, out Color colour)
        {
            return Tints.TryGetValue(type, out colour);
        }

        // A pin type that two ore kinds share would tint both with one colour, so it gets none.
        public static void RebuildOreTints()
        {
            Tints.Clear();
            var seen = new HashSet<Minimap.PinType>();
            Plugin.CategorySettings settings = Plugin.SettingsFor(PinCategory.Ore);
            foreach (Subtypes.Entry entry in Subtypes.DistinctOf(Subtypes.Ores))
            {
                Minimap.PinType type = PinPlacer.IconFor(PinCategory.Ore, entry.Name, settings);
                Color? colour = KindColours.For(PinCategory.Ore, entry.Name);
                if (!seen.Add(type))
                {
                    Tints.Remove(type);
                }
                else if (colour.HasValue)
                {
                    Tints[type] = colour.Value;
                }
            }
        }

        // RGBA, a byte each; alpha is at least 1, so a real colour never packs to 0.
        public static int ToCode(Color colour)
        {
            return (Byte(colour.r) << 24) | (Byte(colour.g) << 16) | (Byte(colour.b) << 8) | Mathf.Max(1, Byte(colour.a));
        }

        public static Color FromCode(int code)
        {
            return new Color((code >> 24 & 255) / 255f, (code >> 16 & 255) / 255f, (code >> 8 & 255) / 255f, (code & 255) / 255f);
        }

        private static int Byte(float value)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
        }
    }
}
