// Stand-in for the Unity engine: Input (keys, mouse, touches) and the device's location service.
// The state is set by the typed commands of Player or, in tests, by the Set... methods below.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        A = 97,
        D = 100,
        S = 115,
        W = 119,
        RightShift = 303,
        LeftShift = 304,
        LeftControl = 306
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum LocationServiceStatus
    {
        Stopped,
        Initializing,
        Running,
        Failed
    }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }
        public float longitude { get; internal set; }
        public float altitude { get; internal set; }
    }

    // Enabled on the device; once started it waits for a fix until a location is given (the `location` command or Input.SetLocation).
    public sealed class LocationService
    {
        internal bool enabled;
        internal bool started;
        internal LocationInfo data;
        internal LocationServiceStatus state = LocationServiceStatus.Stopped;

        public bool isEnabledByUser => true;
        public LocationServiceStatus status => state;
        public LocationInfo lastData => state == LocationServiceStatus.Running ? data : default;

        public void Start()
        {
            started = true;
            state = enabled ? LocationServiceStatus.Running : LocationServiceStatus.Initializing;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static readonly bool[] mouseButtons = new bool[3];
        static Touch[] touches = new Touch[0];
        static Vector3 mouse;
        static Vector3 mouseAtFrameStart;
        static Vector2 mouseDelta;
        static float scroll;
        static int scrollFrame = -1;

        public static LocationService location { get; private set; } = new LocationService();

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < mouseButtons.Length && mouseButtons[button];
        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta => new Vector2(0, ScrollNow);
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];

        static float ScrollNow => scrollFrame == Time.frameCount ? scroll : 0;

        // "Mouse X"/"Mouse Y": mouse movement during the last frame; "Mouse ScrollWheel": 0.1 per wheel step.
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X":
                    return mouseDelta.x * 0.1f;
                case "Mouse Y":
                    return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel":
                    return ScrollNow * 0.1f;
                default:
                    throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        // For the player and tests: input state.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                keys.Add(key);
            }
            else
            {
                keys.Remove(key);
            }
        }

        public static void SetMouseButton(int button, bool down) => mouseButtons[button] = down;
        public static void SetMousePosition(Vector2 position) => mouse = position;
        public static void SetTouches(params Touch[] current) => touches = current ?? new Touch[0];

        // The wheel turns by steps during the next frame (or the current one, when called inside a frame).
        public static void SetScroll(float steps)
        {
            scroll = steps;
            scrollFrame = Player.InFrame ? Time.frameCount : Time.frameCount + 1;
        }

        // The device gets a location: the user has enabled it, and a started service runs.
        public static void SetLocation(float latitude, float longitude, float altitude = 0)
        {
            location.enabled = true;
            location.data = new LocationInfo { latitude = latitude, longitude = longitude, altitude = altitude };
            if (location.started)
            {
                location.state = LocationServiceStatus.Running;
            }
        }

        internal static void BeginFrame()
        {
            mouseDelta = mouse - mouseAtFrameStart;
            mouseAtFrameStart = mouse;
        }

        internal static void Reset()
        {
            keys.Clear();
            for (int i = 0; i < mouseButtons.Length; i++)
            {
                mouseButtons[i] = false;
            }
            touches = new Touch[0];
            mouse = mouseAtFrameStart = Vector3.zero;
            mouseDelta = Vector2.zero;
            scrollFrame = -1;
            location = new LocationService();
        }
    }
}
