// Stand-in for Unity's event system with the Input System's UI module (UnityEngine.EventSystems): raycasts the
// mouse through the visible graphics and sends pointer events to the nearest handler up the hierarchy.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public Camera pressEventCamera => null;
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        internal GameObject pointerClick { get; set; }
    }

    /// <summary>Each frame: hover, then for each button press, drag and release, then the wheel.</summary>
    public sealed class EventSystem : MonoBehaviour
    {
        private const float DRAG_THRESHOLD = 10f;
        private const int MOUSE_ID = 1;
        public static EventSystem current { get; private set; }
        private readonly PointerEventData _left = new PointerEventData { button = PointerEventData.InputButton.Left, pointerId = MOUSE_ID };
        private readonly PointerEventData _right = new PointerEventData { button = PointerEventData.InputButton.Right, pointerId = MOUSE_ID };
        private readonly List<GameObject> _hovered = new List<GameObject>();
        private Vector2 _last;

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>The topmost visible graphic with raycastTarget that takes the point.</summary>
        public static GameObject RaycastAll(Vector2 screen)
        {
            List<Graphic> drawn = CanvasUpdate.Drawn();
            for (int i = drawn.Count - 1; i >= 0; i--)
                if (drawn[i].raycastTarget && drawn[i].Raycast(screen))
                    return drawn[i].gameObject;
            return null;
        }

        internal void Process()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 position = mouse.position.ReadValue();
            GameObject hit = RaycastAll(position);
            bool moved = position != _last;
            _last = position;
            Hover(hit, _left);
            Button(mouse.leftButton, _left, hit, position, moved);
            Button(mouse.rightButton, _right, hit, position, moved);
            Vector2 scroll = mouse.scroll.ReadValue();
            if (scroll != Vector2.zero)
            {
                _left.scrollDelta = scroll;
                Execute<IScrollHandler>(Handler<IScrollHandler>(hit), handler => handler.OnScroll(_left));
                _left.scrollDelta = Vector2.zero;
            }
        }

        private void Hover(GameObject hit, PointerEventData data)
        {
            var chain = new List<GameObject>();
            for (Transform at = hit ? hit.transform : null; at != null; at = at.parent) chain.Add(at.gameObject);
            foreach (GameObject old in _hovered.ToArray())
                if (!chain.Contains(old)) Execute<IPointerExitHandler>(old, handler => handler.OnPointerExit(data));
            foreach (GameObject entered in chain)
                if (!_hovered.Contains(entered)) Execute<IPointerEnterHandler>(entered, handler => handler.OnPointerEnter(data));
            _hovered.Clear();
            _hovered.AddRange(chain);
        }

        private static void Button(ButtonControl control, PointerEventData data, GameObject hit, Vector2 position, bool moved)
        {
            data.position = position;
            if (control.wasPressedThisFrame)
            {
                data.pressPosition = position;
                data.eligibleForClick = true;
                data.dragging = false;
                GameObject down = Handler<IPointerDownHandler>(hit);
                Execute<IPointerDownHandler>(down, handler => handler.OnPointerDown(data));
                data.pointerClick = Handler<IPointerClickHandler>(hit);
                data.pointerPress = down ?? data.pointerClick;
                data.pointerDrag = Handler<IDragHandler>(hit);
            }
            else if (moved && data.pointerDrag && (control.isPressed || control.wasReleasedThisFrame))
            {
                if (!data.dragging && (position - data.pressPosition).sqrMagnitude >= DRAG_THRESHOLD * DRAG_THRESHOLD)
                {
                    data.dragging = true;
                    Execute<IBeginDragHandler>(data.pointerDrag, handler => handler.OnBeginDrag(data));
                }
                if (data.dragging) Execute<IDragHandler>(data.pointerDrag, handler => handler.OnDrag(data));
            }
            if (!control.wasReleasedThisFrame || !data.pointerPress && !data.pointerDrag) return;
            if (data.pointerClick && data.pointerClick == Handler<IPointerClickHandler>(hit) && data.eligibleForClick && !data.dragging)
                Execute<IPointerClickHandler>(data.pointerClick, handler => handler.OnPointerClick(data));
            if (data.pointerDrag && data.dragging)
            {
                Execute<IDropHandler>(Handler<IDropHandler>(hit), handler => handler.OnDrop(data));
                Execute<IEndDragHandler>(data.pointerDrag, handler => handler.OnEndDrag(data));
            }
            data.pointerPress = data.pointerClick = data.pointerDrag = null;
            data.dragging = false;
        }

        /// <summary>The nearest object from start up the hierarchy with an active handler of that kind.</summary>
        private static GameObject Handler<T>(GameObject start)
        {
            for (Transform at = start ? start.transform : null; at != null; at = at.parent)
                foreach (T handler in at.gameObject.GetComponents<T>())
                    if (handler is not Behaviour behaviour || behaviour.isActiveAndEnabled)
                        return at.gameObject;
            return null;
        }

        /// <summary>Sends to each active handler; one that throws is logged to standard error and the frame goes on.</summary>
        private static void Execute<T>(GameObject target, Action<T> send)
        {
            if (!target) return;
            foreach (T handler in target.GetComponents<T>())
                if (handler is not Behaviour behaviour || behaviour.isActiveAndEnabled)
                {
                    try
                    {
                        send(handler);
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine(error);
                    }
                }
        }
    }
}
