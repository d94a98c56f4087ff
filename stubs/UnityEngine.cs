// Stand-in for the Unity engine (UnityEngine.CoreModule): an object tree of GameObjects with
// components, active flags and destroy, the frame loop that calls Awake/Start/Update/LateUpdate
// and runs coroutines, a clock, key and pointer state, and PlayerPrefs. Nothing is rendered:
// the renderer's calls (Graphics, GL, textures, materials) keep their values and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destroying takes effect at once here, so the object already reads as null on the next
        /// line, whereas Unity marks it and destroys it only at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform)) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, unlike Unity, which waits t
        /// seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// An empty body in this stub, whereas Unity keeps the object alive when a new scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = src.Clone(parent);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
        /// <summary>
        /// Without a parent argument the copy goes under the original's parent here, whereas Unity
        /// places it at the scene root.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (original as GameObject ?? (original as Component)?.gameObject)?.transform.parent);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.All<T>(false).ToArray();
        public static Object[] FindObjectsOfType(Type t) => Engine.All<Object>(false).Where(t.IsInstanceOfType).ToArray();
    }

    static class RuntimeHelpers { public static int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }

    public struct Scene
    {
        internal bool valid;
        public string name;
        public int handle;
        public bool IsValid() => valid;
        public static bool operator ==(Scene a, Scene b) => a.name == b.name && a.valid == b.valid;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => (name ?? "").GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }
        /// <summary>
        /// Every object reports the active scene here, whereas Unity gives the scene that the
        /// object actually belongs to.
        /// </summary>
        public Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.Objects.Add(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only Awake and a first OnEnable can follow from this call: deactivating calls no
        /// OnDisable and reactivating an awoken behaviour calls no OnEnable, unlike Unity, which
        /// calls both.
        /// </summary>
        public void SetActive(bool on)
        {
            if (_active == on) return;
            _active = on;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) Engine.Awaken(b);
        }

        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = Attach((Component)Activator.CreateInstance(t, true));
            if (c is MonoBehaviour b) Engine.Awaken(b);
            return c;
        }
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool inactive = false) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool inactive = false)
        {
            var list = new List<T>();
            Collect(this, inactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> list)
        {
            if (!inactive && !g.activeInHierarchy) return;
            list.AddRange(g.components.OfType<T>());
            foreach (var c in g.transform.children.ToList()) Collect(c.gameObject, inactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// Matches the whole name only, whereas Unity also accepts a path with slashes through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void Kill()
        {
            foreach (var c in transform.children.ToList()) c.gameObject.Kill();
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null);
            Engine.Objects.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, _active = _active };
            copy.transform.SetParent(parent, false);
            transform.CopyTo(copy.transform);
            foreach (var c in components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies fields shallowly, so a list or array field ends up shared
                // by the original and the copy, whereas Unity's Instantiate gives the copy its own
                // copies of serialized fields.
                var m = (Component)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                m.gameObject = copy;
                copy.components.Add(m);
                if (m is MonoBehaviour b) { b.started = false; b.awoken = false; Engine.Awaken(b); }
            }
            foreach (var child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool inactive = false) => gameObject.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) => gameObject.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property in this stub: setting it calls neither OnEnable nor OnDisable, which
        /// Unity calls whenever enabled changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopCoroutine(IEnumerator e) { foreach (var c in routines) if (c.root == e) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float s) { this.s = s; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float s) { until = Time.unscaledTime + s; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public class AsyncOperation : YieldInstruction { public virtual bool isDone => true; }

    // One running coroutine: a stack of nested enumerators, stepped once a frame.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator e) { this.owner = owner; root = e; stack.Push(e); }

        bool Waiting()
        {
            switch (wait)
            {
                case WaitForSeconds w: return Time.time < w.s;
                case AsyncOperation a: return !a.isDone;
                case Coroutine c: return !c.done;
                // WaitForEndOfFrame falls to this case, so the coroutine resumes at the next
                // frame's coroutine pass, not at the end of the same frame as in Unity.
                default: return false;
            }
        }

        internal void Step()
        {
            if (done || Waiting()) return;
            wait = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { done = true; Debug.LogException(e); return; }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner && !(y is CustomYieldInstruction)) { stack.Push(inner); continue; }
                if (y is CustomYieldInstruction cy) { if (cy.keepWaiting) { stack.Push(cy); return; } continue; }
                if (y is WaitForSeconds ws) { wait = new WaitForSeconds(Time.time + ws.s); return; }
                wait = y;
                return;
            }
            done = true;
        }
    }

    // The frame loop a Unity player runs; the example host and the tests call Frame().
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        public static event Action BeforeUpdate;

        internal static IEnumerable<T> All<T>(bool inactive) where T : Object
        {
            foreach (var g in Objects.ToList())
            {
                if (!inactive && !g.activeInHierarchy) continue;
                if (g is T t) yield return t;
                foreach (var c in g.components.ToList()) if (c is T ct && (inactive || !(c is Behaviour b) || b.enabled)) yield return ct;
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            if (b.awoken || !b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { var r = m.Invoke(b, null); if (r is IEnumerator e) b.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // One frame: input events, Start, Update, coroutines, LateUpdate, end of frame.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            BeforeUpdate?.Invoke();
            var live = All<MonoBehaviour>(false).ToList();
            foreach (var b in live) if (b && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var b in All<MonoBehaviour>(true).ToList())
            {
                if (!b || !b.gameObject.activeInHierarchy) { if (!b) b.routines.Clear(); continue; }
                foreach (var c in b.routines.ToList()) c.Step();
                b.routines.RemoveAll(c => c.done);
            }
            foreach (var b in All<MonoBehaviour>(false).ToList()) if (b && b.isActiveAndEnabled) Call(b, "LateUpdate");
            // IMGUI: one repaint a frame, what it draws kept in GUI.Drawn.
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
            foreach (var b in All<MonoBehaviour>(false).ToList()) if (b && b.isActiveAndEnabled) Call(b, "OnGUI");
            Application.BeforeRender();
            Input.EndFrame();
        }

        // Forgets every object, so a test starts from an empty scene.
        public static void Reset()
        {
            foreach (var g in Objects.ToList()) g.Kill();
            Objects.Clear();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
        }
        // Lets time pass with no frame drawn, as a stalled game would.
        public static void Pass(float seconds) { unscaledTime += seconds; time += seconds * timeScale; }
    }

    public static class Debug
    {
        public static void Log(object o) => Console.WriteLine(o);
        public static void LogWarning(object o) => Console.WriteLine("[Warning] " + o);
        public static void LogError(object o) => Console.WriteLine("[Error] " + o);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        // What a player's keyboard and mouse do, for the host to call.
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) { if (held.Remove(k)) up.Add(k); }
        internal static void EndFrame() { down.Clear(); up.Clear(); InputSystem.Mouse.EndFrame(); }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values in this stub, whereas Unity reports the size of the actual window or
        /// display.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Application
    {
        public static bool isFocused = true;
        public static string version = "1.0";
        public static event Action onBeforeRender;
        public static readonly List<string> Opened = new List<string>();
        /// <summary>
        /// Only records and prints the address, whereas Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) { Opened.Add(url); Console.WriteLine("[open url] " + url); }
        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }

    // Kept in memory for the run, as the registry or plist of a real player.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public static string GetString(string key, string fallback = "") => values.TryGetValue(key, out var v) ? v : fallback;
        public static void SetString(string key, string value) => values[key] = value;
        public static void Save() { }
    }

    // Assets live outside the scene, and FindObjectsOfTypeAll still finds them.
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> Loaded = new List<ScriptableObject>();
        public ScriptableObject() { Loaded.Add(this); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.All<T>(true).Concat(ScriptableObject.Loaded.OfType<T>()).ToArray();
        /// <summary>
        /// Always null in this stub, whereas Unity loads the asset at that path from a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => Math.Abs(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float l) => Clamp(t - (float)Math.Floor(t / l) * l, 0f, l);
        public static float DeltaAngle(float a, float b)
        {
            float d = Repeat(b - a, 360f);
            return d > 180f ? d - 360f : d;
        }
    }

    public static class Random
    {
        static readonly System.Random r = new System.Random();
        public static int Range(int a, int b) => r.Next(a, b);
        public static float Range(float a, float b) => a + (float)r.NextDouble() * (b - a);
    }
}
