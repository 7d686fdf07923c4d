// Stand-in for the Unity engine: Transform hierarchy and RectTransform layout.
using System;
using System.Collections.Generic;
using M4 = System.Numerics.Matrix4x4;
using N3 = System.Numerics.Vector3;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in cur.m_Children) if (c.m_GameObject.name == part) { found = c; break; }
                if (found == null) return null;
                cur = found;
            }
            return cur;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) ? m_Parent == null : ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent: it is a child of this transform");
                return;
            }
            Vector3 worldPos = default, lossy = default;
            if (worldPositionStays) { worldPos = position; lossy = lossyScale; }
            Engine.Reparent(this, p);
            // This stub restores world position and scale but leaves localRotation unchanged,
            // while Unity's SetParent with worldPositionStays also keeps the world rotation.
            if (worldPositionStays)
            {
                Vector3 ps = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(lossy.x, ps.x), Div(lossy.y, ps.y), Div(lossy.z, ps.z));
                position = worldPos;
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        private List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : Engine.RootTransforms;

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
        }

        public void SetAsLastSibling() { var s = Siblings; s.Remove(this); s.Add(this); }
        public void SetAsFirstSibling() { var s = Siblings; s.Remove(this); s.Insert(0, this); }

        public virtual Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Engine.Touch(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; Engine.Touch(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Engine.Touch(); } }
        /// <summary>
        /// This property is read-only in this stub; in Unity, localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        internal Vector3 lossyScale
        {
            get
            {
                var s = m_LocalScale;
                for (var t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(s, t.m_LocalScale);
                return s;
            }
        }

        internal virtual M4 LocalMatrix()
        {
            var r = m_LocalRotation;
            return M4.CreateScale(m_LocalScale.x, m_LocalScale.y, m_LocalScale.z)
                * M4.CreateFromQuaternion(new System.Numerics.Quaternion(r.x, r.y, r.z, r.w))
                * M4.CreateTranslation(localPosition.x, localPosition.y, localPosition.z);
        }

        private int worldVersion = -1;
        private M4 world;

        /// <summary>Cached until anything that moves a transform changes (Engine.Touch).</summary>
        internal M4 WorldMatrix()
        {
            if (worldVersion == Engine.LayoutVersion) return world;
            world = ComputeWorld();
            worldVersion = Engine.LayoutVersion;
            return world;
        }

        internal virtual M4 ComputeWorld() => m_Parent != null ? LocalMatrix() * m_Parent.WorldMatrix() : LocalMatrix();

        private static Vector3 Mul(N3 v, M4 m) { var r = N3.Transform(v, m); return new Vector3(r.X, r.Y, r.Z); }

        public Vector3 position
        {
            get { var m = WorldMatrix(); return new Vector3(m.M41, m.M42, m.M43); }
            set
            {
                if (m_Parent == null) { localPosition = value; return; }
                localPosition = m_Parent.InverseTransformPoint(value);
            }
        }

        public Vector3 TransformPoint(Vector3 p) => Mul(new N3(p.x, p.y, p.z), WorldMatrix());

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            M4.Invert(WorldMatrix(), out var inv);
            return Mul(new N3(p.x, p.y, p.z), inv);
        }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Engine.Touch(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Engine.Touch(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Engine.Touch(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Engine.Touch(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Engine.Touch(); } }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Engine.Touch();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Engine.Touch();
            }
        }

        /// <summary>
        /// In this stub the method is internal and takes the axis as an int index (0 for x, 1 for
        /// y); Unity's public SetSizeWithCurrentAnchors takes a RectTransform.Axis.
        /// </summary>
        internal void SetSizeWithCurrentAnchors(int i, float size)
        {
            var sd = m_SizeDelta;
            sd[i] = size - ParentSize()[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
            Engine.Touch();
        }

        /// <summary>The overlay canvas this rect is the root of, or null.</summary>
        internal Canvas ScreenCanvas()
        {
            var c = m_GameObject.GetComponent<Canvas>();
            if (c == null || !c.isActiveAndEnabled || c.renderMode != RenderMode.ScreenSpaceOverlay) return null;
            for (var t = m_Parent; t != null; t = t.m_Parent)
            {
                var pc = t.m_GameObject.GetComponent<Canvas>();
                if (pc != null && pc.isActiveAndEnabled) return null;
            }
            return c;
        }

        private Vector2 ParentSize() => m_Parent is RectTransform p ? p.rect.size : Vector2.zero;

        private int rectVersion = -1;
        private Rect cachedRect;

        public Rect rect
        {
            get
            {
                if (rectVersion == Engine.LayoutVersion) return cachedRect;
                cachedRect = ComputeRect();
                rectVersion = Engine.LayoutVersion;
                return cachedRect;
            }
        }

        private Rect ComputeRect()
        {
            {
                Vector2 size;
                var canvas = ScreenCanvas();
                if (canvas != null)
                {
                    float s = canvas.scaleFactor;
                    size = new Vector2(Screen.width / s, Screen.height / s);
                }
                else size = Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            Rect pr = m_Parent is RectTransform p ? p.rect : Rect.zero;
            Vector2 a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.min + Vector2.Scale(pr.size, a);
        }

        public override Vector3 localPosition
        {
            get
            {
                var p = AnchorReference() + m_AnchoredPosition;
                return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorReference();
                m_LocalPosition.z = value.z;
                Engine.Touch();
            }
        }

        internal override M4 ComputeWorld()
        {
            var canvas = ScreenCanvas();
            if (canvas != null)
            {
                float s = canvas.scaleFactor;
                return M4.CreateScale(s, s, s) * M4.CreateTranslation(Screen.width / 2f, Screen.height / 2f, 0f);
            }
            return base.ComputeWorld();
        }

        /// <summary>Corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>Whether a screen point falls inside this rect.</summary>
        internal bool ContainsScreenPoint(Vector2 screen)
        {
            var local = InverseTransformPoint(screen);
            var r = rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        /// <summary>Screen-space bounding box of the rect.</summary>
        internal Rect ScreenRect()
        {
            var c = new Vector3[4];
            GetWorldCorners(c);
            float x0 = c[0].x, x1 = c[0].x, y0 = c[0].y, y1 = c[0].y;
            for (int i = 1; i < 4; i++)
            {
                x0 = Math.Min(x0, c[i].x); x1 = Math.Max(x1, c[i].x);
                y0 = Math.Min(y0, c[i].y); y1 = Math.Max(y1, c[i].y);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
