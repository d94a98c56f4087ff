using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments;

// MENU STYLING, ONE HOME. The palette, glass, corners and every basic element (Window,
// Panel, Edge, Accent, Btn, Seal), shared by the main menu and the tournament pages.
// Window and Seal apply the background blur (Blur class).

internal static class UI
{
    // Color is set once at startup from the game's own menu setting (Straftat/BepInEx/config/brarafen.straftat.strafth.cfg),
    // the same one ModMenu and StraftatStats read. Anything unreadable falls back to the mint
    // defaults, below.
    private const string StrafthConfig = "brarafen.straftat.strafth.cfg";
    internal static readonly Color MintTxt = new Color32(181, 247, 183, 255); // default accent
    internal static readonly Color MintBg = new Color32(21, 22, 16, 255); // default background
    internal static readonly Color MintGlass = new Color32(12, 13, 9, 255);
    internal static Color Txt = MintTxt; // accent; outlines, the glass, every text
    internal static Color Bg = MintBg; // the page color: panel caps, the captions behind text, text on filled buttons
    // the color of `Window`'s glass when the background is not mint: darker than the background,
    // so a window is darker than the page
    internal static Color GlassColor = MintGlass;

    internal static void LoadColors()
    {
        // These defaults are the hex forms of MintTxt and MintBg. A missing file, missing keys or
        // a read failure all end on the mint palette.
        string txt = "B5F7B7", bg = "151610";
        try
        {
            string path = Path.Combine(Paths.ConfigPath, StrafthConfig);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0 || line.TrimStart().StartsWith("#"))
                        continue;
                    string key = line.Substring(0, eq).Trim();
                    // Values are accepted with or without a leading '#'. Only six hex digits
                    // count, so a value that carries alpha is skipped. If a key repeats, the last
                    // valid line wins.
                    string val = line.Substring(eq + 1).Trim().TrimStart('#');
                    if (val.Length != 6)
                        continue;
                    if (key == "Menu color") txt = val;
                    else if (key == "Menu background") bg = val;
                }
            }
        }
        catch (Exception e) { TournamentPlugin.WarnOnce("UI.LoadColors", e); }
        if (!ColorUtility.TryParseHtmlString("#" + txt, out Color t)) t = MintTxt;
        if (!ColorUtility.TryParseHtmlString("#" + bg, out Color c)) c = MintBg;
        // Alpha is always forced opaque, whatever was parsed.
        t.a = c.a = 1;
        Txt = t; Bg = c;
        // A summed channel difference under 0.01 counts as the default background. Any other
        // background is darkened to 60%, so a background of (0.5, 0.5, 0.5) gives glass of (0.3,
        // 0.3, 0.3).
        GlassColor = (Mathf.Abs(c.r - MintBg.r) + Mathf.Abs(c.g - MintBg.g) + Mathf.Abs(c.b - MintBg.b)) < 0.01f
            ? MintGlass
            : new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 1f);
    }
    // The text color on a filled control: the background when it contrasts enough with the
    // accent, otherwise white or black, whichever stands out against the accent
    internal static Color OnFill
    {
        get
        {
            // With the mint palette, the greys are about 0.86 and 0.08, so the background is used.
            // A light background on a light accent falls to black or white instead.
            if (Mathf.Abs(Txt.grayscale - Bg.grayscale) >= 0.35f)
                return Bg;
            return Txt.grayscale < 0.5f ? Color.white : Color.black;
        }
    }
    // the two mixed: k = 0 is the page color, 1 is the accent: an outline at half strength is Mix(0.5f)
    internal static Color Mix(float k) => Color.Lerp(Bg, Txt, k);
    internal static Color A(Color c, float a) { c.a = a; return c; }
    internal static Color Tint(float k) => A(Txt, k); // an accent wash (the rows' wash, the accent outlines)
    // the alpha the `Window` stamps the picked color's alpha over
    internal const float GlassAlpha = 0.66f;
    // the faint backdrop most panels sit on
    internal static Color Dim => Mix(GlassAlpha);
    internal const float SmallText = 18f;
    internal const float SmallSpacing = 5f;
    public static Camera CamOf(Component c)
    {
        var canvas = c ? c.GetComponentInParent<Canvas>() : null;
        if (!canvas) return null;
        // A nested canvas draws in its root's render mode, so the camera is taken from the root.
        canvas = canvas.rootCanvas;
        // Overlay canvases have no camera, and Unity's screen-point helpers expect null for them.
        return canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    }

    internal static TMP_FontAsset Font;        // the menu font, picked among the loaded font assets
    internal static TMP_FontAsset HudFont;     // the minimalist HUD font (found in the pause menu)
    internal static FontStyles Style = FontStyles.Italic | FontStyles.Bold;

    // Main menu copy goes through here: the main font's labels keep no extra letter spacing
    internal static void MainFont(TextMeshProUGUI t)
    {
        t.characterSpacing = 0f;
    }

    // The font's material with outline, underlay and glow switched off, made once per font
    private static readonly Dictionary<TMP_FontAsset, Material> cleanMats = new();
    private static Material CleanMaterial(TMP_FontAsset font)
    {
        if (!font || !font.material) return null;
        // The Unity null check catches a destroyed material. A failed or destroyed entry is built
        // again on the next call.
        if (cleanMats.TryGetValue(font, out Material m) && m) return m;
        try
        {
            m = new Material(font.material);
            m.name = font.material.name + " (tournament clean)";
            foreach (string kw in new[] { "OUTLINE_ON", "UNDERLAY_ON", "UNDERLAY_INNER", "GLOW_ON" })
                m.DisableKeyword(kw);
            foreach (string prop in new[] { "_OutlineWidth", "_OutlineSoftness", "_FaceDilate",
                "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness",
                "_GlowPower", "_GlowOuter", "_GlowInner", "_GlowOffset" })
                if (m.HasProperty(prop)) m.SetFloat(prop, 0);
            if (m.HasProperty("_UnderlayColor")) m.SetColor("_UnderlayColor", new Color(0, 0, 0, 0));
            if (m.HasProperty("_OutlineColor")) m.SetColor("_OutlineColor", new Color(0, 0, 0, 0));
            if (m.HasProperty("_Sharpness")) m.SetFloat("_Sharpness", 0.35f); // soften the SDF edges instead
            // The property IDs must exist before the ratios are recomputed. The ratios set the
            // text padding, so they have to follow the zeroed outline, underlay and glow.
            ShaderUtilities.GetShaderPropertyIDs();
            ShaderUtilities.UpdateShaderRatios(m);
            // The material is cached in a static dictionary and shared by labels in every scene,
            // so it must survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(m);
        }
        catch { m = null; } // fall back to the stock material
        cleanMats[font] = m;
        return m;
    }
    internal static Sprite Round;       // the window corners
    internal static Sprite RoundSmall;  // buttons and small panels
    internal static Sprite RoundRing;       // the window corners as an outline ring: an edge is never a line across a corner
    internal static Sprite RoundSmallRing;  // the small panels as an outline ring, for Edge

    // Cached once and shared, so a page never re-makes the corners
    internal static void Prepare()
    {
        // The colours are read again on every call. Sprites and fonts are built only once.
        LoadColors();
        if (!Round) Round = RoundSprite(10);
        if (!RoundSmall) RoundSmall = RoundSprite(5);
        if (!RoundRing) RoundRing = RoundSprite(10, 1.5f);
        if (!RoundSmallRing) RoundSmallRing = RoundSprite(5, 1.25f);
        FindFonts();
    }

    // The four corners stretch by their own ratios, so no two are quite alike; the rest of the
    // edge is a flat 45-degree chamfer, and the border is resolved inside those same shapes.
    static readonly float[] CornerW = { 1.14f, 0.86f, 1.21f, 0.93f }; // top left, top right, bottom right, bottom left: how much wider
    static readonly float[] CornerH = { 0.93f, 1.14f, 0.86f, 1.07f }; // top left, top right, bottom right, bottom left: how much taller

    // A font without a glyph for ∞ borrows one from another loaded font, or its labels
    // would render it as a missing-glyph square.
    private static void AddFallbackFor(TMP_FontAsset font, char c, TMP_FontAsset[] all)
    {
        try
        {
            // The search includes existing fallbacks, so a font that already reaches the glyph
            // gets nothing added.
            if (font.HasCharacter(c, true)) return;
            foreach (var src in all)
            {
                // The source is checked without its own fallbacks, so only a font that holds the
                // glyph itself is added.
                if (!src || src == font || !src.HasCharacter(c, searchFallbacks: false))
                    continue;
                font.fallbackFontAssetTable ??= new List<TMP_FontAsset>();
                font.fallbackFontAssetTable.Add(src);
                return;
            }
        } catch (Exception e) { TournamentPlugin.WarnOnce("UI.AddFallbackFor", e); }
    }

    private static void FindFonts()
    {
        // Prepare can run again after the pause menu exists. Each font is looked up only while it
        // is still missing.
        if (Font && HudFont) return;
        TMP_FontAsset[] all;
        try { all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); }
        catch { all = Array.Empty<TMP_FontAsset>(); }
        if (!Font)
        {
            // Prefer GothicBI outright; otherwise a Gothic or Century font, ranked higher
            // when its name says it is bold and italic, then bold or italic.
            int best = 0;
            foreach (var f in all)
            {
                if (!f) continue;
                string n = f.name.ToLowerInvariant();
                int r = 0;
                // "gothicbi" also contains "gothic", so the check below raises it from 2 to 5.
                if (n.Contains("gothic") || n.Contains("century")) r = 2;
                if (n.Contains("gothicbi")) r = 5;                       // the game's own answer
                else if (r > 0 && n.Contains("bold") && n.Contains("italic")) r = 4; // a real style carries both itself
                else if (r > 0 && (n.Contains("bold") || n.Contains("italic"))) r = 3; // styled, but one kind only
                // A strict comparison means the first font found keeps its place among equal
                // ranks. A font ranked 0 is never picked.
                if (r > best) { best = r; Font = f; }
            }
            if (Font)
            {
                // What the font itself lacks, the code supplies: italic and bold are set only
                // where the font's name does not already carry them
                string n = Font.name.ToLowerInvariant();
                // The style is reset first, so a second pick never keeps flags from the earlier
                // font.
                Style = FontStyles.Normal;
                if (!n.Contains("gothicbi"))
                {
                    if (!n.Contains("italic")) Style |= FontStyles.Italic;
                    if (!n.Contains("bold")) Style |= FontStyles.Bold;
                }
                TournamentPlugin.Log.LogInfo("Menu font: " + Font.name);
                AddFallbackFor(Font, '∞', all);
            }
        }
        if (!HudFont)
        {
            try
            {
                if (PauseManager.Instance != null && PauseManager.Instance.minimalistUi != null)
                {
                    var t = PauseManager.Instance.minimalistUi.GetComponentInChildren<TMP_Text>(true);
                    if (t != null) HudFont = t.font;
                }
            } catch (Exception e) { TournamentPlugin.WarnOnce("UI.FindFonts", e); }
        }
        if (!Font)
        {
            try
            {
                var t = PauseManager.Instance != null ? PauseManager.Instance.GetComponentInChildren<TMP_Text>(true) : null;
                if (t != null) Font = t.font;
            } catch (Exception e) { TournamentPlugin.WarnOnce("UI.FindFonts", e); }
        }
        // This is the last resort when no font was found by name or in the pause menu.
        if (!Font) Font = TMP_Settings.defaultFontAsset;
    }

    // `ring` 0 is a filled shape; above 0 the same shape still stretches and chamfers the same
    // way, but only a ring of that width survives the cut: an outline the shape keeps for free
    static Sprite RoundSprite(int r, float ring = 0)
    {
        float wl = r * CornerW[0], wr = r * CornerW[1], wrr = r * CornerW[2], wll = r * CornerW[3];
        float ht = r * CornerH[0], hb = r * CornerH[1], hbr = r * CornerH[2], htr = r * CornerH[3];
        // These borders cover the widest corner on each side. For r = 10: L = ceil(max(11.4, 9.3))
        // = 12, R = 13, T = 12, B = 11.
        int L = Mathf.CeilToInt(Mathf.Max(wl, wll)), R = Mathf.CeilToInt(Mathf.Max(wr, wrr));
        int T = Mathf.CeilToInt(Mathf.Max(ht, hb)), B = Mathf.CeilToInt(Mathf.Max(htr, hbr));
        // The 4 px left over between the borders is the only part a sliced image stretches. For r
        // = 10 the texture is 29 by 27.
        int w = L + R + 4, h = T + B + 4;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float cx = x + 0.5f, cy = y + 0.5f, inside;
                if (cx < wl && cy > h - ht) inside = InEllipse(cx - wl, cy - (h - ht), wl, ht);
                else if (cx > w - wr && cy > h - hb) inside = InEllipse(cx - (w - wr), cy - (h - hb), wr, hb);
                else if (cx > w - wrr && cy < hbr) inside = InEllipse(cx - (w - wrr), cy - hbr, wrr, hbr);
                else if (cx < wll && cy < htr) inside = InEllipse(cx - wll, cy - htr, wll, htr);
                else inside = Mathf.Min(Mathf.Min(cx, w - cx), Mathf.Min(cy, h - cy)); // flat 45-degree chamfer
                // This gives a one-pixel soft edge. A pixel centre on the edge gets alpha 0.5, one
                // pixel inside gets 1, and one pixel outside gets 0.
                float a = Mathf.Clamp01(inside + 0.5f);
                // A second fade from the inner side keeps only a band about `ring` pixels wide.
                // For ring 1.5, a pixel 1.5 px in still gets half alpha, and one 2 px in gets
                // none.
                if (ring > 0) a *= Mathf.Clamp01(ring - inside + 0.5f); // the cut back from the edge too
                px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        tex.SetPixels32(px);
        tex.Apply();
        UnityEngine.Object.DontDestroyOnLoad(tex);
        // The border is given in the order left, bottom, right, top. With Image.Type.Sliced, the
        // uneven corners keep their pixel size at any panel size.
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(L, B, R, T));
        UnityEngine.Object.DontDestroyOnLoad(s);
        return s;
    }

    static float InEllipse(float dx, float dy, float rx, float ry)
    {
        float nx = dx / rx, ny = dy / ry;
        float l = Mathf.Sqrt(nx * nx + ny * ny);
        // At the ellipse's centre the gradient is undefined. The exact distance from the centre to
        // the edge is the smaller radius, so that is returned.
        if (l < 0.0001f) return Mathf.Min(rx, ry);
        // This estimates the pixel distance to the ellipse's edge: the gap in normalized length
        // divided by how fast that length grows per pixel. It is positive inside the ellipse and
        // negative outside.
        float g = Mathf.Sqrt(nx * nx / (rx * rx) + ny * ny / (ry * ry)) / l; // px of travel per unit of the normalized space
        return (1f - l) / g;
    }

    internal static RectTransform Node(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        if (parent != null) go.layer = parent.gameObject.layer;
        return (RectTransform)go.transform;
    }

    internal static RectTransform At(Transform t, float x, float y, float w, float h) => At((RectTransform)t, x, y, w, h);

    internal static RectTransform At(RectTransform rt, float x, float y, float w, float h)
    {
        // The anchor and pivot are top-left, so y is measured downward and stored negated.
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    internal static RectTransform Fill(RectTransform rt, float pad = 0)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
        return rt;
    }

    internal static Image Panel(Transform parent, Color c, Sprite s = null)
    {
        var img = Node("panel", parent).gameObject.AddComponent<Image>();
        img.color = c; img.raycastTarget = false;
        if (s != null) { img.sprite = s; img.type = Image.Type.Sliced; }
        return img;
    }

    // mint on transparent, no backing behind it
    // bigger labels never scale their metrics, only their glyphs, until TMP's per-label
    // extraPadding is switched off (TMP_Settings-wide it would alter every text in the game)
    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color c,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, TMP_FontAsset font = null)
    {
        var t = Node("text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font; else if (Font != null) t.font = Font;
        var mat = CleanMaterial(t.font);
        if (mat != null) t.fontSharedMaterial = mat; // outline and glow off, once per font
        t.extraPadding = false;
        if (size <= SmallText)
            t.characterSpacing = SmallSpacing; // small text spreads a touch so it reads through the dimmed screen
        // a font handed in is used as it is; the menu font gets the style the code supplies
        t.fontStyle = font != null ? FontStyles.Normal : Style;
        t.text = text;
        t.fontSize = size;
        t.color = c;
        t.alignment = align;
        t.enableWordWrapping = true;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        return t;
    }

    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color c,
        TextAlignmentOptions align, bool wrap)
    {
        var t = Label(parent, text, size, c, align);
        t.enableWordWrapping = wrap;
        return t;
    }

    internal static Image Window(Transform parent)
    {
        // The glass is THE one color, its alpha lowered wherever the glass is light: an
        // over-light glass hides the blur behind it and leaves whatever is behind it
        // unreadable. Dark glass is left alone: the glass is most of the look there.
        float alpha = GlassAlpha * Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(GlassColor.grayscale * 1.6f));
        var w = Panel(parent, A(GlassColor, alpha), Round);
        w.raycastTarget = true; // nothing behind a window is clickable
        Edge(w, Tint(0.2f), false);
        Blur.Behind(w);
        return w;
    }

    // the window's shape, drawn with the blur's alpha-only material: a mask, never painted
    internal static void Seal(Image window)
    {
        if (window == null) return;
        var p = Panel(window.transform, Color.white, Round);
        p.material = Blur.AlphaOnly(); // mask only, never painted: see Blur.AlphaOnly
        Fill(p.rectTransform);
    }

    // an outline for a round image: a second image of the round-cut ring,
    // stretched to the host instead of pasted over it
    internal static Image Edge(Image host, Color c, bool small = true)
    {
        var e = Panel(host.transform, c, small ? RoundSmallRing : RoundRing);
        // The ring is sliced, so its width stays fixed while it stretches over any host size.
        Fill(e.rectTransform);
        return e;
    }

    // an accent, not a callout: a wash of the picked color over the background
    internal static Image Accent(Transform parent)
    {
        var img = Panel(parent, Tint(0.15f), RoundSmall);
        Edge(img, Tint(0.5f), true);
        return img;
    }

    // centers a button's label over its whole width, with no inset
    internal static void Center(Button b)
    {
        var t = b.GetComponentInChildren<TextMeshProUGUI>();
        if (t == null) return;
        t.alignment = TextAlignmentOptions.Center;
        t.margin = Vector4.zero;
    }

    // a button: Default puts the color at 0.14 behind it, filled it IS the color and its text
    // wears OnFill
    internal static Button Btn(Transform parent, string text, float size, UnityAction onClick, bool filled = false)
    {
        var img = Panel(parent, filled ? Txt : Tint(0.14f), RoundSmall);
        img.raycastTarget = true;
        var btn = img.gameObject.AddComponent<Button>();
        var cb = btn.colors;
        if (filled)
        {
            cb.normalColor = new Color(1, 1, 1, 0.85f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(1, 1, 1, 0.65f);
        }
        else
        {
            // The block multiplies the image colour. At alpha 0 a flat button shows no wash until
            // it is hovered, and highlighted white brings back the full 0.14 tint.
            cb.normalColor = new Color(1, 1, 1, 0f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(1, 1, 1, 0.6f);
        }
        // Selected matches normal, so a clicked button does not stay lit after the pointer leaves.
        cb.selectedColor = cb.normalColor; cb.fadeDuration = 0.06f;
        // With no navigation, keys and pads never move a selection across the menu.
        btn.navigation = new Navigation { mode = Navigation.Mode.None };
        btn.targetGraphic = img;
        SetColors(btn, cb);
        if (onClick != null) btn.onClick.AddListener(onClick);
        // The game's own menu sounds on every button
        img.gameObject.AddComponent<MenuSound>();
        if (text != null)
        {
            var t = Label(img.transform, text, size, filled ? OnFill : Txt,
                filled ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft);
            MainFont(t); Fill(t.rectTransform);
            // Filled buttons are centered over their whole width by TMP itself; flat buttons
            // start the label after their inset
            t.margin = filled ? Vector4.zero : new Vector4(16, 0, 16, 0);
        }
        return btn;
    }

    internal static Button BtnAt(Transform parent, string text, float size, UnityAction onClick,
        float x, float y, float w, float h, bool filled = false)
    {
        var b = Btn(parent, text, size, onClick, filled);
        At(b.transform, x, y, w, h);
        return b;
    }

    internal static void SetColors(Selectable sel, ColorBlock cb)
    {
        sel.colors = cb;
        // This applies the normal tint at once. Otherwise a new button would show its full image
        // colour until the first fade.
        if (sel.targetGraphic != null) sel.targetGraphic.CrossFadeColor(cb.normalColor, 0f, true, true);
    }

    internal static Canvas MakeCanvas(string name, int order)
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        // Nodes copy their parent's layer, so everything built under this canvas shares layer 31.
        go.layer = Blur.MenuLayer;
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceCamera;
        c.worldCamera = Blur.MenuCamera(); // only one camera draws UI: the menu stacks would otherwise render it twice
        c.planeDistance = 10f;
        c.sortingOrder = order;
        var s = go.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920, 1080);
        // Only height drives the scale. At 2560 by 1440 the UI is 1.33 times its 1080p size,
        // whatever the width.
        s.matchWidthOrHeight = 1f;
        go.AddComponent<TopRaycaster>();
        Blur.Add(c);
        return c;
    }

    // UI clicks are only delivered to things with an EventSystem + input module, and the
    // main menu has none of its own
    // an EventSystem already anywhere in the scene delivers the clicks, so none is added then
    internal static void EnsureEventSystem()
    {
        // An existing EventSystem counts even when it is not current, which avoids a second one
        // competing for input.
        if (EventSystem.current != null || UnityEngine.Object.FindObjectOfType<EventSystem>() != null) return;
        var go = new GameObject("DT_EventSystem");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<EventSystem>();
        go.AddComponent<StandaloneInputModule>();
    }
}

// TopRaycaster claims the TOPMOST slot absolutely: sortOrderPriority and renderOrderPriority
// are the highest values a raycaster can report, so a 3D camera behind the menu never sits
// on top of the UI stack and the menu keeps receiving clicks, hovers and keys.
internal sealed class TopRaycaster : GraphicRaycaster
{
    public override int sortOrderPriority => int.MaxValue;
    public override int renderOrderPriority => int.MaxValue;
}

// Hovering a tournaments button plays the game's hover sound like every other button in the
// game does, and pressing it plays the click
internal sealed class MenuSound : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler
{
    float _made;
    void Awake() => _made = Time.unscaledTime; // a button made under the pointer stays quiet at first

    public void OnPointerEnter(PointerEventData e)
    {
        var pm = PauseManager.Instance;
        // No hover sound plays in the first 0.2 s after a button is made, or while the game is
        // unfocused.
        if (pm == null || !Application.isFocused || Time.unscaledTime - _made < 0.2f) return;
        try { pm.PlayMenuClip(pm.genericMenuClip); }
        catch (Exception ex) { TournamentPlugin.WarnOnce("MenuSound.OnPointerEnter", ex); }
    }

    public void OnPointerDown(PointerEventData e)
    {
        var pm = PauseManager.Instance;
        if (pm == null) return;
        try { pm.PlayMenuClip(pm.pressMenuClip); }
        catch (Exception ex) { TournamentPlugin.WarnOnce("MenuSound.OnPointerDown", ex); }
    }
}
