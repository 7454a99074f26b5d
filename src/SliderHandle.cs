using UnityEngine;
using UnityEngine.EventSystems;

namespace NormeNia
{
    // The handle of a settings slider, growing a little while it is held. The change eases in
    // and out rather than jumping.
    internal class SliderHandle : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Relative to the resting scale of 1.
        /// </summary>
        const float HeldScale = 1.35f;

        // Units a second. Fast enough that the releasing of a click still feels immediate.
        const float Speed = 16f;

        float _target = 1f;
        bool _animating;

        public void OnPointerDown(PointerEventData eventData)
        {
            _target = HeldScale;
            _animating = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _target = 1f;
            _animating = true;
        }

        void Update()
        {
            if (!_animating)
            {
                return;
            }
            // The fraction dt * 16 makes the approach exponential. At 60 fps each frame covers
            // about a quarter of the remaining gap. Mathf.Lerp clamps the fraction at 1, so a
            // frame longer than 1/16 s snaps straight to the target. Unscaled time keeps it moving
            // while the game's time scale is 0.
            float now = Mathf.Lerp(transform.localScale.x, _target, Time.unscaledDeltaTime * Speed);
            // The approach never lands exactly, so snap when within 0.005 and stop updating.
            if (Mathf.Abs(now - _target) < 0.005f)
            {
                now = _target;
                _animating = false;
            }
            transform.localScale = new Vector3(now, now, 1f);
        }
    }
}
