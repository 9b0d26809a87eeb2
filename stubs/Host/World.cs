// The host stand-in's game world: what the game holds before any scene (shaders, the URP asset and
// its renderer features, settings and notifications) and the scene "Main", a small stretch of
// coast at sea level y = 0. Every other scene is empty.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Weather;
using Il2CppStylizedWater2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Host;

internal static class World
{
    public static readonly Vector3 Spawn = new Vector3(-5f, 1f, 0f);
    public const int WaterLayer = 4, PlayerLayer = 6;

    private static readonly string[] SeaProperties =
    {
        "_WavesOn", "_WaveHeight", "_VertexColorWaveFlattening", "_VertexColorFoam", "_VertexColorDepth", "_Cull", "_ZWrite",
        "_TessValue", "_TessMin", "_TessMax", "_BaseColor", "_ShallowColor", "_HorizonColor", "_HorizonDistance",
        "_DepthVertical", "_DepthHorizontal", "_WaveTint", "_TranslucencyOn", "_TranslucencyStrength",
        "_TranslucencyStrengthDirect", "_TranslucencyExp", "_TranslucencyCurvatureMask", "_ColorAbsorption",
        "_NormalStrength", "_DistanceNormalsOn", "_ReflectionStrength", "_ReflectionFresnel", "_ReflectionDistortion",
        "_ReflectionBlur", "_ReflectionLighting", "_SunReflectionStrength", "_SunReflectionDistortion",
        "_PointSpotLightReflectionStrength", "_RefractionOn", "_RefractionStrength", "_CausticsOn", "_CausticsBrightness",
        "_Speed", "_PlanarReflection", "_PlanarReflectionsEnabled",
    };

    /// <summary>What the game sets up once at start and keeps across scenes.</summary>
    public static void Boot()
    {
        // Unity's Shader has no public constructor and comes only from shader assets. This host's
        // Shader is built here from a name and the property names it takes.
        new Shader("Sprites/Default", 3000, "_MainTex", "_Color");
        new Shader("Stylized Water 2/Standard", 3000, SeaProperties);
        new Shader("ScheduleOne/Sky", 1000, "_SkyUpperColor", "_SkyMiddleColor", "_SkyLowerColor", "_SunColor", "_SunSize",
            "_SunDirection", "_CloudDensity");

        var urp = new UniversalRenderPipelineAsset { name = "URP_Asset" };
        var water = new StylizedWaterRenderFeature { name = "StylizedWaterRenderFeature" };
        water.screenSpaceReflectionSettings.enable = true;
        // In Unity the renderer features sit on the pipeline's renderer data, and the asset has no
        // Features list. Here they hang on the asset itself.
        urp.Features.Add(water);
        urp.Features.Add(new ScriptableRendererFeature { name = "GodRays" });
        // In Unity currentRenderPipeline can only be read, and it follows the quality level's or
        // the default pipeline. This host lets it be set directly.
        UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = urp;
        QualitySettings.renderPipeline = urp;

        Kept<Settings>("Settings");
        Kept<NotificationsManager>("NotificationsManager");
    }

    private static void Kept<T>(string name) where T : Component, new()
    {
        var go = new GameObject(name);
        go.AddComponent<T>();
        Object.DontDestroyOnLoad(go);
    }

    /// <summary>Builds the scene "Main".</summary>
    public static void BuildMain(int clock)
    {
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = new Color(0.78f, 0.82f, 0.86f, 1f);
        RenderSettings.fogDensity = 0.01f;
        RenderSettings.ambientSkyColor = new Color(0.52f, 0.6f, 0.72f, 1f);
        RenderSettings.ambientEquatorColor = new Color(0.45f, 0.46f, 0.45f, 1f);
        RenderSettings.ambientGroundColor = new Color(0.3f, 0.28f, 0.25f, 1f);

        // The sea: a plane with a readable mesh and UVs (50 across), on the water layer.
        var seaMat = new Material(Shader.Find("Stylized Water 2/Standard")) { name = "StylizedWater_Ocean" };
        seaMat.SetFloat("_WavesOn", 1f);
        seaMat.SetFloat("_WaveHeight", 0.3f);
        seaMat.SetFloat("_NormalStrength", 0.5f);
        seaMat.SetFloat("_Speed", 1f);
        seaMat.SetColor("_BaseColor", new Color(0.1f, 0.4f, 0.5f, 0.9f));
        seaMat.EnableKeyword("_WAVES");
        seaMat.EnableKeyword("_SSR");
        GameObject sea = Shape("Sea", Plane(0f, 1000f, -500f, 500f, 0f, 50f), seaMat, WaterLayer);
        sea.AddComponent<WaterObject>().meshRenderer = sea.GetComponent<MeshRenderer>();

        // The beach, the shelf into the sea, the sea bed (no collider) and a pier.
        Box("Beach", new Vector3(-200f, -20f, -500f), new Vector3(0f, 1f, 500f));
        Box("Shelf", new Vector3(0f, -20f, -500f), new Vector3(10f, -0.5f, 500f));
        Box("ShelfDeep", new Vector3(10f, -20f, -500f), new Vector3(25f, -1.5f, 500f));
        Shape("SeaBed", Plane(25f, 1000f, -500f, 500f, -6f, 1f), new Material(Shader.Find("Sprites/Default")) { name = "Sand" }, 0);
        Box("Pier", new Vector3(40f, -6f, 20f), new Vector3(50f, 1f, 30f));
        GameObject tree = Shape("Tree", Cube(), new Material(Shader.Find("Sprites/Default")) { name = "Leaves" }, 0);
        tree.transform.position = new Vector3(-12f, 4f, 6f);
        tree.transform.localScale = new Vector3(3f, 6f, 3f);

        GameObject trigger = Box("WaterTrigger", new Vector3(0f, -100f, -500f), new Vector3(1000f, -1f, 500f));
        trigger.layer = WaterLayer;
        trigger.GetComponent<BoxCollider>().isTrigger = true;
        trigger.AddComponent<WaterCollider>().RespawnPoint = Spawn;

        // The player: the transform at the feet, a camera at eye height.
        var player = new GameObject("Player") { layer = PlayerLayer };
        player.transform.SetPositionAndRotation(Spawn, Quaternion.Euler(0f, 90f, 0f));
        var cc = player.AddComponent<CharacterController>();
        cc.center = new Vector3(0f, 0.9f, 0f);
        cc.height = 1.8f;
        cc.radius = 0.4f;
        var pm = player.AddComponent<PlayerMovement>();
        pm.Controller = cc;
        pm.GroundDetectionMask = 1;
        Player.Local = player.AddComponent<Player>();
        var head = new GameObject("PlayerCamera") { layer = PlayerLayer, tag = "MainCamera" };
        head.transform.SetParent(player.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var pc = head.AddComponent<PlayerCamera>();
        pc.Camera = head.AddComponent<Camera>();
        pc.Yaw = 90f;
        head.AddComponent<AudioListener>();

        new GameObject("TimeManager").AddComponent<TimeManager>().CurrentTime = clock;
        var dnc = new GameObject("DayNightController").AddComponent<DayNightController>();
        dnc._sunLight = LightObject("Sun", dnc, new Color(1f, 0.96f, 0.9f, 1f), 1.2f);
        dnc._sunLight.shadows = LightShadows.Soft;
        dnc._sunLight.shadowStrength = 0.8f;
        dnc._moonLight = LightObject("Moon", dnc, new Color(0.6f, 0.7f, 0.9f, 1f), 0.2f);
        dnc._ambientLight = LightObject("AmbientLight", dnc, new Color(0.5f, 0.55f, 0.6f, 1f), 0.5f);
        var skyMat = new Material(Shader.Find("ScheduleOne/Sky")) { name = "Sky" };
        skyMat.SetColor("_SkyUpperColor", new Color(0.22f, 0.42f, 0.82f, 1f));
        skyMat.SetColor("_SkyMiddleColor", new Color(0.45f, 0.62f, 0.88f, 1f));
        skyMat.SetColor("_SkyLowerColor", new Color(0.72f, 0.8f, 0.9f, 1f));
        skyMat.SetColor("_SunColor", new Color(1f, 0.95f, 0.85f, 1f));
        skyMat.SetFloat("_SunSize", 0.05f);
        skyMat.SetVector(Shader.PropertyToID("_SunDirection"), new Vector4(0f, 1f, 0f, 0f));
        skyMat.SetFloat("_CloudDensity", 0.6f);
        GameObject sky = Shape("Sky", Cube(), skyMat, 0);
        sky.transform.localScale = new Vector3(1200f, 1200f, 1200f);
        sky.transform.SetParent(dnc.transform, true);
        dnc._skyRenderer = sky.GetComponent<MeshRenderer>();
    }

    private static Light LightObject(string name, Component parent, Color color, float intensity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        Light l = go.AddComponent<Light>();
        l.color = color;
        l.intensity = intensity;
        return l;
    }

    private static GameObject Box(string name, Vector3 min, Vector3 max)
    {
        var go = new GameObject(name);
        BoxCollider b = go.AddComponent<BoxCollider>();
        b.center = (min + max) * 0.5f;
        b.size = max - min;
        return go;
    }

    private static GameObject Shape(string name, Mesh mesh, Material mat, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>A flat 10 x 10 quad grid at height y, its UVs running 0..uvSpan across.</summary>
    private static Mesh Plane(float x0, float x1, float z0, float z1, float y, float uvSpan)
    {
        const int n = 11;
        var v = new Vector3[n * n];
        var uv = new Vector2[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float u = i / (n - 1f), w = j / (n - 1f);
                v[j * n + i] = new Vector3(x0 + (x1 - x0) * u, y, z0 + (z1 - z0) * w);
                uv[j * n + i] = new Vector2(u * uvSpan, w * uvSpan);
            }
        var tris = new int[(n - 1) * (n - 1) * 6];
        int k = 0;
        for (int j = 0; j < n - 1; j++)
            for (int i = 0; i < n - 1; i++)
            {
                int a = j * n + i;
                tris[k++] = a; tris[k++] = a + n; tris[k++] = a + 1;
                tris[k++] = a + 1; tris[k++] = a + n; tris[k++] = a + n + 1;
            }
        return new Mesh { name = "Plane", vertices = v, uv = uv, triangles = tris };
    }

    /// <summary>A unit cube's eight corners.</summary>
    private static Mesh Cube()
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        return new Mesh { name = "Cube", vertices = v, triangles = new[] { 0, 1, 2, 1, 3, 2 } };
    }
}
