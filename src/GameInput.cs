/*
 * Each query is routed either to the installed provider or, when none is set, to the legacy Input
 * API, with GKey values turned into KeyCode by Map. A provider can stand in for the keyboard and
 * mouse. It is cleared at startup so that one from an earlier run does not carry over while static
 * state survives between runs.
 */
using UnityEngine;

namespace SelvoVio
{
    // Единая статическая точка опроса ввода: при заданном Provider запросы идут
    // к нему, иначе читается UnityEngine.Input напрямую.
    public static class GameInput
    {
        /// <summary>
        /// The provider is checked on every call, so a new one takes effect on the next query.
        /// </summary>
        public static IGameInput Provider { get; set; }

        /// <summary>
        /// SubsystemRegistration runs very early at startup, before scenes load, so a provider
        /// installed before that point is cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetProvider() { Provider = null; }

        /// <summary>
        /// Held is true on every frame the key is down and Down only on the frame it is pressed,
        /// matching GetKey and GetKeyDown in the fallback.
        /// </summary>
        public static bool Held(GKey k) { return Provider == null ? ReadHeld(k) : Provider.Held(k); }
        public static bool Down(GKey k) { return Provider == null ? ReadDown(k) : Provider.Down(k); }
        /// <summary>
        /// b is Unity's mouse button index, passed through unchanged; 0 is the left button.
        /// </summary>
        public static bool MouseHeld(int b) { return Provider == null ? ReadMouseHeld(b) : Provider.MouseHeld(b); }
        public static bool MouseDown(int b) { return Provider == null ? ReadMouseDown(b) : Provider.MouseDown(b); }
        public static Vector2 LookDelta() { return Provider == null ? ReadLookDelta() : Provider.LookDelta(); }
        public static float Scroll() { return Provider == null ? ReadScroll() : Provider.Scroll(); }

        // GKey -> KeyCode маппинг.
        private static KeyCode Map(GKey k)
        {
            // Shift maps only to left Shift and Enter only to Return. Any GKey not listed falls to
            // KeyCode.None.
            switch (k)
            {
                case GKey.W: return KeyCode.W;             case GKey.A: return KeyCode.A;
                case GKey.S: return KeyCode.S;             case GKey.D: return KeyCode.D;
                case GKey.E: return KeyCode.E;             case GKey.F: return KeyCode.F;
                case GKey.Q: return KeyCode.Q;             case GKey.R: return KeyCode.R;
                case GKey.G: return KeyCode.G;             case GKey.Minus: return KeyCode.Minus;
                case GKey.Equals: return KeyCode.Equals;   case GKey.Tab: return KeyCode.Tab;
                case GKey.Shift: return KeyCode.LeftShift; case GKey.Esc: return KeyCode.Escape;
                case GKey.Space: return KeyCode.Space;    case GKey.Enter: return KeyCode.Return;
                case GKey.F1: return KeyCode.F1;           case GKey.F2: return KeyCode.F2;
                case GKey.F3: return KeyCode.F3;           case GKey.F4: return KeyCode.F4;
                case GKey.F5: return KeyCode.F5;           case GKey.F6: return KeyCode.F6;
                case GKey.F7: return KeyCode.F7;           case GKey.Up: return KeyCode.UpArrow;
                case GKey.Down: return KeyCode.DownArrow;  case GKey.Left: return KeyCode.LeftArrow;
                case GKey.Right: return KeyCode.RightArrow; default: return KeyCode.None;
            }
        }
        // Прямые опросы UnityEngine.Input, когда Provider не задан.
        private static bool ReadHeld(GKey k) { return Input.GetKey(Map(k)); }
        private static bool ReadDown(GKey k) { return Input.GetKeyDown(Map(k)); }
        private static bool ReadMouseHeld(int button) { return Input.GetMouseButton(button); }
        private static bool ReadMouseDown(int button) { return Input.GetMouseButtonDown(button); }
        /// <summary>
        /// Reads the axes named "Mouse X" and "Mouse Y", which must be defined in the project's
        /// Input Manager.
        /// </summary>
        private static Vector2 ReadLookDelta() { return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")); }
        /// <summary>
        /// Reduces the wheel delta to -1, 0 or 1. Magnitudes under 0.01 count as no scroll, so
        /// deltas of 0.3 and 3 both return 1.
        /// </summary>
        private static float ReadScroll()
        { float s=Input.mouseScrollDelta.y; if(Mathf.Abs(s)<0.01f) return 0f; return Mathf.Sign(s); }
    }
}
