// Stand-in for Unity's renderer (cameras, canvases, materials, textures, GL, Graphics, IMGUI),
// scenes, physics raycasts and the player loop. Nothing is drawn: values are kept, and what
// IMGUI would draw (labels, buttons) is recorded so the host can print it as text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        /// <summary>
        /// Returns any camera found, whatever its tag; Unity returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public bool orthographic, useOcclusionCulling = true, allowHDR = true, allowMSAA = true;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, depth, orthographicSize = 5f;
        public RenderTexture targetTexture;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public void Render() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public Material(Shader s) { shader = s; }
        /// <summary>
        /// Floats set on the source are not copied, unlike Unity, which copies every property.
        /// </summary>
        public Material(Material m) { shader = m.shader; mainTexture = m.mainTexture; color = m.color; }
        /// <summary>
        /// True for any name, whereas Unity checks the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void SetFloat(string n, float v) => floats[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out var v) ? v : 0f;
        public bool SetPass(int pass) => true;
        public void SetColor(string n, Color c) { }
        public void DisableKeyword(string k) { }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "white" });
        Color32[] pixels;
        public Texture2D(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Texture2D(int w, int h, TextureFormat f, bool mips) : this(w, h) { }
        public void SetPixels32(Color32[] p) => pixels = p;
        /// <summary>
        /// Reads four bytes a pixel whatever the format and copies only what fits; Unity throws
        /// when the data is too short.
        /// </summary>
        public void LoadRawTextureData(byte[] d) { for (int i = 0; i < pixels.Length && i * 4 + 3 < d.Length; i++) pixels[i] = new Color32(d[i * 4], d[i * 4 + 1], d[i * 4 + 2], d[i * 4 + 3]); }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Hands back the stored array itself, so edits to it change the texture; Unity returns a
        /// new copy.
        /// </summary>
        public Color32[] GetPixels32() => pixels;
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f = RenderTextureFormat.Default) { width = w; height = h; }
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat f = RenderTextureFormat.Default) => new RenderTexture(w, h, depth, f);
        public static void ReleaseTemporary(RenderTexture t) { }
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector4 border;
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu = 100f, uint extrude = 0, SpriteMeshType mesh = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = t, rect = r, border = border };
    }

    public static class Graphics
    {
        public static void Blit(Texture src, RenderTexture dst) { }
        public static void Blit(Texture src, RenderTexture dst, Material m) { }
        public static void Blit(Texture src, RenderTexture dst, Vector2 scale, Vector2 offset) { }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture t) { }
    }

    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool depth, bool color, Color c) { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] materials = new Material[0];
        /// <summary>
        /// Gives the shared material; Unity's material getter makes and returns a copy for this
        /// renderer.
        /// </summary>
        public Material material { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material sharedMaterial { get => material; set => material = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f, scaleFactor = 1f;
        public int sortingOrder;
        public bool overrideSorting;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class Font : Object { }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
    }
    public class GUIStyleState { public Color textColor; public Texture2D background; }
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public Font font;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Padding, margin, hover, active and richText are not copied, unlike Unity, which copies
        /// the whole style.
        /// </summary>
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; font = o.font;
            normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background };
        }
        /// <summary>
        /// Size is guessed from the character count and font size, not measured from a font as in
        /// Unity: 10 characters at size 12 give 66 by 15.6.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => new Vector2((c.text ?? "").Length * Math.Max(fontSize, 12) * 0.55f, Math.Max(fontSize, 12) * 1.3f);
        public float CalcHeight(GUIContent c, float width) => CalcSize(c).y * Math.Max(1, (int)Math.Ceiling(CalcSize(c).x / Math.Max(1f, width)));
    }
    public static class SystemInfo { public static bool graphicsUVStartsAtTop = true; }

    public class GUIContent
    {
        public string text;
        public GUIContent(string t) { text = t; }
    }
    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
    }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public class Event
    {
        public static Event current;
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public void Use() => type = EventType.Used;
    }

    // Immediate-mode GUI. Labels and buttons drawn during a Repaint are recorded in Drawn; a
    // MouseDown/MouseUp event inside a button's rect makes that button return true.
    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        public static readonly List<string> Drawn = new List<string>();
        static void Draw(string what, Rect r) { if (Event.current?.type == EventType.Repaint) Drawn.Add(what + " at " + r); }
        public static void Label(Rect r, string text) => Draw("label \"" + text + "\"", r);
        public static void Label(Rect r, string text, GUIStyle s) => Label(r, text);
        public static void Label(Rect r, GUIContent c, GUIStyle s) => Label(r, c.text);
        public static void DrawTexture(Rect r, Texture t) => Draw("texture " + t?.name, r);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => DrawTexture(r, t);
        /// <summary>
        /// Returns true on a MouseUp inside the rect alone, with no earlier press needed; Unity's
        /// button needs the press to start on the same button.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle s = null)
        {
            Draw("button \"" + text + "\"", r);
            var e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
        public Transform transform => collider?.transform;
    }
    public class Collider : Component { public bool enabled = true; }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 o, Vector3 d) { origin = o; direction = d; } }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        // No colliders are simulated: a ray meets nothing.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] hits, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] hits, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
}

namespace UnityEngine.SceneManagement
{
    // The scene the host says the game is in; changing it raises activeSceneChanged.
    public static class SceneManager
    {
        static Scene active = new Scene { valid = true, name = "MainMenu" };
        static int handles = 1;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        public static void Load(string name)
        {
            var was = active;
            active = new Scene { valid = true, name = name, handle = ++handles };
            activeSceneChanged?.Invoke(was, active);
        }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }
    // The player loop is one system whose update delegates the stand-in engine calls before Update.
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = new PlayerLoopSystem { subSystemList = new PlayerLoopSystem[0] };
        static PlayerLoop() { Engine.BeforeUpdate += () => Run(current); }
        static void Run(PlayerLoopSystem s)
        {
            s.updateDelegate?.Invoke();
            if (s.subSystemList != null) foreach (var c in s.subSystemList) Run(c);
        }
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem s) => current = s;
    }
}
