using System;
using System.Collections.Generic;
using Il2CppStylizedWater2;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace PrileNor;

/// <summary>
/// Changes to the game's own world around the sea: collision for the sea floor, and the trees and
/// screen effects left out of the reflection render. What is hidden for the reflection is put back
/// right after it.
/// </summary>
internal static class WorldFixups
{
    private static readonly string[] VegetationWords = { "Tree", "Bush", "Plant", "Grass", "Foliage" };

    private static bool s_scanPending;
    private static readonly List<MeshRenderer> s_floor = new List<MeshRenderer>();
    private static readonly List<Renderer> s_vegetation = new List<Renderer>();
    private static readonly List<ScriptableRendererFeature> s_effects = new List<ScriptableRendererFeature>();

    // The collision state last applied to the sea floor (-1 before the first apply, so that one
    // always runs).
    private static int s_collisionApplied = -1;

    // Exactly what HideForReflection changed, so the restore touches nothing else.
    private static readonly List<Renderer> s_hiddenVegetation = new List<Renderer>();
    private static readonly List<ScriptableRendererFeature> s_stoppedEffects = new List<ScriptableRendererFeature>();

    /// <summary>Ocean has just taken the sea over: the scene is looked over on the next Tick.</summary>
    public static void OnSeaFound() => s_scanPending = true;

    /// <summary>Called every ocean tick: the scan once after OnSeaFound, then the floor collision.</summary>
    public static void Tick(float level, List<Rect> footprint)
    {
        if (s_scanPending)
        {
            s_scanPending = false;
            Scan(level, footprint);
        }

        bool want = AtmosphericsMod.Cfg.SeaFloorCollision.Value;
        int code = want ? 1 : 0;
        if (code == s_collisionApplied) return;
        s_collisionApplied = code;
        foreach (MeshRenderer r in s_floor)
        {
            if (r == null) continue;
            MeshCollider c = r.GetComponent<MeshCollider>();
            if (c == null)
            {
                // Added only when first wanted.
                if (!want) continue;
                c = r.gameObject.AddComponent<MeshCollider>();
                c.sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
            }
            c.enabled = want;
        }
        // The ground under the water changed, so the depths are probed again.
        Shoals.Reset();
        AtmosphericsMod.Verbose($"Sea floor collision {(want ? "on" : "off")} for {s_floor.Count} piece(s).");
    }

    private static void Scan(float level, List<Rect> footprint)
    {
        s_floor.Clear();
        s_vegetation.Clear();
        s_effects.Clear();
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (r == null || r.name.StartsWith("PrileNor")) continue;
            foreach (string word in VegetationWords)
            {
                if (r.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s_vegetation.Add(r);
                    break;
                }
            }

            // The sea floor: a mesh without collision lying wholly under the sea's surface.
            if (r is not MeshRenderer mr || r.GetComponentInParent<WaterObject>() != null) continue;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || r.GetComponent<Collider>() != null) continue;
            Bounds b = r.bounds;
            if (b.max.y < level && OceanMesh.InFootprint(footprint, b.center.x, b.center.z)) s_floor.Add(mr);
        }
        foreach (ScriptableRendererFeature f in Resources.FindObjectsOfTypeAll<ScriptableRendererFeature>())
        {
            if (f != null && f.TryCast<StylizedWaterRenderFeature>() == null) s_effects.Add(f);
        }
        AtmosphericsMod.Verbose($"World: {s_floor.Count} sea floor piece(s), {s_vegetation.Count} plant(s), {s_effects.Count} screen effect(s).");
    }

    /// <summary>Right before the reflection render: trees and screen effects out, unless wanted.</summary>
    public static void HideForReflection(Vector3 cameraPos)
    {
        AtmoConfig cfg = AtmosphericsMod.Cfg;
        if (!cfg.ReflectVegetation.Value)
        {
            float reach = cfg.ReflectionDistance.Value;
            foreach (Renderer r in s_vegetation)
            {
                if (r == null || !r.enabled || (r.bounds.center - cameraPos).sqrMagnitude > reach * reach) continue;
                r.enabled = false;
                s_hiddenVegetation.Add(r);
            }
        }
        if (!cfg.ReflectionEffects.Value)
        {
            foreach (ScriptableRendererFeature f in s_effects)
            {
                if (f == null || !f.isActive) continue;
                f.SetActive(false);
                s_stoppedEffects.Add(f);
            }
        }
    }

    /// <summary>Puts back exactly what HideForReflection changed; a second call does nothing.</summary>
    public static void RestoreAfterReflection()
    {
        foreach (Renderer r in s_hiddenVegetation)
        {
            if (r != null) r.enabled = true;
        }
        s_hiddenVegetation.Clear();
        foreach (ScriptableRendererFeature f in s_stoppedEffects)
        {
            if (f != null) f.SetActive(true);
        }
        s_stoppedEffects.Clear();
    }

    /// <summary>The scene is going: restore, then forget all that was collected.</summary>
    public static void Reset()
    {
        RestoreAfterReflection();
        s_scanPending = false;
        s_floor.Clear();
        s_vegetation.Clear();
        s_effects.Clear();
        s_collisionApplied = -1;
    }
}
