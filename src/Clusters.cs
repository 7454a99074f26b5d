using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>
    /// Clusters our own indexed pins that pile up on the large map, so several pins close together
    /// become one icon saying how many pins are there and of what kinds, read off on hover. The world's
    /// pins, temporary ones and those placed by others are never touched. Clicking that icon zooms in,
    /// opens the inspector, or spreads the members out, depending on the cluster click action.
    /// </summary>
    internal static class Clusters
    {
        /// <summary>
        /// A cluster needs this many pins in range, counting pins rather than their merged counts.
        /// Also applied per bucket: a kind with fewer eligible pins is skipped outright.
        /// </summary>
        private const int MinimumPins = 3;
        /// <summary>
        /// In icon widths. The radius used is 2^level times this, so level 5 gives 35.2 m.
        /// </summary>
        private const float RadiusInIcons = 1.1f;       // pins that close together are one cluster

        private static readonly Dictionary<Minimap.PinData, int> Leaders = new Dictionary<Minimap.PinData, int>();
        private static readonly List<Minimap.PinData> Members = new List<Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, List<Minimap.PinData>> Groups = new Dictionary<Minimap.PinData, List<Minimap.PinData>>();
        private static readonly Dictionary<Minimap.PinData, Vector3> Centres = new Dictionary<Minimap.PinData, Vector3>();
        private static readonly Dictionary<Minimap.PinData, Vector2> Shifts = new Dictionary<Minimap.PinData, Vector2>();
        /// <summary>
        /// Each pin that led a cluster, mapped to the time of the last rebuild in which it did.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, float> RecentLeaders = new Dictionary<Minimap.PinData, float>();
        private static int _signature;
        /// <summary>
        /// Marks that no zoom level has been chosen yet.
        /// </summary>
        private static int _level = int.MinValue;
        private static bool _built;
        private const float RecentSeconds = 0.35f;

        internal static bool IncludeAll;    // a screenshot wants every pin on screen, whoever placed it

        /// <summary>True when anything is grouped this pass; the position pass costs nothing otherwise.</summary>
        public static bool HasGroups { get { return Centres.Count > 0; } }

        /// <summary>How far a pin's own image was moved off its position, in map pixels; zero for everything
        /// else.</summary>
        public static Vector2 ShiftOf(Minimap.PinData pin)
        {
            Vector2 shift;
            return pin != null && Shifts.TryGetValue(pin, out shift) ? shift : Vector2.zero;
        }

        /// <summary>Whether a pin was a cluster's leader on this map a moment ago.</summary>
        public static bool WasRecentLeader(Minimap.PinData pin)
        {
            float until;
            // True for up to RecentSeconds after any rebuild in which the pin led a cluster.
            return pin != null && RecentLeaders.TryGetValue(pin, out until) && Time.unscaledTime - until <= RecentSeconds;
        }

        /// <summary>Where a pin is actually drawn -- its cluster's middle -- when it leads a cluster; its
        /// own position otherwise.</summary>
        public static Vector3 CentreOf(Minimap.PinData pin)
        {
            Vector3 centre;
            // A null pin yields Vector3.zero.
            return pin != null && Centres.TryGetValue(pin, out centre) ? centre : (pin == null ? Vector3.zero : pin.m_pos);
        }

        /// <summary>Moves each cluster leader's image, and its name, to the middle of its cluster. Only
        /// on the large map.</summary>
        public static void Place(Minimap map, List<Minimap.PinData> pins)
        {
            // Centres only fills while Measure runs on the large map, so there is nothing to move
            // otherwise.
            if (!Active || Centres.Count == 0 || map == null || map.m_mode != Minimap.MapMode.Large) return;
            var raw = map.m_mapImageLarge;
            var uv = raw.uvRect;
            var screen = raw.rectTransform.rect;
            // The world metres spanned by the map texture; the checks below keep the divisions off
            // zero.
            var textureSize = map.m_pixelSize * map.m_textureSize;
            if (textureSize <= 0f || uv.width <= 0f || uv.height <= 0f) return;

            foreach (var pair in Centres)
            {
                var pin = pair.Key;
                if (pin?.m_uiElement == null) continue;
                // World offset, then fraction of the texture, then fraction of the visible uv
                // window, then map pixels. With 24576 m of texture, uv.width 0.1 and a width of
                // 1000, an offset of 24.576 m gives 10 px.
                var shift = new Vector2((pair.Value.x - pin.m_pos.x) / textureSize / uv.width * screen.width,
                                        (pair.Value.z - pin.m_pos.z) / textureSize / uv.height * screen.height);
                Shifts[pin] = shift;
                // This adds to the current position, so it must run once after pins are laid out
                // each frame. A second call would shift them twice.
                pin.m_uiElement.anchoredPosition += shift;
                if (pin.m_NamePinData?.PinNameRectTransform != null) pin.m_NamePinData.PinNameRectTransform.anchoredPosition += shift;
            }
        }

        /// <summary>The pins a cluster stands for, leader first; null for anything drawn whole.</summary>
        public static IReadOnlyList<Minimap.PinData> GroupOf(Minimap.PinData leader)
        {
            List<Minimap.PinData> group;
            return leader != null && Groups.TryGetValue(leader, out group) ? group : null;
        }

        /// <summary>Whether what a cluster stands for is more than one pin type.</summary>
        public static bool IsMixed(Minimap.PinData leader)
        {
            var group = GroupOf(leader);
            if (group == null) return false;
            for (var i = 1; i < group.Count; i++)
                if (group[i].m_type != group[0].m_type) return true;
            return false;
        }

        public static bool Active
        {
            get { return Plugin.ClusterPins != null && Plugin.ClusterPins.Value; }
        }

        /// <summary>Every pin a drawn marker stands for; one for anything drawn whole.</summary>
        public static int CountOf(Minimap.PinData pin)
        {
            int count;
            // Members and unclustered pins both count 1.
            return pin != null && Leaders.TryGetValue(pin, out count) ? count : 1;
        }

        /// <summary>How many markers are being drawn, how many pins are hidden behind them, and how many
        /// pins the markers stand for.</summary>
        internal static void Stats(out int leaders, out int members, out int represented)
        {
            leaders = Leaders.Count;
            members = Members.Count;
            represented = 0;
            // The sum of merged counts, so it can exceed leaders plus members.
            foreach (var count in Leaders.Values) represented += count;
        }

        /// <summary>Decides, for the frame being drawn, which pins stand for others and which get left be.</summary>
        /// <remarks>
        /// Rebuilds the cluster map only when the zoom level or the pin set changes.
        /// </remarks>
        public static void Measure(List<Minimap.PinData> pins)
        {
            var map = Minimap.instance;
            // Leaving the large map or switching clustering off drops every group, so the next
            // visit rebuilds. RecentLeaders is kept.
            if (!Active || map == null || map.m_mode != Minimap.MapMode.Large || pins == null)
            {
                if (Leaders.Count > 0 || Members.Count > 0)
                {
                    Leaders.Clear(); Members.Clear(); Groups.Clear(); Centres.Clear(); Shifts.Clear(); _built = false;
                }
                return;
            }

            var metres = Crowding.IconMetres(map);
            // A non-positive icon size keeps the previous grouping as it is.
            if (metres <= 0f) return;
            // Zoom is measured in powers of two of metres per icon; for example 96 m per icon
            // gives log2 ≈ 6.58, so level 7.
            // octaves with hysteresis either side of a boundary, or zooming spends its time rebuilding
            var exact = Mathf.Log(metres, 2f);
            // The level changes only when log2 of the icon size is more than 0.67 from it. At
            // level 5, 50 m (5.64) stays at 5, while 52 m (5.70) moves to 6.
            if (_level == int.MinValue || Mathf.Abs(exact - _level) > 0.67f) _level = Mathf.RoundToInt(exact);

            // Anything Rebuild reads has to be folded into Signature, or changing it will not
            // regroup.
            var signature = Signature(pins);
            if (!_built || signature != _signature)
            {
                _built = true;
                _signature = signature;
                Rebuild(pins, Mathf.Pow(2f, _level) * RadiusInIcons);
            }
            // Members are hidden on every frame, not only after a rebuild.
            foreach (var pin in Members) Crowding.MarkNotDrawn(pin);
        }

        /// <summary>
        /// Hashes everything that can change which pins cluster: settings, zoom level, and per pin
        /// its identity, rounded XZ position, type, name, owner and eligibility flags. A change the
        /// hash misses leaves stale clusters until something else changes.
        /// </summary>
        private static int Signature(List<Minimap.PinData> pins)
        {
            // Integer overflow in this hash wraps around without error.
            var hash = pins.Count;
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
                if (pin == null) continue;
                // The identity hash lets a replaced pin object change the signature even when its
                // fields are equal.
                hash = hash * 31 + RuntimeHelpers.GetHashCode(pin);
                // Positions are rounded to whole metres, so sub-metre movement does not trigger a
                // rebuild.
                hash = hash * 31 + Mathf.RoundToInt(pin.m_pos.x);
                hash = hash * 31 + Mathf.RoundToInt(pin.m_pos.z);
                hash = hash * 31 + (int)pin.m_type;
                hash = hash * 31 + (pin.m_name?.GetHashCode() ?? 0);
                hash = hash * 31 + ((Crowding.OutOfSight(pin) ? 1 : 0) | (pin.m_checked ? 2 : 0) |
                    (IncludeAll || PinRecord.IsIndexedOurs(pin) ? 4 : 0) | (pin.m_worldSize > 0f ? 8 : 0));
                hash = hash * 31 + pin.m_ownerID.GetHashCode();
            }
            return hash;
        }

        private static void Rebuild(List<Minimap.PinData> pins, float radius)
        {
            var before = new HashSet<Minimap.PinData>(Leaders.Keys);
            // The outgoing leaders are stamped before the tables are cleared, for WasRecentLeader
            // and for the ordering below.
            foreach (var pin in before) RecentLeaders[pin] = Time.unscaledTime;
            // Expired stamps are pruned only once the table holds more than 64 entries.
            if (RecentLeaders.Count > 64)
            {
                var stale = new List<Minimap.PinData>();
                foreach (var pair in RecentLeaders) if (Time.unscaledTime - pair.Value > RecentSeconds) stale.Add(pair.Key);
                foreach (var pin in stale) RecentLeaders.Remove(pin);
            }
            Leaders.Clear(); Members.Clear(); Groups.Clear(); Centres.Clear(); Shifts.Clear();
            var mixed = Plugin.MixedCategoryClusters.Value;
            var byType = new Dictionary<int, List<Minimap.PinData>>();
            foreach (var pin in pins)
            {
                // m_worldSize: area pins; m_ownerID: another player's shared pin; m_checked: a crossed-out pin.
                if (pin == null || Crowding.OutOfSight(pin) || pin.m_worldSize > 0f || pin.m_ownerID != 0L ||
                    pin.m_checked || pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Bed ||
                    pin.m_type == Minimap.PinType.Death) continue;
                if (!IncludeAll && !PinRecord.IsIndexedOurs(pin)) continue;
                // filter matches stay visible on their own
                if (PinFilter.Active && PinFilter.Matches(pin.m_name)) continue;    // a filtered hide leaves it out

                // one category clusters apart
                var tier = mixed && !IncludeAll ? PriorityZoom.TierOfKey(PinRecord.KeyOfIndexed(pin)) : 0;
                // With mixed clusters, a pin with a tier above zero groups with others of that
                // tier whatever their type, under a negative key so it cannot collide with pin
                // type values; every other pin groups by its type.
                var group = tier > 0 ? -tier : (int)pin.m_type;
                List<Minimap.PinData> list;
                if (!byType.TryGetValue(group, out list)) byType[group] = list = new List<Minimap.PinData>();
                list.Add(pin);
            }
            foreach (var list in byType.Values)
            {
                if (list.Count < MinimumPins) continue;
                // the pin list itself changes order with the camera -- sort so the nearest-first walk is deterministic
                list.Sort((a, b) => a.m_pos.x != b.m_pos.x ? a.m_pos.x.CompareTo(b.m_pos.x) : a.m_pos.z.CompareTo(b.m_pos.z));
                // Grid hash turns an all-pairs scan into localised candidate checks.
                // Cells are one radius wide, so the 3x3 block of cells around a pin holds every
                // pin within the radius.
                var cells = new Dictionary<long, List<int>>();
                for (var i = 0; i < list.Count; i++)
                {
                    var key = CellKey(list[i].m_pos, radius);
                    List<int> inCell;
                    if (!cells.TryGetValue(key, out inCell)) cells[key] = inCell = new List<int>();
                    inCell.Add(i);
                }
                var taken = new bool[list.Count];
                var neighbours = new List<int>();
                // pins that led a cluster last time are the ones a cluster grows from first
                var order = new List<int>(list.Count);
                // Earlier leaders are seeded first, so a cluster tends to keep the same leader
                // across rebuilds.
                for (var i = 0; i < list.Count; i++) if (before.Contains(list[i])) order.Add(i);
                for (var i = 0; i < list.Count; i++) if (!before.Contains(list[i])) order.Add(i);
                foreach (var i in order)
                {
                    if (taken[i]) continue;
                    taken[i] = true;
                    neighbours.Clear();
                    var cellX = Mathf.FloorToInt(list[i].m_pos.x / radius);
                    var cellZ = Mathf.FloorToInt(list[i].m_pos.z / radius);
                    for (var dx = -1; dx <= 1; dx++)
                        for (var dz = -1; dz <= 1; dz++)
                        {
                            List<int> inCell;
                            if (!cells.TryGetValue(Pack(cellX + dx, cellZ + dz), out inCell)) continue;
                            foreach (var j in inCell)
                            {
                                if (taken[j]) continue;
                                var dxm = list[j].m_pos.x - list[i].m_pos.x;
                                var dzm = list[j].m_pos.z - list[i].m_pos.z;
                                // The comparison is on squared distance, and pins exactly at the
                                // radius count as in range.
                                if (dxm * dxm + dzm * dzm <= radius * radius) neighbours.Add(j);
                            }
                        }
                    var total = Crowding.MergedCount(list[i]);
                    foreach (var j in neighbours) total += Crowding.MergedCount(list[j]);
                    // A seed that fails still stays taken and never joins a later cluster. Its
                    // unclaimed neighbours remain free for later seeds.
                    if (1 + neighbours.Count < MinimumPins) continue;
                    var group = new List<Minimap.PinData> { list[i] };
                    foreach (var j in neighbours) { taken[j] = true; group.Add(list[j]); }
                    // keep an already-drawn pin as the marker the group stands in for
                    var preferred = group.FindIndex(p => before.Contains(p));
                    // An earlier leader found inside the group is swapped to the front and becomes
                    // the leader.
                    if (preferred > 0) { var head = group[preferred]; group[preferred] = group[0]; group[0] = head; }
                    for (var k = 1; k < group.Count; k++) Members.Add(group[k]);
                    Leaders[group[0]] = total;
                    Groups[group[0]] = group;
                    var sum = Vector3.zero;
                    foreach (var pin in group) sum += pin.m_pos;
                    // An unweighted mean of positions; merged counts do not pull the centre.
                    Centres[group[0]] = sum / group.Count;
                }
            }
        }

        /// <summary>Grid cell of a position on the XZ plane.</summary>
        private static long CellKey(Vector3 pos, float cell)
        {
            // Flooring puts negative coordinates in the right cell, so -0.5 falls in cell -1, not
            // 0.
            return Pack(Mathf.FloorToInt(pos.x / cell), Mathf.FloorToInt(pos.z / cell));
        }

        private static long Pack(int x, int z)
        {
            // X takes the high 32 bits. Z is cast to uint first so its sign does not spill into
            // them.
            return ((long)x << 32) ^ (uint)z;
        }
    }
}
