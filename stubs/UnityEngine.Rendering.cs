// Stand-in for Unity's rendering state (meshes, renderers, materials, shaders, textures, cameras,
// lights, RenderSettings, QualitySettings, GL, GUI, Screen, audio filters) and for URP
// (UnityEngine.Rendering, UnityEngine.Rendering.Universal). Nothing is drawn: a camera's Render
// raises beginCameraRendering and records which renderers and renderer features it took.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering types with plain fields and dictionaries, so the mod's code can
    /// run and tests can read back what it set. A Mesh keeps its vertices and per-submesh triangles
    /// and recomputes its bounds, and a Material keeps values keyed by Shader.PropertyToID ids.
    /// Camera.Render raises beginCameraRendering, then records every enabled renderer on a
    /// culling-mask layer and every active renderer feature of the current URP asset.
    /// Renderer.isVisible is read from those records.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 256, Reflection = 512 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightShadows { None, Hard, Soft }
    // The engine's own quality-settings enum: URP has one of the same name, as in the game's build.
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly Dictionary<int, int[]> _triangles = new Dictionary<int, int[]>();

        public Il2CppStructArray<Vector3> vertices
        {
            get => _vertices;
            set { _vertices = (Vector3[])value.Items.Clone(); RecalculateBounds(); }
        }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector4> tangents { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<Color> colors { get; set; }
        public Il2CppStructArray<Color32> colors32 { get; set; }
        public Il2CppStructArray<int> triangles { get => GetTris(0); set => SetTriangles(value, 0); }
        public int subMeshCount { get; set; } = 1;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, unlike Unity, where a mesh uploaded without a CPU copy reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        private Il2CppStructArray<int> GetTris(int sub) => _triangles.TryGetValue(sub, out int[] t) ? t : new int[0];
        public void SetTriangles(Il2CppStructArray<int> tris, int submesh) => _triangles[submesh] = tris.Items;
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = Bounds.FromMinMax(lo, hi);
        }

        /// <summary>The lowest and highest vertex y, for the host's printing.</summary>
        internal (float, float) YRange() =>
            _vertices.Length == 0 ? (0f, 0f) : (_vertices.Min(v => v.y), _vertices.Max(v => v.y));

        /// <summary>A box's corners moved by a matrix, boxed again.</summary>
        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                Vector3 w = m.MultiplyPoint(c);
                lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
            }
            return Bounds.FromMinMax(lo, hi);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        internal int DrawnFrame = -10;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => _materials; set => _materials = value ?? new Material[0]; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>Whether a camera drew it this frame or the last.</summary>
        public bool isVisible => Time.frameCount - DrawnFrame <= 1;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? base.bounds : Mesh.Transform(m.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<Shader> s_registered = new List<Shader>();
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        internal readonly HashSet<int> Properties;
        internal readonly int Queue;

        /// <summary>A shader the build holds, declaring its properties; found with Shader.Find.</summary>
        internal Shader(string name, int queue, params string[] properties)
        {
            this.name = name;
            Queue = queue;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
            s_registered.Add(this);
        }

        /// <summary>
        /// Finds only shaders made through the internal constructor, and gives null for any other
        /// name.
        /// </summary>
        public static Shader Find(string name) => s_registered.FirstOrDefault(s => s.name == name);

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id) => s_ids.FirstOrDefault(kv => kv.Value == id).Key ?? id.ToString();
        public static void SetGlobalTexture(int id, Texture t) => Globals[id] = t;
        public static void SetGlobalFloat(int id, float v) => Globals[id] = v;
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal readonly SortedSet<string> Keywords = new SortedSet<string>();
        private int _queue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _queue = source._queue;
            foreach (var kv in source.Values) Values[kv.Key] = kv.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.Queue : 2000; set => _queue = value; }
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public bool HasProperty(int id) => shader != null && shader.Properties.Contains(id);

        private T Get<T>(int id, T fallback) => Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public void SetFloat(string n, float v) => Values[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => Values[id] = v;
        /// <summary>
        /// A property never set reads 0 here, not the shader's default value as in Unity.
        /// </summary>
        public float GetFloat(string n) => Get(Shader.PropertyToID(n), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetColor(string n, Color c) => Values[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => Values[id] = c;
        public Color GetColor(int id) => Get(id, Color.clear);
        public void SetVector(int id, Vector4 v) => Values[id] = v;
        public Vector4 GetVector(int id) => Get(id, default(Vector4));
        public void SetTexture(int id, Texture t) => Values[id] = t;
        public void SetTexture(string n, Texture t) => Values[Shader.PropertyToID(n)] = t;
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void EnableKeyword(string k) => Keywords.Add(k);
        public void DisableKeyword(string k) => Keywords.Remove(k);

        public Texture mainTexture { get => GetTexture(Shader.PropertyToID("_MainTex")); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Color color { get => Get(Shader.PropertyToID("_Color"), Color.white); set => SetColor("_Color", value); }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] _pixels;

        /// <summary>
        /// Format and mipChain are ignored here; every texture holds plain Color pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4) { name = "UnityWhite" };
        public bool isReadable { get; private set; } = true;

        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels32(Il2CppStructArray<Color32> px)
        {
            for (int i = 0; i < _pixels.Length && i < px.Length; i++)
                _pixels[i] = new Color(px[i].r / 255f, px[i].g / 255f, px[i].b / 255f, px[i].a / 255f);
        }
        /// <summary>
        /// Apply does nothing here and Compress leaves the pixels and format as they were, unlike
        /// Unity, which uploads or compresses the texture.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public void Compress(bool highQuality) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        /// <summary>
        /// Always succeeds here and allocates nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        /// <summary>Sizes the texture from a JPEG's frame header or a PNG's IHDR; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] b = data?.Items;
            if (b == null || b.Length < 24) return false;
            if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                tex.Resize(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
                return true;
            }
            if (b[0] != 0xFF || b[1] != 0xD8) return false;
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) return false;
                byte marker = b[i + 1];
                int len = b[i + 2] << 8 | b[i + 3];
                if (marker >= 0xC0 && marker <= 0xC2)
                {
                    tex.Resize(b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                    return true;
                }
                i += 2 + len;
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Camera : Behaviour
    {
        private Matrix4x4? _view, _proj;
        private float? _aspect;

        public static Camera main =>
            Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? pixelWidth / (float)pixelHeight; set => _aspect = value; }

        /// <summary>Unity's view matrix: the inverse camera pose, with z flipped to look down -z.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => _view ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _view = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => _proj ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _proj = value;
        }

        /// <summary>The projection with its near plane replaced by a camera-space clip plane.</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 q = p.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            Vector4 c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            p.m20 = c.x - p.m30;
            p.m21 = c.y - p.m31;
            p.m22 = c.z - p.m32;
            p.m23 = c.w - p.m33;
            return p;
        }

        /// <summary>What the last Render took: renderers and the renderer features that were on.</summary>
        internal readonly List<Renderer> LastRenderers = new List<Renderer>();
        internal readonly List<ScriptableRendererFeature> LastFeatures = new List<ScriptableRendererFeature>();
        internal int LastRenderFrame = -1;

        public void Render()
        {
            RenderPipelineManager.beginCameraRendering?.Invoke(default, this);
            LastRenderers.Clear();
            LastFeatures.Clear();
            LastRenderFrame = Time.frameCount;
            foreach (Renderer r in FindObjectsOfType<Renderer>())
            {
                if (!r.enabled || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                r.DrawnFrame = Time.frameCount;
                LastRenderers.Add(r);
            }
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                LastFeatures.AddRange(urp.Features.Where(f => f.isActive));
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets them.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>What DrawTexture drew since the host's last frame began.</summary>
        internal static readonly List<(Texture, Color, Rect)> Drawn = new List<(Texture, Color, Rect)>();
        /// <summary>
        /// Records the call here instead of drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add((image, color, position));
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering { get; set; }
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }
    public enum SoftShadowQuality { UsePipelineSettings, Low, Medium, High }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        internal readonly List<ScriptableRendererFeature> Features = new List<ScriptableRendererFeature>();
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public ShadowResolution m_MainLightShadowmapResolution { get; set; } = ShadowResolution._2048;
        public bool supportsSoftShadows { get; set; }
        public SoftShadowQuality softShadowQuality { get; set; } = SoftShadowQuality.Medium;
        public float shadowDepthBias { get; set; } = 1f;
        public float shadowNormalBias { get; set; } = 1f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool stopNaN { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
