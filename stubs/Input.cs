// Stand-in for Unity's Input System (UnityEngine.InputSystem): the mouse and keyboard, with their state set by the host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        /// <summary>Adds a device and makes it the current one of its kind.</summary>
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var device = new T();
            if (device is Mouse mouse) Mouse.current = mouse;
            if (device is Keyboard keyboard) Keyboard.current = keyboard;
            return device;
        }
    }

    public abstract class InputDevice
    {
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        protected InputDevice() => _devices.Add(this);
        protected abstract IEnumerable<ButtonControl> Buttons { get; }

        /// <summary>Ends the frame: presses and releases are no longer this frame's, scrolling stops.</summary>
        internal static void EndFrame()
        {
            foreach (InputDevice device in _devices)
            {
                foreach (ButtonControl button in device.Buttons) button.EndFrame();
                if (device is Mouse mouse) mouse.scroll.Set(Vector2.zero);
            }
        }
    }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        /// <summary>Presses or releases the button; the change counts for the coming frame.</summary>
        public void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            if (pressed) wasPressedThisFrame = true;
            else wasReleasedThisFrame = true;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class Vector2Control
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;
        public void Set(Vector2 value) => _value = value;
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        protected override IEnumerable<ButtonControl> Buttons => new[] { leftButton, rightButton };
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        public KeyControl escapeKey { get; } = new KeyControl();
        protected override IEnumerable<ButtonControl> Buttons => new[] { escapeKey };
    }
}
