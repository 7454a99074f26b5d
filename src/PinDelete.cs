/*
 * Replaces the map's right-click marker removal with a version that prefers the marker under the
 * hover rings, refuses markers standing for several pins, and can demand a second right-click
 * within a time window before removing. Each removal is recorded in a bounded undo list, and a
 * postfix on the map's Update restores the newest one on ctrl+Z while the large map is open and no
 * text input is active. The armed marker, its deadline and the undo list are static and shared by
 * both patches; Reset clears the list and the armed marker.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    // With "Auto pins" on, markers are numerous and easy to remove by a stray right-click.
    // Removal can require a second right-click on the same marker within a short window, and
    // recent removals can be undone with ctrl+Z on the large map.
    internal enum DeleteConfirm
    {
        /// <summary>
        /// Confirmation is asked only for markers that PinRecord.IsOursByName recognises.
        /// </summary>
        AutoPinsOnly,
        All,
        Off,
    }

    internal static class PinDelete
    {
        /// <summary>
        /// Removals beyond this count push the oldest entry out, so an eleventh removal discards
        /// the first.
        /// </summary>
        private const int UndoDepth = 10;

        private static readonly List<Removed> Undo = new List<Removed>();
        /// <summary>
        /// Seconds, compared against unscaled time so pausing or time scaling does not stretch the
        /// window.
        /// </summary>
        private const float ConfirmWindow = 2f;

        /// <summary>
        /// If any of the first three lookups fails, the prefix returns true and the game's own
        /// removal runs instead.
        /// </summary>
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly MethodInfo HideInput = AccessTools.Method(typeof(Minimap), "HidePinTextInput");
        private static readonly PropertyInfo InteractRadius = AccessTools.Property(typeof(Minimap), "PinInteractRadius");
        private static readonly MethodInfo ClosestPin = AccessTools.Method(typeof(Minimap), "GetClosestPin");
        private static readonly FieldInfo NamePin = AccessTools.Field(typeof(Minimap), "m_namePin");
        private static readonly FieldInfo AuthorField = AccessTools.Field(typeof(Minimap.PinData), "m_author");

        private static Minimap.PinData _armed;
        private static float _armedUntil;

        [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        internal static class Patch_RemovePinUnderPointer
        {
            // Mirror what the game does for a right-click, but take the marker the hover rings
            // are on first, so the rings and the removal agree.
            private static bool Prefix(Minimap __instance)
            {
                if (ScreenToWorld == null || InteractRadius == null || ClosestPin == null)
                {
                    return true;
                }

                // Closes any open marker name input before removing, as the game's own right-click
                // does.
                HideInput?.Invoke(__instance, new object[] { false });
                NamePin?.SetValue(__instance, null);

                Minimap.PinData pin = PinHover.Current;
                // A hovered marker with m_save false is passed over, and the closest marker within
                // the interact radius at the pointer is looked up instead.
                if (pin == null || !pin.m_save)
                {
                    Vector3 worldPoint = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
                    float radius = (float)InteractRadius.GetValue(__instance);
                    pin = ClosestPin.Invoke(__instance, new object[] { worldPoint, radius, true }) as Minimap.PinData;
                }

                if (pin == null)
                {
                    // Returning false skips the game's method, so an empty click removes nothing.
                    return false;
                }

                if (Clusters.CountOf(pin) > 1)
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        string.Format("This stands for {0} pins - zoom in to remove one", Clusters.CountOf(pin)), 0, null, false, true);
                    return false;
                }

                bool ours = PinRecord.IsOursByName(pin);
                DeleteConfirm mode = Plugin.ConfirmDelete.Value;
                if (mode == DeleteConfirm.All || (mode == DeleteConfirm.AutoPinsOnly && ours))
                {
                    // Reference equality means a different marker re-arms. Example: a click at
                    // t=10 arms until 12; a second click on the same marker at 11.5 deletes, while
                    // one at 12.5 just re-arms.
                    bool armed = ReferenceEquals(pin, _armed) && Time.unscaledTime < _armedUntil;
                    if (!armed)
                    {
                        _armed = pin;
                        _armedUntil = Time.unscaledTime + ConfirmWindow;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            "Right-click again to delete " + Labels.Localize(pin.m_name) + " (" + (ours ? "auto pin" : "your pin") + ")", 0, null, false, true);
                        return false;
                    }
                }

                // Cleared after every deletion, so the next click on any marker needs fresh
                // confirmation.
                _armed = null;

                // Snapshot of the fields AddPin needs to rebuild the marker; the author is kept as
                // an untyped object because it is read by reflection.
                Undo.Add(new Removed
                {
                    Pos = pin.m_pos,
                    Type = pin.m_type,
                    Name = pin.m_name,
                    Checked = pin.m_checked,
                    Owner = pin.m_ownerID,
                    Author = AuthorField?.GetValue(pin),
                });
                if (Undo.Count > UndoDepth)
                {
                    Undo.RemoveAt(0);
                }
                __instance.RemovePin(pin);
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        internal static class Patch_Minimap_Update_Undo
        {
            private static void Postfix(Minimap __instance)
            {
                // Cheap state checks come first so the key polling only runs when an undo could
                // happen.
                if (Undo.Count == 0 || __instance.m_mode != Minimap.MapMode.Large || Minimap.InTextInput())
                {
                    return;
                }
                // Z must be pressed this frame while either control key is held.
                if (!ZInput.GetKeyDown(KeyCode.Z, true) || (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)))
                {
                    return;
                }
                UndoLast(__instance);
            }
        }

        private struct Removed
        {
            public Vector3 Pos;
            public Minimap.PinType Type;
            public string Name;
            public bool Checked;
            public long Owner;
            public object Author;
        }

        /// <summary>
        /// Pops the newest entry first (last in, first out) and re-adds it; returns false when the
        /// list is empty.
        /// </summary>
        internal static bool UndoLast(Minimap map)
        {
            if (Undo.Count == 0)
            {
                return false;
            }
            Removed r = Undo[Undo.Count - 1];
            Undo.RemoveAt(Undo.Count - 1);
            Minimap.PinData restored = map.AddPin(r.Pos, r.Type, r.Name, true, r.Checked, r.Owner, default(Splatform.PlatformUserID));
            // The author is copied back only when AddPin returned a marker and one was recorded.
            if (restored != null && r.Author != null)
            {
                AuthorField?.SetValue(restored, r.Author);
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "Restored " + Labels.Localize(r.Name), 0, null, false, true);
            return true;
        }

        /// <summary>
        /// Drops all undo history and any pending confirmation.
        /// </summary>
        internal static void Reset()
        {
            Undo.Clear();
            _armed = null;
        }
    }
}
