// Stand-in for Unity's Input System: the mouse device with its buttons and movement, and the
// event stream that reports a button's change. The host calls Mouse.Press/Move as a player would.
using System;
using UnityEngine;

namespace UnityEngine.InputSystem.LowLevel
{
    public struct StateEvent { }
    public struct DeltaStateEvent { }
    public static class InputState { public static double currentTime => Time.unscaledTime; }
    // One state event from a device: the time it happened and the button states it carries.
    public struct InputEventPtr
    {
        internal bool left, right;
        public double time;
        public bool IsA<T>() where T : struct => typeof(T) == typeof(StateEvent);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    using UnityEngine.InputSystem.LowLevel;
    public class ButtonControl
    {
        internal int index;
        public bool ReadValueFromEvent(InputEventPtr e, out float v)
        {
            v = (index == 0 ? e.left : e.right) ? 1f : 0f;
            return true;
        }
    }
    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.InputSystem.LowLevel;

    public class InputDevice { }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { index = 0 };
        public ButtonControl rightButton { get; } = new ButtonControl { index = 1 };
        public Vector2Control delta { get; } = new Vector2Control();
        bool left, right;

        // A button goes down or up: the device sends a state event, and the legacy Input sees it too.
        public void Press(int button, bool down)
        {
            if (button == 0) left = down; else right = down;
            if (down) Input.Press(KeyCode.Mouse0 + button); else Input.Release(KeyCode.Mouse0 + button);
            InputSystem.Send(new InputEventPtr { left = left, right = right, time = Time.unscaledTime }, this);
        }
        // The movement read this frame; the next frame starts from rest.
        public void Move(Vector2 by)
        {
            delta.value = by;
            Input.mousePosition += new Vector3(by.x, by.y, 0);
        }
        internal static void EndFrame() => current.delta.value = Vector2.zero;
    }

    // A bound action: pressed this frame, or a held value (a key, a stick, WASD).
    public class InputAction
    {
        public object Value;
        public bool Performed;
        // The key the action is bound to, if any; pressing it performs the action.
        public UnityEngine.KeyCode Key;
        public bool WasPerformedThisFrame() => Performed || Key != UnityEngine.KeyCode.None && UnityEngine.Input.GetKeyDown(Key);
        public T ReadValue<T>() where T : struct => Value is T t ? t : default;
    }

    public static class InputSystem
    {
        public static event Action<InputEventPtr, InputDevice> onEvent;
        internal static void Send(InputEventPtr e, InputDevice d) => onEvent?.Invoke(e, d);
    }
}
