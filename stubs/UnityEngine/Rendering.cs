// Stand-in for UnityEngine rendering: textures (blank pixels of the right size), Camera, Material, Graphics, Mesh,
// colliders, LineRenderer, Animator, Sprite, WebCamTexture (frames from the PNG named by TELVOMEX_WEBCAM).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal int w, h;
        Color32[] px;

        public virtual int width { get { return w; } }
        public virtual int height { get { return h; } }

        // Row 0 is the bottom row, as in Unity.
        internal Color32[] pixels
        {
            get { return px != null && px.Length == w * h ? px : px = new Color32[w * h]; }
            set { px = value; }
        }

        internal void CopyFrom(Texture src)
        {
            var s = src.pixels;
            var d = pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    d[y * w + x] = src.w == 0 || src.h == 0 ? default(Color32) : s[y * src.h / h * src.w + x * src.w / w];
        }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
        }

        /// <summary>
        /// Apply is empty here because pixel writes are already visible to reads. In Unity, Apply
        /// uploads the CPU-side pixel changes to the GPU copy.
        /// </summary>
        public void Apply() { }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != w * h) throw new ArgumentException("SetPixels32: array size does not match the texture");
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        // Reads the active RenderTexture (blank unless something was blitted there) into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            var d = pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    bool inside = rt != null && sx >= 0 && sy >= 0 && sx < rt.w && sy < rt.h;
                    d[dy * w + dx] = inside ? rt.pixels[sy * rt.w + sx] : new Color32(0, 0, 0, 255);
                }
        }

        // Bytes as the format lays them out (ARGB32: A,R,G,B per pixel), bottom row first.
        public byte[] GetRawTextureData()
        {
            var p = pixels;
            var bytes = new byte[p.Length * 4];
            for (int i = 0; i < p.Length; i++)
            {
                Color32 c = p[i];
                int o = i * 4;
                if (format == TextureFormat.ARGB32) { bytes[o] = c.a; bytes[o + 1] = c.r; bytes[o + 2] = c.g; bytes[o + 3] = c.b; }
                else { bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; bytes[o + 3] = c.a; }
            }
            return bytes;
        }

        public byte[] EncodeToPNG() { return Png.Encode(pixels, w, h); }

        public bool LoadImage(byte[] data)
        {
            try
            {
                pixels = Png.Decode(data, out w, out h);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            w = width;
            h = height;
        }

    }

    public static class Graphics
    {
        /// <summary>
        /// Copies by nearest-neighbour sampling with no shader and leaves RenderTexture.active
        /// unchanged. This differs from Unity, where Blit makes dest the active render target. A
        /// null dest here falls back to the active texture, or does nothing if that is null,
        /// instead of drawing to the screen.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            (dest ?? RenderTexture.active)?.CopyFrom(source);
        }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }

        // Nothing is drawn here: the target becomes blank (opaque black).
        public void Render()
        {
            if (targetTexture != null)
            {
                var p = targetTexture.pixels;
                for (int i = 0; i < p.Length; i++) p[i] = new Color32(0, 0, 0, 255);
            }
        }

        // Orthographic: screen centre is the camera position, the screen height spans 2 * orthographicSize.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            // Always treats the camera as orthographic and unrotated, whatever its settings, and
            // adds position.z directly to the camera's z. Unity uses the camera's real projection
            // and orientation.
            float k = 2f * orthographicSize / Screen.height;
            var c = transform.position;
            return new Vector3(c.x + (position.x - Screen.width / 2f) * k, c.y + (position.y - Screen.height / 2f) * k, c.z + position.z);
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal Material() { } // a material asset of the scene (made by the host)

        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
        }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
    }

    public sealed class Sprite : Object { }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component { }

    public class LineRenderer : Renderer
    {
        List<Vector3> points = new List<Vector3>();

        public int positionCount
        {
            get { return points.Count; }
            set
            {
                while (points.Count > value) points.RemoveAt(points.Count - 1);
                while (points.Count < value) points.Add(Vector3.zero);
            }
        }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Count; i++) points[i] = positions[i];
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Count);
            points.CopyTo(0, positions, 0, n);
            return n;
        }

        // Ramer-Douglas-Peucker: drops points closer than tolerance to the line through their neighbours.
        public void Simplify(float tolerance)
        {
            if (points.Count < 3) return;
            var keep = new bool[points.Count];
            keep[0] = keep[points.Count - 1] = true;
            Mark(0, points.Count - 1, tolerance, keep);
            points = points.Where((p, i) => keep[i]).ToList();
        }

        void Mark(int first, int last, float tolerance, bool[] keep)
        {
            int best = -1;
            float max = tolerance;
            for (int i = first + 1; i < last; i++)
            {
                float d = DistanceToLine(points[i], points[first], points[last]);
                if (d > max) { max = d; best = i; }
            }
            if (best < 0) return;
            keep[best] = true;
            Mark(first, best, tolerance, keep);
            Mark(best, last, tolerance, keep);
        }

        static float DistanceToLine(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float len2 = ab.x * ab.x + ab.y * ab.y + ab.z * ab.z;
            if (len2 == 0) return Vector3.Distance(p, a);
            var ap = p - a;
            float t = (ap.x * ab.x + ap.y * ab.y + ap.z * ab.z) / len2;
            return Vector3.Distance(p, a + ab * t);
        }

        // The mesh gets the line's points as vertices (no width geometry).
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            mesh.vertices = points.Select(p => useTransform ? transform.TransformPoint(p) : p).ToArray();
        }
    }

    public class Animator : Behaviour { }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public sealed class WebCamTexture : Texture
    {
        /// <summary>
        /// Always lists one fixed device here, whereas Unity lists the cameras attached to the
        /// machine.
        /// </summary>
        public static WebCamDevice[] devices { get { return new[] { new WebCamDevice { name = "TelvoMex stand-in webcam" } }; } }

        readonly int requestedWidth, requestedHeight;

        public WebCamTexture(int requestedWidth, int requestedHeight)
        {
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
            w = h = 16;
        }

        public bool isPlaying { get; private set; }

        // The frame: the PNG named by TELVOMEX_WEBCAM, else blank of the requested size.
        public void Play()
        {
            var file = Environment.GetEnvironmentVariable("TELVOMEX_WEBCAM");
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) pixels = Png.Decode(File.ReadAllBytes(file), out w, out h);
            else
            {
                w = requestedWidth;
                h = requestedHeight;
                pixels = null;
            }
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
    }
}
