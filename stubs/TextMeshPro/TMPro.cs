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
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }
    public enum TextRenderFlags { DontRender = 0, Render = 255 }
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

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
        public int materialHashCode;
    }

    [Serializable]
    public class FaceInfo_Legacy { public string Name; public float PointSize; public float Scale; public float LineHeight; public float Ascender; public float Descender; }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public Texture2D[] atlasTextures { get; set; } = Array.Empty<Texture2D>();
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public int atlasWidth { get; set; } = 1024;
        public int atlasHeight { get; set; } = 1024;
        public FaceInfo_Legacy fontInfo => new FaceInfo_Legacy { Name = name };
        public Font sourceFontFile { get; set; }
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { name = font.name, sourceFontFile = font };
        public bool HasCharacter(char character) => true;
        public bool HasCharacter(int character) => true;
        public bool HasCharacters(string text) => true;
        public bool HasCharacters(string text, out List<char> missingCharacters) { missingCharacters = new List<char>(); return true; }
        public bool TryAddCharacters(string characters) => true;
        public bool TryAddCharacters(string characters, out string missingCharacters) { missingCharacters = ""; return true; }
        public void ClearFontAssetData(bool setAtlasSizeToZero = false) { }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
        public Texture spriteSheet;
    }

    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft = Color.white, topRight = Color.white, bottomLeft = Color.white, bottomRight = Color.white;
    }

    public class TMP_StyleSheet : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings s_instance;
        public static TMP_Settings instance => s_instance ??= CreateInstance<TMP_Settings>();
        public TMP_FontAsset m_defaultFontAsset;
        public List<TMP_FontAsset> m_fallbackFontAssets = new List<TMP_FontAsset>();
        public static TMP_FontAsset defaultFontAsset { get => instance.m_defaultFontAsset; set => instance.m_defaultFontAsset = value; }
        public static List<TMP_FontAsset> fallbackFontAssets { get => instance.m_fallbackFontAssets; set => instance.m_fallbackFontAssets = value; }
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static TMP_StyleSheet defaultStyleSheet { get; set; }
        public static float defaultFontSize { get; set; } = 36f;
        public static bool enableWordWrapping { get; set; } = true;
        public static bool enableKerning { get; set; } = true;
        public static bool enableExtraPadding { get; set; }
        public static bool enableTintAllSprites { get; set; }
        public static bool enableParseEscapeCharacters { get; set; } = true;
        public static bool enableRaycastTarget { get; set; } = true;
        public static bool autoSizeTextContainer { get; set; }
        public static bool matchMaterialPreset { get; set; } = true;
        public static string defaultFontAssetPath { get; set; } = "Fonts & Materials/";
        public static Vector2 defaultTextMeshProUITextContainerSize { get; set; } = new Vector2(200f, 50f);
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
        public string GetLinkText() => m_text ?? "";
    }

    public struct TMP_WordInfo
    {
        public TMP_Text textComponent;
        public int firstCharacterIndex, lastCharacterIndex, characterCount;
        public string GetWord() => "";
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, stringLength, lineNumber, pageNumber, vertexIndex, materialReferenceIndex;
        public bool isVisible;
        public Vector3 topLeft, bottomLeft, topRight, bottomRight;
        public float origin, xAdvance, ascender, baseLine, descender, pointSize, scale;
        public Color32 color;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector2[] uvs0;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spriteCount, spaceCount, wordCount, linkCount, lineCount, pageCount, materialCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_WordInfo[] wordInfo = Array.Empty<TMP_WordInfo>();
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = 0; }
        public void ClearMeshInfo(bool updateMesh) { }
        public void ClearAllMeshInfo() { }
        public TMP_MeshInfo[] CopyMeshInfoVertexData() => (TMP_MeshInfo[])meshInfo.Clone();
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
        public virtual Material[] fontSharedMaterials { get => new[] { fontSharedMaterial }; set { if (value != null && value.Length > 0) m_sharedMaterial = value[0]; } }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public virtual Material[] fontMaterials { get => fontSharedMaterials; set => fontSharedMaterials = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public bool isUsingBold => (m_fontStyle & FontStyles.Bold) != 0;
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF); set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00); set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value); }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        [Obsolete] public bool enableWordWrapping { get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace; set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool isTextOverflowing => false;
        public bool isTextTruncated => false;
        public int firstOverflowCharacterIndex => -1;
        public TMP_Text linkedTextComponent { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isVolumetricText => false;
        public bool isRightToLeftText { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool tintAllSprites { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public bool overrideColorTags { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float lineSpacingAdjustment { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public bool useMaxVisibleDescender { get; set; } = true;
        public int pageToDisplay { get; set; } = 1;
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }
        public float mappingUvLineOffset { get; set; }
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public bool isOrthographic { get; set; } = true;
        public bool enableCulling { get; set; }
        public bool ignoreVisibility { get; set; }
        public bool havePropertiesChanged { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public bool isOverlay { get; set; }
        public bool vertexBufferAutoSizeReduction { get; set; } = true;
        public bool ignoreRectMaskCulling { get; set; }
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo(this);
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public Bounds textBounds => bounds;
        public Mesh mesh { get; } = new Mesh();
        public new Transform transform => base.transform;
        public new RectTransform rectTransform => base.rectTransform;
        public float flexibleHeight => -1f;
        public float flexibleWidth => -1f;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float maxWidth => float.PositiveInfinity;
        public float maxHeight => float.PositiveInfinity;
        public int layoutPriority => 0;

        static string Strip(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
        public virtual float preferredWidth
        {
            get { float m = 0f; foreach (var l in Strip(m_text).Split('\n')) m = Math.Max(m, l.Length * m_fontSize * 0.5f); return m; }
        }
        public virtual float preferredHeight => Strip(m_text).Split('\n').Length * m_fontSize * 1.2f;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public virtual Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string text) { var old = m_text; m_text = text ?? ""; var v = GetPreferredValues(); m_text = old; return v; }
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text);
        public Vector2 GetRenderedValues() => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        public string GetParsedText() => Strip(m_text);
        public TMP_TextInfo GetTextInfo(string text)
        {
            var info = new TMP_TextInfo(this) { characterCount = Strip(text).Length, lineCount = Strip(text).Split('\n').Length };
            return info;
        }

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
        public void UpdateVertexData() { }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public void UpdateGeometry(Mesh mesh, int index) { }
        public virtual void UpdateMeshPadding() { }
        public virtual void ClearMesh() { }
        public virtual void ClearMesh(bool uploadGeometry) { }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, (sourceText ?? "").Replace("{0}", "{0:0.##}"), arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, sourceText ?? "", arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = string.Format(System.Globalization.CultureInfo.InvariantCulture, sourceText ?? "", arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);
        public void SetCharArray(char[] sourceText) => SetText(sourceText);
        public void SetCharArray(char[] sourceText, int start, int length) => text = sourceText == null ? "" : new string(sourceText, start, length);
        public virtual void ComputeMarginSize() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public static event Action<UnityEngine.Object> OnFontAssetRequest;
        public static event Action<UnityEngine.Object> OnSpriteAssetRequest;
        public event Action<TMP_TextInfo> OnPreRenderText;
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public override Material materialForRendering => fontSharedMaterial;
        public bool autoSizeTextContainer2 => autoSizeTextContainer;
        public TMP_SubMeshUI[] subMeshes => Array.Empty<TMP_SubMeshUI>();
        float ILayoutElement.minWidth => minWidth;
        float ILayoutElement.minHeight => minHeight;
        float ILayoutElement.flexibleWidth => flexibleWidth;
        float ILayoutElement.flexibleHeight => flexibleHeight;
        int ILayoutElement.layoutPriority => layoutPriority;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
        public MeshFilter meshFilter => GetComponent<MeshFilter>();
        public void SetMask(int type, Vector4 maskCoords) { }
    }

    public class TMP_SubMeshUI : MaskableGraphic { }
    public class TMP_SubMesh : MonoBehaviour { }

    public static class TMP_TextUtilities
    {
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
        public static int FindIntersectingCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly) => -1;
        public static int FindIntersectingWord(TMP_Text text, Vector3 position, Camera camera) => -1;
        public static int FindIntersectingLine(TMP_Text text, Vector3 position, Camera camera) => -1;
        public static int FindNearestCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly) => -1;
        public static int FindNearestLink(TMP_Text text, Vector3 position, Camera camera) => -1;
        public static int FindNearestLine(TMP_Text text, Vector3 position, Camera camera) => -1;
        public static bool IsIntersectingRectTransform(RectTransform rectTransform, Vector3 position, Camera camera) => RectTransformUtility.RectangleContainsScreenPoint(rectTransform, position, camera);
        public static int GetSimpleHashCode(string s)
        {
            int h = 0;
            foreach (char c in s ?? "") h = ((h << 5) + h) ^ c;
            return h;
        }
    }

    public class TMP_InputValidator : ScriptableObject
    {
        public virtual char Validate(ref string text, ref int pos, char ch) => ch;
    }

    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler, ICanvasElement, ILayoutElement, IScrollHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, Regex = 6, EmailAddress = 7, CustomValidator = 8 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }
        [Serializable] public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboard.Status> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected Scrollbar m_VerticalScrollbar;
        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] InputType m_InputType;
        [SerializeField] LineType m_LineType;
        [SerializeField] CharacterValidation m_CharacterValidation;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_ResetOnDeActivation = true;
        [SerializeField] bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] bool m_isRichTextEditingAllowed;
        [SerializeField] bool m_OnFocusSelectAll = true;
        [SerializeField] float m_CaretBlinkRate = 0.85f;
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        [SerializeField] TMP_FontAsset m_GlobalFontAsset;
        [SerializeField] float m_GlobalPointSize = 14f;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] TouchScreenKeyboardEvent m_OnTouchScreenKeyboardStatusChanged = new TouchScreenKeyboardEvent();
        bool m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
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
        public InputType inputType { get => m_InputType; set => m_InputType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set => m_CharacterValidation = value; }
        public TMP_InputValidator inputValidator { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public bool multiLine => m_LineType != LineType.SingleLine;
        public char asteriskChar { get => m_AsteriskChar; set => m_AsteriskChar = value; }
        public bool wasCanceled => false;
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public bool isRichTextEditingAllowed { get => m_isRichTextEditingAllowed; set => m_isRichTextEditingAllowed = value; }
        public bool resetOnDeActivation { get => m_ResetOnDeActivation; set => m_ResetOnDeActivation = value; }
        public bool restoreOriginalTextOnEscape { get => m_RestoreOriginalTextOnEscape; set => m_RestoreOriginalTextOnEscape = value; }
        public bool onFocusSelectAll { get => m_OnFocusSelectAll; set => m_OnFocusSelectAll = value; }
        public float caretBlinkRate { get => m_CaretBlinkRate; set => m_CaretBlinkRate = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public int selectionStringAnchorPosition { get; set; }
        public int selectionStringFocusPosition { get; set; }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public float scrollSensitivity { get; set; } = 1f;
        public TMP_FontAsset fontAsset { get => m_GlobalFontAsset; set { m_GlobalFontAsset = value; if (m_TextComponent != null) m_TextComponent.font = value; } }
        public float pointSize { get => m_GlobalPointSize; set { m_GlobalPointSize = value; if (m_TextComponent != null) m_TextComponent.fontSize = value; } }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public TextSelectionEvent onTextSelection { get => m_OnTextSelection; set => m_OnTextSelection = value; }
        public TextSelectionEvent onEndTextSelection { get => m_OnEndTextSelection; set => m_OnEndTextSelection = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get => m_OnTouchScreenKeyboardStatusChanged; set => m_OnTouchScreenKeyboardStatusChanged = value; }
        public OnValidateInput onValidateInput { get; set; }

        public void ActivateInputField() { m_Focused = true; }
        public void DeactivateInputField(bool clearSelection = false) { if (m_Focused) { m_Focused = false; m_OnEndEdit.Invoke(m_Text); } }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); m_OnSelect.Invoke(m_Text); if (shouldActivateOnSelect) ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); m_OnDeselect.Invoke(m_Text); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) => m_OnSubmit.Invoke(m_Text);
        public virtual void OnCancel(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
        public void MoveTextEnd(bool shift) => caretPosition = stringPosition = m_Text.Length;
        public void MoveTextStart(bool shift) => caretPosition = stringPosition = 0;
        public void MoveToEndOfLine(bool shift, bool ctrl) => MoveTextEnd(shift);
        public void MoveToStartOfLine(bool shift, bool ctrl) => MoveTextStart(shift);
        public void ForceLabelUpdate() { }
        public void ProcessEvent(Event e) { }
        public void SetGlobalPointSize(float pointSize) => this.pointSize = pointSize;
        public void SetGlobalFontAsset(TMP_FontAsset fontAsset) => this.fontAsset = fontAsset;
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.preferredWidth : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;
        Transform ICanvasElement.transform => transform;
        bool ICanvasElement.IsDestroyed() => IsDestroyed();
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable] public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public RectTransform template { get; set; }
        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set { int v = Mathf.Clamp(value, 0, Math.Max(0, m_Options.Count - 1)); if (v == m_Value) return; m_Value = v; RefreshShownValue(); m_OnValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(int input) { m_Value = Mathf.Clamp(input, 0, Math.Max(0, m_Options.Count - 1)); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : ""; }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
        public void Show() { }
        public void Hide() { }
        public virtual void OnPointerClick(PointerEventData eventData) { }
        public virtual void OnSubmit(BaseEventData eventData) { }
        public virtual void OnCancel(BaseEventData eventData) { }
    }
}
