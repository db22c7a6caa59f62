// Stand-in for TextMeshPro (TMPro): text components as property holders. Text is not rendered;
// GetPreferredValues measures by a plain per-character rule, and HostLoop.DescribeScreen reads
// the text back.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TMP_FontAsset font { get; set; }

        // Every visible character (tags removed) is half the font size wide; a line is 1.2 font
        // sizes high. The width is that of the longest line.
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = StripTags(text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
                if (line.Length > longest)
                    longest = line.Length;
            return new Vector2(longest * fontSize * 0.5f, fontSize * 1.2f * lines.Length);
        }

        // Removes rich-text tags: a '<' followed by a letter, '/' or '#', up to the next '>'.
        // Other '<' (as in "<<") stay visible.
        internal static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0)
                return s;
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<' && i + 1 < s.Length && IsTagStart(s[i + 1]))
                {
                    int end = s.IndexOf('>', i + 1);
                    int nextOpen = s.IndexOf('<', i + 1);
                    if (end >= 0 && (nextOpen < 0 || nextOpen > end))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(s[i++]);
            }
            return sb.ToString();
        }

        private static bool IsTagStart(char c) => c == '/' || c == '#' || char.IsLetter(c);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512,
    }

    // TMP's values: a horizontal flag (Left 1, Center 2, Right 4) combined with a vertical one
    // (Top 256, Middle 512, Midline 4096).
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6,
    }
}
