// Stand-in for UnityEngine's core as the mod uses it: value types with real math, the object world
// (Object registry, GameObject/Component/Transform trees), textures with real pixels, materials,
// Screen, Time and Application. Plain managed objects; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => default;
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => Fmt.Of("({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => Fmt.Of("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => Fmt.Of("({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        private static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public override string ToString() => Fmt.Of("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public static Rect zero => default;
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => Fmt.Of("(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        private float[] Cells => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.Cells, y = b.Cells, m = new float[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++) m[i] += x[i / 4 * 4 + k] * y[k * 4 + i % 4];
            return new Matrix4x4
            {
                m00 = m[0], m01 = m[1], m02 = m[2], m03 = m[3], m10 = m[4], m11 = m[5], m12 = m[6], m13 = m[7],
                m20 = m[8], m21 = m[9], m22 = m[10], m23 = m[11], m30 = m[12], m31 = m[13], m32 = m[14], m33 = m[15],
            };
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float len) => Clamp(t - Floor(t / len) * len, 0f, len);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    internal static class Fmt
    {
        public static string Of(string f, params object[] a) => string.Format(CultureInfo.InvariantCulture, f, a);
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Every Unity object the stand-in world makes is live until destroyed, and is found by
    /// FindObjectsByType / Resources.FindObjectsOfTypeAll.</summary>
    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> _live = new();
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        private string _name = "";
        private bool _destroyed;

        public Object() { lock (_live) _live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => _id;
        /// <summary>
        /// Gives the short type name, as in "Cube (GameObject)", where Unity gives the full one,
        /// "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Takes effect at once: the object turns false and leaves the registry, and a GameObject's
        /// children and components go with it before the call returns. Unity instead puts
        /// destruction off until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj._destroyed = true;
            lock (_live) _live.Remove(obj);
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        /// <summary>Whether FindObjectsByType without inactive objects sees it.</summary>
        private protected virtual bool IsActive => true;

        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

        /// <summary>
        /// The sort mode is not read, so results come in the order the objects were made.
        /// </summary>
        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => new Il2CppArrayBase<T>(Live<T>().Where(o => inactive == FindObjectsInactive.Include || o.IsActive).ToArray());

        internal static List<T> Live<T>() where T : Object
        {
            lock (_live) return _live.OfType<T>().ToList();
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppArrayBase<T>(Object.Live<T>().ToArray());
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public GameObject() : this(null) { }

        public GameObject(string name)
        {
            this.name = name ?? "New Game Object";
            new Transform().Attach(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;
        private protected override bool IsActive => activeInHierarchy;

        /// <summary>A Transform added (a RectTransform) takes the place of the one the object had.</summary>
        internal void Add(Component c)
        {
            if (c is Transform t)
            {
                var old = transform;
                transform = t;
                if (old != null)
                {
                    _components.Remove(old);
                    t.parent = old.parent;
                    foreach (var child in old.Children.ToArray()) child.parent = t;
                    old.parent = null;
                }
            }
            _components.Add(c);
        }

        internal void Remove(Component c) => _components.Remove(c);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => new Il2CppArrayBase<T>(InChildren<T>(includeInactive).ToArray());

        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in _components.OfType<T>()) yield return c;
            foreach (var child in transform.Children.ToArray())
                foreach (var c in child.gameObject.InChildren<T>(includeInactive)) yield return c;
        }

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.parent = null;
            foreach (var c in _components.ToArray()) Destroy(c);
        }
    }

    /// <summary>A component lives on a GameObject: the one it was added to, or else one of its own.</summary>
    public class Component : Object
    {
        private GameObject _go;

        internal void Attach(GameObject go)
        {
            _go?.Remove(this);
            _go = go;
            go.Add(this);
        }

        public GameObject gameObject
        {
            // A component made with new gets, on first use, a GameObject of its own named after
            // its type. In Unity, components come only from AddComponent and always have one.
            get
            {
                if (ReferenceEquals(_go, null)) Attach(new GameObject(GetType().Name));
                return _go;
            }
        }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        private protected override bool IsActive => gameObject.activeInHierarchy;
        private protected override void OnDestroyed() => _go?.Remove(this);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }

        /// <summary>World position; a parent moving does not move it.</summary>
        public Vector3 position { get; set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }
    }

    /// <summary>Placed by position (its centre, in screen pixels with y from the bottom) and sizeDelta.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            float x0 = position.x - sizeDelta.x / 2f, y0 = position.y - sizeDelta.y / 2f, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            fourCornersArray[0] = new Vector3(x0, y0, position.z);
            fourCornersArray[1] = new Vector3(x0, y1, position.z);
            fourCornersArray[2] = new Vector3(x1, y1, position.z);
            fourCornersArray[3] = new Vector3(x1, y0, position.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>No projection here: a camera sees world points at their own x and y.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Camera : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class Texture : Object
    {
        /// <summary>Pixels row by row from the bottom, as Unity keeps them.</summary>
        internal Color32[] Pixels = Array.Empty<Color32>();
        private protected int _width, _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        private protected void Size(int w, int h)
        {
            _width = w;
            _height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        /// <summary>
        /// Format and mipChain are ignored: pixels are always kept as Color32, with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Size(width, height);

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(_white.Pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            for (int i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i];
        }

        public Il2CppStructArray<Color> GetPixels() => Pixels.Select(p => (Color)p).ToArray();

        /// <summary>
        /// Does nothing. SetPixels32 already writes the pixels that GetPixels, ReadPixels and Blit
        /// read, and makeNoLongerReadable does not drop them as it does in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from RenderTexture.active: source x, y from its bottom-left to destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            // With no active RenderTexture nothing is copied, where Unity reads from the screen
            // instead.
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.width || fy >= src.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    Pixels[ty * width + tx] = src.Pixels[fy * src.width + fx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always makes a new texture and ignores depthBuffer, format and readWrite. There is no
        /// pool as in Unity, so ReleaseTemporary simply destroys it.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var t = new RenderTexture();
            t.Size(w, h);
            return t;
        }

        public static void ReleaseTemporary(RenderTexture t) => Object.Destroy(t);
    }

    public static class Graphics
    {
        /// <summary>Each destination pixel takes the source pixel at uv * scale + offset (nearest).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unlike Unity's Blit, this never reads the source's filterMode or wrapMode, so UVs
            // out of range clamp to the edge pixel even under Repeat. It also does not make dest
            // the active RenderTexture as Unity does.
            if (source == null || dest == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    int sx = Mathf.Clamp(Mathf.FloorToInt(u * source.width), 0, source.width - 1);
                    int sy = Mathf.Clamp(Mathf.FloorToInt(v * source.height), 0, source.height - 1);
                    dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    /// <summary>The host lists a shader's properties in Properties.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new();

        public readonly List<(string name, Rendering.ShaderPropertyType type)> Properties = new();

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int i) => Properties[i].name;
        public Rendering.ShaderPropertyType GetPropertyType(int i) => Properties[i].type;
    }

    /// <summary>Property values by name (or Shader.PropertyToID); the host sets them with Set*.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        /// <summary>
        /// Also true for a name that was only set through a Set method, even if the shader does not
        /// list it, whereas Unity asks the shader alone.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name)) || shader != null && shader.Properties.Any(p => p.name == name);

        private T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here so the host can choose a size, starting at 1920 by 1080. In Unity these
        /// are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>The host's frame loop moves the clock with Advance.</summary>
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
        }
    }

    /// <summary>URLs are not opened here: each is printed and kept in Opened.</summary>
    public static class Application
    {
        public static readonly List<string> Opened = new();

        public static void OpenURL(string url)
        {
            lock (Opened) Opened.Add(url);
            Console.WriteLine("[Application] OpenURL " + url);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here because the mod imports the namespace.</summary>
    public static class SceneManager { }
}
