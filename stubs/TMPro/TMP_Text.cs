// Stand-in for TextMeshPro text of the Unity engine (not the engine): holds the text and its settings and builds plain per-character info; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public abstract class TMP_Text : MaskableGraphic
{
    private string value = "";
    private TMP_TextInfo info;

    public string text
    {
        get => value;
        set
        {
            if (this.value == value) return;
            this.value = value;
            info = null;
            Announce();
        }
    }
    // What a reader sees: with rich text on, tags are gone and a <sprite> is one mark.
    internal override string shownText => richText ? string.Concat(Characters().Select(c => c.sprite ? "◆" : value.Substring(c.index, 1))) : value;

    public TextAlignmentOptions alignment { get; set; }
    public bool enableAutoSizing { get; set; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public float lineSpacing { get; set; }
    public Color32 outlineColor { get; set; }
    public float outlineWidth { get; set; }
    public bool richText { get; set; } = true;
    public TMP_SpriteAsset spriteAsset { get; set; }
    public TextWrappingModes textWrappingMode { get; set; }
    public event Action<TMP_TextInfo> OnPreRenderText;

    public TMP_TextInfo textInfo => info ??= Build();
    public float preferredHeight => GetPreferredValues(value).y;

    // Plain estimate: half the font size per character, 1.2 font sizes per line.
    public Vector2 GetPreferredValues(string text)
    {
        if (string.IsNullOrEmpty(text)) return Vector2.zero;
        string[] lines = text.Split('\n');
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        return new Vector2(longest * fontSize * .5f, lines.Length * fontSize * 1.2f);
    }

    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
        info = Build();
        OnPreRenderText?.Invoke(info);
    }

    public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

    // One character per shown character, four vertices each.
    private TMP_TextInfo Build()
    {
        Color c = color;
        var tint = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        var vertex = new TMP_Vertex { color = tint };
        var chars = new List<TMP_CharacterInfo>();
        foreach (var (index, sprite) in Characters())
            chars.Add(new TMP_CharacterInfo
            {
                index = index, isVisible = sprite || !char.IsWhiteSpace(value[index]), vertexIndex = chars.Count * 4,
                vertex_BL = vertex, vertex_TL = vertex, vertex_TR = vertex, vertex_BR = vertex,
            });
        var colors = new Color32[chars.Count * 4];
        Array.Fill(colors, tint);
        return new TMP_TextInfo
        {
            characterCount = chars.Count,
            characterInfo = chars.ToArray(),
            meshInfo = new[] { new TMP_MeshInfo { colors32 = colors } },
        };
    }

    // The source index of each shown character: one per source char, rich-text tags skipped, a <sprite> tag is one.
    private IEnumerable<(int index, bool sprite)> Characters()
    {
        string s = value ?? "";
        bool noparse = false;
        for (int i = 0; i < s.Length; i++)
        {
            int start = i, end = s[i] == '<' && richText ? s.IndexOf('>', i) : -1;
            if (end > i)
            {
                string tag = s.Substring(i + 1, end - i - 1);
                if (noparse ? tag == "/noparse" : !tag.StartsWith("sprite"))
                {
                    noparse = !noparse && tag == "noparse";
                    i = end;
                    continue;
                }
                if (!noparse) i = end;
            }
            yield return (start, i > start);
        }
    }

    private static byte Byte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
}

public class TextMeshProUGUI : TMP_Text { }
