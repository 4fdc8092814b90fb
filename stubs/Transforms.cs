// Stand-in for Unity's transforms (UnityEngine): Transform, RectTransform, the overlay Canvas and RectTransformUtility.
using System.Collections.Generic;
using N = System.Numerics;

namespace UnityEngine
{
    public class Transform : Component
    {
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            bool was = gameObject.activeInHierarchy;
            Reparent(parent);
            // Only position and rotation are kept; localScale stays as it was, unlike Unity, which
            // also adjusts localScale so that the world scale holds.
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
            if (was != gameObject.activeInHierarchy) LifeCycle.HierarchyChanged(gameObject, !was);
        }

        /// <summary>Moves the object under parent as its last child, with no life cycle calls.</summary>
        internal void Reparent(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        /// <summary>The direct child of that name, or null.</summary>
        public Transform Find(string name) => Children.Find(child => child.name == name);

        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        internal N.Matrix4x4 LocalMatrix =>
            N.Matrix4x4.CreateScale(m_LocalScale.ToNumerics())
            * N.Matrix4x4.CreateFromQuaternion(m_LocalRotation.ToNumerics())
            * N.Matrix4x4.CreateTranslation(localPosition.ToNumerics());

        internal N.Matrix4x4 LocalToWorld => _parent == null ? LocalMatrix : LocalMatrix * _parent.LocalToWorld;

        internal N.Matrix4x4 WorldToLocal
        {
            get
            {
                N.Matrix4x4.Invert(LocalToWorld, out N.Matrix4x4 inverse);
                return inverse;
            }
        }

        public Vector3 position
        {
            get => Vector3.From(N.Vector3.Transform(N.Vector3.Zero, LocalToWorld));
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? m_LocalRotation : _parent.rotation * m_LocalRotation;
            set => m_LocalRotation = _parent == null ? value : _parent.rotation.Inverse() * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = m_LocalScale;
                for (Transform at = _parent; at != null; at = at._parent)
                    scale = new Vector3(scale.x * at.m_LocalScale.x, scale.y * at.m_LocalScale.y, scale.z * at.m_LocalScale.z);
                return scale;
            }
        }

        public void Rotate(float x, float y, float z) => m_LocalRotation = m_LocalRotation * Quaternion.Euler(x, y, z);
        public Vector3 TransformPoint(Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), LocalToWorld));
        public Vector3 TransformVector(Vector3 vector) => Vector3.From(N.Vector3.TransformNormal(vector.ToNumerics(), LocalToWorld));
        public Vector3 InverseTransformPoint(Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), WorldToLocal));
        public Vector3 InverseTransformVector(Vector3 vector) => Vector3.From(N.Vector3.TransformNormal(vector.ToNumerics(), WorldToLocal));
    }

    /// <summary>
    /// Layout as Unity's: the pivot stands at anchoredPosition from the anchor point, and the size
    /// is the anchors' share of the parent's rect plus sizeDelta.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private float m_PositionZ;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        private Rect ParentRect => parent is RectTransform rect ? rect.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                Vector2 anchor = new Vector2(
                    Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                    Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                return area.position + Vector2.Scale(area.size, anchor);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 point = AnchorPoint + m_AnchoredPosition;
                return new Vector3(point.x, point.y, m_PositionZ);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorPoint;
                m_PositionZ = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 span = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin);
            if (axis == Axis.Horizontal) m_SizeDelta.x = size - span.x;
            else m_SizeDelta.y = size - span.y;
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin));
            corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax));
            corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax));
            corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Camera : Behaviour
    {
    }

    /// <summary>A screen-space overlay canvas: its root's world space is the screen in pixels.</summary>
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> Active = new List<Canvas>();
        /// <summary>
        /// The mode is only stored: every canvas is mapped as a screen overlay, unlike Unity, where
        /// camera and world space canvases map through worldCamera.
        /// </summary>
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera);
    }

    /// <summary>Screen points as an overlay canvas maps them: with a null camera the world is the screen.</summary>
    public static class RectTransformUtility
    {
        /// <summary>
        /// camera is ignored and the result is always true: every point maps as for an overlay
        /// canvas, unlike Unity, which casts a ray from a given camera onto the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        /// <summary>
        /// The point takes the rect's pivot z, whereas Unity puts it on the rect's plane, which
        /// differs from that z once the rect is tilted.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, camera, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// camera is ignored: the world point's x and y are returned as they stand, unlike Unity,
        /// which projects through a given camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
