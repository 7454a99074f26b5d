using System;

namespace NormeNia
{
    // How much a kind of auto pin is worth the walk, by its category: mixed clusters group the pins
    // of one tier together, so a boss altar never hides inside a cluster of berries.
    internal static class PriorityZoom
    {
        /// <summary>0 for a key naming no category (or none at all), else 1 to 4, higher for pins more
        /// worth the walk. The key is "Category:subtype".</summary>
        public static int TierOfKey(string key)
        {
            PinCategory category;
            if (key == null || !Enum.TryParse(key.Split(':')[0], out category))
            {
                return 0;
            }
            switch (category)
            {
                case PinCategory.BossAltar:
                case PinCategory.Trader:
                case PinCategory.Home:
                case PinCategory.Portal:
                    return 4;
                case PinCategory.Dungeon:
                case PinCategory.Miniboss:
                case PinCategory.Leviathan:
                    return 3;
                case PinCategory.Ore:
                case PinCategory.Camp:
                case PinCategory.Chest:
                case PinCategory.Spawner:
                    return 2;
                default:
                    return 1;
            }
        }
    }
}
