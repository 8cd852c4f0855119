// Plain stand-in for the Unity engine: assets, camera, renderers, colliders and canvas components (state only, no rendering).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Sprite : Object
{
    public Vector4 border;
}

public class Shader : Object
{
    /// <summary>
    /// Find sees only shaders made with this stub's constructor; Unity's Shader.Find searches the
    /// shaders the build includes, and Unity's Shader has no public constructor.
    /// </summary>
    private static readonly List<Shader> Known = new();
    public Shader(string name) { _name = name; Known.Add(this); }
    // Null unless a shader of that name was created.
    public static Shader Find(string name) => Known.Find(s => s && s.name == name);
}

public class Material : Object
{
    public Material(Shader shader) { this.shader = shader; _name = shader ? shader.name : ""; }
    public Shader shader;
}

public class Camera : Behaviour
{
    public float nearClipPlane = 0.3f;
}

public class Renderer : Component
{
    public Material sharedMaterial;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public bool receiveShadows = true;
    public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
}

public enum LineAlignment { View, TransformZ }

public class LineRenderer : Renderer
{
    private Vector3[] _positions = new Vector3[2];
    public bool useWorldSpace = true;
    public LineAlignment alignment;
    public int numCapVertices;
    public float startWidth = 1f, endWidth = 1f;
    public Gradient colorGradient = new();
    public int positionCount
    {
        get => _positions.Length;
        set => System.Array.Resize(ref _positions, Mathf.Max(0, value));
    }
    public void SetPosition(int index, Vector3 position)
    {
        if (index < 0 || index >= _positions.Length) Life.Report(new System.IndexOutOfRangeException($"SetPosition({index}) with positionCount {_positions.Length}"));
        else _positions[index] = position;
    }
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient
{
    public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = (GradientColorKey[])colorKeys.Clone();
        this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
    }
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    // World box of a local box (rotation ignored).
    internal Bounds WorldBox(Vector3 center, Vector3 size)
    {
        Vector3 s = transform.lossyScale;
        return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
    }

    internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }

    internal static Vector3 OnSphere(Vector3 c, float r, Vector3 p)
    {
        Vector3 d = p - c;
        return d.magnitude <= r ? p : c + d.normalized * r;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * MaxScale));
    public override Vector3 ClosestPoint(Vector3 position) => OnSphere(transform.TransformPoint(center), radius * MaxScale, position);
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;
    public int direction = 1; // 0 = x, 1 = y, 2 = z

    private Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;

    public override Bounds bounds => WorldBox(center, Vector3.one * (2f * radius) + Axis * Mathf.Max(0f, height - 2f * radius));

    public override Vector3 ClosestPoint(Vector3 position)
    {
        float half = Mathf.Max(0f, height * 0.5f - radius);
        Vector3 a = transform.TransformPoint(center - Axis * half), b = transform.TransformPoint(center + Axis * half);
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
        return OnSphere(a + ab * t, radius * MaxScale, position);
    }
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    public override Bounds bounds => WorldBox(center, size);
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Vector3 l = transform.InverseTransformPoint(position), h = size * 0.5f;
        l = new Vector3(Mathf.Clamp(l.x, center.x - h.x, center.x + h.x), Mathf.Clamp(l.y, center.y - h.y, center.y + h.y),
            Mathf.Clamp(l.z, center.z - h.z, center.z + h.z));
        return transform.TransformPoint(l);
    }
}

public class Canvas : Behaviour
{
    // The top-most canvas among this one and its ancestors.
    public Canvas rootCanvas
    {
        get
        {
            Canvas top = this;
            for (var t = transform._parent; t != null; t = t._parent)
            {
                var c = t._go.GetComponent<Canvas>();
                if (c != null) top = c;
            }
            return top;
        }
    }

    internal override bool NeedsRect => true;

    // A root canvas covers the screen: (0,0) bottom-left to (width,height) top-right.
    internal override void OnAttached()
    {
        // With no render mode here, a canvas with no canvas above it is always sized to the
        // screen; in Unity a world-space canvas keeps a rect of its own.
        if (transform._parent != null && transform._parent._go.GetComponentInParent<Canvas>(true) != null) return;
        var rt = (RectTransform)transform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
    }
}

/// <summary>
/// Holds only alpha, interactable and ignoreParentGroups; Unity's blocksRaycasts is absent.
/// </summary>
public class CanvasGroup : Behaviour
{
    public float alpha = 1f;
    public bool interactable = true;
    public bool ignoreParentGroups;
}

/// <summary>
/// An empty component here, while Unity's CanvasRenderer carries the mesh, colour and alpha of a UI
/// element.
/// </summary>
public class CanvasRenderer : Component { }
