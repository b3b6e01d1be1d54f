// Stands in for the Unity engine (UnityEngine): the members the project's scripts call, and Unity's life
// cycle for them. MonoBehaviour.RunFrame(), outside Unity's API, runs one frame for the host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Searches only live MonoBehaviours, so a GameObject, Transform or other plain component
        /// is never found; Unity's FindAnyObjectByType finds loaded objects of any Object type.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => MonoBehaviour.live.OfType<T>().FirstOrDefault();

        public static void DontDestroyOnLoad(Object target) { }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Acts at once, unlike Unity, where Destroy takes effect at the end of the current frame
        /// and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (Component component in go.components.ToList()) Destroy(component);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour) behaviour.Shutdown();
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored, since nothing here has a position; Unity uses it to keep
        /// or reset the world placement.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        // A copy, so that children may be destroyed while they are enumerated.
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public class MonoBehaviour : Component
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public DateTime resumeAt;
        }

        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly List<Routine> routines = new List<Routine>();
        private bool _started;

        private void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

        internal void Awaken()
        {
            live.Add(this);
            Call("Awake");
            if (this != null) Call("OnEnable");
        }

        internal void Shutdown()
        {
            live.Remove(this);
            routines.RemoveAll(r => r.owner == this);
            Call("OnDisable");
            Call("OnDestroy");
        }

        public void StartCoroutine(IEnumerator routine)
        {
            var started = new Routine { owner = this, steps = routine };
            routines.Add(started);
            Step(started);
        }

        private static void Step(Routine routine)
        {
            if (!routine.steps.MoveNext()) routines.Remove(routine);
            else routine.resumeAt = DateTime.UtcNow.AddSeconds(routine.steps.Current is WaitForSeconds wait ? wait.seconds : 0);
        }

        // One frame: Start (before the first Update) and Update of every live behaviour, then every coroutine whose wait is over.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.ToList())
            {
                if (behaviour == null) continue;
                if (!behaviour._started)
                {
                    behaviour._started = true;
                    behaviour.Call("Start");
                }
                if (behaviour != null) behaviour.Call("Update");
            }
            foreach (Routine routine in routines.ToList())
            {
                if (routines.Contains(routine) && routine.resumeAt <= DateTime.UtcNow) Step(routine);
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public class Sprite : Object { }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here. In Unity it is false outside play mode in the editor.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Settable and placed under the current directory, so tests can give each run its own
        /// folder. Unity's is read-only and chosen per platform.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "persistentData");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Parses with Newtonsoft.Json, which accepts more than Unity's JsonUtility does, such as
        /// properties and dictionaries.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
