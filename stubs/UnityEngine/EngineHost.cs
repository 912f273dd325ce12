// Stand-in for Unity's player loop (driven by the host through EngineHost), Time, Input, Screen, Application and Debug.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    // Not Unity's: what the host programs call to run frames, feed input and read what happened.
    public static partial class EngineHost
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_lastFrame;

        public static event Action<string> Log;

        // What the last frame's Repaint pass drew, one line per call.
        public static List<string> LastGui { get; private set; } = new List<string>();

        public static void Frame(Action update = null)
        {
            double now = s_clock.Elapsed.TotalSeconds;
            float dt = (float)(now - s_lastFrame);
            s_lastFrame = now;
            // Unity caps deltaTime at Time.maximumDeltaTime. Here a long stall passes its whole
            // elapsed time, scaled by timeScale, into deltaTime and time.
            Time.Advance(dt, (float)now);
            Input.Advance();

            try
            {
                update?.Invoke();
            }
            catch (Exception e)
            {
                LogException(e);
            }

            // As Unity's player loop does, the frame's input events reach OnGUI before Update;
            // only Layout and Repaint come after LateUpdate.
            foreach (KeyCode key in Input.PressedThisFrame())
            {
                GuiPass(GuiBehaviours(), new Event(EventType.Layout, KeyCode.None), false);
                GuiPass(GuiBehaviours(), new Event(EventType.KeyDown, key), false);
            }
            Event.current = null;

            // No FixedUpdate pass runs here, unlike Unity's player loop, so code placed in
            // FixedUpdate never executes.
            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.IsRunning && !mb.m_started)
                {
                    mb.m_started = true;
                    mb.RunMessage("Start");
                }
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.IsRunning && mb.m_started) mb.RunMessage("Update");
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.IsRunning && mb.m_started) mb.RunMessage("LateUpdate");
            }

            RunGui();
            Object.FlushDestroyed();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.LiveObjects())
            {
                if (o is MonoBehaviour mb) list.Add(mb);
            }
            return list;
        }

        private static List<MonoBehaviour> GuiBehaviours()
        {
            var guiBehaviours = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (mb.HasMessage("OnGUI")) guiBehaviours.Add(mb);
            }
            return guiBehaviours;
        }

        private static void RunGui()
        {
            List<MonoBehaviour> guiBehaviours = GuiBehaviours();
            GuiPass(guiBehaviours, new Event(EventType.Layout, KeyCode.None), false);
            LastGui = GuiPass(guiBehaviours, new Event(EventType.Repaint, KeyCode.None), true);
            Event.current = null;
        }

        private static List<string> GuiPass(List<MonoBehaviour> behaviours, Event e, bool record)
        {
            GUI.BeginPass(record);
            Event.current = e;
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.IsRunning) mb.RunMessage("OnGUI");
            }
            return GUI.EndPass();
        }

        public static void PressKey(KeyCode key) => Input.Queue(key, 1);

        public static void HoldKey(KeyCode key, int frames) => Input.Queue(key, frames);

        // "Mouse X", "Mouse Y" or "Mouse ScrollWheel", for the next frame only.
        public static void SetAxis(string axis, float value) => Input.QueueAxis(axis, value);

        // A single scene load: every root not kept by DontDestroyOnLoad goes.
        public static void LoadScene(string name)
        {
            // Unity's SceneManager.LoadScene finishes on the next frame and brings in the new
            // scene's objects. Here the old roots are destroyed at once and nothing is loaded.
            foreach (GameObject root in Roots())
            {
                if (!root.m_dontDestroyOnLoad) Object.DestroyImmediate(root);
            }
        }

        public static List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (Object o in Object.LiveObjects())
            {
                if (o is GameObject go && go.transform != null && go.transform.parent == null) roots.Add(go);
            }
            return roots;
        }

        internal static void Write(string line)
        {
            Log?.Invoke(line);
        }

        internal static void LogException(Exception e)
        {
            Write(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float elapsed, float sinceStart)
        {
            frameCount++;
            unscaledDeltaTime = elapsed;
            deltaTime = elapsed * timeScale;
            unscaledTime = sinceStart;
            // realtimeSinceStartup stays fixed for the whole frame here, while Unity's reads the
            // clock at each call.
            realtimeSinceStartup = sinceStart;
            time += deltaTime;
        }
    }

    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, int> s_queued = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, float> s_queuedAxes = new Dictionary<string, float>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_previous = new HashSet<KeyCode>();
        private static Dictionary<string, float> s_axes = new Dictionary<string, float>();

        internal static void Queue(KeyCode key, int frames)
        {
            lock (s_queued)
            {
                s_queued.TryGetValue(key, out int have);
                s_queued[key] = Math.Max(have, frames);
            }
        }

        internal static void QueueAxis(string axis, float value)
        {
            lock (s_queued)
            {
                s_queuedAxes[axis] = value;
            }
        }

        internal static void Advance()
        {
            lock (s_queued)
            {
                s_previous = s_down;
                s_down = new HashSet<KeyCode>();
                foreach (KeyCode key in new List<KeyCode>(s_queued.Keys))
                {
                    s_down.Add(key);
                    if (--s_queued[key] <= 0) s_queued.Remove(key);
                }
                s_axes = new Dictionary<string, float>(s_queuedAxes);
                s_queuedAxes.Clear();
            }
        }

        // Keyboard keys that went down this frame, for the IMGUI KeyDown events.
        internal static List<KeyCode> PressedThisFrame()
        {
            var keys = new List<KeyCode>();
            foreach (KeyCode key in s_down)
            {
                if (!s_previous.Contains(key) && (key < KeyCode.Mouse0 || key > KeyCode.Mouse6)) keys.Add(key);
            }
            keys.Sort();
            return keys;
        }

        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key) && !s_previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !s_down.Contains(key) && s_previous.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// Axes such as Horizontal and Vertical are not derived from held keys, as Unity's input
        /// manager derives them. Only values queued through SetAxis for this frame are returned,
        /// and any other axis gives 0.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        public static Vector2 mouseScrollDelta => new Vector2(0f, GetAxis("Mouse ScrollWheel"));

        // The cursor is locked to the centre of the screen.
        public static Vector3 mousePosition => new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Application
    {
        public static bool isPlaying => true;
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
    }

    public static partial class Debug
    {
        public static void Log(object message) => EngineHost.Write(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => EngineHost.Write("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => EngineHost.Write("Error: " + (message?.ToString() ?? "Null"));
        public static void LogException(Exception exception) => EngineHost.LogException(exception);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
