using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AAABuildMenu
{
    /// <summary>
    /// Corner grabber (or move handle): dims to near-invisible while the cursor is away and brightens
    /// on hover or while dragging. Subclasses only say what a drag of N pixels means.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public abstract class BuildMenuGripHandle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private CanvasGroup _cg;
        private bool _dragging;
        private bool _hovered;
        private float _scale = 1f;

        protected abstract void Apply(Vector2 scaledDelta);

        protected virtual void Awake()
        {
            // RequireComponent guarantees the CanvasGroup, so Update can use _cg without a null
            // check.
            _cg = GetComponent<CanvasGroup>();
            // Event deltas are in canvas pixels; divide by the canvas scale once
            // instead of in every Apply.
            Canvas canvas = GetComponentInParent<Canvas>();
            // A scale factor of zero or less keeps the default of 1, which avoids dividing by
            // zero. For example, at a scale of 2 a 10-pixel drag becomes 5 units.
            if (canvas != null && canvas.scaleFactor > 0f)
                _scale = canvas.scaleFactor;
        }

        private void Update()
        {
            // The handle fades at 8 alpha per second, so a full fade takes 0.125 s. Unscaled time
            // keeps the fade running while the game is paused.
            float target = _dragging || _hovered ? 1f : 0f;
            _cg.alpha = Mathf.MoveTowards(_cg.alpha, target, Time.unscaledDeltaTime * 8f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Apply(eventData.delta / _scale);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
            // Called once per drag, after all the OnDrag deltas have been applied.
            EnhancedBuildMenu.OnGripDragEnd();
        }
    }

    public class BuildMenuResizeHandle : BuildMenuGripHandle
    {
        protected override void Apply(Vector2 scaledDelta) => EnhancedBuildMenu.OnResizeDrag(scaledDelta);
    }

    public class BuildMenuMoveHandle : BuildMenuGripHandle
    {
        protected override void Apply(Vector2 scaledDelta) => EnhancedBuildMenu.OnMoveDrag(scaledDelta);
    }
}
