using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    // Eases the large map's zoom towards where the wheel put it, optionally keeping the point
    // under the cursor in place, and pans smoothly to a chosen spot. This runs before
    // Minimap.UpdateMap reads the zoom, and the map offset is nudged alongside so the point under the
    // cursor, or a point being focused on, lands where it belongs.
    internal static class SmoothZoom
    {
        /// <summary>
        /// Suppress is set during Tick and cleared by the patch's finalizer after each update.
        /// Settled is true only once no pan is pending and the zoom has arrived.
        /// </summary>
        internal static bool Suppress;
        internal static bool Settled;

        static readonly FieldInfo MapOffset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
        /// <summary>
        /// Either field may come back null if the base renames it; the code below checks for that
        /// before use.
        /// </summary>
        static readonly FieldInfo DragView = AccessTools.Field(typeof(Minimap), "m_dragView");
        /// <summary>
        /// Checked once, when the type is first used.
        /// </summary>
        static readonly bool SeneaLZooms = Chainloader.PluginInfos.ContainsKey("seneaL.valheim.ui");

        // The longest frame time one step may use.
        // The change a tick hands it is the whole tick, so one that arrives many
        // times over a tiny stretch of game time - a stuttering frame, the log
        // screen - would fling the offset off in proportion. No view change is
        // allowed to be bigger than this.
        const float MaxStep = 0.05f;

        // How far from the centre a point may lie.
        const float WorldEdge = 10500f;

        // Where the last tick said the zoom should be, and where it was read back
        // after: the write back is the glide's own, so the difference between
        // the two is one the player made - a click, or the keyboard.
        static float _target;
        /// <summary>
        /// Zero or less means nothing has been written yet, which forces a restart on the next
        /// tick.
        /// </summary>
        static float _written;
        static bool _anchored;
        static bool _focus;
        static float _focusX;
        static float _focusZ;
        // The world point under the cursor, at the moment it was read under
        // and the zoom it was read at.
        static float _anchorWorldX;
        static float _anchorWorldZ;
        static float _anchorNormX;
        static float _anchorNormY;
        static bool _seneaLLogged;

        internal static void Tick(Minimap map, Player player, bool takeInput)
        {
            // The zoom as this tick found it, before anything here changes it.
            float zoom = map.LargeZoom;
            if (SeneaLZooms)
            {
                if (!_seneaLLogged)
                {
                    _seneaLLogged = true;
                    Plugin.Log.LogInfo("SeneaL UI is loaded and smooths the map zoom itself - smooth zoom here is off.");
                }
                Rest(zoom);
                Settled = false;
                return;
            }
            // The map has nothing of the player to centre on, or is not taking
            // input at all this frame (the base leaves it on holding too, where
            // it does nothing else), or belongs to a controller. The player may
            // also be gone since the last tick.
            if (!Plugin.SmoothMapZoom.Value || map.m_mode != Minimap.MapMode.Large || !takeInput || player == null
                || MapOffset == null || Minimap.InTextInput() || ZInput.IsGamepadActive())
            {
                // Any failed condition resets the state, so the next wheel notch starts from the
                // zoom as it currently is.
                Rest(zoom);
                Settled = false;
                return;
            }
            // Something else changed the zoom: start again from there.
            // Wherever the zoom stands between ticks is wherever something that
            // has nothing to do with this - the minimap opening, another mod -
            // left it; the glide is restarted from there. A value that does not
            // change is taken at its word: another mod trimming the zoom to a
            // pin makes that trim the new target, exactly as it was before.
            if (_written <= 0f || Mathf.Abs(Mathf.Log(zoom / _written)) > 0.0001f)
            {
                Rest(zoom);
            }

            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f)
            {
                // Precision and step are sizes as a share of the thing, read
                // the same from anywhere on the slider.
                float step = (PrecisionHeld() ? Plugin.PrecisionZoomPercent.Value : Plugin.MapZoomStepPercent.Value) / 100f;
                // Wheel up zooms in by dividing. With a step of 0.1, in is ×0.909 and out is ×1.1,
                // so one notch each way cancels exactly.
                float factor = wheel > 0f ? 1f / (1f + step) : 1f + step;
                float before = _target;
                // The target is clamped to the map's own zoom range, so steps at either end do
                // nothing.
                _target = Mathf.Clamp(_target * factor, map.m_minZoom, map.m_maxZoom);

                // Stop just short of the zoom where labels hide or show, so one notch crosses it.
                float hideFrom = Plugin.HideLabelsFromZoom.Value;
                if (wheel > 0f && hideFrom < 100f && Plugin.HideLabelsScale.Value != 0)
                {
                    float threshold = ZoomMath.ZoomAtLogPercent(hideFrom, map.m_minZoom, map.m_maxZoom);
                    // With a threshold of 0.5 and a step of 0.1, a target landing in (0.4925,
                    // 0.55] is moved to 0.4925, 1.5% past the threshold.
                    if (before > threshold && _target > threshold * 0.985f && _target <= threshold * (1f + step))
                    {
                        _target = Mathf.Clamp(threshold * 0.985f, map.m_minZoom, map.m_maxZoom);
                    }
                }
                if (wheel < 0f && hideFrom < 100f && Plugin.HideLabelsScale.Value != 0)
                {
                    float threshold = ZoomMath.ZoomAtLogPercent(hideFrom, map.m_minZoom, map.m_maxZoom);
                    // The mirror case for zooming out: the target lands at 1.015 × threshold.
                    if (before <= threshold && _target <= threshold * 1.015f && _target * (1f + step) > threshold)
                    {
                        _target = Mathf.Clamp(threshold * 1.015f, map.m_minZoom, map.m_maxZoom);
                    }
                }
                // A wheel step cancels any fly-to in progress.
                _focus = false;
                Anchor(map, player);
            }

            Suppress = true;
            // The cap keeps one long frame from covering most of the ease at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxStep);
            float tau = ZoomMath.Tau(Plugin.MapZoomDurationMs.Value);
            Vector3 playerPos = player.transform.position;
            bool zooming = !Mathf.Approximately(zoom, _target);
            if (zooming)
            {
                map.LargeZoom = ZoomMath.Step(zoom, _target, dt, tau);
                // What is written is remembered, so the next tick can tell its own write from anyone
                // else's.
                _written = map.LargeZoom;
            }
            RectTransform image = (RectTransform)map.m_mapImageLarge.transform;
            bool dragging = DragView?.GetValue(map) is bool held && held;
            // The anchor steers the view only while the zoom is still changing and the map is not
            // being dragged.
            if (_anchored && zooming && !dragging)
            {
                // The offset comes straight from the point, at the zoom the
                // glide has just reached: the base's own minimum-offset rule
                // runs after this and takes it from there.
                float mapSize = map.m_textureSize * map.m_pixelSize;
                float x, z;
                ZoomMath.CentreFor(_anchorWorldX, _anchorWorldZ, _anchorNormX, _anchorNormY, image.rect.width / image.rect.height, _written, mapSize, out x, out z);
                // The half-extent of the view scales with zoom, so the allowed centre depends on
                // the zoom just written.
                ZoomMath.ClampToWorld(x, z, _written * mapSize * 0.5f, WorldEdge, out x, out z);
                // The map offset is relative to the player, so the player's position is
                // subtracted.
                MapOffset.SetValue(map, new Vector3(x - playerPos.x, 0f, z - playerPos.z));
            }
            else if (_focus)
            {
                // Jump turns are longer than a wheel click deserves, and
                // depend only on where this tick found the offset - never on
                // where the last one was asked to leave it, which the base
                // has usually moved between the two.
                Vector3 offset = (Vector3)MapOffset.GetValue(map);
                // Frame-rate independent: when dt equals tau, 63% of the remaining distance is
                // covered. A tau of 0 or less jumps at once.
                float blend = tau <= 0f ? 1f : 1f - Mathf.Exp(-dt / tau);
                float dx = _focusX - (playerPos.x + offset.x);
                float dz = _focusZ - (playerPos.z + offset.z);
                // Within 1 world unit, and with the zoom done, the pan finishes exactly; until
                // then _focus stays set.
                if (dx * dx + dz * dz < 1f && !zooming)
                {
                    blend = 1f;
                }
                MapOffset.SetValue(map, new Vector3(offset.x + dx * blend, 0f, offset.z + dz * blend));
                _focus = blend < 1f;
            }

            // The anchor is dropped once the zoom reaches its target, so a later pan is not pulled
            // back to the old point.
            bool arrived = !zooming || Mathf.Approximately(_written, _target);
            if (arrived)
            {
                _anchored = false;
            }
            Settled = !_focus && arrived;
        }

        /// <summary>
        /// With smoothing off or a duration of 0, this jumps at once and resets the state.
        /// Otherwise Tick pans and zooms over the following updates.
        /// </summary>
        internal static void FocusOn(Minimap map, Vector3 world, float zoom)
        {
            Player player = Player.m_localPlayer;
            if (player == null || MapOffset == null)
            {
                return;
            }
            zoom = Mathf.Clamp(zoom, map.m_minZoom, map.m_maxZoom);
            if (!Plugin.SmoothMapZoom.Value || Plugin.MapZoomDurationMs.Value <= 0)
            {
                map.LargeZoom = zoom;
                MapOffset.SetValue(map, new Vector3(world.x - player.transform.position.x, 0f, world.z - player.transform.position.z));
                // The instant path still resets the glide state, so the next tick sees no foreign
                // change and no stale anchor.
                Rest(map.LargeZoom);
                return;
            }
            // The destination point is kept, not the offset it computes, so the
            // glide taking the offset and the zoom together does not drag it off
            // - and so nothing drags the turn around on its own, the way an
            // anchor computed from a zoom still in the middle of its own turn
            // would: the last change is the last one used.
            _target = zoom;
            // A focus replaces any cursor anchor; the two never run together.
            _anchored = false;
            _focus = true;
            _focusX = world.x;
            _focusZ = world.z;
        }

        /// <summary>
        /// Target and written are set equal, so there is nothing left to glide.
        /// </summary>
        static void Rest(float zoom)
        {
            // Setting _written to the current zoom makes the next Tick's external-change check
            // pass.
            _target = _written = zoom;
            _anchored = _focus = false;
        }

        static bool PrecisionHeld()
        {
            KeyCode key = Plugin.PrecisionZoomKey.Value.MainKey;
            // A binding of LeftShift also accepts RightShift. None means the key never counts as
            // held.
            return key != KeyCode.None
                && (ZInput.GetKey(key, false) || key == KeyCode.LeftShift && ZInput.GetKey(KeyCode.RightShift, false));
        }

        // Remembers the world point under the cursor, so zooming keeps it where it is.
        static void Anchor(Minimap map, Player player)
        {
            // Cleared first, so any early return leaves the zoom without an anchor.
            _anchored = false;
            // The DragView check stands in for reflection having worked; without it the anchor
            // would never be released by a drag.
            if (!Plugin.CursorCenteredZoom.Value || !ZInput.IsMouseActive() || DragView == null)
            {
                return;
            }
            RectTransform image = (RectTransform)map.m_mapImageLarge.transform;
            Vector2 local;
            // A null camera is passed, which suits a screen-space overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(image, ZInput.pointerPosition, null, out local))
            {
                return;
            }
            Vector2 norm = Rect.PointToNormalized(image.rect, local);
            // A pointer outside the map image sets no anchor.
            if (norm.x < 0f || norm.x > 1f || norm.y < 0f || norm.y > 1f)
            {
                return;
            }
            Vector3 offset = (Vector3)MapOffset.GetValue(map);
            Vector3 playerPos = player.transform.position;
            // The point under the cursor, taken at the zoom on screen now ...
            ZoomMath.WorldUnder(playerPos.x + offset.x, playerPos.z + offset.z, norm.x, norm.y, image.rect.width / image.rect.height,
                map.LargeZoom, map.m_textureSize * map.m_pixelSize, out _anchorWorldX, out _anchorWorldZ);
            // ... and kept inside the world, so the zoom never works on a point
            // that is not there.
            ZoomMath.ClampPoint(_anchorWorldX, _anchorWorldZ, WorldEdge, out _anchorWorldX, out _anchorWorldZ);
            // The normalised cursor place is kept so the point stays under the same spot as the
            // zoom changes.
            _anchorNormX = norm.x;
            _anchorNormY = norm.y;
            _anchored = true;
        }
    }
}
