using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NormeNia
{
    // A small clickable cell or swatch that grows a little under the pointer, and lights its
    // frame where it has one.
    internal sealed class CellHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static readonly Color Lit = new Color(1f, 0.95f, 0.85f, 0.9f);
        private const float Grow = 1.12f;

        private Image _frame;
        private Color _rest;

        public void Bind(Image frame)
        {
            _frame = frame;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            transform.localScale = new Vector3(Grow, Grow, 1f);
            if (_frame == null)
                return;
            _rest = _frame.color;
            _frame.color = Lit;
        }

        public void OnPointerExit(PointerEventData e)
        {
            transform.localScale = Vector3.one;
            // A frame given another colour while hovered, a cell just chosen, keeps it.
            if (_frame != null && _frame.color == Lit)
                _frame.color = _rest;
        }
    }
}
