// Stand-in for Unity's RectTransform (UnityEngine): keeps the layout values; the rect follows anchors, pivot and size.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition = Vector2.zero;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Nothing in this stub ever raises this event, unlike Unity, which invokes it when driven
        /// properties need to be reapplied.
        /// </summary>
        public static event Action<RectTransform> reapplyDrivenProperties;

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            // The stub copies the value straight into localPosition and ignores anchors, pivot and
            // the parent's rect, unlike Unity, which offsets localPosition by the anchor reference
            // point; m_AnchoredPosition is private to this class, so setting localPosition through
            // Transform leaves it unchanged.
            set
            {
                m_AnchoredPosition = value;
                Vector3 lp = localPosition;
                localPosition = new Vector3(value.x, value.y, lp.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, localPosition.z);
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                localPosition = value;
            }
        }

        private Vector2 ParentSize
        {
            get
            {
                if (ParentRaw is RectTransform p)
                {
                    return p.rect.size;
                }
                return new Vector2(Screen.width, Screen.height);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize;
                Vector2 size = new Vector2((m_AnchorMax.x - m_AnchorMin.x) * parentSize.x + m_SizeDelta.x, (m_AnchorMax.y - m_AnchorMin.y) * parentSize.y + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - (m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                m_SizeDelta -= offset;
                anchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - (m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                m_SizeDelta += offset;
                anchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize;
            Vector2 delta = m_SizeDelta;
            delta[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 min = m_AnchorMin;
            Vector2 max = m_AnchorMax;
            min[axis] = anchor;
            max[axis] = anchor;
            m_AnchorMin = min;
            m_AnchorMax = max;
            Vector2 delta = m_SizeDelta;
            delta[axis] = size;
            m_SizeDelta = delta;
            Vector2 pos = m_AnchoredPosition;
            pos[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            anchoredPosition = pos;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which forces a pending rect recalculation here; rect
        /// is computed on every read, so there is nothing left to refresh.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }
    }
}
