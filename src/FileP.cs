using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    // The wheel moves a zoom target, and the zoom glides toward it instead of
    // stepping there in one go. This runs before Minimap.UpdateMap reads the
    // zoom, and the map offset is nudged alongside so the point under the
    // cursor, or a point being focused on, lands where it belongs.

    internal static class SmoothZoom
    {
        // The change a tick hands it is the whole tick, so one that arrives many
        // times over a tiny stretch of game time - a stuttering frame, the log
        // screen - would fling the offset off in proportion. No view change is
        // allowed to be bigger than this.
        const float MaxStep = 0.05f;

        // The one change of the zoom itself that the glide may make: a wheel
        // step, seen after the clamping and rebasing. Additive offsets made of
        // these make the whole of a glide, and the whole of the settling of a
        // step - dragging, panning and overshoot stop being ours for that time,
        // a few hundredths of a second in either case.
        internal static bool Suppress;

        // The glide has nothing left to do, on a map that stayed put. A jump the
        // distance measure reports done gets it straight away: what is measured is
        // the glide and nothing else, so nothing else may rule it unsettled.
        internal static bool Settled;

        // Read off the base by reflection.
        static readonly FieldInfo MapOffset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
        /// <summary>
        /// Either field may come back null if the base renames it; the code below checks for that
        /// before use.
        /// </summary>
        static readonly FieldInfo DragView = AccessTools.Field(typeof(Minimap), "m_dragView");

        // Where the last box said the zoom should be, and where it was read back
        // after: the write back is the glide's own, so the difference between
        // the two is one the player made - a click, or the keyboard.
        static float _target;
        /// <summary>
        /// Zero or less means nothing has been written yet, which forces a restart on the next
        /// tick.
        /// </summary>
        static float _written;

        // The world point under the cursor, at the moment it was read under
        // and the zoom it was read at.
        static bool _anchored;
        static bool _focus;
        static float _fx, _fz;
        static float _wx, _wz;
        static float _nx, _ny;

        internal static void Tick(Minimap map, Player player, bool takeInput)
        {
            // The zoom as this tick found it, before anything here changes it.
            float z0 = map.LargeZoom;

            // The map has nothing of the player to centre on, or is not taking
            // input at all this frame (the base leaves it on holding too, where
            // it does nothing else), or belongs to a controller. The player may
            // also be gone since the last tick.
            if (!Plugin.SmoothMapZoom.Value || map.m_mode != Minimap.MapMode.Large || !takeInput
                || player == null || MapOffset == null || Minimap.InTextInput() || ZInput.IsGamepadActive())
            {
                // Resetting here drops any glide in progress, so reopening input starts from the
                // zoom as it stands.
                Rest(z0);
                Settled = false;
                return;
            }

            // Wherever the zoom stands between ticks is wherever something that
            // has nothing to do with this - the minimap opening, another mod -
            // left it; the glide is restarted from there. A value that does not
            // change is taken at its word: another mod trimming the zoom to a
            // pin makes that trim the new target, exactly as it was before.
            if (_written <= 0f || Mathf.Abs(Mathf.Log(z0 / _written)) > 0.0001f) Rest(z0);

            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f)
            {
                // Precision and step are sizes as a share of the thing, read
                // the same from anywhere on the slider.
                float q = (PrecisionHeld() ? Plugin.PrecisionZoomPercent.Value : Plugin.MapZoomStepPercent.Value) / 100f;
                // Scrolling in divides by 1 + q and out multiplies by it, so one step in then one
                // out returns exactly: with q = 0.1, 1 becomes 0.909 then 1.
                float q1 = scroll > 0f ? 1f / (1f + q) : 1f + q;

                float r = _target;
                // The target is clamped to the map's own zoom range, so steps at either end do
                // nothing.
                _target = Mathf.Clamp(_target * q1, map.m_minZoom, map.m_maxZoom);

                // The slider moves as it says out loud it will: upward past the
                // point where the labels fail, it lands just above it and stops,
                // the way dragging it does. One scroll still gets past it - that
                // is the scroll right through the limit, and a stop means a
                // second gesture nothing else anywhere needs.
                float hide = Plugin.HideLabelsFromZoom.Value;
                if (scroll > 0f && hide < 100f && Plugin.HideLabelsScale.Value != 0)
                {
                    float at = ZoomMath.ZoomAtLogPercent(hide, map.m_minZoom, map.m_maxZoom);
                    // Only a step that starts above the label limit and would land within one step
                    // past it stops there; the stop sits 1.5% above the limit, for example 0.2
                    // gives 0.197.
                    if (r > at && _target > at * 0.985f && _target <= at * (1f + q)) _target = Mathf.Clamp(at * 0.985f, map.m_minZoom, map.m_maxZoom);
                }

                // A wheel step cancels any fly-to in progress.
                _focus = false;
                Anchor(map, player);
            }

            Suppress = true;
            // A long frame is capped at MaxStep, so a stall of a second moves the glide as far as
            // 50 ms would.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxStep);
            float tau = ZoomMath.Tau(Plugin.MapZoomDurationMs.Value);
            Vector3 pp = player.transform.position;

            // The zoom is the whole of the glide and the whole of the jump.
            bool dragged = !Mathf.Approximately(z0, _target);
            // What is written is remembered, so the next tick can tell its own write from anyone
            // else's.
            if (dragged) { map.LargeZoom = ZoomMath.Step(z0, _target, dt, tau); _written = map.LargeZoom; }

            RectTransform board = map.m_mapImageLarge.transform as RectTransform;

            // While the player drags the view, the anchor is not applied, so the drag keeps the
            // offset.
            if (_anchored && dragged && !(DragView?.GetValue(map) is bool dragView && dragView))
            {
                // The offset comes straight from the point, at the zoom the
                // glide has just reached: the base's own minimum-offset rule
                // runs after this and takes it from there.
                ZoomMath.CentreFor(_wx, _wz, _nx, _ny, board.rect.width / board.rect.height, _written, map.m_textureSize * map.m_pixelSize, out float cx, out float cz);
                // The centre is held where the visible half-width still fits inside the world
                // radius of 10500.
                ZoomMath.ClampToWorld(cx, cz, _written * map.m_textureSize * map.m_pixelSize * 0.5f, 10500f, out cx, out cz);
                MapOffset.SetValue(map, new Vector3(cx - pp.x, 0f, cz - pp.z));
            }
            else if (_focus)
            {
                // Jump turns are longer than a wheel click deserves, and
                // depend only on where this tick found the offset - never on
                // where the last one was asked to leave it, which the base
                // has usually moved between the two.
                Vector3 mo = (Vector3)MapOffset.GetValue(map);
                // A duration of zero or less makes the fly-to land in one tick.
                float faf = tau <= 0f ? 1f : 1f - Mathf.Exp(-dt / tau);
                float ofx = _fx - (pp.x + mo.x), ofz = _fz - (pp.z + mo.z);
                // Under one world unit from the target, and with the zoom done, it snaps instead
                // of closing the gap exponentially for ever.
                if (ofx * ofx + ofz * ofz < 1f && !dragged) faf = 1f; // settles, instead of crawling in forever
                MapOffset.SetValue(map, new Vector3(mo.x + ofx * faf, 0f, mo.z + ofz * faf));

                // Focus ends only on the tick that lands exactly.
                _focus = faf < 1f;
            }

            // The anchor is dropped once the zoom reaches its target, so a later pan is not pulled
            // back to the old point.
            if (!dragged || Mathf.Approximately(_written, _target)) _anchored = false;
            Settled = !_focus && (!dragged || Mathf.Approximately(_written, _target));
        }

        // Somewhere on the map, and the zoom to see it at the size asked for,
        // as one movement: the glide pulling the zoom in, the destination's own
        // offset off whatever the last pin's was. Without the glide the zoom
        // and the offset are simply written, the way they were - the two in one
        // frame are what lands the view somewhere rather than flying to it.
        internal static void FocusOn(Minimap map, Vector3 world, float zoom)
        {
            Player player = Player.m_localPlayer;
            if (player == null || MapOffset == null) return;

            // The zoom asked for is clamped to the map's range first, on both paths.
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
            _fx = world.x;
            _fz = world.z;
        }

        /// <summary>
        /// Target and written are set equal, so there is nothing left to glide.
        /// </summary>
        static void Rest(float z) { _target = _written = z; _anchored = _focus = false; }

        // The precision key is held; a right shift counts for a left one.
        static bool PrecisionHeld()
        {
            KeyCode key = Plugin.PrecisionZoomKey.Value.MainKey;
            // A key code of zero means no key is bound, and precision is never held.
            return key != 0 && (ZInput.GetKey(key) || (key == KeyCode.LeftShift && ZInput.GetKey(KeyCode.RightShift)));
        }

        // Where the cursor is over the image; a wheel turn outside the image
        // anchors nothing. `nx`,`ny` are where the view will put that point
        // after the glide.
        static void Anchor(Minimap map, Player player)
        {
            _anchored = false;
            // The DragView check stands in for reflection having worked; without it the anchor
            // would never be released by a drag.
            if (!Plugin.CursorCenteredZoom.Value || !ZInput.IsMouseActive() || DragView == null) return;

            RectTransform board = map.m_mapImageLarge.transform as RectTransform;
            Vector2 local;
            // A null camera is passed, which suits a screen-space overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(board, ZInput.pointerPosition, null, out local)) return;

            Vector2 n = Rect.PointToNormalized(board.rect, local);
            // Points outside 0 to 1 lie off the image, and the step zooms without an anchor.
            if (n.x < 0f || n.x > 1f || n.y < 0f || n.y > 1f) return;

            Vector3 mo = (Vector3)MapOffset.GetValue(map);
            Vector3 pp = player.transform.position;

            // The point under the cursor, taken at the zoom on screen now ...
            ZoomMath.WorldUnder(pp.x + mo.x, pp.z + mo.z, n.x, n.y, board.rect.width / board.rect.height, map.LargeZoom, map.m_textureSize * map.m_pixelSize, out _wx, out _wz);

            // ... and kept inside the world, so the zoom never works on a point
            // that is not there.
            ZoomMath.ClampPoint(_wx, _wz, 10500f, out _wx, out _wz);
            // The normalised cursor place is kept so the point stays under the same spot as the
            // zoom changes.
            _nx = n.x;
            _ny = n.y;
            _anchored = true;
        }
    }

    /// <summary>
    /// This prefix runs before UpdateMap each frame, so the base reads the zoom and offset set
    /// here.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    static class Patch_Minimap_UpdateMap
    {
        // Log once; it would otherwise repeat every frame, for as long as the
        // game runs.
        static bool _warned;

        static void Prefix(Minimap __instance, Player player, bool takeInput)
        {
            // Any exception leaves the base to handle zoom alone for that frame.
            try { SmoothZoom.Tick(__instance, player, takeInput); }
            catch (Exception e)
            {
                // Cleared on failure so the base's own zoom handling is not held off.
                SmoothZoom.Suppress = false;
                if (_warned) return;
                _warned = true;
                Plugin.Log.LogWarning("Smooth zoom failed, the game's own zoom runs instead: " + e);
            }
        }

        /// <summary>
        /// The finalizer runs whether or not UpdateMap throws, so Suppress never outlives one call.
        /// </summary>
        static void Finalizer() { SmoothZoom.Suppress = false; }
    }
}
