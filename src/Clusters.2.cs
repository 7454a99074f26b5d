using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NormeNia
{
    /// <summary>
    /// On-screen pin clustering. Dense regions show one pin plus a count; clicking it zooms in,
    /// opens the inspector, or spreads the members out, depending on the cluster click action.
    /// </summary>
    internal static class Clusters
    {
        /// <summary>
        /// Also applied per bucket: a kind with fewer eligible pins is skipped outright.
        /// </summary>
        const int MinimumPins = 3;         // fewer pins than this never form a cluster
        const float RadiusInIcons = 1.1f;
        /// <summary>
        /// Never read in the code shown; the band switch below uses its own 0.67 margin.
        /// </summary>
        const float HysteresisSteps = 0.17f;

        static readonly Dictionary<Minimap.PinData, int> Leaders = new();
        static readonly List<Minimap.PinData> Members = new();
        static readonly Dictionary<Minimap.PinData, List<Minimap.PinData>> Groups = new();
        static int _level = int.MinValue;
        static int _signature;
        static bool _built;
        internal static bool IncludeAll;

        public static IReadOnlyList<Minimap.PinData> GroupOf(Minimap.PinData leader)
            => leader is not null && Groups.TryGetValue(leader, out var group) ? group : null;

        public static bool IsMixed(Minimap.PinData leader)               // true when the group holds more than one pin type
        {
            var group = GroupOf(leader);
            if (group is null) return false;
            for (int i = 1; i < group.Count; i++)
                if (group[i].m_type != group[0].m_type) return true;
            return false;
        }

        public static bool Active => Plugin.ClusterPins is not null && Plugin.ClusterPins.Value;
        public static int CountOf(Minimap.PinData pin) => pin is not null && Leaders.TryGetValue(pin, out int count) ? count : 1;

        internal static void Stats(out int leaders, out int members, out int represented)
        {
            leaders = Leaders.Count; members = Members.Count; represented = 0;
            foreach (int v in Leaders.Values) represented += v;
        }

        /// Rebuilds the cluster map only when the zoom level or the pin set changes.
        public static void Measure(List<Minimap.PinData> pins)
        {
            var map = Minimap.instance;
            if (!Active || map == null || map.m_mode != Minimap.MapMode.Large || pins is null)
            {
                if (Leaders.Count > 0 || Members.Count > 0)
                    { Leaders.Clear(); Members.Clear(); Groups.Clear(); _built = false; }
                return;
            }
            float metresPerIcon = Crowding.IconMetres(map);
            if (metresPerIcon <= 0f) return;
            // Zoom is measured in powers of two of metres per icon; for example 96 m per icon
            // gives log2 ≈ 6.58, so level 7.
            float quantised = Mathf.Log(metresPerIcon, 2f);
            // Only re-level when the zoom moves clearly into another band; adjacent floats ping-pong otherwise.
            if (_level == int.MinValue || Mathf.Abs(quantised - _level) > 0.67f)
                _level = Mathf.RoundToInt(quantised);
            int signature = Signature(pins);
            if (!_built || signature != _signature)
            {
                _built = true;
                _signature = signature;
                // Radius is 2^level icons' worth of metres times 1.1; at level 7 that is 128 × 1.1
                // = 140.8 m.
                Rebuild(pins, Mathf.Pow(2f, _level) * RadiusInIcons);
            }
            foreach (var pin in Members)                   // members are hidden behind their leader
                Crowding.MarkNotDrawn(pin);
        }

        /// <summary>
        /// Hashes everything that can change which pins cluster: settings, zoom level, and per pin
        /// its identity, rounded XZ position, type, name, owner and eligibility flags. A change the
        /// hash misses leaves stale clusters until something else changes.
        /// </summary>
        static int Signature(List<Minimap.PinData> pins)
        {
            unchecked
            {
                int hash = pins.Count;
                hash = hash * 31 + _level;
                hash = hash * 31 + PinFilter.Text.GetHashCode();
                hash = hash * 31 + (int)PinHiding.Cycle;
                hash = hash * 31 + (Plugin.HiddenPins.Value?.GetHashCode() ?? 0);
                hash = hash * 31 + Plugin.HidePinsBeyond.Value.GetHashCode();
                hash = hash * 31 + (Plugin.MergeRepeatedPins.Value ? 1 : 0);
                hash = hash * 31 + (IncludeAll ? 1 : 0);
                hash = hash * 31 + (Plugin.MixedCategoryClusters.Value ? 1 : 0);
                foreach (var pin in pins)
                {
                    if (pin is null) continue;
                    // Reference identity rather than value equality, so replacing a pin with an
                    // identical copy still forces a rebuild.
                    hash = hash * 31 + RuntimeHelpers.GetHashCode(pin);          //presence + identity
                    hash = hash * 31 + Mathf.RoundToInt(pin.m_pos.x);            //anything that moves a pin
                    hash = hash * 31 + Mathf.RoundToInt(pin.m_pos.z);
                    hash = hash * 31 + (int)pin.m_type;
                    hash = hash * 31 + (pin.m_name?.GetHashCode() ?? 0);
                    hash = hash * 31 + ((Crowding.OutOfSight(pin) ? 1 : 0) | (pin.m_checked ? 2 : 0) | ((IncludeAll || PinRecord.IsIndexedOurs(pin)) ? 4 : 0)
                                        | (pin.m_worldSize > 0 ? 8 : 0));
                    hash = hash * 31 + pin.m_ownerID.GetHashCode();
                }
                return hash;
            }
        }

        static void Rebuild(List<Minimap.PinData> pins, float radius)
        {
            // The previous leaders are kept so a pin that led before tends to keep leading, and
            // markers don't jump between rebuilds.
            var before = new HashSet<Minimap.PinData>(Leaders.Keys);
            Leaders.Clear(); Members.Clear(); Groups.Clear();
            bool mixed = Plugin.MixedCategoryClusters.Value;

            //Eligible pins, bucketed by kind so each bucket gets its own clusters.
            var buckets = new Dictionary<int, List<Minimap.PinData>>();
            foreach (var pin in pins)
            {
                if (pin is null) continue;
                if (Crowding.OutOfSight(pin)) continue;
                if (pin.m_worldSize > 0) continue;                         // area pins
                if (pin.m_ownerID != 0) continue;                          // another player's shared pin
                if (pin.m_checked) continue;                               // a crossed-out pin
                if (pin.m_type == Minimap.PinType.Death || pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Bed) continue;
                if (!IncludeAll && !PinRecord.IsIndexedOurs(pin)) continue;   // only our saved pins cluster
                if (PinFilter.Active && PinFilter.Matches(pin.m_name)) continue;   // filter matches stay visible on their own
                int tier = mixed && !IncludeAll ? PriorityZoom.TierOfKey(PinRecord.KeyOfIndexed(pin)) : 0;
                // With mixed clusters on, pins are bucketed by priority tier, stored as negative
                // keys so they cannot collide with pin type values; otherwise each pin type is its
                // own bucket.
                int bucket = tier > 0 ? -tier : (int)pin.m_type;
                if (!buckets.TryGetValue(bucket, out var list))
                    buckets[bucket] = list = new List<Minimap.PinData>();
                list.Add(pin);
            }

            foreach (var eligible in buckets.Values)
            {
                if (eligible.Count < MinimumPins) continue;
                // Sorting by X then Z makes the greedy pass deterministic for a given pin set.
                eligible.Sort((a, b) => a.m_pos.x != b.m_pos.x ? a.m_pos.x.CompareTo(b.m_pos.x) : a.m_pos.z.CompareTo(b.m_pos.z));
                // Grid hash turns an all-pairs scan into localised candidate checks.
                var grid = new Dictionary<long, List<int>>();
                for (int i = 0; i < eligible.Count; i++)
                {
                    // Cells are one radius wide, so any pin within the radius lies in the same or
                    // one of the eight neighbouring cells searched below.
                    long cell = CellKey(eligible[i].m_pos, radius);
                    if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<int>();
                    list.Add(i);
                }
                var taken = new bool[eligible.Count];
                var neighbours = new List<int>();
                var order = new List<int>(eligible.Count);
                for (int i = 0; i < eligible.Count; i++) if (before.Contains(eligible[i])) order.Add(i);   // previous leaders are considered first
                for (int i = 0; i < eligible.Count; i++) if (!before.Contains(eligible[i])) order.Add(i);

                foreach (int first in order)
                {
                    if (taken[first]) continue;
                    // A seed is marked taken even when it ends up alone, so it cannot later join
                    // another cluster as a member.
                    taken[first] = true;
                    neighbours.Clear();
                    int cx = Mathf.FloorToInt(eligible[first].m_pos.x / radius), cz = Mathf.FloorToInt(eligible[first].m_pos.z / radius);
                    for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue(Pack(cx + dx, cz + dz), out var list)) continue;
                        foreach (int j in list)
                        {
                            if (taken[j]) continue;
                            float ex = eligible[j].m_pos.x - eligible[first].m_pos.x, ez = eligible[j].m_pos.z - eligible[first].m_pos.z;
                            if (ex * ex + ez * ez <= radius * radius) neighbours.Add(j);
                        }
                    }
                    int represented = Crowding.MergedCount(eligible[first]);
                    foreach (int j in neighbours) represented += Crowding.MergedCount(eligible[j]);
                    // Needs at least MinimumPins actual pins, whatever their merged counts add up
                    // to; when too few, neighbours stay free for later seeds.
                    if (1 + neighbours.Count < MinimumPins) continue;
                    var cluster = new List<Minimap.PinData> { eligible[first] };
                    foreach (int j in neighbours) { taken[j] = true; cluster.Add(eligible[j]); }
                    int incumbent = cluster.FindIndex(pin => before.Contains(pin));
                    // A former leader found among the members takes the lead slot, so the badge
                    // stays on the same marker.
                    if (incumbent > 0) { (cluster[0], cluster[incumbent]) = (cluster[incumbent], cluster[0]); }
                    for (int i = 1; i < cluster.Count; i++) Members.Add(cluster[i]);
                    Leaders[cluster[0]] = represented;
                    Groups[cluster[0]] = cluster;
                }
            }
        }

        /// <summary>Grid cell of a position on the XZ plane.</summary>
        static long CellKey(Vector3 pos, float cell) => Pack(Mathf.FloorToInt(pos.x / cell), Mathf.FloorToInt(pos.z / cell));
        /// <summary>
        /// X fills the high 32 bits; Z is cast through uint so negative values don't sign-extend
        /// over X.
        /// </summary>
        static long Pack(int x, int z) => ((long)x << 32) ^ (uint)z;
    }
}
