// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.Events, UnityEngine.Sprites): graphics rebuilt
// through OnPopulateMesh into a VertexHelper, Image, Button and Slider.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveListener(Action call) => _listeners.Remove(call);
        public void Invoke()
        {
            foreach (Action call in _listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void RemoveListener(Action<T> call) => _listeners.Remove(call);
        public void Invoke(T value)
        {
            foreach (Action<T> call in _listeners.ToArray()) call(value);
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rect in its texture as (uMin, vMin, uMax, vMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (!sprite) return new Vector4(0f, 0f, 1f, 1f);
            Rect rect = sprite.rect;
            Texture2D texture = sprite.texture;
            return new Vector4(rect.xMin / texture.width, rect.yMin / texture.height,
                rect.xMax / texture.width, rect.yMax / texture.height);
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The vertices and triangles of one graphic's mesh.</summary>
    public sealed class VertexHelper
    {
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Color32> Colors = new List<Color32>();
        public readonly List<int> Indices = new List<int>();
        public int currentVertCount => Positions.Count;
        public int TriangleCount => Indices.Count / 3;

        public void Clear()
        {
            Positions.Clear();
            Colors.Clear();
            Indices.Clear();
        }

        /// <summary>
        /// uv0 is dropped and only position and colour are kept, unlike Unity's VertexHelper, which
        /// stores the UV with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            Positions.Add(position);
            Colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Indices.Add(idx0);
            Indices.Add(idx1);
            Indices.Add(idx2);
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        private static Material _defaultMaterial;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;
        [SerializeField] private bool m_RaycastTarget = true;
        private bool _dirty = true;

        /// <summary>The tint its Selectable gives it, multiplied into the colour as drawn.</summary>
        internal Color Tint { get; set; } = Color.white;
        public Color DrawnColor => color * Tint;

        /// <summary>The mesh of the last rebuild.</summary>
        public VertexHelper Mesh { get; } = new VertexHelper();
        internal bool Dirty => _dirty;

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual Material material
        {
            get => m_Material ? m_Material : _defaultMaterial ??= new Material { name = "Default UI Material" };
            set => m_Material = value;
        }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public virtual void SetVerticesDirty() => _dirty = true;

        protected virtual void OnEnable() => SetVerticesDirty();

        internal void Rebuild()
        {
            _dirty = false;
            OnPopulateMesh(Mesh);
        }

        /// <summary>One quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect area = rectTransform.rect;
            mesh.AddVert(new Vector3(area.xMin, area.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector3(area.xMin, area.yMax), color, Vector2.up);
            mesh.AddVert(new Vector3(area.xMax, area.yMax), color, Vector2.one);
            mesh.AddVert(new Vector3(area.xMax, area.yMin), color, Vector2.right);
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(0, 2, 3);
        }

        /// <summary>True where the point lies in the rect and every raycast filter here and above accepts it.</summary>
        internal bool Raycast(Vector2 screen)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screen, null)) return false;
            for (Transform at = transform; at != null; at = at.parent)
                foreach (ICanvasRaycastFilter filter in at.gameObject.GetComponents<ICanvasRaycastFilter>())
                    if ((filter is not Behaviour behaviour || behaviour.isActiveAndEnabled)
                        && !filter.IsRaycastLocationValid(screen, null))
                        return false;
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        /// <summary>
        /// Only stored: the mesh stays the plain quad over the whole rect, unlike Unity's Image,
        /// which fits the sprite to its aspect when this is set.
        /// </summary>
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public override Texture mainTexture => m_Sprite ? m_Sprite.texture : null;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
    }

    /// <summary>Every frame, rebuilds each dirty graphic that is visible, in drawing order.</summary>
    public static class CanvasUpdate
    {
        internal static void Rebuild()
        {
            foreach (Graphic graphic in Drawn())
                if (graphic.Dirty) graphic.Rebuild();
        }

        /// <summary>The visible graphics of every canvas, back to front.</summary>
        public static List<Graphic> Drawn()
        {
            var drawn = new List<Graphic>();
            foreach (Canvas canvas in Canvas.Active.ToArray())
                Collect(canvas.transform, drawn);
            return drawn;
        }

        private static void Collect(Transform at, List<Graphic> drawn)
        {
            if (!at.gameObject.activeSelf) return;
            foreach (Component component in at.gameObject.Components)
                if (component is Graphic { enabled: true } graphic) drawn.Add(graphic);
            foreach (Transform child in at.Children)
                Collect(child, drawn);
        }
    }

    /// <summary>Tints the graphic on its object with the default disabled colour while it is not interactable.</summary>
    public class Selectable : MonoBehaviour
    {
        private static readonly Color DISABLED = new Color32(200, 200, 200, 128);
        [SerializeField] private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set { m_Interactable = value; TintTarget(); } }

        protected virtual void OnEnable() => TintTarget();

        /// <summary>
        /// Only a Graphic on the same object is tinted, and only for the disabled state, unlike
        /// Unity, which tints a settable targetGraphic and also shows highlighted and pressed
        /// colours.
        /// </summary>
        private void TintTarget()
        {
            Graphic target = GetComponent<Graphic>();
            if (target) target.Tint = m_Interactable ? Color.white : DISABLED;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable)
                onClick.Invoke();
        }
    }

    /// <summary>Takes its value from the pointer's place along its rect, left to right, on down and drag.</summary>
    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        public sealed class SliderEvent : Events.UnityEvent<float> { }
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float clamped = Mathf.Clamp(value, m_MinValue, m_MaxValue);
                if (clamped == m_Value) return;
                m_Value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp(input, m_MinValue, m_MaxValue);

        public void OnPointerDown(PointerEventData eventData) => Follow(eventData);
        public void OnDrag(PointerEventData eventData) => Follow(eventData);

        private void Follow(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !interactable) return;
            var rect = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, null, out Vector2 local);
            // The pointer is mapped across the slider's own rect, left to right only, unlike
            // Unity, which maps it across the handle's or fill's parent rect in the slider's
            // direction.
            value = Mathf.Lerp(m_MinValue, m_MaxValue, Rect.PointToNormalized(rect.rect, local).x);
        }
    }
}
