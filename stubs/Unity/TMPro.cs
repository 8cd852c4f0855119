// Plain stand-in for the Unity engine's TextMeshPro: text components that keep their values, plain size estimates, input fields.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight, Justified }
public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
[Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

public class TMP_FontAsset : UnityEngine.Object
{
}

public abstract class TMP_Text : MaskableGraphic
{
    private static readonly Regex Tags = new("<[^>]*>");
    private string _text = "";
    public string text { get => _text; set => _text = value ?? ""; }
    public float fontSize = 36f;
    public float fontSizeMin = 18f;
    public float fontSizeMax = 72f;
    public bool enableAutoSizing;
    public bool richText = true;
    public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    public FontStyles fontStyle;
    public float lineSpacing;

    // Plain estimates: a character is half the font size wide, a line 1.2 font sizes high
    // (plus lineSpacing, in hundredths of the font size); wrapping by the given width.
    private Vector2 Measure(string s, float wrapWidth)
    {
        s = (richText ? Tags.Replace(s ?? "", "") : s ?? "").Replace("\r", "");
        if (s.Length == 0) return Vector2.zero;
        float charWidth = fontSize * 0.5f, lineHeight = fontSize * (1.2f + lineSpacing / 100f);
        bool wrap = textWrappingMode == TextWrappingModes.Normal && wrapWidth > 0f;
        float width = 0f;
        int lines = 0;
        foreach (var line in s.Split('\n'))
        {
            float w = line.Length * charWidth;
            width = Mathf.Max(width, wrap ? Mathf.Min(w, wrapWidth) : w);
            lines += wrap && w > wrapWidth ? Mathf.CeilToInt(w / wrapWidth) : 1;
        }
        return new Vector2(width, lines * lineHeight);
    }

    private float RectWidth => rectTransform != null ? rectTransform.rect.width : 0f;
    public float preferredWidth => Measure(_text, 0f).x;
    public float preferredHeight => Measure(_text, RectWidth).y;
    /// <summary>
    /// Does nothing in this stub, unlike TextMeshPro, where it regenerates the text mesh and its
    /// layout data at once.
    /// </summary>
    public void ForceMeshUpdate() { }
}

public class TextMeshProUGUI : TMP_Text
{
}

/// <summary>
/// No key or character input is read in this stub, so the text changes only through text and
/// SetTextWithoutNotify; TextMeshPro's field edits it from the keyboard while focused.
/// </summary>
public class TMP_InputField : Selectable, IPointerClickHandler
{
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }

    private string _text = "";
    [NonSerialized] private bool _focused;
    private float _pointSize;
    private TMP_FontAsset _fontAsset;

    public OnChangeEvent onValueChanged = new();
    public SubmitEvent onEndEdit = new(), onSubmit = new();
    
    public TMP_Text textComponent;
    public Graphic placeholder;
    public RectTransform textViewport;
    public LineType lineType;
    public int characterLimit;
    public Color caretColor = Color.white;
    public bool customCaretColor;
    public Color selectionColor = new(0.66f, 0.8f, 1f, 0.75f);

    public float pointSize
    {
        get => _pointSize;
        set
        {
            _pointSize = value;
            if (textComponent) textComponent.fontSize = value;
            if (placeholder is TMP_Text p) p.fontSize = value;
        }
    }
    public TMP_FontAsset fontAsset
    {
        get => _fontAsset;
        set { _fontAsset = value; if (textComponent) textComponent.font = value; }
    }

    // Setting text fires onValueChanged when it changes; the label and placeholder follow.
    public string text { get => _text; set => SetText(value, true); }
    public void SetTextWithoutNotify(string input) => SetText(input, false);

    private void SetText(string value, bool notify)
    {
        value ??= "";
        if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
        if (value == _text) return;
        _text = value;
        if (textComponent) textComponent.text = value;
        if (placeholder) placeholder.enabled = value.Length == 0;
        if (notify) onValueChanged.Invoke(value);
    }

    public bool isFocused => _focused;

    public void ActivateInputField()
    {
        // Focus is taken at once here; in TextMeshPro this call only marks the field, and it
        // activates on its next update.
        if (_focused || !IsActive() || !IsInteractable()) return;
        _focused = true;
        EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    // Losing focus ends the edit.
    public void DeactivateInputField()
    {
        if (!_focused) return;
        _focused = false;
        onEndEdit.Invoke(_text);
    }

    internal override void SelectionChanged(bool selected)
    {
        if (selected) ActivateInputField();
        else DeactivateInputField();
    }

    private void OnDisable() => DeactivateInputField();

    // A click on the field starts editing again, also when it is still the selected object.
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
    }
}
