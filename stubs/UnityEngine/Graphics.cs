// Plain stand-in for Unity's rendering types (Texture2D, Sprite, RenderTexture, Camera,
// renderers, Canvas, Font, Resources, IMGUI, ScreenCapture, Physics2D, Animator). A renderer is
// not rebuilt: Camera.Render only clears its target to the background colour and GUI draws
// nothing. Texture2D keeps its pixels; EncodeToPNG/LoadImage write and read real PNG bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, camera, renderer, canvas, font, resource, IMGUI, screen-capture
    /// and 2D physics types, and most members only store what is set. Texture2D keeps a bottom-up
    /// Color32 array that SetPixel, ReadPixels and LoadImage fill and EncodeToPNG reads.
    /// Camera.main, Resources.FindObjectsOfTypeAll and Physics2D look up live objects through
    /// EngineLoop.AllObjects.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip flag are ignored in this stub, unlike Unity, which keeps the given
        /// format and builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Apply does nothing here, unlike Unity, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// <summary>Copies from RenderTexture.active, as the engine reads back the GPU target.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active RenderTexture this stub leaves the pixels as they are, unlike Unity,
            // which then reads from the screen.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.pixels[Math.Clamp((int)source.y + y, 0, rt.height - 1) * rt.width + Math.Clamp((int)source.x + x, 0, rt.width - 1)]);
        }

        /// <summary>RGBA, 8 bits, rows bottom-up as Unity keeps them (PNG rows run top-down).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var c = pixels[y * width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBE(header, 0, width); WriteBE(header, 4, height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>Decodes an 8-bit RGB or RGBA, non-interlaced PNG; false for anything else.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Only PNG is accepted and markNonReadable is ignored, unlike Unity, which also
            // decodes JPG and can drop the readable copy.
            try
            {
                if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80) return false;
                int w = 0, h = 0, type = 0;
                var idat = new MemoryStream();
                for (int pos = 8; pos + 8 <= data.Length;)
                {
                    int len = ReadBE(data, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = ReadBE(data, pos + 8); h = ReadBE(data, pos + 12); type = data[pos + 17];
                        if (data[pos + 16] != 8 || (type != 6 && type != 2) || data[pos + 20] != 0) return false;
                    }
                    else if (kind == "IDAT") idat.Write(data, pos + 8, len);
                    pos += 12 + len;
                }
                if (w <= 0 || h <= 0) return false;
                int bpp = type == 6 ? 4 : 3, stride = w * bpp;
                var raw = new MemoryStream();
                idat.Position = 0;
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                var bytes = raw.ToArray();
                if (bytes.Length < (stride + 1) * h) return false;
                var prev = new byte[stride];
                Resize(w, h);
                for (int row = 0; row < h; row++)
                {
                    int filter = bytes[row * (stride + 1)];
                    var line = new byte[stride];
                    Array.Copy(bytes, row * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                        line[i] = (byte)(line[i] + add);
                    }
                    for (int x = 0; x < w; x++)
                        pixels[(h - 1 - row) * w + x] = new Color32(line[x * bpp], line[x * bpp + 1], line[x * bpp + 2], bpp == 4 ? line[x * bpp + 3] : (byte)255);
                    prev = line;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        static int ReadBE(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        static void WriteBE(byte[] d, int i, int v) { d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v; }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        static void Chunk(Stream s, string kind, byte[] body)
        {
            var len = new byte[4]; WriteBE(len, 0, body.Length); s.Write(len);
            var typed = System.Text.Encoding.ASCII.GetBytes(kind).Concat(body).ToArray();
            s.Write(typed);
            var crc = new byte[4]; WriteBE(crc, 0, (int)Crc32(typed)); s.Write(crc);
        }
    }

    public class RenderTexture : Texture
    {
        internal readonly Color32[] pixels;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; pixels = new Color32[width * height];
        }
        /// <summary>
        /// Create always reports success and Release frees nothing, unlike Unity, where they
        /// allocate and free the GPU texture.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit };
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public static Camera main =>
            EngineLoop.AllObjects<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        /// <summary>No drawing: a SolidColor camera clears its target to the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
                Array.Fill(targetTexture.pixels, (Color32)backgroundColor);
        }

        Vector2 HalfExtents(float depth)
        {
            float halfHeight = orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(halfHeight * pixelWidth / pixelHeight, halfHeight);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var half = HalfExtents(local.z);
            if (half.y == 0f) return new Vector3(0, 0, local.z);
            return new Vector3((local.x / half.x * 0.5f + 0.5f) * pixelWidth, (local.y / half.y * 0.5f + 0.5f) * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var half = HalfExtents(position.z);
            var local = new Vector3((position.x / pixelWidth - 0.5f) * 2f * half.x, (position.y / pixelHeight - 0.5f) * 2f * half.y, position.z);
            return transform.position + transform.rotation * local;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        Bounds? setBounds;
        /// <summary>World bounds; a stand-in renderer without a set value is a unit box at its position.</summary>
        public Bounds bounds { get => setBounds ?? LocalBounds(); set => setBounds = value; }
        internal virtual Bounds LocalBounds() => new Bounds(transform.position, Vector3.Scale(Vector3.one, transform.lossyScale));
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds()
        {
            if (sprite == null) return new Bounds(transform.position, Vector3.zero);
            var size = new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit, 0f);
            return new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Empty here, unlike Unity, which rebuilds canvas layouts and meshes.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasRenderer : Component
    {
        float alpha = 1f;
        public float GetAlpha() => alpha;
        public void SetAlpha(float value) => alpha = value;
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
    }

    public class Animator : Behaviour { }
    public class Animation : Behaviour { }

    public class Font : Object
    {
        /// <summary>
        /// The size is ignored and only the first name is kept, unlike Unity, which builds a font
        /// of that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Default" };
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();

        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.AllObjects<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            if (!builtins.TryGetValue(path, out var o) || o == null) builtins[path] = o = new T { name = path };
            return (T)o;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the frame as a PNG; the stand-in has no frame, so it writes a black one.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var size = Math.Max(1, superSize);
            // The image is an eighth of the screen size times superSize and is written at once,
            // unlike Unity, which writes the full frame scaled by superSize at the end of the
            // frame.
            var tex = new Texture2D(Screen.width * size / 8, Screen.height * size / 8);
            File.WriteAllBytes(filename, tex.EncodeToPNG());
        }
    }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyle() { }
        /// <summary>
        /// The copy leaves normal.textColor at its default, unlike Unity's copy constructor, which
        /// copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; fontStyle = other.fontStyle; }

        /// <summary>Approximates the text's size: half an em per character, one line high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float em = fontSize > 0 ? fontSize : 13;
            return new Vector2((content.text ?? "").Length * em * 0.5f, em * 1.2f);
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: nothing is drawn.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        /// <summary>True in the frame the left button goes down inside the rect; GUI y runs down from the top.</summary>
        public static bool Button(Rect position, string text)
        {
            float x = Input.mousePosition.x, y = Screen.height - Input.mousePosition.y;
            return Input.GetMouseButtonDown(0) && x >= position.xMin && x < position.xMax && y >= position.yMin && y < position.yMax;
        }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        /// <summary>
        /// Base colliders never report a crossing, so only BoxCollider2D can be hit in this stub,
        /// unlike Unity, which hits every 2D collider shape.
        /// </summary>
        internal virtual bool Crosses(Vector2 from, Vector2 to) => false;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
        /// <summary>Segment against the axis-aligned box (slab test).</summary>
        internal override bool Crosses(Vector2 from, Vector2 to)
        {
            var s = transform.lossyScale;
            var c = (Vector2)transform.position + offset;
            float[] half = { size.x * Math.Abs(s.x) * 0.5f, size.y * Math.Abs(s.y) * 0.5f };
            float[] o = { from.x - c.x, from.y - c.y }, d = { to.x - from.x, to.y - from.y };
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 2; i++)
            {
                if (Math.Abs(d[i]) < 1e-6f) { if (Math.Abs(o[i]) > half[i]) return false; continue; }
                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            return t0 <= t1;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
    }

    /// <summary>
    /// RaycastAll returns hits in the order AllObjects yields them, unlike Unity, which sorts them
    /// by distance from the origin.
    /// </summary>
    public static class Physics2D
    {
        /// <summary>Hits every enabled collider on a layer in the mask that the segment crosses.</summary>
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
            EngineLoop.AllObjects<Collider2D>()
                .Where(c => c.isActiveAndEnabled && (layerMask & (1 << c.gameObject.layer)) != 0
                    && c.Crosses(origin, origin + direction * (distance / direction.magnitude)))
                .Select(c => new RaycastHit2D { collider = c }).ToArray();
    }
}
