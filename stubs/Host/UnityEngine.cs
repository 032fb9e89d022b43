// Stand-in for Unity's UnityEngine core module (not served by any registry). Plain objects that keep
// their state: a hierarchy of game objects and components, rect transforms with their layout maths,
// colours, textures and sprites. Nothing is drawn.
using System.Buffers.Binary;

namespace UnityEngine;

public struct Vector2 : IEquatable<Vector2>
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public bool Equals(Vector2 other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x:0.##}, {y:0.##})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1, 1);
    public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
}

public static class Time
{
    /// <summary>Seconds since the game started; the host advances it every frame.</summary>
    public static float unscaledTime { get; set; }
}

public static class Application
{
    /// <summary>Every address the game was asked to open, in order.</summary>
    public static readonly List<string> OpenedUrls = new();
    /// <summary>
    /// Records the address and prints it; nothing is opened, unlike Unity, which hands it to the
    /// system.
    /// </summary>
    public static void OpenURL(string url)
    {
        OpenedUrls.Add(url);
        Console.WriteLine("[Application] open URL: " + url);
    }
}

public static class GUIUtility
{
    private static string _buffer = "";
    public static string systemCopyBuffer
    {
        get => _buffer;
        set { _buffer = value ?? ""; Console.WriteLine("[GUIUtility] copy buffer: " + _buffer); }
    }
}

public static class LayerMask
{
    /// <summary>
    /// Only "UI" resolves here; in Unity other built-in layers such as Default (0) resolve too.
    /// </summary>
    public static int NameToLayer(string name) => name == "UI" ? 5 : -1;
}

public class Object
{
    public string name { get; set; } = "";
    internal bool Destroyed { get; private set; }
    /// <summary>
    /// Marks the object and unparents a GameObject at once, while Unity defers destruction to the
    /// end of the frame. Components are not removed from their GameObject here.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is null) return;
        target.Destroyed = true;
        if (target is GameObject go) go.transform.SetParent(null, false);
    }
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _active = true;
    public int layer { get; set; }
    public Transform transform { get; }

    public GameObject(string name) : this(name, Array.Empty<Type>()) { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            Attach((Component)Activator.CreateInstance(type));
    }

    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent?.gameObject.activeInHierarchy ?? true);
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
    public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Gives a lazy sequence rather than Unity's array, so the hierarchy is walked again each time
    /// the result is enumerated.
    /// </summary>
    public IEnumerable<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var component in _components.OfType<T>()) yield return component;
        foreach (var child in transform.Children.ToArray())
            foreach (var component in child.gameObject.GetComponentsInChildren<T>(includeInactive))
                yield return component;
    }

    private Component Attach(Component component)
    {
        component.gameObject = this;
        _components.Add(component);
        component.Awake();
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    protected internal virtual void Awake() { }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    private readonly List<Transform> _children = new();
    public Transform parent { get; private set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    internal IReadOnlyList<Transform> Children => _children;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    /// <summary>
    /// worldPositionStays is ignored and local values are kept, whereas Unity by default adjusts
    /// them so the world position stays the same.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
    }

    public void SetAsLastSibling()
    {
        if (parent is null) return;
        parent._children.Remove(this);
        parent._children.Add(this);
    }

    /// <summary>Finds a descendant by a slash-separated path of names.</summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (var name in path.Split('/'))
        {
            current = current._children.FirstOrDefault(c => c.gameObject.name == name);
            if (current is null) return null;
        }
        return current;
    }

    /// <summary>Where this transform's origin sits in its parent's space.</summary>
    internal virtual Vector3 LocalOrigin => new Vector3(0, 0, 0);

    public Vector3 TransformPoint(Vector3 point)
    {
        var local = LocalOrigin + new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
        return parent is null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var inParent = parent is null ? point : parent.InverseTransformPoint(point);
        var offset = inParent - LocalOrigin;
        return new Vector3(offset.x / localScale.x, offset.y / localScale.y, offset.z / localScale.z);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);

    private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

    /// <summary>The rectangle in local space, relative to the pivot.</summary>
    public Rect rect
    {
        get
        {
            var parentRect = ParentRect;
            float width = parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float height = parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * width, -pivot.y * height, width, height);
        }
    }

    internal override Vector3 LocalOrigin
    {
        get
        {
            var parentRect = ParentRect;
            float anchorX = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
            float anchorY = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector3(parentRect.x + parentRect.width * anchorX + anchoredPosition.x,
                parentRect.y + parentRect.height * anchorY + anchoredPosition.y, 0);
        }
    }
}

public sealed class BoxCollider : Behaviour
{
    public bool isTrigger { get; set; }
    public Vector3 center { get; set; }
    public Vector3 size { get; set; }
}

public class Material : Object { }

public enum TextureFormat { RGBA32 = 4 }

public enum FilterMode { Bilinear = 1 }

public enum TextureWrapMode { Repeat, Clamp }

public sealed class Texture2D : Object
{
    private Color[] _pixels;
    public int width { get; private set; }
    public int height { get; private set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    /// <summary>The encoded image last loaded into the texture.</summary>
    internal byte[] EncodedData { get; private set; }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// format and mipChain are ignored; the texture only keeps its size and a blank pixel array.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
    /// <summary>
    /// Does nothing, where Unity uploads the pixels to the GPU.
    /// </summary>
    public void Apply() { }

    /// <summary>Reads the size from a PNG or JPEG header; returns false for anything else.</summary>
    internal bool Load(byte[] data)
    {
        if (data is null || data.Length < 24) return false;
        int w = 0, h = 0;
        if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
        {
            w = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        }
        else if (data[0] == 0xFF && data[1] == 0xD8)
        {
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                int length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    h = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5));
                    w = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7));
                    break;
                }
                i += 2 + length;
            }
        }
        if (w <= 0 || h <= 0) return false;
        width = w;
        height = h;
        _pixels = new Color[w * h];
        EncodedData = data;
        return true;
    }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Load(data);
}

public enum SpriteMeshType { FullRect }

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector4 border { get; private set; }

    /// <summary>
    /// pivot, pixelsPerUnit, extrude and meshType are ignored; only the texture, rect and border
    /// are kept.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
        SpriteMeshType meshType, Vector4 border)
        => new() { texture = texture, rect = rect, border = border };
}
