// Stand-in for UnityEngine's drawing types (textures, sprites, renderers, cameras) as plain data, so the plug-ins run without the engine. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        [NonSerialized] internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); }
        internal override void AfterClone() { px = (Color[])px.Clone(); }
        void Size(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color[w * h]; }
        int Index(int x, int y) => Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1);
        public void SetPixel(int x, int y, Color color) => px[Index(x, y)] = color;
        public void SetPixels(Color[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, px, px.Length); }
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            if (colors.Length < bw * bh) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, colors[j * bw + i]);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// The body is empty here. Unity uploads the pixel data to the GPU and can build mipmaps or
        /// drop the readable copy. This stub keeps only its CPU array, so none of the flags change
        /// anything.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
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
            Size(width, height);
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Unity decodes PNG or JPG data into pixels and resizes the texture. This stub accepts
        /// only a PNG header, resizes to the size stated there and leaves every pixel blank, so JPG
        /// or any other data returns false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError("Could not create sprite: rect outside the texture"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit, name = texture.name };
        }
    }

    public class Renderer : Component
    {
        internal bool m_RendererEnabled = true;
        public bool enabled { get => m_RendererEnabled; set => m_RendererEnabled = value; }
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public float aspect => (float)Screen.width / Screen.height;
        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main { get { foreach (var c in Engine.cameras) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c; return null; } }
    }
}
