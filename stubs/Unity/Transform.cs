// Plain stand-in for the Unity engine: Transform and RectTransform hierarchy with plain, consistent maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal List<Transform> _children = new();
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;
    internal Vector3 _localScale = Vector3.one;

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform GetChild(int index) => _children[index];

    // A direct child by name, or a "a/b" path; null when missing.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
            if ((t = t._children.Find(c => c.name == part)) is null) return null;
        return t;
    }

    // Enumerates a snapshot, so children can be destroyed or moved while iterating.
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent)) return;
        if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("SetParent: a transform cannot be its own ancestor");
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        if (worldPositionStays)
        {
            rotation = wr;
            position = wp;
            var ps = p != null ? p.lossyScale : Vector3.one;
            _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        if (_go != null) Life.Sync(_go);
    }

    /// <summary>
    /// A root transform gives 0 here, and SetSiblingIndex, and so SetAsLastSibling, leave it where
    /// it is; in Unity, roots have their own order among the scene's roots, which these calls read
    /// and change.
    /// </summary>
    public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;
    public void SetSiblingIndex(int index)
    {
        if (_parent == null) return;
        var list = _parent._children;
        list.Remove(this);
        list.Insert(Mathf.Clamp(index, 0, list.Count), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 l = localPosition + _localRotation * Vector3.Scale(_localScale, p);
        return _parent == null ? l : _parent.TransformPoint(l);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 l = (_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition;
        l = Quaternion.Inverse(_localRotation) * l;
        return new Vector3(Div(l.x, _localScale.x), Div(l.y, _localScale.y), Div(l.z, _localScale.z));
    }

    internal static float Div(float a, float b) => b == 0f ? 0f : a / b;
}

// Anchored layout: the rect comes from the parent's rect, the anchors and sizeDelta; the pivot sits
// at anchoredPosition from the anchor reference point.
public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    internal Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
    internal Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f);
    internal float _z;

    public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
    public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
    public Vector2 pivot { get => _pivot; set => _pivot = value; }
    public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
    public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

    public Vector2 offsetMin
    {
        get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
        set
        {
            Vector2 d = value - offsetMin;
            _sizeDelta -= d;
            _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
        }
    }
    public Vector2 offsetMax
    {
        get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
        set
        {
            Vector2 d = value - offsetMax;
            _sizeDelta += d;
            _anchoredPosition += Vector2.Scale(d, _pivot);
        }
    }

    private Rect ParentRect => _parent is RectTransform p ? p.rect : default;

    public Rect rect
    {
        get
        {
            Vector2 size = Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }
    }

    private Vector2 AnchorReference
    {
        get
        {
            Rect pr = ParentRect;
            return pr.position + Vector2.Scale(pr.size, _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot));
        }
    }

    public override Vector3 localPosition
    {
        get { Vector2 a = AnchorReference + _anchoredPosition; return new Vector3(a.x, a.y, _z); }
        set { _anchoredPosition = new Vector2(value.x, value.y) - AnchorReference; _z = value.z; }
    }

    // Bottom-left, top-left, top-right, bottom-right.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        if (fourCornersArray == null || fourCornersArray.Length < 4)
        {
            Life.Report(new ArgumentException("GetWorldCorners needs an array of 4 elements"));
            return;
        }
        Rect r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
        fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
        fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        Vector2 parentSize = ParentRect.size;
        if (axis == Axis.Horizontal) _sizeDelta.x = size - parentSize.x * (_anchorMax.x - _anchorMin.x);
        else _sizeDelta.y = size - parentSize.y * (_anchorMax.y - _anchorMin.y);
    }
}
