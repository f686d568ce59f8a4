// Stand-in for UnityEngine's drawing types (textures, sprites, renderers, materials, cameras) as plain data, so the plug-ins run without the engine. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RFloat = 18, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        [NonSerialized] internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;
        public float mipMapBias;
        public Vector2 texelSize => new Vector2(1f / w, 1f / h);
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public int mipmapCount { get; private set; } = 1;
        public int appliedCount { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; Size(width, height);
            if (mipChain) { int m = 1, s = Math.Max(width, height); while (s > 1) { s >>= 1; m++; } mipmapCount = m; }
        }
        internal override void AfterClone() { px = (Color[])px.Clone(); }
        void Size(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color[w * h]; }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.white)); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.black)); return t; } }
        static Color[] Fill(int n, Color c) { var a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public void SetPixel(int x, int y, Color color) => px[Index(x, y)] = color;
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color GetPixel(int x, int y) => px[Index(x, y)];
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f; int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy); float tx = fx - x, ty = fy - y;
            return Color.LerpUnclamped(Color.LerpUnclamped(GetPixel(x, y), GetPixel(x + 1, y), tx), Color.LerpUnclamped(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx), ty);
        }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int bw, int bh)
        {
            var r = new Color[bw * bh];
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) r[j * bw + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, px, px.Length); }
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            if (colors.Length < bw * bh) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, colors[j * bw + i]);
        }
        public Color32[] GetPixels32() { var r = new Color32[px.Length]; for (int i = 0; i < px.Length; i++) r[i] = px[i]; return r; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < px.Length && i < colors.Length; i++) px[i] = colors[i]; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => appliedCount++;
        public bool Reinitialize(int width, int height) { Size(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat f, bool mipChain) { format = f; Size(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        // PNG: reads the size from the IHDR chunk; the pixels start blank.
        internal bool Load(byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int BE(int o) => (data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3];
            int width = BE(16), height = BE(20);
            if (width <= 0 || height <= 0) return false;
            Size(width, height); format = TextureFormat.RGBA32; Apply();
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, new Vector4());
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, new Vector4());
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4());
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError("Could not create sprite: rect outside the texture"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out var s) || !s) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => props[n] = f;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int i) => props[n] = (float)i;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public Vector4 GetVector(string n) => props.TryGetValue(n, out var v) && v is Vector4 x ? x : new Vector4();
    }

    public class Renderer : Component
    {
        [NonSerialized] Material mat;
        internal bool m_RendererEnabled = true;
        public bool enabled { get => m_RendererEnabled; set => m_RendererEnabled = value; }
        public bool isVisible => m_RendererEnabled && go != null && go.activeInHierarchy;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public int sortingLayerID;
        public Material sharedMaterial;
        public Material material { get { if (mat == null) { mat = sharedMaterial != null ? new Material(sharedMaterial) : new Material(Shader.Find("Sprites/Default")); sharedMaterial = mat; } return mat; } set { mat = value; sharedMaterial = value; } }
        public Material[] materials { get => new[] { material }; set => material = value != null && value.Length > 0 ? value[0] : null; }
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public SpriteDrawMode drawMode;
        public Vector2 size = Vector2.one;
        public SpriteMaskInteraction maskInteraction;
        public override Bounds bounds
        {
            get
            {
                Vector2 s = drawMode != SpriteDrawMode.Simple ? size : sprite != null ? (Vector2)sprite.bounds.size : Vector2.zero;
                Vector3 c = sprite != null && drawMode == SpriteDrawMode.Simple ? sprite.bounds.center : Vector3.zero;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 4; i++) b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -s.x / 2 : s.x / 2, (i & 2) == 0 ? -s.y / 2 : s.y / 2)));
                return b;
            }
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.SolidColor;
        public int cullingMask = -1;
        public Rect rect = new Rect(0, 0, 1, 1);
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main { get { foreach (var c in Engine.cameras) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c; return null; } }
        public static Camera current => main;
        public static Camera[] allCameras => Engine.cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        float HalfHeight(float z) => orthographic ? orthographicSize : Math.Abs(z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float hh = HalfHeight(p.z), hw = hh * aspect;
            Vector3 local = new Vector3((p.x / Screen.width * 2f - 1f) * hw, (p.y / Screen.height * 2f - 1f) * hh, p.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float hh = HalfHeight(local.z), hw = hh * aspect;
            return new Vector3((local.x / hw + 1f) * 0.5f * Screen.width, (local.y / hh + 1f) * 0.5f * Screen.height, local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * Screen.width, p.y * Screen.height, p.z);
    }
}
