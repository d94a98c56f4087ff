using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatTournaments
{
    internal static class Blur
    {
        /// <summary>
        /// The menu camera draws canvases on this layer and nothing else.
        /// </summary>
        public const int MenuLayer = 31;

        public static RenderTexture Result;

        static Glass     glass;
        static Material  mat;      // the blur passes, one pass at a time
        static Material  over;     // over the menu's own picture

        // A camera of our own, far away from the scene, that draws the menu layer only.
        public static Camera MenuCamera()
        {
            if (glass == null)
            {
                var go = new GameObject("DT_MenuCamera");
                Object.DontDestroyOnLoad(go);
                // Placed far from the scene; the culling mask below already limits it to the menu
                // layer.
                go.transform.position = new Vector3(0, -6200, 0);

                var c = go.AddComponent<Camera>();
                // Disabled so it only draws when Glass calls Render, after the screen copy each
                // frame.
                c.enabled            = false;
                c.clearFlags         = CameraClearFlags.SolidColor;
                c.backgroundColor    = new Color(0, 0, 0, 0);   // the page's background is replaced, not added to
                c.cullingMask        = 1 << MenuLayer;          // them only, so nothing of the room shows in
                c.orthographic       = true;
                c.nearClipPlane      = 0.01f;
                c.farClipPlane       = 20f;
                c.useOcclusionCulling = false;
                c.allowHDR           = false;
                c.allowMSAA          = false;
                glass = go.AddComponent<Glass>();
                glass.Cam = c;
            }
            return glass.Cam;
        }

        public static void Add(Canvas c)
        {
            MenuCamera();
            // Duplicates are ignored. The loop is started even when the canvas is null.
            if (c != null && !glass.Menus.Contains(c)) glass.Menus.Add(c);
            glass.Run();   // and down again once the last one goes
        }

        static Material Over()
        {
            if (over == null)
            {
                over = new Material(Shader.Find("UI/Default")) { hideFlags = HideFlags.HideAndDontSave };
            }
            return over;
        }

        // Same shader, alpha written and nothing else.
        public static Material AlphaOnly()
        {
            if (alphaOnly == null)
            {
                alphaOnly = new Material(Shader.Find("UI/Default")) { hideFlags = HideFlags.HideAndDontSave };
                // A colour mask of 1 is the alpha bit alone (red 8, green 4, blue 2, alpha 1).
                if (alphaOnly.HasProperty("_ColorMask")) alphaOnly.SetFloat("_ColorMask", 1.0f);
            }
            return alphaOnly;
        }

        // Gives a panel the frosted glass behind it, and nothing else about the
        // page at all - its own texts, buttons and every DOTween on it are the page's.
        public static void Behind(Image panel)
        {
            if (panel == null) return;

            // Next door and before it, so it's the panel's background and not a
            // cover in front of its own texts.
            var node = UI.Node("blur", panel.transform.parent);
            // Taking the panel's index pushes the panel one later, so the blur draws first and
            // sits under it.
            node.SetSiblingIndex(panel.transform.GetSiblingIndex());

            // The panel's own shape, as a mask for the picture.
            var mask = node.gameObject.AddComponent<Image>();
            mask.sprite     = panel.sprite;
            mask.type       = Image.Type.Sliced;
            mask.color      = Color.white;
            mask.raycastTarget = false;
            var m = node.gameObject.AddComponent<Mask>();
            // The shape clips the picture but isn't drawn itself.
            m.showMaskGraphic = false;

            var raw = UI.Node("picture", node).gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            UI.Fill(raw.rectTransform, 0);

            var f = node.gameObject.AddComponent<Follower>();
            f.Panel = panel;
            f.Pic   = raw;
        }

        // One of the screen copies, following the panel. Kept off the panel's own
        // object so the game's layout and animation code never meets it.
        class Follower : MonoBehaviour
        {
            public Image Panel;
            public RawImage Pic;
            readonly Vector3[] corners = new Vector3[4];

            void LateUpdate()
            {
                // Removes itself along with its panel, so orphaned copies don't pile up.
                if (Panel == null) { Destroy(gameObject); return; }

                bool on = Panel.isActiveAndEnabled && Result != null;
                if (Pic.enabled != on) Pic.enabled = on;
                if (!on) return;

                var me = (RectTransform)transform;
                var pr = Panel.rectTransform;

                if (me.anchorMin != pr.anchorMin) me.anchorMin = pr.anchorMin;
                if (me.anchorMax != pr.anchorMax) me.anchorMax = pr.anchorMax;
                if (me.pivot     != pr.pivot)     me.pivot     = pr.pivot;
                if (me.anchoredPosition != pr.anchoredPosition) me.anchoredPosition = pr.anchoredPosition;
                if (me.sizeDelta        != pr.sizeDelta)        me.sizeDelta        = pr.sizeDelta;

                // The copy each time, since the result can be replaced at a new size.
                if (Pic.texture != Result) Pic.texture = Result;

                // Filled rather than fitted, so it's cropped to the panel's shape
                // instead of stretched behind the corners.
                me.GetWorldCorners(corners);
                Camera c = glass != null ? glass.Cam : null;
                // Corner 0 is bottom-left and corner 2 is top-right. For example, a panel spanning
                // x 480..1440 on a 1920-wide screen gets u 0.25 and width 0.5.
                Vector2 lo = RectTransformUtility.WorldToScreenPoint(c, corners[0]);
                Vector2 hi = RectTransformUtility.WorldToScreenPoint(c, corners[2]);
                // Kept at least 1 so a zero-sized screen can't divide by zero.
                float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
                var uv = new Rect(lo.x / sw, lo.y / sh, (hi.x - lo.x) / sw, (hi.y - lo.y) / sh);
                if (Pic.uvRect != uv) Pic.uvRect = uv;
            }
        }

        /// <summary>
        /// Offsets in texels; index 0 is the middle tap.
        /// </summary>
        static readonly float[] TapAt    = { 0f, 1.3846f, -1.3846f, 3.2308f, -3.2308f };
        /// <summary>
        /// The weights add up to 1: 0.227 + 2×0.3162 + 2×0.0703.
        /// </summary>
        static readonly float[] TapAlpha = MakeAlphas(new[] { 0.227f, 0.3162f, 0.3162f, 0.0703f, 0.0703f });

        // Alphas that make blending the taps one after another add up to the weights.
        static float[] MakeAlphas(float[] w)
        {
            var a = new float[w.Length];
            float sum = 0;
            // Each alpha is the weight over the running sum: 1, 0.582, 0.368, 0.0756, 0.0703.
            // Blending each tap over the earlier ones keeps them all in proportion. The middle
            // tap's 1 is the plain copy made in Pass.
            for (int i = 0; i < w.Length; i++) { sum += w[i]; a[i] = w[i] / sum; }
            return a;
        }

        static Material alphaOnly;

        static bool Ready()
        {
            if (mat != null) return true;
            var sh = Shader.Find("UI/Default");
            if (sh == null) return false;
            mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            // 14 is red | green | blue, so the passes leave the alpha from the copy as it was.
            if (mat.HasProperty("_ColorMask")) mat.SetFloat("_ColorMask", 14); // RGB, not alpha
            return true;
        }

        // One blur pass in one direction, into a target of the same size.
        static void Pass(RenderTexture src, RenderTexture dst, bool across)
        {
            // A straight copy first, which is all the pass is if the material can't be made.
            Graphics.Blit(src, dst);
            if (!Ready()) return;

            RenderTexture was = RenderTexture.active;
            RenderTexture.active = dst;
            mat.mainTexture = src;
            GL.PushMatrix();
            GL.LoadOrtho();
            mat.SetPass(0);
            // One texel in UV units, so TapAt is counted in texels.
            float u = 1f / src.width, v = 1f / src.height;
            GL.Begin(GL.QUADS);
            // Starts at 1 because the Blit above already drew the middle tap at full strength.
            for (int i = 1; i < TapAt.Length; i++)   // the middle is copied down already
            {
                float du = across ? TapAt[i] * u : 0, dv = across ? 0 : TapAt[i] * v;
                GL.Color(new Color(1, 1, 1, TapAlpha[i]));
                GL.TexCoord2(du, dv);      GL.Vertex3(0, 0, 0);
                GL.TexCoord2(du, 1 + dv);  GL.Vertex3(0, 1, 0);
                GL.TexCoord2(1 + du, 1+dv);GL.Vertex3(1, 1, 0);
                GL.TexCoord2(1 + du, dv);  GL.Vertex3(1, 0, 0);
            }
            GL.End();
            GL.PopMatrix();
            // Restored so that later rendering doesn't land in dst.
            RenderTexture.active = was;
        }

        // A quarter of the screen each way for the result.
        static void Process(Texture src, bool flip)
        {
            // Never below 8. For example, 1920×1080 gives 480×270, with steps of 960×540, 240×135
            // and 120×67.
            int w = Mathf.Max(8, src.width / 4), h = Mathf.Max(8, src.height / 4);
            if (Result == null || Result.width != w || Result.height != h)
            {
                if (Result != null)
                {
                    Result.Release();
                    // Safe to replace, since each Follower re-reads Result every frame.
                    Object.Destroy(Result);
                }
                Result = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "DT_Blur" };
                Object.DontDestroyOnLoad(Result);
            }

            // Down in steps and back up, then ten passes at the result's size.
            var a = RenderTexture.GetTemporary(Mathf.Max(8, src.width / 2), Mathf.Max(8, src.height / 2), 0, RenderTextureFormat.ARGB32);
            var b = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var c = RenderTexture.GetTemporary(Mathf.Max(8, w / 2), Mathf.Max(8, h / 2), 0, RenderTextureFormat.ARGB32);
            var d = RenderTexture.GetTemporary(Mathf.Max(8, w / 4), Mathf.Max(8, h / 4), 0, RenderTextureFormat.ARGB32);
            FilterMode was = src.filterMode;
            src.filterMode = a.filterMode = c.filterMode = d.filterMode = b.filterMode = FilterMode.Bilinear;   // a real downsample from here, not a magnification
            b.wrapMode = TextureWrapMode.Clamp;
            if (flip)
                // Normalises the result to upright rows, however the platform's
                // UV convention reads out.
                Graphics.Blit(src, a, new Vector2(1, -1), new Vector2(0, 1));
            else
                Graphics.Blit(src, a);
            Graphics.Blit(a, Result);
            Graphics.Blit(Result, c);
            Graphics.Blit(c, d);
            Graphics.Blit(d, c);
            Graphics.Blit(c, Result);
            src.filterMode = was;

            // b is the same size as Result, so the passes swap back and forth without resampling,
            // and every round ends in Result.
            for (int i = 0; i < 5; i++)   // ten in all
            {
                Pass(Result, b, true);
                Pass(b, Result, false);
            }

            // Handed back every frame; GetTemporary pools them, so the next frame can reuse them.
            RenderTexture.ReleaseTemporary(a);
            RenderTexture.ReleaseTemporary(b);
            RenderTexture.ReleaseTemporary(c);
            RenderTexture.ReleaseTemporary(d);
        }

        // At the end of each frame while a page is up: copies the screen and blurs
        // it, then draws the menu layer with our own camera over the screen.
        class Glass : MonoBehaviour
        {
            public Camera Cam;
            RenderTexture grab, menu;
            readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            public readonly List<Canvas> Menus = new List<Canvas>();

            bool running;

            bool AnyUp()
            {
                // Destroyed in scene or mode changes without OnDestroy: drop them.
                bool any = false;
                // Walks backwards so RemoveAt doesn't skip the next entry.
                for (int i = Menus.Count - 1; i >= 0; i--)
                {
                    if (Menus[i] == null) { Menus.RemoveAt(i); continue; }
                    if (Menus[i].isActiveAndEnabled) any = true;
                }
                return any;
            }

            // Starts itself whenever a page first comes up, rather than waiting for
            // someone to remember Add() - the running stops again on its own once the
            // last page is gone.
            public void Run() { if (!running) StartCoroutine(Loop()); }

            void Update()
            {
                if (!running && AnyUp()) Run();
            }

            IEnumerator Loop()
            {
                // StartCoroutine runs up to the first yield at once, so a second Run in the same
                // frame sees running already set.
                running = true;
                // The menu comes up on the frame after activation.
                yield return null;

                // Keeps going through 120 frames without a page up before stopping.
                int idle = 0;
                // About two seconds at 60 fps before the loop ends and Update has to restart it.
                while (idle < 120)
                {
                    // Waits for the end of the frame, so the capture holds the finished frame.
                    yield return endOfFrame;
                    if (!AnyUp()) { idle++; continue; }
                    idle = 0;
                    try
                    {
                        int w = Screen.width, h = Screen.height;
                        if (grab == null || grab.width != w || grab.height != h)
                        {
                            if (grab != null) { grab.Release(); Destroy(grab); }
                            grab = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "DT_ScreenCopy" };
                            DontDestroyOnLoad(grab);
                        }
                        ScreenCapture.CaptureScreenshotIntoRenderTexture(grab);
                        Process(grab, SystemInfo.graphicsUVStartsAtTop);

                        // The page's own motion and colour, full strength.
                        if (menu == null || menu.width != w || menu.height != h)
                        {
                            if (menu != null)
                            {
                                // Detached before the release, so the camera never targets a
                                // destroyed texture.
                                Cam.targetTexture = null;   // own the camera for a moment
                                menu.Release();
                                Destroy(menu);
                            }
                            menu = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "DT_MenuPicture" };
                            DontDestroyOnLoad(menu);
                        }
                        // Set here rather than once at creation, in case something
                        // else has changed the camera's target.
                        if (Cam.targetTexture != menu) Cam.targetTexture = menu;
                        Cam.Render();
                        // A Blit to null draws onto the screen through the UI material's alpha
                        // blending.
                        Graphics.Blit(menu, null, Over());
                    }
                    catch (System.Exception e)
                    {
                        TournamentPlugin.Log.LogWarning("Menu blur: " + e.Message);
                    }
                }
                running = false;
            }
        }
    }
}
