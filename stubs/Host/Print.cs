// The host stand-in's printing: the status, objects and show commands, one "name: value" a line.
using System;
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using Il2CppStylizedWater2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Host;

internal static class Print
{
    public static void Status()
    {
        Console.WriteLine($"frame: {Time.frameCount}");
        Player p = Player.Local;
        if (p != null)
        {
            Console.WriteLine($"position: {p.transform.position}");
            Console.WriteLine($"movement enabled: {p.GetComponent<PlayerMovement>().enabled}");
        }
        Console.WriteLine($"fog: {RenderSettings.fog}");
        Console.WriteLine($"fog mode: {RenderSettings.fogMode}");
        Console.WriteLine($"fog colour: {RenderSettings.fogColor}");
        Console.WriteLine($"fog density: {RenderSettings.fogDensity:0.####}");
        Console.WriteLine($"ambient sky: {RenderSettings.ambientSkyColor}");
        Console.WriteLine($"ambient equator: {RenderSettings.ambientEquatorColor}");
        Console.WriteLine($"ambient ground: {RenderSettings.ambientGroundColor}");
        AudioLowPassFilter lp = UnityEngine.Object.FindObjectOfType<AudioLowPassFilter>();
        Console.WriteLine(lp != null ? $"low-pass: {lp.cutoffFrequency:0} Hz, {(lp.enabled ? "on" : "off")}" : "low-pass: none");
        DayNightController dnc = UnityEngine.Object.FindObjectOfType<DayNightController>();
        if (dnc != null)
        {
            Light sun = dnc._sunLight;
            Vector3 to = -sun.transform.forward;
            Console.WriteLine($"sun to: {to} elevation {Mathf.Asin(Mathf.Clamp(to.y, -1f, 1f)) * Mathf.Rad2Deg:0.0}");
            Console.WriteLine($"sun colour: {sun.color}");
            Console.WriteLine($"sun intensity: {sun.intensity:0.###}");
            Console.WriteLine($"sun shadow strength: {sun.shadowStrength:0.###}");
        }
        var gui = GUI.Drawn.LastOrDefault();
        Console.WriteLine(gui.Item1 != null ? $"gui: {gui.Item1.name} {gui.Item1.width}x{gui.Item1.height} {gui.Item2} over {gui.Item3}" : "gui: none");
        if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset a)
            Console.WriteLine($"shadows: distance {a.shadowDistance:0}, cascades {a.shadowCascadeCount}, resolution {(int)a.m_MainLightShadowmapResolution}, soft {a.supportsSoftShadows} {a.softShadowQuality}");
    }

    public static void Objects()
    {
        // Unity has no list of live objects on Object and no Components list on GameObject; this
        // host keeps both itself. Unity finds objects with FindObjectsOfType and reads components
        // with GetComponents.
        foreach (GameObject go in UnityEngine.Object.Live.OfType<GameObject>())
            Console.WriteLine($"{go.name}: active {go.activeInHierarchy}, position {go.transform.position}, layer {go.layer}");
    }

    public static void Show(string name)
    {
        GameObject go = UnityEngine.Object.Live.OfType<GameObject>().FirstOrDefault(g => g.name == name);
        if (go == null) { Console.WriteLine($"show: no object {name}"); return; }
        Transform t = go.transform;
        Console.WriteLine($"{go.name}: active {go.activeSelf} (in hierarchy {go.activeInHierarchy}), layer {go.layer}");
        Console.WriteLine($"  transform: position {t.position}, rotation {t.rotation}, scale {t.lossyScale}");
        foreach (Component c in go.Components.Skip(1))
        {
            switch (c)
            {
                case MeshFilter mf when mf.sharedMesh != null:
                    var (lo, hi) = mf.sharedMesh.YRange();
                    Console.WriteLine($"  MeshFilter: {mf.sharedMesh.name}, {mf.sharedMesh.vertexCount} vertices, y {lo:0.###} .. {hi:0.###}");
                    break;
                case Renderer r:
                    Console.WriteLine($"  {r.GetType().Name}: enabled {r.enabled}, visible {r.isVisible}, bounds {r.bounds}");
                    foreach (Material m in r.sharedMaterials.Where(m => m != null)) Material(m);
                    break;
                case Collider col:
                    Console.WriteLine($"  {col.GetType().Name}: enabled {col.enabled}, trigger {col.isTrigger}, bounds {col.bounds}");
                    break;
                case Light l:
                    Console.WriteLine($"  Light: colour {l.color}, intensity {l.intensity:0.###}, shadows {l.shadows} {l.shadowStrength:0.###}");
                    break;
                case Camera cam:
                    RenderTexture rt = cam.targetTexture;
                    Console.WriteLine($"  Camera: enabled {cam.enabled}, type {cam.cameraType}, target {(rt != null ? $"{rt.name} {rt.width}x{rt.height}" : "screen")}, far {cam.farClipPlane:0.#}, mask {cam.cullingMask}");
                    // LastRenderFrame, LastRenderers and LastFeatures exist only on this host's
                    // Camera. Unity's Camera keeps no record of what it last drew.
                    Console.WriteLine($"    drew (frame {cam.LastRenderFrame}): {string.Join(", ", cam.LastRenderers.Select(x => x.name))}");
                    Console.WriteLine($"    features: {string.Join(", ", cam.LastFeatures.Select(Feature))}");
                    break;
                case UniversalAdditionalCameraData d:
                    Console.WriteLine($"  UniversalAdditionalCameraData: renderShadows {d.renderShadows}, postProcessing {d.renderPostProcessing}");
                    break;
                case Behaviour b:
                    Console.WriteLine($"  {b.GetType().Name}: enabled {b.enabled}");
                    break;
                default:
                    Console.WriteLine($"  {c.GetType().Name}");
                    break;
            }
        }
    }

    private static string Feature(ScriptableRendererFeature f) =>
        f is StylizedWaterRenderFeature w ? $"{f.name} (SSR {(w.screenSpaceReflectionSettings.enable ? "on" : "off")})" : f.name;

    private static void Material(Material m)
    {
        Console.WriteLine($"    material {m.name}: shader {m.shader?.name}, queue {m.renderQueue}, keywords [{string.Join(' ', m.Keywords)}], offset {m.mainTextureOffset.x:0.#####}");
        // Values, Keywords and Shader.NameOf belong to this host only. Unity's Material lists no
        // table of the properties set on it, and Unity's Shader turns a property name into an ID
        // but never back.
        foreach (var kv in m.Values.OrderBy(kv => Shader.NameOf(kv.Key), StringComparer.Ordinal))
        {
            string v = kv.Value switch
            {
                float f => f.ToString("0.####"),
                Texture tex => $"{tex.name} {tex.width}x{tex.height}",
                null => "none",
                var o => o.ToString(),
            };
            Console.WriteLine($"      {Shader.NameOf(kv.Key)} = {v}");
        }
    }
}
