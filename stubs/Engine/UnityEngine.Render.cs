// Stand-in for UnityEngine's rendering, audio and UI components, and TextMeshPro (Unity itself can't be had here).
// Nothing is drawn: the components keep the state that the plug-in and the game set, for the launcher to show.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Only the Standard shader is known, with just these four properties, which Unity's
        /// Standard shader far exceeds; any other name gives null, as Unity does for a shader it
        /// cannot find.
        /// </summary>
        static readonly Dictionary<string, string[]> known = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness" }
        };
        readonly HashSet<string> properties;
        Shader(string name, IEnumerable<string> properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        public static Shader Find(string name) => known.TryGetValue(name, out var p) ? new Shader(name, p) : null;
        internal bool Has(string property) => properties.Contains(property);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }
        public bool HasProperty(string property) => shader && shader.Has(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var v) ? (Texture)v : null; set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => values.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : Vector2.one; set => values["_MainTex_ST"] = value; }
        public Vector2 mainTextureOffset { get => values.TryGetValue("_MainTex_Offset", out var v) ? (Vector2)v : Vector2.zero; set => values["_MainTex_Offset"] = value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored, and no pixel storage is made, unlike
        /// Unity's Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads the size from a PNG's IHDR chunk; bytes that are not a PNG are refused.
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // Only PNG is accepted and only its width and height are read; Unity's LoadImage also
            // decodes JPG and fills in the pixels, and markNonReadable is ignored here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Png) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            int w = Read(16), h = Read(20);
            if (w <= 0 || h <= 0) return false;
            texture.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept; rect, pivot, pixelsPerUnit, extrude and meshType are ignored,
        /// unlike Unity, which builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new() { texture = texture };
    }

    public sealed class Mesh : Object
    {
        internal static readonly Mesh Cube = MakeCube();
        List<Vector3> verts = new();
        public Bounds bounds { get; private set; }
        public int vertexCount => verts.Count;
        public void SetVertices(List<Vector3> vertices) => verts = new List<Vector3>(vertices);
        // Nothing is drawn, so triangles, UVs and normals are not kept.
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void SetUVs(int channel, List<Vector2> uv) { }
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var min = new Vector3(verts.Min(v => v.x), verts.Min(v => v.y), verts.Min(v => v.z));
            var max = new Vector3(verts.Max(v => v.x), verts.Max(v => v.y), verts.Max(v => v.z));
            bounds = new Bounds((min + max) * .5f, max - min);
        }

        static Mesh MakeCube()
        {
            var mesh = new Mesh { name = "Cube" };
            for (int i = 0; i < 8; i++) mesh.verts.Add(new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f));
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Fixed at 60 degrees, Unity's default, whereas Unity's Camera lets fieldOfView be set.
        /// </summary>
        const float fieldOfView = 60f;
        public int targetDisplay;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect pixelRect => new(0, 0, pixelWidth, pixelHeight);

        // A pinhole projection looking along the camera's forward axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = pixelHeight / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(pixelWidth / 2f + local.x * focal / depth, pixelHeight / 2f + local.y * focal / depth, local.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public int targetDisplay;
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public float pitch = 1f;
        // Stand-in-only read-back of the last one-shot played, for the launcher to show.
        public float lastOneShotVolume;
        public float lastOneShotPitch;

        /// <summary>
        /// No sound is played, unlike Unity, which plays the clip; only the volume scale and the
        /// source's pitch at the time are recorded.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            lastOneShotVolume = volumeScale;
            lastOneShotPitch = pitch;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public sealed class Outline : Behaviour
    {
        public Color effectColor = new(0, 0, 0, .5f);
        public Vector2 effectDistance = new(1, -1);
    }

    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
