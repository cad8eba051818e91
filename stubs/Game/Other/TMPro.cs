// Stand-in for TextMeshPro: texts that keep what is set on them, and a plain estimate of the room a
// text takes.
using System;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36;
        public bool richText = true;
        public TextAlignmentOptions alignment;

        /// <summary>About half the font size a character and 1.2 times it a line.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = 0;
            foreach (var line in (text ?? "").Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return new Vector2(width, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
