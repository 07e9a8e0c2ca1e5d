/*
 * Stand-in for the Unity engine, which hosts the game and its plugins. Only the members the
 * plugins and the example host use: objects and components, transforms with translation and scale
 * (no rotation), vectors, bounds, renderers, maths, random, the mouse wheel, coroutines, and the
 * Localization package's selected locale. HostLoop is not Unity's: it is how the example host plays
 * the engine's part (frames, the real-time clock, the wheel).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Adds the component and, for a behaviour, runs its Awake as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                HostLoop.Behaviours.Add(behaviour);
                HostLoop.SendMessage(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>This object's components and those of every descendant; nothing here is inactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(gameObject.Components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++)
                found.AddRange(transform.GetChild(i).GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            HostLoop.Start(routine);
            return new Coroutine();
        }
    }

    /// <summary>
    /// Translation and scale only. Setting parent keeps the local values, which is all the host
    /// needs as it sets them after parenting.
    /// </summary>
    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z) + localPosition;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    /// <summary>Draws a unit cube around its transform, so its bounds follow position and scale.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            get
            {
                var low = transform.TransformPoint(new Vector3(-0.5f, -0.5f, -0.5f));
                var high = transform.TransformPoint(new Vector3(0.5f, 0.5f, 0.5f));
                return new Bounds((low + high) * 0.5f, high - low);
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Bounds
    {
        private Vector3 _min, _max;

        public Bounds(Vector3 center, Vector3 size)
        {
            _min = center - size * 0.5f;
            _max = center + size * 0.5f;
        }

        public Vector3 center => (_min + _max) * 0.5f;

        public void Encapsulate(Bounds bounds)
        {
            _min = new Vector3(Mathf.Min(_min.x, bounds._min.x), Mathf.Min(_min.y, bounds._min.y), Mathf.Min(_min.z, bounds._min.z));
            _max = new Vector3(Mathf.Max(_max.x, bounds._max.x), Mathf.Max(_max.y, bounds._max.y), Mathf.Max(_max.z, bounds._max.z));
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Ceil(float f) => (float)System.Math.Ceiling(f);
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;

        public static bool Approximately(float a, float b) =>
            Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), 1e-30f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Input
    {
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? HostLoop.Wheel : 0f;
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; }
    }

    /// <summary>
    /// Not Unity's: the engine's loop as the example host drives it. A frame resumes the coroutines
    /// that are due (they run whether or not their behaviour is enabled), then calls LateUpdate on
    /// every enabled behaviour; the wheel turned before a frame counts for that frame only.
    /// </summary>
    public static class HostLoop
    {
        private sealed class Routine
        {
            public IEnumerator Body;
            public double ResumeAt;
        }

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Routine> Routines = new List<Routine>();

        public static double RealTime { get; private set; }
        public static float Wheel { get; set; }

        public static void RunFrame()
        {
            foreach (var routine in Routines.ToList())
                if (routine.ResumeAt <= RealTime + 1e-6)
                    Step(routine);
            foreach (var behaviour in Behaviours.ToList())
                if (behaviour.enabled)
                    SendMessage(behaviour, "LateUpdate");
            Wheel = 0f;
        }

        /// <summary>Lets the seconds pass at ten frames a second.</summary>
        public static void PassTime(float seconds)
        {
            for (int frame = 0; frame < (int)System.Math.Round(seconds * 10f); frame++)
            {
                RealTime += 0.1;
                RunFrame();
            }
        }

        internal static void Start(IEnumerator body)
        {
            var routine = new Routine { Body = body };
            Routines.Add(routine);
            Step(routine);
        }

        private static void Step(Routine routine)
        {
            if (!routine.Body.MoveNext())
                Routines.Remove(routine);
            else
                routine.ResumeAt = RealTime + (routine.Body.Current is WaitForSecondsRealtime wait ? wait.waitTime : 0f);
        }

        internal static void SendMessage(MonoBehaviour behaviour, string method) =>
            behaviour.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code), name = code };
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>The game's selected locale; null until the game has chosen one. The host sets it.</summary>
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
