// Stand-in for the Unity engine (not available here): objects with Unity's null semantics, game
// objects with components, a transform tree, scenes that destroy their objects on load, UI
// components that only hold their values, colours, materials, a real-time clock and a keyboard
// whose keys the host's part presses. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public Object() => live.Add(this);

        public virtual string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here: the object reads as null straight after the call,
        /// and its children and components go with it. Unity waits until after the current frame's
        /// update loop to destroy the object.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject go)
            {
                go.transform.parentTransform?.children.Remove(go.transform);
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in go.components) Destroy(c);
            }
            else if (obj is Component c && !(obj is Transform) && !IsNull(c.gameObject)) c.gameObject.components.Remove(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
            => live.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);

        // A copy of the object and its children with their components; fields of the copy that point
        // into the original point at the matching part of the copy.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = Copy(original, copies);
            foreach (var c in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && copies.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            var go = (GameObject)original.MemberwiseClone();
            go.Register();
            // Copy recurses, so every object in the copied tree gets the (Clone) suffix; Unity
            // adds it only to the root it instantiates.
            go.name = original.name + "(Clone)";
            go.keepOnLoad = false;
            go.components = original.components.Select(c =>
            {
                // MemberwiseClone copies every field, private and non-serialized ones too, whereas
                // Unity's Instantiate carries over only serialized fields.
                var copy = (Component)c.MemberwiseClone();
                // The copies' Awake never runs here, unlike Unity, which calls Awake on the
                // components of an instantiated active object.
                copy.Register();
                copy.gameObject = go;
                copies[c] = copy;
                return copy;
            }).ToList();
            copies[original] = go;
            go.transform.parentTransform = null;
            go.transform.children = new List<Transform>();
            foreach (var child in original.transform.children)
                Copy(child.gameObject, copies).transform.SetParent(go.transform, false);
            return go;
        }

        private void Register()
        {
            destroyed = false;
            live.Add(this);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var ui = components.Any(t => t == typeof(RectTransform) || t == typeof(Canvas) || t.Namespace == "UnityEngine.UI");
            AddComponent(ui ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        // As in Unity, the component's Awake runs as it is added.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && components.Count > 0) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even when the object or a parent is inactive, whereas Unity waits until
            // the object becomes active.
            componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;

        /// <summary>
        /// worldPositionStays is ignored and nothing is recomputed, whereas Unity adjusts the local
        /// position, rotation and scale to keep the world ones when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object { }
    public class Texture : Object { }
    public class Sprite : Object { }
    public class Font : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D blackTexture { get; } = new Texture2D { name = "black" };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(type.IsInstanceOfType).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // Any path yields a new object named after it, cached per path; Unity only loads its
            // own built-in resources.
            if (!builtin.TryGetValue(path, out var found)) builtin[path] = found = new T { name = path };
            return (T)found;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            var max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
            var delta = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            V = max;
            S = max > 0 ? delta / max : 0;
            if (delta <= 0) H = 0;
            else if (max == rgb.r) H = ((rgb.g - rgb.b) / delta + 6) % 6 / 6;
            else if (max == rgb.g) H = ((rgb.b - rgb.r) / delta + 2) / 6;
            else H = ((rgb.r - rgb.g) / delta + 4) / 6;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            var sector = H * 6 % 6;
            float Channel(float offset)
            {
                var k = (offset + sector) % 6;
                return V - V * S * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
            }
            return new Color(Channel(5), Channel(3), Channel(1));
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("ERROR: " + message);
    }

    // Real time since the process started; the host's part counts the frames it runs.
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float unscaledTime => realtimeSinceStartup;
        /// <summary>
        /// Settable so that frames can be counted by hand; in Unity frameCount is read-only and the
        /// engine advances it.
        /// </summary>
        public static int frameCount { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ForEach(l => l());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        private static readonly Material defaultMaterial = new Material { name = "Default UI Material" };
        private Material assigned;
        public Color color = Color.white;

        // Without a material of its own a graphic uses the shared default, as in Unity.
        public Material material { get => assigned ?? defaultMaterial; set => assigned = value; }
        public Material materialForRendering => material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text;
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(int handle, string name, int buildIndex) { this.handle = handle; this.name = name; this.buildIndex = buildIndex; }
        public int handle { get; }
        public string name { get; }
        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene(1, "Boot", -1);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // Every object of the old scene is destroyed unless it, or its root, was kept with
        // DontDestroyOnLoad.
        public static void LoadScene(string sceneName, int buildIndex)
        {
            // The old objects are destroyed and sceneLoaded is raised within this call, whereas
            // Unity's SceneManager.LoadScene finishes loading in the next frame.
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.transform.root.gameObject.keepOnLoad).ToList())
                Object.Destroy(go);
            active = new Scene(active.handle + 1, sceneName, buildIndex);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputDevice
    {
        public string name, displayName;
        public bool enabled = true;
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard { name = "Keyboard", displayName = "Keyboard" };

        public readonly KeyControl anyKey = new KeyControl(null);
        public readonly KeyControl f7Key, f8Key;

        public Keyboard()
        {
            f7Key = new KeyControl(anyKey);
            f8Key = new KeyControl(anyKey);
        }
    }

    public static class InputSystem
    {
        public static IReadOnlyList<InputDevice> devices => new InputDevice[] { Keyboard.current };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // A key pressed by the host's part counts as pressed during the frame it was pressed in.
    public class KeyControl
    {
        private readonly KeyControl anyKey;
        private int pressedInFrame = -1;

        internal KeyControl(KeyControl anyKey) => this.anyKey = anyKey;

        public bool wasPressedThisFrame => pressedInFrame == Time.frameCount;

        public void Press()
        {
            pressedInFrame = Time.frameCount;
            anyKey?.Press();
        }
    }
}
