// Stand-in for Unity: a plain replacement for Transform, RectTransform (Unity's anchor rules, without
// rotation or scale), Canvas, CanvasGroup and RectTransformUtility. World space is screen pixels: a root
// Canvas has the screen's size with its centre at (width/2, height/2). It is not the engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// A plain Transform always reports the origin in this stub, and its position cannot be
        /// set; in Unity, position is the settable world position.
        /// </summary>
        public virtual Vector3 position => Vector3.zero;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 before = position;
            AttachTo(parent);
            // Only a RectTransform keeps its world position here, by moving anchoredPosition;
            // Unity keeps the world position for any Transform.
            if (worldPositionStays && this is RectTransform rt) rt.anchoredPosition += (Vector2)(before - position);
            if (gameObject.activeInHierarchy) gameObject.WakeTree();
        }

        internal void AttachTo(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        /// <summary>A child by name, or by a path of names such as "key_bkg/Key"; inactive ones too.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.m_children.Find(c => c.name == part);
                if (current is null) return null;
            }
            return current;
        }

        /// <summary>
        /// This only subtracts the position; Unity's inverse transform also undoes rotation and
        /// scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        private bool IsRootCanvas => m_parent is null && gameObject.GetComponent<Canvas>() != null;
        private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rectangle in local space, around the pivot: size from the parent's rect and the anchors.</summary>
        public Rect rect
        {
            get
            {
                // The root canvas takes the full screen size here whatever scaleFactor holds; in
                // Unity, its rect is the screen size divided by scaleFactor.
                Vector2 size = IsRootCanvas
                    ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(anchorMax - anchorMin, ParentRect.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot's place in the parent's space: the anchors' point at the pivot's fraction, plus anchoredPosition.
        private Vector2 localPivot
        {
            get
            {
                if (IsRootCanvas) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                Rect p = ParentRect;
                return new Vector2(
                    p.x + Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) * p.width,
                    p.y + Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) * p.height) + anchoredPosition;
            }
        }

        public override Vector3 position => (m_parent?.position ?? Vector3.zero) + (Vector3)localPivot;

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            Vector3 p = position;
            Rect r = rect;
            fourCorners[0] = p + new Vector3(r.xMin, r.yMin);
            fourCorners[1] = p + new Vector3(r.xMin, r.yMax);
            fourCorners[2] = p + new Vector3(r.xMax, r.yMax);
            fourCorners[3] = p + new Vector3(r.xMax, r.yMin);
        }
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored here: the point is compared with the world corners directly, while Unity
        /// maps it through the camera when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x &&
                   screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.m_parent; t is not null; t = t.m_parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }

        /// <summary>No layout pass in this stand-in: geometry is computed when read.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}
