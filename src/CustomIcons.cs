using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // The mod's own pin icons: one sprite and one pin type, 100 + its number, for each PinIcon.
    // The art is a plain placeholder, each icon a square of its own tint.
    internal static class CustomIcons
    {
        private const int TypeBase = 100;
        private const int Pixels = 32;

        private static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();

        /// <summary>Adds every icon to the map's sprites, so pins of those types are drawn with it.</summary>
        public static void Register(Minimap map)
        {
            foreach (PinIcon icon in System.Enum.GetValues(typeof(PinIcon)))
            {
                Sprite sprite = SpriteForPicker((int)icon);
                if (sprite != null)
                    map.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)(TypeBase + (int)icon), m_icon = sprite });
            }
        }

        /// <summary>The sprite of the icon with this number; null for Default and unknown numbers.</summary>
        public static Sprite SpriteForPicker(int code)
        {
            if (code < 0 || !System.Enum.IsDefined(typeof(PinIcon), code))
                return null;
            if (Sprites.TryGetValue(code, out Sprite sprite))
                return sprite;

            // Golden-ratio steps round the hue circle keep neighbouring numbers apart.
            Color tint = Color.HSVToRGB(code * 0.618f % 1f, 0.45f, 0.95f);
            var tex = new Texture2D(Pixels, Pixels, TextureFormat.RGBA32, false);
            for (int y = 0; y < Pixels; y++)
                for (int x = 0; x < Pixels; x++)
                    tex.SetPixel(x, y, tint);
            tex.Apply();
            sprite = Sprite.Create(tex, new Rect(0, 0, Pixels, Pixels), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = ((PinIcon)code).ToString();
            Sprites[code] = sprite;
            return sprite;
        }
    }
}
