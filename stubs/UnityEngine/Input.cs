// Stand-in for the Unity engine (not Unity's code): UnityEngine.Input. Input state that the host (or a test) sets.
// The last part of this file is the stand-in's host API (not Unity's): StandInSetKey and friends,
// and StandInEndFrame, which the frame loop calls once at the end of every frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_DownThisFrame = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static string[] s_JoystickNames = new string[0];

        public static Vector3 mousePosition { get; private set; }

        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>Any key or mouse button held.</summary>
        public static bool anyKey => s_Held.Count > 0;

        /// <summary>Any key or mouse button pressed this frame.</summary>
        public static bool anyKeyDown => s_DownThisFrame.Count > 0;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_DownThisFrame.Contains(key);

        public static bool GetMouseButton(int button) => s_Held.Contains(MouseKey(button));

        public static bool GetMouseButtonDown(int button) => s_DownThisFrame.Contains(MouseKey(button));

        /// <summary>The value the host set for the axis (0 when never set); there is no smoothing.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName) => s_Axes.TryGetValue(axisName, out var value) ? value : 0f;

        public static string[] GetJoystickNames() => (string[])s_JoystickNames.Clone();

        private static KeyCode MouseKey(int button) => KeyCode.Mouse0 + button;

        // ---- Stand-in host API (not part of Unity) ----

        /// <summary>Presses (down = true) or releases a key. A press of a key that is not held makes
        /// GetKeyDown true until the next StandInEndFrame. KeyCode.Mouse0..Mouse6 are mouse buttons 0..6.</summary>
        public static void StandInSetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key)) s_DownThisFrame.Add(key);
            }
            else
            {
                s_Held.Remove(key);
            }
        }

        /// <summary>Presses or releases mouse button 0 (left), 1 (right) or 2 (middle); same as StandInSetKey(KeyCode.Mouse0 + button, down).</summary>
        public static void StandInSetMouseButton(int button, bool down) => StandInSetKey(MouseKey(button), down);

        /// <summary>Sets the mouse position in screen pixels (origin bottom-left, as Unity's Input.mousePosition).</summary>
        public static void StandInSetMousePosition(Vector3 position) => mousePosition = position;

        /// <summary>Sets this frame's scroll wheel movement; StandInEndFrame clears it.</summary>
        public static void StandInSetMouseScrollDelta(Vector2 delta) => mouseScrollDelta = delta;

        /// <summary>Sets the value GetAxis/GetAxisRaw return for the axis name ("Horizontal", "Vertical",
        /// "Mouse X", "Mouse Y", ...). Values stay until changed, except axes named "Mouse ..." (per-frame
        /// mouse movement), which StandInEndFrame resets to 0.</summary>
        public static void StandInSetAxis(string axisName, float value) => s_Axes[axisName] = value;

        public static void StandInSetJoystickNames(params string[] names) => s_JoystickNames = names == null ? new string[0] : (string[])names.Clone();

        /// <summary>Ends the input frame: clears the GetKeyDown/GetMouseButtonDown edges, the scroll delta
        /// and the "Mouse ..." axes. Held keys stay held.</summary>
        public static void StandInEndFrame()
        {
            s_DownThisFrame.Clear();
            mouseScrollDelta = Vector2.zero;
            var mouseAxes = new List<string>();
            foreach (var name in s_Axes.Keys)
            {
                if (name.StartsWith("Mouse ", System.StringComparison.Ordinal)) mouseAxes.Add(name);
            }
            foreach (var name in mouseAxes) s_Axes[name] = 0f;
        }

        /// <summary>Releases every key and button and clears all axes, the mouse position and the joystick names.</summary>
        public static void StandInReset()
        {
            s_Held.Clear();
            s_DownThisFrame.Clear();
            s_Axes.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
            s_JoystickNames = new string[0];
        }
    }
}
