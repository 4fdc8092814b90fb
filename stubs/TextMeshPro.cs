// Stand-in for TextMeshPro (TMPro): a text graphic measured with a fixed advance per character and a line
// height taken from fontSize, wrapping words at the width given.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Every character advances half the font size, whatever its style, and each line takes 1.2
        /// times it, unlike TextMeshPro, which measures each glyph from the font asset.
        /// </summary>
        private const float ADVANCE = 0.5f, LINE = 1.2f;
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle;
        [SerializeField] private TextAlignmentOptions m_textAlignment;
        [SerializeField] private Vector4 m_margin;

        public string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public Vector4 margin { get => m_margin; set => m_margin = value; }

        /// <summary>The text as it reads, without rich text tags.</summary>
        public string PlainText => Plain(m_text);

        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>The width of the longest line and the height of all lines, words wrapped at width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // The height argument is never read here.
            float advance = m_fontSize * ADVANCE;
            var lines = new List<int>();
            foreach (string paragraph in Plain(text).Split('\n'))
            {
                int line = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int length = line == 0 ? word.Length : line + 1 + word.Length;
                    if (line > 0 && length * advance > width)
                    {
                        lines.Add(line);
                        length = word.Length;
                    }
                    line = length;
                }
                lines.Add(line);
            }
            int widest = 0;
            foreach (int line in lines) widest = Math.Max(widest, line);
            return new Vector2(widest * advance, lines.Count * m_fontSize * LINE);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
