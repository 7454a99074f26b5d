using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // Containers registered as they appear; destroyed ones are dropped when the list is walked.
    internal static class ChestRegistry
    {
        private static readonly List<Container> Live = new List<Container>();
        private static readonly HashSet<Container> Seen = new HashSet<Container>();

        public static void Add(Container container)
        {
            if (container == null) return;
            // The set makes the duplicate check constant time while the list keeps insertion
            // order.
            if (!Seen.Add(container)) return;   // already registered
            Live.Add(container);
        }

        // A new world; whatever was found is about the old one.
        public static void Clear() { Live.Clear(); Seen.Clear(); }

        // Yields the containers still alive, removing destroyed ones on the way.
        public static IEnumerable<Container> Alive()
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited, so the
            // newest containers come first. Entries are dropped only as far as the caller
            // enumerates.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                // Unity's equality reports destroyed objects as null.
                if (Live[i] == null) { Seen.Remove(Live[i]); Live.RemoveAt(i); continue; }
                yield return Live[i];
            }
        }
    }
}
