// Stand-in for the Unity engine: a scene of game objects and components, transforms, the
// vector maths the plug-in calls, frame time, and an immediate-mode GUI that records its labels.
// Frames are driven by Engine.Frame, which does what Unity's player loop does for MonoBehaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool Destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => o is object && !o.Destroyed;

        /// <summary>
        /// The sort mode is ignored; Unity sorts by instance id when asked.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) =>
            Engine.Scene.Where(g => g).SelectMany(g => g.Components)
                .Where(c => c && type.IsInstanceOfType(c)).ToArray();

        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destroys at once and sends OnDestroy within the call; Unity defers destruction to the
        /// end of the frame and also destroys child objects, which this stub leaves alone.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToList()) Engine.Send(c, "OnDestroy");
                foreach (Component c in go.Components) c.Destroyed = true;
                go.Destroyed = true;
                Engine.Scene.Remove(go);
            }
            else if (obj is Component c)
            {
                Engine.Send(c, "OnDestroy");
                c.Destroyed = true;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.Scene.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        private Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is sent; Unity also sends OnEnable to a component added to an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            Engine.Send(c, "Awake");
            return c;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Only a direct child's exact name matches; Unity also accepts a slash-separated path.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c && c.gameObject.name == n);

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first camera found, enabled or not and of any tag; Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => (Camera)FindObjectsByType(typeof(Camera), FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>A plain pinhole looking along +z from the camera: 100 pixels per metre at 10 m.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            float k = d.z > 0f ? 1000f / d.z : 0f;
            return new Vector3(Screen.width / 2f + d.x * k, Screen.height / 2f + d.y * k, d.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity gives the window's current size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    /// <summary>Kept as the yaw and pitch it was made from, which is all the plug-in sets or reads back.</summary>
    public struct Quaternion
    {
        public float pitch, yaw;
        public static Quaternion identity => new Quaternion();
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { pitch = x, yaw = y };
        public static Quaternion LookRotation(Vector3 forward) =>
            new Quaternion { yaw = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI) };
        /// <summary>
        /// t is not clamped here, unlike Unity's Slerp, which clamps t to the range 0 to 1.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            float turn = ((b.yaw - a.yaw) % 360f + 540f) % 360f - 180f;
            return new Quaternion { pitch = a.pitch + (b.pitch - a.pitch) * t, yaw = a.yaw + turn * t };
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What was drawn in the last Engine.Gui pass, one entry per label.</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    /// <summary>The player loop: Start once, then Update each frame, and OnGUI on a GUI pass.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            foreach (MonoBehaviour b in Behaviours())
            {
                if (!b.Started) { b.Started = true; Send(b, "Start"); }
                if (b) Send(b, "Update");
            }
        }

        public static List<string> Gui()
        {
            GUI.Drawn.Clear();
            foreach (MonoBehaviour b in Behaviours()) Send(b, "OnGUI");
            return new List<string>(GUI.Drawn);
        }

        private static List<MonoBehaviour> Behaviours() =>
            Scene.ToList().SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => b && b.enabled).ToList();

        internal static void Send(Component c, string message)
        {
            MethodInfo m = null;
            for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            m?.Invoke(c, null);
        }
    }
}
