// Stand-in for TextMeshPro's text components and font asset. Text is measured, not drawn: each visible character
// is half the font size wide (rich-text tags stripped, <size> scaling, <noparse> honoured) and a line is 1.2 font
// sizes high; wrapping breaks lines between words.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Tags outside this set, such as TextMeshPro's pos, margin, rotate or allcaps, are not
        /// stripped here, so each of their characters is measured as visible text, where
        /// TextMeshPro would parse them as tags.
        /// </summary>
        private static readonly HashSet<string> Tags = new()
        {
            "b", "i", "u", "s", "color", "size", "alpha", "mark", "sub", "sup", "font", "voffset", "line-height", "cspace",
            "mspace", "width", "indent", "align", "lowercase", "uppercase", "smallcaps", "nobr", "style", "link", "sprite", "noparse"
        };

        private string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        /// <summary>
        /// Auto sizing is only stored: Measure always uses fontSize, so text here never shrinks
        /// toward fontSizeMin to fit its rect as TextMeshPro's auto sizing does.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        // Left, top, right, bottom.
        public Vector4 margin { get; set; }

        public float preferredWidth => GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(_text, rectTransform.rect.width, float.PositiveInfinity).y;

        // The size the text takes when it may be as wide as width (wrapping if it wraps), margins included.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var m = margin;
            var size = Measure(text ?? "", width - m.x - m.z);
            return new Vector2(size.x + m.x + m.z, size.y + m.y + m.w);
        }

        internal float LayoutSize(int axis, int kind) =>
            kind == 1 ? (axis == 0 ? preferredWidth : preferredHeight) : kind == 2 ? -1 : 0;

        private Vector2 Measure(string s, float width)
        {
            bool wrap = enableWordWrapping && !float.IsInfinity(width);
            float widest = 0, x = 0, gap = 0, word = 0;
            int lines = 1;
            bool any = false;

            void EndWord()
            {
                if (word == 0) return;
                if (wrap && x > 0 && x + gap + word > width) { widest = Math.Max(widest, x); lines++; x = word; }
                else x += gap + word;
                gap = word = 0;
            }

            foreach (var (c, w) in Glyphs(s))
            {
                any = true;
                if (c == '\n') { EndWord(); widest = Math.Max(widest, x); lines++; x = gap = 0; }
                else if (c == ' ') { EndWord(); gap += w; }
                else word += w;
            }
            EndWord();
            return any ? new Vector2(Math.Max(widest, x), lines * fontSize * 1.2f) : Vector2.zero;
        }

        // The visible characters with their widths.
        private List<(char c, float width)> Glyphs(string s)
        {
            var list = new List<(char, float)>();
            float scale = 1;
            bool noparse = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<' && richText)
                {
                    int end = s.IndexOf('>', i);
                    string tag = end > i ? s.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant() : "";
                    if (noparse ? tag == "/noparse" : IsTag(tag))
                    {
                        noparse = tag == "noparse";
                        if (tag == "/size") scale = 1;
                        else if (tag.StartsWith("size=")) scale = SizeScale(tag.Substring(5));
                        i = end;
                        continue;
                    }
                }
                list.Add((s[i], s[i] == '\n' ? 0 : 0.5f * fontSize * scale));
            }
            return list;
        }

        private static bool IsTag(string tag)
        {
            if (tag.StartsWith("#")) return true;
            var name = tag.TrimStart('/');
            int cut = name.IndexOfAny(new[] { '=', ' ' });
            return Tags.Contains(cut < 0 ? name : name.Substring(0, cut));
        }

        private float SizeScale(string value)
        {
            bool percent = value.EndsWith("%");
            if (!float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return 1;
            return percent ? n / 100f : fontSize > 0 ? n / fontSize : 1;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
