/*
 * Calls the mod's private rules by reflection in this process: night factor, sun path, lighting
 * base tracking, sky photo weights, ocean footprint, shoal depth factors, world fixups and the
 * reflection failure latch. Each test builds the scene objects it needs and destroys them in a
 * finally block. Shoals and WorldFixups keep static state, so they are reset both before and after
 * use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace PrileNor.Tests;

/// <summary>The rules the jobs rest on, called in this process on the mod's own code.</summary>
public class RuleTests
{
    /// <summary>
    /// Lets Call reach private static methods as well as public ones.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Fills Log and Cfg only when they are null, so a logger or settings object already set by
    /// another test is kept.
    /// </summary>
    public RuleTests()
    {
        // As OnInitializeMelon leaves them, with the default settings.
        AtmosphericsMod.Log ??= new MelonLogger.Instance("PrileNor");
        AtmosphericsMod.Cfg ??= new AtmoConfig();
    }

    /// <summary>
    /// A wrong name makes GetMethod return null, and the Invoke then throws, which fails the test.
    /// </summary>
    private static object Call(Type type, string name, params object[] args) => type.GetMethod(name, Any).Invoke(null, args);

    [Theory]
    [InlineData(12f, 0f)]
    [InlineData(20.75f, 0.5f)]   // half way into the 1.5 h calm-down from 20:00
    [InlineData(23f, 1f)]
    [InlineData(2f, 1f)]         // still night past midnight
    [InlineData(5.5f, 1f)]       // day starts picking up at 5:30
    [InlineData(6.25f, 0.5f)]
    [InlineData(7.5f, 0f)]
    [InlineData(-1f, 0f)]        // no game time yet counts as day
    public void NightFactorRunsAcrossMidnight(float hours, float expected)
    {
        // With the default settings the cases put the evening ramp from 20:00 to 21:30 and the
        // morning ramp from 5:30 to 7:00. For example, 6.25 is 0.75 h into the 1.5 h morning ramp,
        // which gives 0.5. The result is compared to 3 decimals.
        Assert.Equal(expected, (float)Call(typeof(Waves), "NightFactor", hours, AtmosphericsMod.Cfg), 3);
    }

    [Fact]
    public void TheSunRisesEastPeaksSouthAndStaysDownAllNight()
    {
        // Sunrise at 6 and sunset at 20: at 6 h the sun sits on the horizon at x = 1 (east), and
        // at 20 h at x = -1.
        Vector3 Sun(float h) => (Vector3)Call(typeof(Lighting), "SunVector", h, 6f, 20f);
        Assert.Equal(1f, Sun(6f).x, 3);
        Assert.Equal(0f, Sun(6f).y, 3);
        Assert.Equal(-1f, Sun(20f).x, 3);
        // SunPathTilt 40: the noon peak is 50 degrees up, leaning south (-z).
        Assert.Equal(Mathf.Cos(40f * Mathf.Deg2Rad), Sun(13f).y, 3);
        Assert.True(Sun(13f).z < -0.6f);
        foreach (float h in new[] { 20.5f, 22f, 23.99f, 0f, 1f, 3f, 5.9f })
            Assert.True(Sun(h).y < 0f, $"{h}h");
        Assert.Equal(-Mathf.Cos(40f * Mathf.Deg2Rad), Sun(1f).y, 3);   // lowest half way through the night
        // The path must be continuous from 23:59 to 0:00.
        Assert.True((Sun(23.999f) - Sun(0f)).magnitude < 0.01f, "no jump at midnight");
    }

    [Fact]
    public void LightingKeepsTheGamesBaseUntilTheGameChangesTheValue()
    {
        // Slot<float> is made through reflection because the type is private. Base and Wrote take
        // it by reference, so after each Invoke the updated slot is copied back out of the
        // argument array.
        Type slot = typeof(Lighting).GetNestedType("Slot`1", BindingFlags.NonPublic).MakeGenericType(typeof(float));
        MethodInfo baseOf = typeof(Lighting).GetMethod("Base", Any).MakeGenericMethod(typeof(float));
        MethodInfo wrote = typeof(Lighting).GetMethod("Wrote", Any).MakeGenericMethod(typeof(float));
        object s = Activator.CreateInstance(slot);
        float Base(float current) { var a = new[] { s, current }; var r = (float)baseOf.Invoke(null, a); s = a[0]; return r; }
        void Wrote(float v) { var a = new[] { s, v }; wrote.Invoke(null, a); s = a[0]; }

        // Trace: the first read takes the game's 1 as base. Once 0.5 is written, a current value
        // of 0.5 is the mod's own write, so the base stays 1. A current value of 0.8 differs from
        // the last write, so 0.8 becomes the base.
        Assert.Equal(1f, Base(1f));
        Wrote(0.5f);
        Assert.Equal(1f, Base(0.5f));     // still what we wrote: the game's own 1 stands
        Wrote(0.5f);
        Assert.Equal(0.8f, Base(0.8f));   // the game moved it: that is the new base
        Wrote(0.4f);
        Assert.Equal(0.8f, Base(0.4f));
    }

    [Fact]
    public void PhotoWeightsFollowElevationClarityAndMorning()
    {
        // Kind is a private nested enum, so its values are parsed from their names.
        Type kind = typeof(Sky).GetNestedType("Kind", BindingFlags.NonPublic);
        float Weight(string k, float elev, float clarity, float morning)
        {
            var f = new SkyFrame { Elev = elev, Clarity = clarity, Morning = morning };
            return (float)Call(typeof(Sky), "Weight", Enum.Parse(kind, k), f, null);
        }

        // At 30 degrees elevation a clear sky weights only the Day photo, and at clarity 0 the
        // weight moves wholly to Overcast.
        Assert.Equal(1f, Weight("Day", 30f, 1f, 0f));
        Assert.Equal(0f, Weight("Overcast", 30f, 1f, 0f));
        Assert.Equal(1f, Weight("Overcast", 30f, 0f, 0f));   // a grey sky takes over from the day photo
        Assert.Equal(0f, Weight("Day", 30f, 0f, 0f));
        Assert.Equal(1f, Weight("Sunrise", 0f, 1f, 1f));
        Assert.Equal(0f, Weight("Sunset", 0f, 1f, 1f));
        Assert.Equal(1f, Weight("Sunset", 0f, 1f, 0f));
        Assert.Equal(1f, Weight("Night", -20f, 0f, 0f));
        Assert.Equal(0f, Weight("Overcast", -20f, 0f, 0f));   // overcast yields to the night photo
    }

    [Fact]
    public void TheFootprintIsTheUnionOfItsRectsAndEmptyMeansEverywhere()
    {
        // An empty footprint holds every point, even one 5000 m away.
        Assert.True(OceanMesh.InFootprint(new List<Rect>(), 5000f, -5000f));
        var rects = new List<Rect> { Rect.MinMaxRect(-4f, -504f, 1004f, 504f), Rect.MinMaxRect(2000f, 0f, 2100f, 100f) };
        // The first rect starts at x = -4, so -3.9 is inside and -4.1 is outside.
        Assert.True(OceanMesh.InFootprint(rects, -3.9f, 0f));
        Assert.True(OceanMesh.InFootprint(rects, 2050f, 50f));   // rect.y holds world z
        Assert.False(OceanMesh.InFootprint(rects, -4.1f, 0f));
        Assert.False(OceanMesh.InFootprint(rects, 2050f, -50f));
    }

    [Fact]
    public void ShoalFactorsSmoothTheDepthAndBlendBetweenCells()
    {
        // The bank's top is 3 m under the water line at 0. The land box rises to 0.5 m, above the
        // water.
        GameObject bank = Box("ShoalTestBank", new Vector3(0f, -20f, 0f), new Vector3(30f, -3f, 30f));
        GameObject land = Box("ShoalTestLand", new Vector3(-60f, -20f, 0f), new Vector3(-30f, 0.5f, 30f));
        try
        {
            Shoals.Reset();
            Shoals.Mask = 1;
            Assert.Equal(1f, Shoals.Factor(15f, 15f, 0f));   // not probed yet: deep
            // Repeated ticks near the origin let the shoal probing cover the cells around both
            // boxes.
            for (int i = 0; i < 100; i++) Shoals.Tick(new Vector3(1f, 2f, 1f), 0f);
            Assert.Equal(0.5f, Shoals.Factor(15f, 15f, 0f), 3);   // 3 m of 6: half way up the smoothstep
            Assert.Equal(0.75f, Shoals.Factor(28.5f, 15f, 0f), 3);   // half way between a bank cell and open sea
            Assert.Equal(1f, Shoals.Factor(100f, 15f, 0f), 3);    // nothing under it: deep
            Assert.Equal(0f, Shoals.Factor(-45f, 15f, 0f), 3);    // dry land
        }
        finally
        {
            UnityEngine.Object.Destroy(bank);
            UnityEngine.Object.Destroy(land);
            Shoals.Reset();
        }
    }

    [Fact]
    public void WorldFixupsPutBackExactlyWhatTheyHid()
    {
        AtmoConfig cfg = AtmosphericsMod.Cfg;
        // A palm near the origin, a bush that is already off, a tree 900 m away and a rock. The
        // bush checks that a restore does not enable what was disabled before.
        var near = Plant("PalmTree", new Vector3(10f, 0f, 0f), true);
        var off = Plant("DeadBush", new Vector3(12f, 0f, 0f), false);
        var far = Plant("FarTree", new Vector3(900f, 0f, 0f), true);
        var rock = Plant("Rock", new Vector3(5f, 0f, 0f), true);
        var bloom = new ScriptableRendererFeature { name = "Bloom" };
        var unused = new ScriptableRendererFeature { name = "Unused" };
        unused.SetActive(false);
        var water = new Il2CppStylizedWater2.StylizedWaterRenderFeature { name = "Water" };
        // With both options off, hiding for reflection is expected to switch off the near
        // vegetation and every active renderer feature except the water feature.
        cfg.ReflectVegetation.Value = false;
        cfg.ReflectionEffects.Value = false;
        try
        {
            WorldFixups.Reset();
            WorldFixups.OnSeaFound();
            WorldFixups.Tick(0f, new List<Rect>());
            WorldFixups.HideForReflection(Vector3.zero);
            // The far tree and the rock stay on, and the bush was already off.
            Assert.Equal(new[] { false, false, true, true }, new[] { near.enabled, off.enabled, far.enabled, rock.enabled });
            Assert.Equal(new[] { false, false, true }, new[] { bloom.isActive, unused.isActive, water.isActive });

            WorldFixups.RestoreAfterReflection();
            // Restore puts back only what the hide switched off: the bush and the inactive feature
            // stay off.
            Assert.Equal(new[] { true, false, true, true }, new[] { near.enabled, off.enabled, far.enabled, rock.enabled });
            Assert.Equal(new[] { true, false, true }, new[] { bloom.isActive, unused.isActive, water.isActive });

            // A second restore changes nothing the game has done since.
            near.enabled = false;
            bloom.SetActive(false);
            WorldFixups.RestoreAfterReflection();
            Assert.False(near.enabled);
            Assert.False(bloom.isActive);
        }
        finally
        {
            cfg.ReflectVegetation.Value = true;
            WorldFixups.Reset();
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { near.gameObject, off.gameObject, far.gameObject, rock.gameObject, bloom, unused, water })
                UnityEngine.Object.Destroy(o);
        }
    }

    private static MeshRenderer Plant(string name, Vector3 at, bool enabled)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // Two vertices give the mesh bounds from the origin to one, so the renderer's bounds have
        // extent at its position.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.one } };
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.enabled = enabled;
        return r;
    }

    private static GameObject Box(string name, Vector3 min, Vector3 max)
    {
        var go = new GameObject(name);
        BoxCollider b = go.AddComponent<BoxCollider>();
        // The collider is centred between the two corners and sized to span them.
        b.center = (min + max) * 0.5f;
        b.size = max - min;
        return go;
    }
}

/// <summary>The planar reflection's failure latch, on a sea and camera made in this process.</summary>
public class ReflectionLatchTests
{
    /// <summary>
    /// Read by the beginCameraRendering handler to make reflection renders throw on demand.
    /// </summary>
    private static bool s_failReflection;

    [Fact]
    public void AFailedReflectionStaysOffUntilTheSceneChanges()
    {
        AtmosphericsMod.Log ??= new MelonLogger.Instance("PrileNor");
        AtmosphericsMod.Cfg ??= new AtmoConfig();
        // Only cameras of type Reflection throw, so the main camera keeps rendering while the
        // reflection fails.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += (System.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>)((_, cam) =>
        {
            if (s_failReflection && cam.cameraType == CameraType.Reflection) throw new InvalidOperationException("render failed");
        });
        // A 1000 m square at y = 0, set on layer 4, with a material that has no shader.
        var sea = new GameObject("LatchSea") { layer = 4 };
        sea.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-500f, 0f, -500f), new Vector3(500f, 0f, 500f) } };
        sea.AddComponent<Il2CppStylizedWater2.WaterObject>().meshRenderer = sea.AddComponent<MeshRenderer>();
        sea.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        var eye = new GameObject("LatchCamera") { tag = "MainCamera" };
        eye.transform.position = new Vector3(0f, 10f, 0f);
        Camera main = eye.AddComponent<Camera>();
        // Advances one frame at 60 fps, ticks the ocean, renders the reflection and the main
        // camera, then reads the flag the ocean material was given.
        float Enabled()
        {
            Time.Advance(1f / 60f);
            Ocean.Tick();
            Reflections.Render();
            main.Render();
            return Ocean.Material.GetFloat("_PlanarReflectionsEnabled");
        }
        try
        {
            Ocean.Reset();
            // The first frame's value is not checked. From the second frame on, a working
            // reflection shows 1.
            Enabled();
            Assert.Equal(1f, Enabled());
            s_failReflection = true;
            Assert.Equal(0f, Enabled());
            s_failReflection = false;
            Assert.Equal(0f, Enabled());   // latched off, though the render would work again
            Ocean.Reset();                 // a new scene clears the latch
            Enabled();
            Assert.Equal(1f, Enabled());
        }
        finally
        {
            s_failReflection = false;
            Ocean.Reset();
            UnityEngine.Object.Destroy(sea);
            UnityEngine.Object.Destroy(eye);
        }
    }
}
