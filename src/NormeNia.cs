/*
 * Harmony patches that hook the mod's pin features into the game's map, input, item, bed,
 * tombstone and scene code. Map input patches let the mod's panels and smooth zoom take left
 * clicks and the scroll wheel first. Postfixes on Minimap.Update and UpdatePins drive the
 * per-frame work and pin visuals. Picking items, setting a bed as spawn, recovering a tombstone
 * and discovering locations add or remove the mod's recorded pins. Game.DiscoverClosestLocation
 * stores a pin-name-to-location entry that Minimap.DiscoverLocation later reads, ZNetScene.Awake
 * resets per-scene state, and Game.Shutdown writes records out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NormeNia
{
    // A left click on the map that the icon picker handles does not reach the game.
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class Patch_Minimap_OnMapLeftClick
    {
        /// <summary>
        /// A bool prefix that returns false skips the original, so vanilla click handling runs only
        /// when TryEditPinUnderCursor returns false.
        /// </summary>
        private static bool Prefix(Minimap __instance)
        {
            return !MapIconPicker.TryEditPinUnderCursor(__instance);
        }
    }

    [HarmonyPatch(typeof(Minimap), "SelectIcon")]
    internal static class Patch_Minimap_SelectIcon
    {
        /// <summary>
        /// Runs after the game has finished its own selection and passes the selected type to
        /// ClearHighlightsIfVanilla.
        /// </summary>
        private static void Postfix(Minimap.PinType type)
        {
            MapIconPicker.ClearHighlightsIfVanilla(type);
        }
    }

    // Swallow the scroll wheel while smooth zoom asks for it or while the pointer is over
    // one of the mod's panels, so the map does not zoom underneath.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class Patch_ZInput_GetMouseScrollWheel
    {
        /// <summary>
        /// Returning false with __result set to 0 makes every caller read no scroll at all. The
        /// smooth zoom check comes first, so it applies wherever the pointer is.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (SmoothZoom.Suppress)
            {
                __result = 0f;
                return false;
            }

            // The real wheel value passes through only when none of the three panels reports the
            // pointer.
            if (!MapIconPicker.PointerOverPanel() && !PinEditor.PointerOverPanel()
                && !ClusterInspector.PointerOver())
            {
                return true;
            }

            __result = 0f;
            return false;
        }
    }

    // Lets a panel be moved by dragging it; the commit callback runs when the drag ends.
    internal class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _panel;
        /// <summary>
        /// Cached in Init so OnDrag does not search the hierarchy on every event.
        /// </summary>
        private Canvas _canvas;
        private Action _commit;

        /// <summary>
        /// Must be called before any drag. Without it _panel is null, OnDrag does nothing and the
        /// null commit is skipped.
        /// </summary>
        public void Init(RectTransform panel, Action commit)
        {
            _panel = panel;
            _commit = commit;
            _canvas = panel != null ? panel.GetComponentInParent<Canvas>() : null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_panel == null)
            {
                return;
            }

            // Delta is in screen pixels, while anchoredPosition is in canvas units. With
            // scaleFactor 2, a 10 pixel move shifts the panel 5 units, which draws as 10 pixels,
            // so the panel stays under the pointer. A zero or negative factor falls back to 1 to
            // avoid dividing by it.
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (scale <= 0f)
            {
                scale = 1f;
            }

            _panel.anchoredPosition += eventData.delta / scale;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // The commit runs once per drag, when it ends, not on every frame of movement.
            _commit?.Invoke();
        }
    }

    // Unless sharing is off, pins without an owner are held back from the shared map
    // data by clearing their save flag; the finalizer restores the flag afterwards.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    internal static class Patch_Minimap_GetSharedMapData
    {
        /// <summary>
        /// Carries the pins flipped by Prefix to the Finalizer of the same call.
        /// </summary>
        private static readonly List<Minimap.PinData> Withheld = new List<Minimap.PinData>();

        private static void Prefix(Minimap __instance)
        {
            // Emptied first so the finalizer restores only pins flipped during this call.
            Withheld.Clear();

            if (Plugin.PinSharing.Value == Plugin.PinSharingMode.Off)
            {
                return;
            }

            List<Minimap.PinData> pins = MinimapAccess.GetPins(__instance);
            if (pins == null)
            {
                return;
            }

            // Under `HandPlacedOnly` only the auto pins (PinRecord's own) are held back; hand-placed
            // pins are shared.
            HashSet<Minimap.PinData> own = Plugin.PinSharing.Value == Plugin.PinSharingMode.HandPlacedOnly
                ? PinRecord.OwnPins(__instance) : null;

            foreach (Minimap.PinData pin in pins)
            {
                // Pins already unsaved are skipped, so the finalizer never sets m_save on a pin
                // that was not saved before. Pins with a non-zero owner ID are also left
                // untouched.
                if (pin == null || !pin.m_save || pin.m_ownerID != 0L)
                {
                    continue;
                }

                // own is null in every mode except HandPlacedOnly, and then every saved unowned
                // pin is withheld.
                if (own != null && !own.Contains(pin))
                {
                    continue;
                }

                pin.m_save = false;
                Withheld.Add(pin);
            }
        }

        /// <summary>
        /// A Harmony finalizer runs after the original whether or not it throws, so the save flags
        /// are restored either way.
        /// </summary>
        private static void Finalizer()
        {
            foreach (Minimap.PinData pin in Withheld)
            {
                if (pin != null)
                {
                    pin.m_save = true;
                }
            }
            Withheld.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Patch_ZNetScene_Awake
    {
        /// <summary>
        /// PinCatalog is rebuilt from the new scene first. Each of the other modules is then reset,
        /// cleared or unloaded so nothing from a previous scene carries over.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            PinCatalog.Build(__instance);
            PinPlacer.Clear();
            ChestRegistry.Clear();
            PinRecord.Unload();
            PinDelete.Reset();
            IconRepoint.Reset();
            Trackers.Unload();
        }
    }

    // A picked plant that does not respawn takes its pin with it.
    [HarmonyPatch(typeof(Pickable), "SetPicked")]
    internal static class Patch_Pickable_SetPicked
    {
        // How far from the picked plant a pin still counts as its pin.
        internal const float Underfoot = 2f;

        /// <summary>
        /// Acts only on a real pick of a plant with no respawn time. Respawning plants keep their
        /// pin. Skipping when no records exist avoids the lookup.
        /// </summary>
        private static void Postfix(Pickable __instance, bool picked)
        {
            if (!picked || __instance == null
                || __instance.m_respawnTimeMinutes > 0f)
            {
                return;
            }
            if (Minimap.instance == null || PinRecord.Count == 0)
            {
                return;
            }

            GameObject go = __instance.gameObject;
            Vector3 pos = go.transform.position;
            // The subtype comes from the stable hash of the prefab name plus the object. Forget is
            // asked to drop a Pickable record within Underfoot (2) units that matches the subtype.
            int prefab = Utils.GetPrefabName(go).GetStableHashCode();
            string subtype = PinPlacer.SubtypeFor(PinCategory.Pickable, prefab, go);

            if (PinRecord.Forget(PinCategory.Pickable, pos, Underfoot, subtype))
            {
                // A null subtype is logged as "Pickable". F0 rounds coordinates, so x 123.6 prints
                // as 124.
                Plugin.Log.LogInfo((subtype ?? "Pickable")
                    + " pin at " + pos.x.ToString("F0") + "," + pos.z.ToString("F0")
                    + " removed - picked, and it does not respawn.");
            }
        }
    }

    // A collected ground item takes its pin with it.
    [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.Interact))]
    internal static class Patch_PickableItem_Interact
    {
        /// <summary>
        /// __result is Interact's own return value. When it is false the item was not taken and its
        /// pin stays.
        /// </summary>
        private static void Postfix(PickableItem __instance, bool __result)
        {
            if (!__result || __instance == null)
            {
                return;
            }
            if (Minimap.instance == null || PinRecord.Count == 0)
            {
                return;
            }

            GameObject go = __instance.gameObject;
            Vector3 pos = go.transform.position;
            int prefab = Utils.GetPrefabName(go).GetStableHashCode();
            string subtype = PinPlacer.SubtypeFor(PinCategory.Pickable, prefab, go);

            // Ground items use the Pickable category and the same 2 unit radius as picked plants.
            if (PinRecord.Forget(PinCategory.Pickable, pos, Patch_Pickable_SetPicked.Underfoot, subtype))
            {
                Plugin.Log.LogInfo((subtype ?? "Item")
                    + " pin at " + pos.x.ToString("F0") + "," + pos.z.ToString("F0")
                    + " removed - picked up.");
            }
        }
    }

    // When the bed just used is the player's spawn point, it gets the home pin.
    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class Patch_Bed_Interact
    {
        /// <summary>
        /// As a postfix it sees the profile after the interaction, so a spawn point set by this bed
        /// is already stored.
        /// </summary>
        private static void Postfix(Bed __instance)
        {
            if (__instance == null
                || Player.m_localPlayer == null
                || Game.instance == null)
            {
                return;
            }

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                return;
            }

            Vector3 spawn = __instance.GetSpawnPoint();
            // Squared distance above 0.01 means the spawn point is more than 0.1 units from this
            // bed. A spawn point 0.05 units away gives 0.0025 and counts as this bed.
            if ((profile.GetCustomSpawnPoint() - spawn).sqrMagnitude > 0.01f)
            {
                return;
            }

            PinPlacer.PinHome(spawn, "Home");
        }
    }

    // The large map's per-frame work that the game's own Update drives: the fan, the inspector,
    // the key hints, and the setup and hiding keys, which are left alone while a text field types.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Patch_Minimap_Update
    {
        /// <summary>
        /// The three Ticks run every frame in every map mode. The keys only work on the large map
        /// while no text field has input.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            ClusterSpiderfy.Tick(__instance);
            ClusterInspector.Tick();
            MapHints.Tick(__instance);
            if (__instance.m_mode != Minimap.MapMode.Large || Minimap.InTextInput())
            {
                return;
            }
            if (Plugin.SetupKey.Value.IsDown())
            {
                SetupMenu.Open();
            }
            if (Plugin.HidePinsKey.Value.IsDown())
            {
                // Casts to int, advances and wraps modulo 4, so the value after 3 is 0.
                PinHiding.Cycle = (PinHiding.Shown)(((int)PinHiding.Cycle + 1) % 4);
            }
            if (Plugin.HideLabelsKey.Value.IsDown())
            {
                PinHiding.LabelsHidden = !PinHiding.LabelsHidden;
            }
        }
    }

    // After the game has laid out its pins: measure crowding and clusters, apply labels,
    // then fade filtered-out pins, colour the rest by style or type, and dim looted chests.
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class Patch_Minimap_UpdatePins
    {
        /// <summary>
        /// Crowding, clustering, labels and hover are all computed from the full list first. The
        /// loop then reads their results, for example PinHover.ScaleFor.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            List<Minimap.PinData> pins = MinimapAccess.GetPins(__instance);
            if (pins == null)
            {
                return;
            }

            Crowding.Measure(pins);
            Clusters.Measure(pins);
            Clusters.Place(__instance, pins);
            LabelTemplates.Apply(pins);
            LabelCrowding.Apply(pins);
            PinHover.Find(__instance, pins);

            Minimap.PinType looted = PinPlacer.LootedChestType();
            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null || pin.m_iconElement == null)
                {
                    continue;
                }

                ClusterBadge.Sync(pin);
                // Scale is applied before the filter test, so faded pins still follow hover
                // scaling.
                pin.m_iconElement.transform.localScale = Vector3.one * PinHover.ScaleFor(pin);
                PinStyles.Style style = PinStyles.For(pin.m_pos);
                // A filtered-out pin gets alpha 0.15 and skips both colouring and chest dimming.
                if (PinFilter.Active && !PinFilter.Matches(pin.m_name))
                {
                    Color faded = pin.m_iconElement.color;
                    faded.a = 0.15f;
                    pin.m_iconElement.color = faded;
                    continue;
                }

                // Checked pins keep the game's colour. A per-position style colour wins over a
                // per-type tint, and with neither the colour is left unchanged.
                if (!pin.m_checked)
                {
                    Color? colour = PinStyles.ColourFor(style);
                    if (colour.HasValue)
                    {
                        pin.m_iconElement.color = colour.Value;
                    }
                    else if (PinStyles.TintFor(pin.m_type, out Color tint))
                    {
                        pin.m_iconElement.color = tint;
                    }
                }

                // A looted type of None disables dimming. Otherwise alpha is halved, so 1 becomes
                // 0.5.
                if (looted != Minimap.PinType.None && pin.m_type == looted)
                {
                    Color dimmed = pin.m_iconElement.color;
                    dimmed.a *= 0.5f;
                    pin.m_iconElement.color = dimmed;
                }
            }
        }
    }

    // Remembers which location a discovery pin name was requested for, so the boss it
    // belongs to can be told when the pin is placed.
    internal static class DiscoveryRequests
    {
        /// <summary>
        /// Maps pin name to location name. A later Record with the same pin name overwrites the
        /// entry, and this class never removes entries.
        /// </summary>
        private static readonly Dictionary<string, string> ByPinName = new Dictionary<string, string>();

        public static void Record(string pinName, string locationName)
        {
            // Null or empty pin names are not stored, so BossFor can never find them.
            if (!string.IsNullOrEmpty(pinName))
            {
                ByPinName[pinName] = locationName;
            }
        }

        public static string BossFor(string pinName)
        {
            string locationName;
            if (pinName == null || !ByPinName.TryGetValue(pinName, out locationName))
            {
                return null;
            }

            // The boss comes from Subtypes.Bosses, matched with both the pin name and the location
            // name. A null result sends the pin back to vanilla handling.
            string boss = Subtypes.Match(Subtypes.Bosses, pinName, locationName);
            if (boss == null)
            {
                Plugin.Log.LogInfo("Revealed '" + locationName + "' as '" + pinName
                    + "' - no boss matched, left to vanilla.");
            }
            return boss;
        }
    }

    [HarmonyPatch(typeof(Game), "DiscoverClosestLocation")]
    internal static class Patch_Game_DiscoverClosestLocation
    {
        /// <summary>
        /// Recorded in a prefix, before the original runs, so the entry already exists if the
        /// original goes on to discover a location under this pin name.
        /// </summary>
        private static void Prefix(string name, string pinName)
        {
            DiscoveryRequests.Record(pinName, name);
        }
    }

    // A discovered boss location gets the mod's own pin instead of the vanilla one.
    [HarmonyPatch(typeof(Minimap), "DiscoverLocation")]
    internal static class Patch_Minimap_DiscoverLocation
    {
        /// <summary>
        /// Two positions within 12 units count as the same location.
        /// </summary>
        private const float SamePlace = 12f;

        /// <summary>
        /// Returning true anywhere lets vanilla place its own pin. Returning false skips vanilla
        /// and hands __result back to the caller.
        /// </summary>
        private static bool Prefix(Minimap __instance, Vector3 pos, string name, bool showMap, ref bool __result)
        {
            if (Player.m_localPlayer == null)
            {
                return true;
            }

            string boss = DiscoveryRequests.BossFor(name);
            if (boss == null)
            {
                return true;
            }

            // Sampled before PinDiscovered runs, so a pin that call adds is not mistaken for one
            // that already existed.
            bool existed = PinRecord.HasCategoryNear(PinCategory.BossAltar, pos, SamePlace);
            if (!PinPlacer.PinDiscovered(boss, pos, name))
            {
                return true;
            }

            // For an existing pin this shows the $msg_pin_exist message and returns false. A new
            // pin gets the "added" message and returns true instead.
            if (existed)
            {
                if (showMap)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_pin_exist", 0, null, false);
                    __instance.ShowPointOnMap(pos);
                }
                __result = false;
                return false;
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + name, 0, null, false);
            if (showMap)
            {
                __instance.ShowPointOnMap(pos);
            }
            __result = true;
            return false;
        }
    }

    // Vanilla location pins are removed where the mod already has an enabled pin of a
    // category that replaces them.
    [HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
    internal static class Patch_Minimap_UpdateLocationPins
    {
        private const float SamePlace = 12f;

        private static readonly FieldInfo LocationPins = AccessTools.Field(typeof(Minimap), "m_locationPins");

        /// <summary>
        /// Built only when the field exists. Otherwise it is null, the refresh check is skipped and
        /// the postfix does its work on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, float> LocationsTimer =
            AccessTools.Field(typeof(Minimap), "m_updateLocationsTimer") != null
                ? AccessTools.FieldRefAccess<Minimap, float>("m_updateLocationsTimer")
                : null;

        private static readonly PinCategory[] Replaced = new PinCategory[]
        {
            PinCategory.BossAltar,
            PinCategory.Trader,
        };

        /// <summary>
        /// The timer value seen on the previous call, shared across all calls.
        /// </summary>
        private static float _lastTimer;

        private static void Postfix(Minimap __instance)
        {
            // Only act on the frames where the game has just refreshed its location pins.
            if (LocationsTimer != null)
            {
                float timer = LocationsTimer(__instance);
                // Acts only when the timer rose since the last call. From 0.4 to 0.5 the postfix
                // acts, and from 0.5 to 0 it returns.
                bool refreshed = timer > _lastTimer;
                _lastTimer = timer;
                if (!refreshed)
                {
                    return;
                }
            }

            // Read by reflection. If the field is missing or the value is not this dictionary
            // type, the postfix returns.
            Dictionary<Vector3, Minimap.PinData> locationPins =
                LocationPins?.GetValue(__instance) as Dictionary<Vector3, Minimap.PinData>;
            if (locationPins == null || locationPins.Count == 0)
            {
                return;
            }

            List<Minimap.PinData> pins = MinimapAccess.GetPins(__instance);
            List<Vector3> toRemove = null;

            foreach (KeyValuePair<Vector3, Minimap.PinData> entry in locationPins)
            {
                if (entry.Value == null)
                {
                    continue;
                }
                // When the pin list is available, location pins no longer in it are ignored.
                if (pins != null && !pins.Contains(entry.Value))
                {
                    continue;
                }

                // One enabled replacing category near the position is enough, and break keeps a
                // key from being queued twice.
                foreach (PinCategory category in Replaced)
                {
                    Plugin.CategorySettings settings = Plugin.SettingsFor(category);
                    if (settings != null && settings.Enabled.Value
                        && PinRecord.HasCategoryNear(category, entry.Key, SamePlace))
                    {
                        if (toRemove == null)
                        {
                            toRemove = new List<Vector3>();
                        }
                        toRemove.Add(entry.Key);
                        break;
                    }
                }
            }

            // Removal waits until enumeration is over, so any change RemovePin makes to this
            // dictionary cannot break the loop.
            if (toRemove == null)
            {
                return;
            }

            foreach (Vector3 pos in toRemove)
            {
                __instance.RemovePin(locationPins[pos]);
            }
        }
    }

    // Recovering the local player's own tombstone clears its death pin.
    [HarmonyPatch(typeof(TombStone), "GiveBoost")]
    internal static class Patch_TombStone_GiveBoost
    {
        /// <summary>
        /// When Prepare returns false Harmony skips this patch, and only the warning is logged.
        /// </summary>
        private static bool Prepare()
        {
            if (AccessTools.Method(typeof(TombStone), "GiveBoost") != null)
            {
                return true;
            }

            Plugin.Log.LogWarning("TombStone.GiveBoost not found - death pins will not clear themselves. Everything else still works.");
            return false;
        }

        private static void Prefix(TombStone __instance)
        {
            if (__instance == null)
            {
                return;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            // Only a tombstone whose owner ID equals the local player's ID clears the death pin,
            // looked up at the tombstone's position.
            if (nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == Game.instance.GetPlayerProfile().GetPlayerID())
            {
                PinPlacer.ClearDeathPin(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class Patch_Game_Shutdown
    {
        /// <summary>
        /// Runs before the original shutdown, so pin records and trackers are written first.
        /// </summary>
        private static void Prefix()
        {
            PinRecord.FlushNow();
            Trackers.SaveNow();
        }
    }
}
