// Part of the stand-in for Unity's engine: Input (the keyboard and mouse state that Host is given), KeyCode,
// Cursor and Screen.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Numbered from 0 upward in this order, so A is 1 here but 97 in Unity; only None (0) has the
    /// same number in both.
    /// </summary>
    public enum KeyCode
    {
        None,
        A, D, E, F, G, Q, R, S, W,
        Equals, Minus, Escape, Space, Return, Tab, LeftShift,
        F1, F2, F3, F4, F5, F6, F7,
        UpArrow, DownArrow, LeftArrow, RightArrow
    }

    public static class Input
    {
        // What Host was told since the last frame; applied at the start of each frame.
        internal static readonly bool[] nextKeys = new bool[Enum.GetValues(typeof(KeyCode)).Length];
        internal static readonly bool[] nextButtons = new bool[3];
        internal static Vector2 nextLook, nextScroll;

        static readonly bool[] keys = new bool[nextKeys.Length], keysBefore = new bool[nextKeys.Length];
        static readonly bool[] buttons = new bool[3], buttonsBefore = new bool[3];
        static Vector2 look, scroll;

        // Pixels, origin top left.
        internal static Vector2 GuiMousePosition;

        public static Vector2 mouseScrollDelta { get { return scroll; } }

        public static bool GetKey(KeyCode key) { return keys[(int)key]; }
        public static bool GetKeyDown(KeyCode key) { return keys[(int)key] && !keysBefore[(int)key]; }
        public static bool GetMouseButton(int button) { return buttons[button]; }
        public static bool GetMouseButtonDown(int button) { return buttons[button] && !buttonsBefore[button]; }
        internal static bool GetMouseButtonUp(int button) { return !buttons[button] && buttonsBefore[button]; }

        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X") return look.x;
            if (axisName == "Mouse Y") return look.y;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        internal static void Apply()
        {
            Array.Copy(keys, keysBefore, keys.Length);
            Array.Copy(nextKeys, keys, keys.Length);
            Array.Copy(buttons, buttonsBefore, buttons.Length);
            Array.Copy(nextButtons, buttons, buttons.Length);
            look = nextLook;
            scroll = nextScroll;
            nextLook = nextScroll = Vector2.zero;
        }

        internal static void Reset()
        {
            Array.Clear(nextKeys);
            Array.Clear(nextButtons);
            // Twice, so that nothing is held now nor was the frame before.
            Apply();
            Apply();
            GuiMousePosition = Vector2.zero;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Unity also has Confined, which this stub lacks.
    /// </summary>
    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 here, whereas Unity reports the current window or screen size.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
    }
}
