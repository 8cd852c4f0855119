// Plain stand-in for the Unity engine: uGUI components that keep their values and fire their events, and a plain layout pass.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract class Graphic : UIBehaviour
{
    private static Material s_default;
    private Material _material;
    public Color color = Color.white;
    public bool raycastTarget = true;
    public virtual Material defaultMaterial => s_default ??= new Material((Shader)null) { name = "Default UI Material" };
    public virtual Material material { get => _material ? _material : defaultMaterial; set => _material = value; }
    public RectTransform rectTransform => transform as RectTransform;
    internal override bool NeedsRect => true;
}

public abstract class MaskableGraphic : Graphic { }

public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite sprite;
    public Type type;
    public bool preserveAspect;
}

public struct SpriteState
{
    public Sprite highlightedSprite, pressedSprite, selectedSprite;
}

public struct Navigation
{
    public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
    public Mode mode;
    public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
}

public struct ColorBlock
{
    public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    public float colorMultiplier, fadeDuration;
    public static ColorBlock defaultColorBlock => new ColorBlock
    {
        normalColor = Color.white,
        highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
        pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
        selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
        disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        colorMultiplier = 1f,
        fadeDuration = 0.1f,
    };
}

/// <summary>
/// State transitions are kept but never applied here: unlike Unity's Selectable, nothing tints
/// targetGraphic or swaps sprites when the pointer or selection changes.
/// </summary>
public class Selectable : UIBehaviour
{
    public enum Transition { None, ColorTint, SpriteSwap, Animation }
    public bool interactable = true;
    public Graphic targetGraphic;
    public Transition transition = Transition.ColorTint;
    public ColorBlock colors = ColorBlock.defaultColorBlock;
    public SpriteState spriteState;
    public Navigation navigation = Navigation.defaultNavigation;
    internal override bool NeedsRect => true;

    // Interactable unless switched off here or by a CanvasGroup above.
    public virtual bool IsInteractable()
    {
        if (!interactable) return false;
        for (var t = transform; t != null; t = t._parent)
            foreach (var g in t._go.GetComponents<CanvasGroup>())
            {
                if (g.enabled && !g.interactable) return false;
                if (g.enabled && g.ignoreParentGroups) return true;
            }
        return true;
    }

    internal virtual void SelectionChanged(bool selected) { }
}

public class Button : Selectable, IPointerClickHandler
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick = new();

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
        onClick.Invoke();
    }
}

public class Toggle : Selectable, IPointerClickHandler
{
    public class ToggleEvent : UnityEvent<bool> { }
    private bool _isOn = true;
    public Graphic graphic;
    public ToggleEvent onValueChanged = new();
    public bool isOn { get => _isOn; set => Set(value, true); }
    public void SetIsOnWithoutNotify(bool value) => Set(value, false);

    /// <summary>
    /// graphic is left untouched here, unlike Unity's Toggle, which fades it in or out to match the
    /// new value.
    /// </summary>
    private void Set(bool value, bool notify)
    {
        if (_isOn == value) return;
        _isOn = value;
        if (notify) onValueChanged.Invoke(value);
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
        isOn = !isOn;
    }
}

public class Slider : Selectable
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class SliderEvent : UnityEvent<float> { }
    private float _min, _max = 1f, _value;
    private bool _whole;
    public RectTransform fillRect, handleRect;
    public Direction direction;
    public SliderEvent onValueChanged = new();
    public float minValue { get => _min; set { _min = value; Set(_value, true); } }
    public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
    public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
    public float value { get => _value; set => Set(value, true); }
    public void SetValueWithoutNotify(float input) => Set(input, false);

    /// <summary>
    /// fillRect and handleRect are not moved here, unlike Unity's Slider, which places them to show
    /// the value.
    /// </summary>
    private void Set(float v, bool notify)
    {
        v = Mathf.Clamp(v, _min, _max);
        if (_whole) v = Mathf.Round(v);
        if (v == _value) return;
        _value = v;
        if (notify) onValueChanged.Invoke(v);
    }
}

public class Scrollbar : Selectable
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    private float _value;
    public RectTransform handleRect;
    public Direction direction;
    public int numberOfSteps;
    /// <summary>
    /// The value can be set only this way, it cannot be read back, and no event fires; Unity's
    /// Scrollbar also has a readable value, a size and onValueChanged, and it moves its handle.
    /// </summary>
    public void SetValueWithoutNotify(float input) => Set(input);

    private void Set(float v)
    {
        v = Mathf.Clamp01(v);
        if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
        if (v == _value) return;
        _value = v;
    }
}

public class ScrollRect : UIBehaviour, IScrollHandler
{
    public enum MovementType { Unrestricted, Elastic, Clamped }
    public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
    public class ScrollRectEvent : UnityEvent<Vector2> { }

    public RectTransform content, viewport;
    public bool horizontal = true, vertical = true;
    public MovementType movementType = MovementType.Elastic;
    public float scrollSensitivity = 1f;
    public Scrollbar horizontalScrollbar, verticalScrollbar;
    public ScrollbarVisibility verticalScrollbarVisibility;
    public ScrollRectEvent onValueChanged = new();
    internal override bool NeedsRect => true;

    private RectTransform View => viewport ? viewport : (RectTransform)transform;

    // 0 = left/bottom, 1 = right/top: where the view sits along the content's hidden length.
    private void Measure(int axis, out float viewMin, out float contentMin, out float hidden)
    {
        var c = new Vector3[4];
        content.GetWorldCorners(c);
        Vector3 a = View.InverseTransformPoint(c[0]), b = View.InverseTransformPoint(c[2]);
        Rect v = View.rect;
        viewMin = axis == 0 ? v.xMin : v.yMin;
        contentMin = axis == 0 ? Mathf.Min(a.x, b.x) : Mathf.Min(a.y, b.y);
        hidden = (axis == 0 ? Mathf.Abs(b.x - a.x) - v.width : Mathf.Abs(b.y - a.y) - v.height);
    }

    private float GetNormalized(int axis)
    {
        if (!content) return 0f;
        Measure(axis, out float viewMin, out float contentMin, out float hidden);
        if (Mathf.Abs(hidden) < 1e-4f) return viewMin > contentMin + 1e-4f ? 1f : 0f;
        return (viewMin - contentMin) / hidden;
    }

    private void SetNormalized(int axis, float value)
    {
        if (!content) return;
        Measure(axis, out float viewMin, out float contentMin, out float hidden);
        float delta = viewMin - value * hidden - contentMin;
        if (Mathf.Abs(delta) < 1e-4f) return;
        Vector2 p = content.anchoredPosition;
        if (axis == 0) p.x += delta; else p.y += delta;
        content.anchoredPosition = p;
        Changed();
    }

    public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(0, value); }
    public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(1, value); }
    public Vector2 normalizedPosition
    {
        get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
        set { SetNormalized(0, value.x); SetNormalized(1, value.y); }
    }

    // Wheel up (positive y) moves the content down, towards its top.
    public virtual void OnScroll(PointerEventData data)
    {
        if (!IsActive() || !content) return;
        Vector2 d = data.scrollDelta;
        if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0; }
        if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0; }
        Vector2 p = content.anchoredPosition;
        content.anchoredPosition = new Vector2(p.x + d.x * scrollSensitivity, p.y - d.y * scrollSensitivity);
        // Elastic is treated like Clamped: the content is put back inside the view at once, where
        // Unity lets it go past an edge and springs it back over later frames.
        if (movementType != MovementType.Unrestricted)
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 ? !horizontal : !vertical) continue;
                Measure(axis, out _, out _, out float hidden);
                SetNormalized(axis, hidden <= 0 ? axis : Mathf.Clamp01(GetNormalized(axis)));
            }
        Changed();
    }

    /// <summary>
    /// Each call fires onValueChanged at once, so one scroll can fire it several times; Unity's
    /// ScrollRect fires it at most once a frame, from LateUpdate, when the position has changed.
    /// </summary>
    private void Changed()
    {
        if (verticalScrollbar) verticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        if (horizontalScrollbar) horizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
        onValueChanged.Invoke(normalizedPosition);
    }
}

/// <summary>
/// Clips nothing in this stub; Unity's RectMask2D hides what lies outside its rect.
/// </summary>
public class RectMask2D : UIBehaviour { internal override bool NeedsRect => true; }

public class LayoutElement : UIBehaviour
{
    public bool ignoreLayout;
    public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
    internal override bool NeedsRect => true;
}

public abstract class LayoutGroup : UIBehaviour
{
    public RectOffset padding = new();
    internal override bool NeedsRect => true;
}

// Children are stacked from the top-left corner, in sibling order.
public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    public float spacing;
    public bool childControlWidth = true, childControlHeight = true, childForceExpandWidth = true, childForceExpandHeight = true;
    internal abstract bool IsVertical { get; }

    internal List<RectTransform> Children() => transform._children.OfType<RectTransform>()
        .Where(t => t._go.activeInHierarchy && !(t._go.GetComponent<LayoutElement>() is { enabled: true, ignoreLayout: true })).ToList();

    private bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
    private bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
    private float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
    private float ChildSize(RectTransform k, int axis) => Control(axis) ? LayoutPass.Size(k, axis, false) : axis == 0 ? k.rect.width : k.rect.height;

    internal float Preferred(int axis)
    {
        var sizes = Children().Select(k => ChildSize(k, axis)).ToList();
        bool along = (axis == 1) == IsVertical;
        return Pad(axis) + (sizes.Count == 0 ? 0 : along ? sizes.Sum() + spacing * (sizes.Count - 1) : sizes.Max());
    }

    internal void Arrange()
    {
        var kids = Children();
        Rect r = ((RectTransform)transform).rect;
        for (int axis = 0; axis < 2 && kids.Count > 0; axis++)
        {
            bool along = (axis == 1) == IsVertical, fill = Control(axis) && Expand(axis);
            float inner = (axis == 0 ? r.width : r.height) - Pad(axis), pos = axis == 0 ? padding.left : padding.top;
            var sizes = kids.Select(k => fill && !along ? inner : ChildSize(k, axis)).ToList();
            // When the children need more than inner, nothing shrinks here, where Unity shrinks
            // controlled children from preferred toward minimum size; spare space is split
            // equally, which Unity does only while no child asks for a flexible size above 1.
            float extra = along && fill ? Mathf.Max(0f, inner - sizes.Sum() - spacing * (kids.Count - 1)) / kids.Count : 0f;
            for (int i = 0; i < kids.Count; i++)
            {
                RectTransform k = kids[i];
                float size = sizes[i] + extra;
                Vector2 aMin = k.anchorMin, aMax = k.anchorMax, sd = k.sizeDelta, ap = k.anchoredPosition;
                if (axis == 0) { aMin.x = aMax.x = 0f; sd.x = size; ap.x = pos + size * k.pivot.x; }
                else { aMin.y = aMax.y = 1f; sd.y = size; ap.y = -pos - size * (1f - k.pivot.y); }
                (k.anchorMin, k.anchorMax, k.sizeDelta, k.anchoredPosition) = (aMin, aMax, sd, ap);
                if (along) pos += size + spacing;
            }
        }
    }
}

public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }
public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

public class ContentSizeFitter : UIBehaviour
{
    public enum FitMode { Unconstrained, MinSize, PreferredSize }
    public FitMode horizontalFit, verticalFit;
    internal override bool NeedsRect => true;

    internal void Fit()
    {
        var rt = (RectTransform)transform;
        if (horizontalFit != FitMode.Unconstrained) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, LayoutPass.Size(rt, 0, horizontalFit == FitMode.MinSize));
        if (verticalFit != FitMode.Unconstrained) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutPass.Size(rt, 1, verticalFit == FitMode.MinSize));
    }
}

// Once a frame, after LateUpdate: fitters take their preferred size, then groups place their children (outer first).
internal static class LayoutPass
{
    internal static void Run()
    {
        var live = Life.Components.Where(c => !c._destroyed && c is UIBehaviour b && b.isActiveAndEnabled).ToList();
        foreach (var f in live.OfType<ContentSizeFitter>()) f.Fit();
        foreach (var g in live.OfType<HorizontalOrVerticalLayoutGroup>().OrderBy(g => Depth(g.transform))) g.Arrange();
    }

    private static int Depth(Transform t) => t._parent == null ? 0 : 1 + Depth(t._parent);

    // A LayoutElement's value wins; else a layout group's or a text's own size; else 0.
    internal static float Size(RectTransform rt, int axis, bool minOnly)
    {
        float min = 0;
        if (rt._go.GetComponent<LayoutElement>() is { enabled: true } le)
        {
            float m = axis == 0 ? le.minWidth : le.minHeight, p = axis == 0 ? le.preferredWidth : le.preferredHeight;
            if (m >= 0) min = m;
            if (!minOnly && p >= 0) return Mathf.Max(p, min);
        }
        // For a minimum only a LayoutElement counts here, so a layout group without one gives 0;
        // Unity adds a group's padding to its children's minimum sizes.
        if (minOnly) return min;
        if (rt._go.GetComponent<HorizontalOrVerticalLayoutGroup>() is { enabled: true } g) return Mathf.Max(g.Preferred(axis), min);
        if (rt._go.GetComponent<TMP_Text>() is { enabled: true } text) return Mathf.Max(axis == 0 ? text.preferredWidth : text.preferredHeight, min);
        return min;
    }
}
