// Plain stand-in for Valheim: the one-line text prompt (TextInput) and the popup stack (UnifiedPopup, YesNoPopup).
//
// Host API
//   new GameObject("TextInput").AddComponent<TextInput>(); after RequestText: m_inputField.text = "…"; OnEnter() (or Return) / OnCancel()
//   ((YesNoPopup)UnifiedPopup.Peek()).Yes() / .No() presses the shown popup's buttons
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// Something a TextInput prompt edits: it supplies the starting text and receives the entered one.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public TMP_InputField m_inputField;
    public TextReceiver m_queuedSign;
    public int m_hiddenFrame = -1;

    public void Awake()
    {
        instance = this;
        RectTransform canvas = GuiBuild.Canvas("TextInputCanvas", transform);
        m_panel = GuiBuild.Rect("panel", canvas).gameObject;
        m_topic = GuiBuild.Text("topic", m_panel.transform, "");
        m_inputField = GuiBuild.Rect("InputField", m_panel.transform).gameObject.AddComponent<TMP_InputField>();
        m_inputField.textComponent = GuiBuild.Text("Text", m_inputField.transform, "");
        m_inputField.onSubmit.AddListener(_ => OnEnter());
        m_panel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeInHierarchy;

    // Opens the prompt with the receiver's current text; Enter hands the new text back.
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance != null ? Localization.instance.Localize(topic) : topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
        m_inputField.ActivateInputField();
    }

    public void Update()
    {
        if (!IsVisible()) return;
        if (ZInput.GetKeyDown(KeyCode.Escape)) OnCancel();
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
    }

    public void OnEnter()
    {
        if (!IsVisible()) return;
        TextReceiver sign = m_queuedSign;
        string text = m_inputField.text;
        Hide();
        sign?.SetText(text);
    }

    public void OnCancel() => Hide();

    public void Hide()
    {
        m_queuedSign = null;
        m_panel.SetActive(false);
        m_hiddenFrame = Time.frameCount;
    }
}

public delegate void PopupButtonCallback();

// A popup on the stack: the top one is shown.
public abstract class PopupBase
{
    public string text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true)
    {
        this.text = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }

    // What the Yes and No buttons do.
    public void Yes() => yesCallback?.Invoke();
    public void No() => noCallback?.Invoke();
}

public static class UnifiedPopup
{
    public static readonly Stack<PopupBase> Popups = new Stack<PopupBase>();
    public static int _lastVisibleFrame = -1;

    public static void Push(PopupBase popup)
    {
        Popups.Push(popup);
        _lastVisibleFrame = Time.frameCount;
    }

    public static void Pop()
    {
        if (Popups.Count > 0) Popups.Pop();
        _lastVisibleFrame = Time.frameCount;
    }

    // The popup shown now, or null.
    public static PopupBase Peek() => Popups.Count > 0 ? Popups.Peek() : null;

    public static bool IsVisible() => Popups.Count > 0;

    public static bool WasVisibleThisFrame() => IsVisible() || _lastVisibleFrame == Time.frameCount;
}
