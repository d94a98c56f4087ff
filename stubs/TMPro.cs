// Stand-in for TextMesh Pro: text components keep their text and settings; sizes are measured
// from the text's length and font size, since no glyphs are laid out.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public string characters = "";
        public bool HasCharacter(char c, bool searchFallbacks = false, bool tryAddCharacter = false)
            => characters.IndexOf(c) >= 0 || (searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Any(f => f.HasCharacter(c, true)));
    }
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public static class ShaderUtilities
    {
        public static void GetShaderPropertyIDs() { }
        public static void UpdateShaderRatios(Material m) { }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72, characterSpacing, lineSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, enableAutoSizing, richText = true, extraPadding;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public Color32 faceColor;
        public float outlineWidth;

        // Rich-text tags take no room.
        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
        public Vector2 GetPreferredValues(string s)
        {
            var lines = Plain(s).Split('\n');
            // Each character counts as 0.55 of the font size wide and each line as 1.2 high, so
            // "ab\ncde" at size 36 gives 3 × 19.8 = 59.4 by 2 × 43.2 = 86.4.
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Bounds textBounds { get { var s = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(s.x, s.y, 0)); } }
        public void ForceMeshUpdate(bool ignoreActive = false, bool forceTextReparsing = false) { }
        public void SetText(string s) => text = s;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData(string t) { text = t; } }
        public List<OptionData> options = new List<OptionData>();
        int _value;
        // Picking an option tells the listeners; SetValueWithoutNotify doesn't.
        public int value { get => _value; set { if (_value == value) return; _value = value; onValueChanged.Invoke(value); } }
        public UnityEngine.Events.UnityEvent<int> onValueChanged = new UnityEngine.Events.UnityEvent<int>();
        public void SetValueWithoutNotify(int v) => _value = v;
        public void RefreshShownValue() { }
    }
}
