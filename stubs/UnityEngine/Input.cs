// Stand-in for the Input System package (UnityEngine.InputSystem): a mouse and a keyboard fed by EngineHost, no
// touch screen (Touch.activeTouches is always empty); no device, only what the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice { }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new DeltaControl();
        public ButtonControl press { get; protected set; } = new ButtonControl();

        /// <summary>
        /// This is always the mouse in this stub, unlike Unity, where it is the pointer most
        /// recently used or added, which can be a pen or a touchscreen.
        /// </summary>
        public static Pointer current => Mouse.current;
    }

    public class Mouse : Pointer
    {
        private readonly ButtonControl[] _buttons = { new ButtonControl(), new ButtonControl(), new ButtonControl() };

        public Mouse() { press = leftButton; }

        /// <summary>
        /// This is never null here, unlike Unity, where it is null when no mouse is present.
        /// </summary>
        public static new Mouse current { get; } = new Mouse();

        public ButtonControl leftButton => _buttons[0];
        public ButtonControl rightButton => _buttons[1];
        public DeltaControl scroll { get; } = new DeltaControl();

        internal ButtonControl Button(int index) => _buttons[index];

        internal void SetPosition(Vector2 screenPos)
        {
            delta.value += screenPos - position.value;
            position.value = screenPos;
        }

        internal void EndFrame()
        {
            foreach (ButtonControl b in _buttons) b.EndFrame();
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is never null here, unlike Unity, where it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        // Input System control names: "a", "escape", "space", "enter", "backspace", "upArrow", "pageDown"...
        internal KeyControl Key(string name)
        {
            if (!_keys.TryGetValue(name, out KeyControl key)) _keys[name] = key = new KeyControl();
            return key;
        }

        internal void EndFrame()
        {
            foreach (KeyControl key in _keys.Values) key.EndFrame();
        }

        public KeyControl aKey => Key("a");
        public KeyControl dKey => Key("d");
        public KeyControl eKey => Key("e");
        public KeyControl gKey => Key("g");
        public KeyControl qKey => Key("q");
        public KeyControl rKey => Key("r");
        public KeyControl sKey => Key("s");
        public KeyControl tKey => Key("t");
        public KeyControl wKey => Key("w");
        public KeyControl zKey => Key("z");
        public KeyControl escapeKey => Key("escape");
        public KeyControl upArrowKey => Key("upArrow");
        public KeyControl downArrowKey => Key("downArrow");
        public KeyControl leftArrowKey => Key("leftArrow");
        public KeyControl rightArrowKey => Key("rightArrow");
        public KeyControl pageUpKey => Key("pageUp");
        public KeyControl pageDownKey => Key("pageDown");
    }

    public enum TouchPhase { None = 0, Began = 1, Moved = 2, Ended = 3, Canceled = 4, Stationary = 5 }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
    }

    // A press and a release between two frames both show in the next frame, like the Input System.
    public class ButtonControl : AxisControl
    {
        private bool _down, _up, _releaseNextFrame;

        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame => _down;
        public bool wasReleasedThisFrame => _up;

        internal void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            value = pressed ? 1f : 0f;
            if (pressed) _down = true;
            else _up = true;
        }

        // Pressed now, released after the next frame.
        internal void Tap()
        {
            Set(true);
            _releaseNextFrame = true;
        }

        internal void EndFrame()
        {
            _down = _up = false;
            if (!_releaseNextFrame) return;
            _releaseNextFrame = false;
            Set(false);
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }

    public class DeltaControl : Vector2Control { }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        /// <summary>
        /// This only sets the flag, unlike Unity, whose Enable also starts the tracking that fills
        /// activeTouches.
        /// </summary>
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    // No touch screen: there is never an active touch.
    public struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(Array.Empty<Touch>());

        public Vector2 screenPosition => default;
        public Vector2 startScreenPosition => default;
        public Vector2 delta => default;
        public bool ended => false;
        public double startTime => 0d;
        public TouchPhase phase => TouchPhase.None;
    }
}
