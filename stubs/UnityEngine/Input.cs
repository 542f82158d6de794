// Stand-in for Unity's Input System (written for Neon Rain from how its scripts call it; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds fewer keys than Unity's Key enum (there is no CapsLock or NumLock here, for example),
    /// so later members have different numeric values than in Unity, and code that stores keys as
    /// numbers won't carry over.
    /// </summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        internal bool pressed;
        internal int downFrame = -1;

        public bool isPressed => pressed;
        /// <summary>Went down in the current frame.</summary>
        public bool wasPressedThisFrame => downFrame >= 0 && downFrame == Time.frameCount;

        internal void Set(bool down)
        {
            if (down && !pressed) downFrame = Time.frameCount;
            pressed = down;
        }

        internal void Clear()
        {
            pressed = false;
            downFrame = -1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
            // The label comes from the enum name alone, so it is the same on every keyboard
            // layout. In Unity, displayName follows the current layout, so a letter key can show a
            // different label on a non-QWERTY keyboard.
            displayName = key switch
            {
                Key.Minus => "-", Key.Equals => "=", Key.Comma => ",", Key.Period => ".", Key.Slash => "/",
                Key.Semicolon => ";", Key.Quote => "'", Key.LeftBracket => "[", Key.RightBracket => "]",
                Key.Backslash => "\\", Key.Backquote => "`",
                _ when key.ToString().StartsWith("Digit") => key.ToString().Substring(5),
                _ => Regex.Replace(key.ToString(), "(?<=[a-z])(?=[A-Z0-9])", " "),
            };
        }

        public Key keyCode { get; }
        /// <summary>The label a keyboard shows: "W", "Space", "Left Arrow", "1", "Page Up".</summary>
        public string displayName { get; }
    }

    public class AxisControl
    {
        internal float value { get; set; }
        public float ReadValue() => value;
    }

    public class StickControl
    {
        internal Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public class DpadControl
    {
        public readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(), left = new ButtonControl(), right = new ButtonControl();
    }

    /// <summary>The one keyboard, always attached.</summary>
    public class Keyboard
    {
        /// <summary>
        /// This is never null here, whereas in Unity current is null while no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] keys;

        Keyboard()
        {
            var all = Enum.GetValues<Key>();
            keys = new KeyControl[(int)all.Max() + 1];
            foreach (var k in all)
                if (k != Key.None) keys[(int)k] = new KeyControl(k);
            allKeys = keys.Where(k => k != null).ToArray();
        }

        public KeyControl this[Key key] => key >= 0 && (int)key < keys.Length ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        public IReadOnlyList<KeyControl> allKeys { get; }
        /// <summary>Pressed while either shift key is.</summary>
        public ButtonControl shiftKey { get; } = new ButtonControl();

        public KeyControl upArrowKey => keys[(int)Key.UpArrow];
        public KeyControl downArrowKey => keys[(int)Key.DownArrow];
        public KeyControl leftArrowKey => keys[(int)Key.LeftArrow];
        public KeyControl rightArrowKey => keys[(int)Key.RightArrow];
        public KeyControl wKey => keys[(int)Key.W];
        public KeyControl sKey => keys[(int)Key.S];
        public KeyControl aKey => keys[(int)Key.A];
        public KeyControl dKey => keys[(int)Key.D];
        public KeyControl enterKey => keys[(int)Key.Enter];
        public KeyControl spaceKey => keys[(int)Key.Space];
        public KeyControl escapeKey => keys[(int)Key.Escape];
        public KeyControl tabKey => keys[(int)Key.Tab];
        public KeyControl pageUpKey => keys[(int)Key.PageUp];
        public KeyControl pageDownKey => keys[(int)Key.PageDown];
        public KeyControl leftShiftKey => keys[(int)Key.LeftShift];
    }

    /// <summary>No pad is attached here, so current stays null; the controls work if one ever is.</summary>
    public class Gamepad
    {
        public static Gamepad current { get; internal set; }

        internal Gamepad() { }

        public readonly DpadControl dpad = new DpadControl();
        public readonly ButtonControl buttonSouth = new ButtonControl(), buttonNorth = new ButtonControl(), buttonEast = new ButtonControl(),
            buttonWest = new ButtonControl(), startButton = new ButtonControl(), selectButton = new ButtonControl(),
            leftShoulder = new ButtonControl(), rightShoulder = new ButtonControl();
        public readonly AxisControl leftTrigger = new AxisControl(), rightTrigger = new AxisControl();
        public readonly StickControl leftStick = new StickControl(), rightStick = new StickControl();
    }

    /// <summary>Feeds the keyboard: changes queue up and land together at the start of a frame.</summary>
    internal static class InputDriver
    {
        static readonly List<(Key key, bool down)> queue = new List<(Key, bool)>();
        static readonly HashSet<Key> releaseNext = new HashSet<Key>();

        public static void SetKey(Key key, bool down)
        {
            lock (queue) queue.Add((key, down));
        }

        /// <summary>Applies queued changes in order. A key that goes down and up in one batch still counts as pressed this frame and is released at the next BeginFrame.</summary>
        public static void BeginFrame()
        {
            var kb = Keyboard.current;
            foreach (var k in releaseNext) kb[k].Set(false);
            releaseNext.Clear();
            (Key key, bool down)[] batch;
            lock (queue)
            {
                batch = queue.ToArray();
                queue.Clear();
            }
            var wentDown = new HashSet<Key>();
            foreach (var (key, down) in batch)
            {
                var c = kb[key];
                if (c == null) continue;
                if (down)
                {
                    if (!c.pressed) wentDown.Add(key);
                    releaseNext.Remove(key);
                    c.Set(true);
                }
                else if (wentDown.Contains(key)) releaseNext.Add(key);
                else c.Set(false);
            }
            kb.shiftKey.Set(kb.leftShiftKey.pressed || kb[Key.RightShift].pressed);
        }

        public static void Reset()
        {
            lock (queue) queue.Clear();
            releaseNext.Clear();
            foreach (var k in Keyboard.current.allKeys) k.Clear();
            Keyboard.current.shiftKey.Clear();
        }
    }
}
