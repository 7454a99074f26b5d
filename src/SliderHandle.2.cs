using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NormeNia
{
    class SliderHandle : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
    {
        /// <summary>
        /// The handle grows to 135% of its size while pressed.
        /// </summary>
        const float HeldScale = 1.35f;
        /// <summary>
        /// With the lerp below, each frame closes about Speed × dt of the gap: at 60 fps roughly
        /// 27% per frame.
        /// </summary>
        const float Speed = 16f;

        float _target = 1f;
        bool _animating;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) { _target = HeldScale; _animating = true; }
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) { _target = 1f; _animating = true; }

        void Update()
        {
            if (!_animating) return;
            // Unscaled time keeps the animation running while the game is paused.
            float scale = Mathf.Lerp(transform.localScale.x, _target, Time.unscaledDeltaTime * Speed);
            // Lerp only approaches the target, so it snaps once within 0.005 and stops updating.
            if (Mathf.Abs(scale - _target) < 0.005f) { scale = _target; _animating = false; }
            transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
