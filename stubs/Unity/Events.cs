// Plain stand-in for the Unity engine: UnityEvent and UnityAction (runtime listeners only).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

public abstract class UnityEventBase
{
    // A new event of the same type carrying the same listeners (Instantiate).
    internal abstract UnityEventBase Copy();
}

public class UnityEvent : UnityEventBase
{
    private List<UnityAction> _listeners = new();
    public void AddListener(UnityAction call) => _listeners.Add(call);
    public void Invoke()
    {
        foreach (var l in _listeners.ToArray()) l();
    }
    internal override UnityEventBase Copy()
    {
        var e = (UnityEvent)MemberwiseClone();
        e._listeners = new List<UnityAction>(_listeners);
        return e;
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    private List<UnityAction<T0>> _listeners = new();
    public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
    public void Invoke(T0 arg0)
    {
        foreach (var l in _listeners.ToArray()) l(arg0);
    }
    internal override UnityEventBase Copy()
    {
        var e = (UnityEvent<T0>)MemberwiseClone();
        e._listeners = new List<UnityAction<T0>>(_listeners);
        return e;
    }
}
