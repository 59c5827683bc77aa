// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_InputField,
// TMP_FontAsset, TMP_Settings, text info, alignment and wrapping options. Plain: text components hold
// their fields and lay out nothing; the input field raises its events as the real one does.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextRenderFlags { DontRender = 0, Render = 255 }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public bool HasCharacter(char character) => true;
        public bool HasCharacter(int character) => true;
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings s_instance;
        public static TMP_Settings instance => s_instance ??= CreateInstance<TMP_Settings>();
        public TMP_FontAsset m_defaultFontAsset;
        public static TMP_FontAsset defaultFontAsset { get => instance.m_defaultFontAsset; set => instance.m_defaultFontAsset = value; }
        public static bool enableWordWrapping { get; set; } = true;
    }

    public struct TMP_LineInfo
    {
        public int controlCharacterCount, characterCount, visibleCharacterCount, spaceCount, wordCount, firstCharacterIndex, firstVisibleCharacterIndex, lastCharacterIndex, lastVisibleCharacterIndex;
        public float length, lineHeight, ascender, baseline, descender, maxAdvance, width, marginLeft, marginRight;
        public TextAlignmentOptions alignment;
        public Extents lineExtents;
    }

    public struct Extents
    {
        public Vector2 min, max;
        public Extents(Vector2 min, Vector2 max) { this.min = min; this.max = max; }
        public override string ToString() => "Min (" + min.x.ToString("f2") + ", " + min.y.ToString("f2") + ")   Max (" + max.x.ToString("f2") + ", " + max.y.ToString("f2") + ")";
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode, linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        internal string m_id, m_text;
        public string GetLinkID() => m_id ?? "";
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spriteCount, spaceCount, wordCount, linkCount, lineCount, pageCount, materialCount;
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = 0; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [NonSerialized] TMP_TextInfo m_textInfo;

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); SetLayoutDirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; SetAllDirty(); } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial ?? m_fontAsset?.material; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        [Obsolete] public bool enableWordWrapping { get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace; set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool richText { get; set; } = true;
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo(this);
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public Mesh mesh { get; } = new Mesh();
        public new Transform transform => base.transform;
        public new RectTransform rectTransform => base.rectTransform;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float maxWidth => float.PositiveInfinity;
        public int layoutPriority => 0;

        static string Strip(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
        public virtual float preferredWidth
        {
            get { float m = 0f; foreach (var l in Strip(m_text).Split('\n')) m = Math.Max(m, l.Length * m_fontSize * 0.5f); return m; }
        }
        public virtual float preferredHeight => Strip(m_text).Split('\n').Length * m_fontSize * 1.2f;
        public virtual Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string text) { var old = m_text; m_text = text ?? ""; var v = GetPreferredValues(); m_text = old; return v; }
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text);

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var stripped = Strip(m_text);
            var info = textInfo;
            info.characterCount = stripped.Length;
            var lines = stripped.Split('\n');
            info.lineCount = lines.Length;
            info.lineInfo = new TMP_LineInfo[lines.Length];
            int idx = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                info.lineInfo[i] = new TMP_LineInfo
                {
                    characterCount = lines[i].Length, visibleCharacterCount = lines[i].Replace(" ", "").Length,
                    firstCharacterIndex = idx, lastCharacterIndex = idx + Math.Max(0, lines[i].Length - 1),
                    lineHeight = m_fontSize * 1.2f, ascender = -i * m_fontSize * 1.2f, descender = -(i + 1) * m_fontSize * 1.2f,
                    width = lines[i].Length * m_fontSize * 0.5f, length = lines[i].Length * m_fontSize * 0.5f,
                    lineExtents = new Extents(new Vector2(0f, -(i + 1) * m_fontSize * 1.2f), new Vector2(lines[i].Length * m_fontSize * 0.5f, -i * m_fontSize * 1.2f)),
                    alignment = m_textAlignment
                };
                idx += lines[i].Length + 1;
            }
            var links = new List<TMP_LinkInfo>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(m_text ?? "", "<link=\"?([^\">]*)\"?>(.*?)</link>"))
                links.Add(new TMP_LinkInfo { textComponent = this, m_id = m.Groups[1].Value, m_text = Strip(m.Groups[2].Value), linkIdLength = m.Groups[1].Value.Length, linkTextLength = Strip(m.Groups[2].Value).Length });
            info.linkInfo = links.ToArray();
            info.linkCount = links.Count;
        }
        public void UpdateGeometry(Mesh mesh, int index) { }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, (sourceText ?? "").Replace("{0}", "{0:0.##}"), arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, sourceText ?? "", arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, sourceText ?? "", arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        float ILayoutElement.minWidth => minWidth;
        float ILayoutElement.minHeight => minHeight;
        int ILayoutElement.layoutPriority => layoutPriority;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }

    public static class TMP_TextUtilities
    {
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }

    public class TMP_InputField : Selectable, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ICanvasElement, ILayoutElement, IScrollHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected Scrollbar m_VerticalScrollbar;
        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] bool m_RichText = true;
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        bool m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        protected void SetText(string value, bool sendCallback = true)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (m_TextComponent != null) m_TextComponent.text = m_ContentType == ContentType.Password ? new string(m_AsteriskChar, value.Length) : value;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }
        public bool isFocused => m_Focused;
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public float scrollSensitivity { get; set; } = 1f;
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public void ActivateInputField() { m_Focused = true; }
        public void DeactivateInputField(bool clearSelection = false) { if (m_Focused) { m_Focused = false; m_OnEndEdit.Invoke(m_Text); } }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); m_OnSelect.Invoke(m_Text); if (shouldActivateOnSelect) ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); m_OnDeselect.Invoke(m_Text); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public virtual void OnCancel(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
        public void MoveTextEnd(bool shift) => caretPosition = stringPosition = m_Text.Length;
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.preferredWidth : 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;
        public virtual int layoutPriority => 1;
        Transform ICanvasElement.transform => transform;
    }
}
