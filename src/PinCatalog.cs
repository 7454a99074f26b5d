/*
 * Turns the scene's prefab list into a lookup from the stable hash of a prefab's name to its pin
 * category and kind name. Build clears the table before refilling it, so only the last scene
 * passed is reflected. Classify tests ore prefixes, then spawner prefixes, then pickable
 * components, so a pickable prefab that also matches an ore prefix counts as ore.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NormeNia
{
    // What each of the scene's prefabs is when it gets a pin: ore and spawner kinds by their
    // prefab names, anything with a pickable component as a pickable named after its prefab.
    internal static class PinCatalog
    {
        internal static readonly Dictionary<int, KeyValuePair<PinCategory, string>> ByHash =
            new Dictionary<int, KeyValuePair<PinCategory, string>>();

        public static void Build(ZNetScene scene)
        {
            ByHash.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab != null && Classify(prefab, out KeyValuePair<PinCategory, string> kind))
                {
                    // If two prefab names give the same hash, the later prefab's kind replaces the
                    // earlier one.
                    ByHash[prefab.name.GetStableHashCode()] = kind;
                }
            }
        }

        internal static bool Classify(GameObject go, out KeyValuePair<PinCategory, string> kind)
        {
            string name = Utils.GetPrefabName(go);
            string sub = Subtypes.Match(Subtypes.Ores, name, null);
            if (sub != null)
            {
                kind = new KeyValuePair<PinCategory, string>(PinCategory.Ore, sub);
            }
            else if ((sub = Subtypes.Match(Subtypes.Spawners, name, null)) != null)
            {
                kind = new KeyValuePair<PinCategory, string>(PinCategory.Spawner, sub);
            }
            else if (go.GetComponent<Pickable>() != null || go.GetComponent<PickableItem>() != null)
            {
                // Pickable_ has nine characters, so Pickable_Mushroom becomes Mushroom; a name
                // without that start is kept whole.
                kind = new KeyValuePair<PinCategory, string>(PinCategory.Pickable,
                    name.StartsWith("Pickable_") ? name.Substring(9) : name);
            }
            else
            {
                kind = default;
                return false;
            }
            return true;
        }
    }
}
