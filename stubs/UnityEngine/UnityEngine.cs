// Stand-in for the Unity engine (namespaces UnityEngine, UnityEngine.Events, UnityEngine.UI and TMPro), not Unity itself:
// only the members that SkaffaCity's scripts and its start call, behaving as Unity does where the scripts rely on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity's FindObjectOfType skips objects whose GameObject is inactive. This stub returns
        /// the first component of type T from any GameObject.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Engine.Live().OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) => Engine.Step(new Engine.Routine { routine = routine });

        /// <summary>
        /// Invokes here run on real time, while Unity's InvokeRepeating follows scaled time and
        /// stops at Time.timeScale 0.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, next = Time.realtimeSinceStartup + time, rate = repeatRate });
    }

    public class GameObject : Object
    {
        public string name;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) { this.name = name; }

        /// <summary>
        /// Only activeSelf changes. Unlike Unity, no OnEnable or OnDisable is sent, and Frame still
        /// calls Start and Update on components of an inactive GameObject.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            lock (Engine.components) Engine.components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }
    }

    /// <summary>
    /// The stand-in's player loop: what a Unity player does from a loaded scene until it quits.
    /// </summary>
    public static class Engine
    {
        internal class Routine { public IEnumerator routine; public Func<bool> ready; }
        internal class Invocation { public MonoBehaviour target; public string method; public float next, rate; }

        internal static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Routine> routines = new List<Routine>();
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static volatile bool quitting;

        internal static MonoBehaviour[] Live() { lock (components) return components.ToArray(); }

        /// <summary>Runs frames at Application.targetFrameRate until Application.Quit, Ctrl+C or SIGTERM, then quits.</summary>
        public static void Run()
        {
            Action<PosixSignalContext> quit = context => { context.Cancel = true; Application.Quit(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, quit))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, quit))
            {
                while (!quitting)
                {
                    Frame();
                    Thread.Sleep(Application.targetFrameRate > 0 ? 1000 / Application.targetFrameRate : 0);
                }
                Shutdown();
            }
        }

        /// <summary>One frame, with the given keys pressed down in it.</summary>
        public static void Frame(params KeyCode[] keys)
        {
            keysDown = new HashSet<KeyCode>(keys);
            foreach (var component in Live().Where(c => !c.started))
            {
                component.started = true;
                Send(component, "Start");
            }
            foreach (var component in Live()) Send(component, "Update");
            foreach (var invocation in invokes.ToArray())
            {
                for (; invocation.next <= Time.realtimeSinceStartup; invocation.next += invocation.rate)
                    Send(invocation.target, invocation.method);
            }
            ResumeRoutines();
            keysDown.Clear();
        }

        /// <summary>Quits as a Unity player does: stops invokes, calls OnDestroy on every component, ends every coroutine
        /// where it stands, those OnDestroy started included, aborting what they wait on, and empties the scene.</summary>
        public static void Shutdown()
        {
            invokes.Clear();
            foreach (var component in Live()) Send(component, "OnDestroy");
            foreach (var routine in routines) (routine.routine as IDisposable)?.Dispose();
            routines.Clear();
            lock (components) components.Clear();
            quitting = false;
        }

        static void ResumeRoutines()
        {
            foreach (var routine in routines.Where(r => r.ready()).ToArray()) Step(routine);
        }

        internal static void Step(Routine routine)
        {
            routines.Remove(routine);
            try
            {
                if (!routine.routine.MoveNext()) return;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return;
            }
            object instruction = routine.routine.Current;
            // WaitForSeconds counts real time here, so it ends even at Time.timeScale 0, where
            // Unity's scaled wait would not. A yielded IEnumerator is not run as a nested
            // coroutine as Unity runs it.
            float resumeAt = Time.realtimeSinceStartup + ((instruction as WaitForSeconds)?.seconds ?? 0f);
            routine.ready = () => (instruction as AsyncOperation)?.isDone ?? Time.realtimeSinceStartup >= resumeAt;
            routines.Add(routine);
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            try
            {
                target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException); // Unity logs a script's exception and goes on
            }
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Task task;
        public bool isDone => task.IsCompleted;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
        public static void Quit() => Engine.quitting = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        /// <summary>
        /// The body is empty, so the quality level never changes, while Unity's SetQualityLevel
        /// switches to the level at index.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class SerializeField : Attribute { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        event UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        public class SliderEvent : Events.UnityEvent<float> { }

        float current;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => current;
            set
            {
                // Unity's Slider clamps value to the range minValue to maxValue, which is 0 to 1
                // by default. This stub keeps any number, such as 3.5.
                if (current == value) return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
