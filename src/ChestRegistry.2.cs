using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // Containers seen while playing, each kept once until the registry is cleared.
    internal static class ChestRegistry
    {
        public static void Add(Container container)
        {
            // HashSet.Add returns false for a repeat, so a container enters Live at most once.
            if (container == null || !Seen.Add(container))
            {
                return;
            }
            Live.Add(container);
        }

        // A new world; whatever was found is about the old one.
        public static void Clear()
        {
            Live.Clear();
            Seen.Clear();
        }

        // The chests still loaded, newest first; destroyed ones are dropped on the way.
        public static IEnumerable<Container> Alive()
        {
            // Walking backwards lets RemoveAt drop an entry without skipping the next; entries are
            // dropped only as far as the caller enumerates.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                // Unity's == treats a destroyed object as null.
                if (Live[i] == null)
                {
                    Seen.Remove(Live[i]);
                    Live.RemoveAt(i);
                    continue;
                }
                yield return Live[i];
            }
        }

        private static readonly List<Container> Live = new List<Container>();
        private static readonly HashSet<Container> Seen = new HashSet<Container>();
    }
}
