// Plain stand-in for the Unity engine: the UI event system, with a host-side pointer API (click, hover, scroll).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public abstract class UIBehaviour : MonoBehaviour
{
    public virtual bool IsActive() => isActiveAndEnabled;
}

public interface IEventSystemHandler { }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

public class PointerEventData
{
    public enum InputButton { Left, Right, Middle }
    public PointerEventData(EventSystem eventSystem) { }
    public InputButton button;
    public Vector2 scrollDelta;
}

public class EventSystem : UIBehaviour
{
    private static EventSystem s_current;
    [NonSerialized] private GameObject _selected;
    [NonSerialized] private readonly List<GameObject> _hovered = new();

    public static EventSystem current { get => s_current; set => s_current = value; }
    public GameObject currentSelectedGameObject => _selected;

    private void OnEnable() => s_current = this;
    private void OnDisable() { if (ReferenceEquals(s_current, this)) s_current = null; }

    public void SetSelectedGameObject(GameObject selected)
    {
        if (ReferenceEquals(_selected, selected)) return;
        GameObject old = _selected;
        _selected = selected;
        if (old) foreach (var s in old.GetComponents<Selectable>()) s.SelectionChanged(false);
        if (selected) foreach (var s in selected.GetComponents<Selectable>()) s.SelectionChanged(true);
    }

    // A focused input field submits on Enter and lets go on Escape, as the input module does.
    private void Update()
    {
        var field = _selected ? _selected.GetComponent<TMP_InputField>() : null;
        if (field == null || !field.isFocused) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            field.onSubmit.Invoke(field.text);
            field.DeactivateInputField();
        }
        else if (Input.GetKeyDown(KeyCode.Escape)) field.DeactivateInputField();
    }

    private static bool Listens(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

    private static List<T> HandlersOn<T>(GameObject go) where T : class
    {
        var list = new List<T>();
        if (go && go.activeInHierarchy)
            foreach (var c in go._components.ToArray())
                if (c is T h && Listens(c)) list.Add(h);
        return list;
    }

    // The handlers on the first GameObject, from target up through its parents, that has any.
    private static List<T> Bubble<T>(GameObject target) where T : class
    {
        for (var t = target ? target.transform : null; t != null; t = t._parent)
        {
            var list = HandlersOn<T>(t._go);
            if (list.Count > 0) return list;
        }
        return new List<T>();
    }

    private static void Send<T>(List<T> handlers, Action<T> call)
    {
        foreach (var h in handlers)
            try { call(h); } catch (Exception e) { Life.Report(e); }
    }

    private PointerEventData Data(PointerEventData.InputButton button) =>
        new PointerEventData(this) { button = button };

    // Host side: a click on target. A left press selects the Selectable under it (or clears the selection).
    public void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        if (!target || !target.activeInHierarchy) return;
        if (button == PointerEventData.InputButton.Left)
        {
            var sel = Bubble<Selectable>(target);
            SetSelectedGameObject(sel.Count > 0 ? sel[0].gameObject : null);
        }
        var data = Data(button);
        Send(Bubble<IPointerClickHandler>(target), h => h.OnPointerClick(data));
    }

    // Host side: the pointer moves onto target; it enters target and its parents, and leaves what it was over.
    public void PointerEnter(GameObject target)
    {
        var chain = new List<GameObject>();
        for (var t = target ? target.transform : null; t != null; t = t._parent) chain.Add(t._go);
        var data = Data(PointerEventData.InputButton.Left);
        foreach (var old in _hovered.ToArray())
            if (!chain.Contains(old)) Send(HandlersOn<IPointerExitHandler>(old), h => h.OnPointerExit(data));
        for (int i = chain.Count - 1; i >= 0; i--)
            if (!_hovered.Contains(chain[i])) Send(HandlersOn<IPointerEnterHandler>(chain[i]), h => h.OnPointerEnter(data));
        _hovered.Clear();
        _hovered.AddRange(chain);
    }

    // Host side: the pointer leaves target (and whatever it hovers inside it).
    public void PointerExit(GameObject target)
    {
        if (!target) return;
        var leaving = _hovered.FindAll(g => g && g.transform.IsChildOf(target.transform));
        if (!leaving.Contains(target)) leaving.Add(target);
        var data = Data(PointerEventData.InputButton.Left);
        foreach (var g in leaving) Send(HandlersOn<IPointerExitHandler>(g), h => h.OnPointerExit(data));
        _hovered.RemoveAll(leaving.Contains);
    }

    // Host side: a mouse wheel turn over target (positive = up).
    public void Scroll(GameObject target, float delta)
    {
        var data = Data(PointerEventData.InputButton.Left);
        data.scrollDelta = new Vector2(0f, delta);
        Send(Bubble<IScrollHandler>(target), h => h.OnScroll(data));
    }
}
