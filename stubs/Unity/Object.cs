// Plain stand-in for the Unity engine: Object, GameObject, components, their lifecycle, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050 // [NonSerialized]/[Serializable] flags decide what Instantiate copies, as in Unity

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    [NonSerialized] internal int _id = ++s_nextId;
    [NonSerialized] internal bool _destroyed;
    [NonSerialized] internal string _name = "";

    // A component's name is its GameObject's name.
    public string name
    {
        get => this is Component c && c._go != null ? c._go._name : _name;
        set { if (this is Component c && c._go != null) c._go._name = value; else _name = value; }
    }

    public override int GetHashCode() => _id;
    public override bool Equals(object other) =>
        other is Object o ? ReferenceEquals(this, o) || (!this && !o) : other is null && !this;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // A destroyed object compares equal to null and converts to false.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o._destroyed;

    // Deferred to the end of the current (or next) frame, as Unity does.
    public static void Destroy(Object obj)
    {
        if (obj is not null && !obj._destroyed) Life.PendingDestroy.Add(obj);
    }
    public static void DestroyImmediate(Object obj) => Life.DestroyNow(obj);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Cloner.Clone(original, null, true, position, rotation);

    // Live objects whose GameObject is active in the hierarchy.
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Life.Components.Where(c => !c._destroyed && c._go.activeInHierarchy).OfType<T>().ToArray();

    internal Object ShallowCopy() => (Object)MemberwiseClone();
    internal void NewIdentity() { _id = ++s_nextId; _destroyed = false; }
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> _components = new();
    [NonSerialized] internal Transform _transform;
    [NonSerialized] internal bool _activeSelf = true;
    public int layer { get; set; }

    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        _name = name;
        Life.GameObjects.Add(this);
        Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
        foreach (var t in components)
            if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
    }
    internal GameObject(bool raw) { Life.GameObjects.Add(this); }

    public Transform transform => _transform;
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent._go.activeInHierarchy);

    public void SetActive(bool value)
    {
        // A destroyed GameObject silently ignores SetActive here. In Unity, calling it on a
        // destroyed object throws MissingReferenceException.
        if (_activeSelf == value || _destroyed) return;
        _activeSelf = value;
        Life.Sync(this);
    }

    internal void Attach(Component c)
    {
        c._go = this;
        _components.Add(c);
        if (c is Transform t) _transform = t;
        Life.Register(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            throw new ArgumentException($"AddComponent: {type} is not a concrete Component type");
        if (typeof(Transform).IsAssignableFrom(type))
            return type == typeof(RectTransform) && !(_transform is RectTransform) ? SwapToRect() : null;
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c.NeedsRect && !(_transform is RectTransform)) SwapToRect();
        c.OnAttached();
        if (c is MonoBehaviour mb) Life.Refresh(mb);
        return c;
    }

    // A UI component (or AddComponent<RectTransform>) turns the plain Transform into a RectTransform.
    private RectTransform SwapToRect()
    {
        Transform old = _transform;
        var rt = new RectTransform { _parent = old._parent, _children = old._children };
        foreach (var ch in rt._children) ch._parent = rt;
        if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
        rt._go = this;
        rt.localPosition = old._localPosition;
        rt._localRotation = old._localRotation;
        rt._localScale = old._localScale;
        _components[_components.IndexOf(old)] = rt;
        _transform = rt;
        Life.Register(rt);
        old._destroyed = true;
        old._children = new List<Transform>();
        return rt;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => _components.Find(type.IsInstanceOfType);
    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

    internal IEnumerable<GameObject> Walk(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var ch in _transform._children.ToArray())
            foreach (var g in ch._go.Walk(includeInactive)) yield return g;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g._components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g._components).OfType<T>().ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false)
    {
        for (var t = _transform; t != null; t = t._parent)
            if ((includeInactive || t._go.activeInHierarchy) && t._go.GetComponent(type) is Component c) return c;
        return null;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go?._transform;

    public T GetComponent<T>() => _go.GetComponent<T>();
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);

    // UI components need a RectTransform on their GameObject.
    internal virtual bool NeedsRect => false;
    internal virtual void OnAttached() { }
}

public class Behaviour : Component
{
    internal bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour mb && _go != null && !_destroyed) Life.Refresh(mb);
        }
    }
    public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool _awoken, _enabledCalled, _started;
}

// The lifecycle: registries of live objects, lifecycle calls found by name, deferred destroys.
internal static class Life
{
    internal enum M { Awake, OnEnable, OnDisable, Start, FixedUpdate, Update, LateUpdate, OnDestroy }
    private static readonly string[] Names = Enum.GetNames(typeof(M));
    private static readonly Dictionary<Type, MethodInfo[]> Cache = new();

    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Component> Components = new();
    internal static readonly List<GameObject> GameObjects = new();
    internal static readonly List<Object> PendingDestroy = new();

    internal static void Register(Component c)
    {
        Components.Add(c);
        if (c is MonoBehaviour mb) Behaviours.Add(mb);
    }

    // The most-derived declaration of each lifecycle method (any visibility, no parameters).
    private static MethodInfo[] Methods(Type type)
    {
        if (Cache.TryGetValue(type, out var ms)) return ms;
        ms = new MethodInfo[Names.Length];
        const BindingFlags f = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (int i = 0; i < Names.Length; i++)
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(Names[i], f, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) { ms[i] = m; break; }
            }
        return Cache[type] = ms;
    }

    internal static void Call(MonoBehaviour b, M m)
    {
        var mi = Methods(b.GetType())[(int)m];
        if (mi == null) return;
        // Exceptions thrown by lifecycle methods are written to standard error through Report.
        // Unity sends them to its own log, as Debug.LogException does.
        try { mi.Invoke(b, null); }
        catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
    }

    // Unity logs exceptions thrown by scripts and carries on.
    internal static void Report(Exception e) => System.Console.Error.WriteLine("[Error  : Unity Log] " + e);

    internal static void Deactivate(MonoBehaviour b)
    {
        if (!b._enabledCalled) return;
        b._enabledCalled = false;
        Call(b, M.OnDisable);
    }

    // Awake once the GameObject is active; OnEnable/OnDisable as (enabled && active) changes.
    internal static void Refresh(MonoBehaviour b)
    {
        if (!b._destroyed && !b._awoken && b._go.activeInHierarchy) { b._awoken = true; Call(b, M.Awake); }
        if (b._destroyed) return;
        if (!b.isActiveAndEnabled) Deactivate(b);
        else if (!b._enabledCalled) { b._enabledCalled = true; Call(b, M.OnEnable); }
    }

    // After an activation or hierarchy change: Awake/OnEnable/OnDisable where the state changed.
    internal static void Sync(GameObject root)
    {
        if (root._destroyed) return;
        foreach (var c in root._components.ToArray())
            if (c is MonoBehaviour mb) Refresh(mb);
        foreach (var ch in root._transform._children.ToArray()) Sync(ch._go);
    }

    internal static void RunStarts()
    {
        foreach (var b in Behaviours.ToArray())
            if (!b._started && b._enabledCalled && !b._destroyed) { b._started = true; Call(b, M.Start); }
    }

    internal static void RunPhase(M m)
    {
        foreach (var b in Behaviours.ToArray())
            if (b._started && b._enabledCalled && !b._destroyed) Call(b, m);
    }

    internal static void Flush()
    {
        var list = PendingDestroy.ToArray();
        PendingDestroy.Clear();
        foreach (var o in list) DestroyNow(o);
        Behaviours.RemoveAll(b => b._destroyed);
        Components.RemoveAll(c => c._destroyed);
        GameObjects.RemoveAll(g => g._destroyed);
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o._destroyed) return;
        switch (o)
        {
            case GameObject go: DestroyTree(go); break;
            case Transform:
                Report(new InvalidOperationException("Destroying the Transform component is not allowed; destroy the GameObject."));
                break;
            case Component c:
                if (c is MonoBehaviour mb)
                {
                    Deactivate(mb);
                    if (mb._awoken) Call(mb, M.OnDestroy);
                }
                c._go?._components.Remove(c);
                c._destroyed = true;
                break;
            default: o._destroyed = true; break;
        }
    }

    private static void DestroyTree(GameObject go)
    {
        var all = go.Walk(true).ToList();
        foreach (var g in all)
            foreach (var c in g._components.ToArray())
                if (c is MonoBehaviour mb) Deactivate(mb);
        foreach (var g in all)
            foreach (var c in g._components.ToArray())
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) Call(mb, M.OnDestroy);
        foreach (var g in all)
        {
            foreach (var c in g._components) c._destroyed = true;
            g._destroyed = true;
        }
        var t = go._transform;
        t._parent?._children.Remove(t);
        t._parent = null;
    }

    // Engine reset: every live GameObject goes, as on a scene unload.
    internal static void Reset()
    {
        foreach (var g in GameObjects.ToArray())
            if (!g._destroyed && g._transform._parent == null) DestroyNow(g);
        PendingDestroy.Clear();
        Flush();
    }
}

// Instantiate: a deep copy of the GameObject hierarchy with references into it remapped.
internal static class Cloner
{
    private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

    internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
    {
        if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original as GameObject ?? (original as Component)?._go;
        if (src == null)
        {
            // A non-GameObject original is copied with MemberwiseClone, which takes every field,
            // [NonSerialized] ones included, so lists and other objects it refers to are shared
            // with the original. Unity copies only serialized fields, through serialization, so
            // its copy gets its own lists.
            var copy = original.ShallowCopy();
            copy.NewIdentity();
            copy._name = original._name + "(Clone)";
            return (T)copy;
        }

        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component, Component)>();
        GameObject root = CloneTree(src, map, pairs);
        root._name = src._name + "(Clone)";
        root._activeSelf = false; // no lifecycle until the copy is complete
        foreach (var (s, d) in pairs) CopyFields(s, d, map);

        Transform t = root._transform, st = src._transform;
        if (pos.HasValue || parent == null || worldStays)
        {
            t.localPosition = pos ?? st.position;
            t._localRotation = rot ?? st.rotation;
        }
        if (parent != null) t.SetParent(parent, worldStays);
        root._activeSelf = src._activeSelf;
        Life.Sync(root);
        return original is GameObject ? (T)(Object)root : (T)map[original];
    }

    private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(true) { _name = src._name, layer = src.layer, _activeSelf = src._activeSelf };
        map[src] = go;
        foreach (var c in src._components)
        {
            var nc = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(nc);
            map[c] = nc;
            pairs.Add((c, nc));
        }
        foreach (var ch in src._transform._children)
        {
            var cg = CloneTree(ch._go, map, pairs);
            cg._transform._parent = go._transform;
            go._transform._children.Add(cg._transform);
        }
        return go;
    }

    private static FieldInfo[] FieldsOf(Type type)
    {
        if (Fields.TryGetValue(type, out var fs)) return fs;
        var list = new List<FieldInfo>();
        // Every instance field not marked [NonSerialized] is collected, private ones included.
        // Unity copies only public fields and fields marked [SerializeField]. Other private fields
        // therefore keep their initial values in a Unity copy but take the original's values in
        // this stub.
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.Attributes & FieldAttributes.NotSerialized) == 0) list.Add(f);
        return Fields[type] = list.ToArray();
    }

    private static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
    }

    private static bool Plain(Type t) => !(t.Namespace ?? "").StartsWith("System") && !(t.Namespace ?? "").StartsWith("Microsoft");

    private static object Remap(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        if (v is string || v is Delegate || v is Type || v is MemberInfo) return v;
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum) return v;
        if (t.IsValueType)
        {
            // v is a fresh box: remap the struct's own references in place.
            if (Plain(t)) CopyFields(v, v, map);
            return v;
        }
        if (map.TryGetValue(v, out var done)) return done;
        // The copy keeps the listeners added with AddListener. In Unity such runtime listeners are
        // not serialized, so an instantiated copy has none of them.
        if (v is Events.UnityEventBase e) return map[v] = e.Copy();
        if (v is Array a && t.GetArrayRank() == 1)
        {
            var na = Array.CreateInstance(t.GetElementType(), a.Length);
            map[v] = na;
            for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
            return na;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var nl = (IList)Activator.CreateInstance(t);
            map[v] = nl;
            foreach (var x in (IList)v) nl.Add(Remap(x, map));
            return nl;
        }
        if ((t.Attributes & TypeAttributes.Serializable) != 0 && Plain(t))
        {
            // [Serializable] plain classes are copied, as Unity serializes them with the component.
            var n = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
        return v;
    }
}
