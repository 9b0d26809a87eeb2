/*
 * Checks the sky and lighting features through the same script runner: each test queues time
 * changes, settings and quality levels between status, show and objects requests, then reads back
 * colours, vectors, textures and material properties from the text output. As with the sea tests,
 * snapshot indices follow the order of requests in the script, and every value is taken from a
 * labelled field of that output.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static PrileNor.Tests.HostRun;

namespace PrileNor.Tests;

/// <summary>The sky and light jobs, driven through the host: lighting, shadows, the photo sky,
/// sky quality, planar reflections and what is left out of them.</summary>
public class SkyTests
{
    /// <summary>
    /// Reads the first four numbers of a value as r, g, b, a, so it serves both sky material
    /// colours and the sun and fog colours from status.
    /// </summary>
    private static Color Col(string value)
    {
        float[] n = Numbers(value);
        return new Color(n[0], n[1], n[2], n[3]);
    }

    /// <summary>
    /// Finds the field written as the name followed by " = " in a shown block, such as
    /// _SkyLowerColor = RGBA(...).
    /// </summary>
    private static Color SkyColor(string[] block, string name) => Col(Field(block, name + " = "));

    [Fact]
    public void TheSunFollowsTheTiltedArcAndTintsTheSky()
    {
        string o = Play("scene Main; time 0630; frames 40; status; show Sky; time 1200; frames 40; status; show Sky; " +
                        "time 2200; frames 40; status; show Sky; set RealisticSunPath false; frames 3; status; set Lighting false; frames 2; objects");
        // The fourth number of each sun to value is read as elevation in degrees; the four
        // statuses are 06:30, 12:00, 22:00, and 22:00 again with RealisticSunPath off.
        float[] elev = Values(o, "sun to").Select(v => Numbers(v)[3]).ToArray();
        Color[] sun = Values(o, "sun colour").Select(Col).ToArray();
        float[] intensity = Values(o, "sun intensity").Select(v => Numbers(v)[0]).ToArray();
        var sky = Shows(o, "Sky");

        Assert.InRange(elev[0], 0f, 15f);      // low and warm at sunrise
        Assert.True(sun[0].b < 0.7f * sun[0].r);
        Assert.InRange(elev[1], 40f, 55f);     // high and white at noon
        Assert.True(sun[1].b > 0.9f * sun[1].r);
        Assert.True(intensity[1] > intensity[0]);
        Assert.True(elev[2] < -10f);           // under the horizon at night
        Assert.Equal("0.92", Values(o, "sun shadow strength")[0]);   // the game's 0.8, firmed up under a clear sky

        Color dawnLow = SkyColor(sky[0], "_SkyLowerColor"), noonLow = SkyColor(sky[1], "_SkyLowerColor");
        Assert.True(dawnLow.r > dawnLow.b && noonLow.b > noonLow.r, "golden hour at the horizon");
        Assert.True(SkyColor(sky[2], "_SkyUpperColor").g < 0.7f * SkyColor(sky[1], "_SkyUpperColor").g, "night darkens the zenith");
        Color dawnFog = Col(Values(o, "fog colour")[0]);
        Assert.True(dawnFog.r > dawnFog.b, "fog takes the horizon's tint");
        // The noon ambient sky must not equal this fixed colour, so the lighting has to set its
        // own ambient value.
        Assert.NotEqual("RGBA(0.520, 0.600, 0.720, 1.000)", Values(o, "ambient sky")[1]);

        // The game's own sun: at 22:00 its hourly step stands 205.7 degrees round its arc.
        Vector3 game = Vec(Values(o, "sun to")[3]);
        Assert.Equal(-0.90f, game.x, 2);
        Assert.Equal(-0.43f, game.y, 2);
        Assert.Equal(0f, game.z, 2);
        // Lighting false comes last, and the objects listing must then show the sky root inactive.
        Assert.Contains("PrileNor_Sky: active False", o);
    }

    [Fact]
    public void ShadowQualitySetsTheUrpAssetAndZeroLeavesIt()
    {
        // Each change gets 125 frames before its status, so the four lines are the default,
        // quality 3, quality 3 with ShadowDistance 200, and quality 1 keeping the 200 distance.
        string o = Play("scene Main; frames 5; status; set ShadowQuality 3; frames 125; status; set ShadowDistance 200; frames 125; status; " +
                        "set ShadowQuality 1; frames 125; status");
        Assert.Equal(new[]
        {
            "distance 120, cascades 3, resolution 2048, soft True Medium", "distance 150, cascades 4, resolution 4096, soft True High",
            "distance 200, cascades 4, resolution 4096, soft True High", "distance 200, cascades 2, resolution 2048, soft True Medium",
        }, Values(o, "shadows"));
        // ShadowQuality 0 is set before the scene, so the first status already shows what the URP
        // asset holds without the setting applied.
        Assert.Equal("distance 50, cascades 1, resolution 2048, soft False Medium",
            Values(Play("set ShadowQuality 0; scene Main; frames 5; status"), "shadows")[0]);
    }

    [Fact]
    public void ThePhotoSkyFollowsTheCameraDriftsAndThinsTheGamesClouds()
    {
        // With CloudSpeed 0 the offsets a[0] and a[1], 600 frames apart, must match; CloudSpeed 50
        // for another 600 frames must then move them.
        string o = Play("set CloudSpeed 0; scene Main; frames 5; show PrileNor_Sky; show PrileNor_SkyA; show Sky; frames 600; show PrileNor_SkyA; " +
                        "set CloudSpeed 50; frames 600; show PrileNor_SkyA; input forward; frames 60; show PrileNor_Sky; show PlayerCamera; " +
                        "quality 0; frames 70; show PrileNor_Sky; show Sky");
        var root = Shows(o, "PrileNor_Sky");
        var a = Shows(o, "PrileNor_SkyA");
        var game = Shows(o, "Sky");
        // Before the player moves the dome sits at (-5, 2.6, 0); after 60 frames forward it must
        // match the camera's position exactly.
        Assert.Equal(new Vector3(-5f, 2.6f, 0f), Vec(Field(root[0], "position")));
        Assert.Equal(Vec(Field(Shows(o, "PlayerCamera")[0], "position")), Vec(Field(root[1], "position")));
        Assert.Equal("PrileNor_Sky_day 32x16", Field(a[0], "_MainTex = "));
        float Offset(string[] b) => Numbers(Field(b, "offset"))[0];
        Assert.Equal(Offset(a[0]), Offset(a[1]));
        Assert.InRange(System.Math.Abs(Offset(a[2]) - Offset(a[1])), 0.05f, 0.07f);   // 50 x 0.00012 a second, for 10 s
        Assert.Equal(0.09f, Prop(game[0], "_CloudDensity"), 3);   // the game's 0.6 thinned to 15%

        // Low quality hides the dome and gives the game its clouds back.
        Assert.StartsWith("PrileNor_Sky: active False", root[2][0]);
        Assert.Equal(0.6f, Prop(game[1], "_CloudDensity"), 3);
    }

    [Fact]
    public void ThePhotosFollowTheHour()
    {
        // Three frames at each hour are enough for the day texture to be replaced by the sunrise,
        // sunset and night photos.
        string o = Play("scene Main; time 0630; frames 3; show PrileNor_SkyA; time 1900; frames 3; show PrileNor_SkyA; " +
                        "time 2300; frames 3; show PrileNor_SkyA");
        Assert.Equal(new[] { "PrileNor_Sky_sunrise 32x16", "PrileNor_Sky_sunset 32x16", "PrileNor_Sky_night 32x16" },
            Shows(o, "PrileNor_SkyA").Select(b => Field(b, "_MainTex = ")));
    }

    [Fact]
    public void SkyQualityFollowsTheGameUnlessSet()
    {
        // VerboseLogging is set first so the ocean mesh lines are logged; Substring(33) strips the
        // 33-character "[PrileNor] [verbose] Ocean mesh: " prefix, and the three lines come from
        // the load, quality 3 and SkyQuality 1.
        string o = Play("set VerboseLogging true; scene Main; frames 3; quality 3; frames 70; show PrileNor_ReflectionCamera; show PrileNor_SkyA; " +
                        "set SkyQuality 1; frames 3; show PrileNor_ReflectionCamera; show PrileNor_SkyA");
        Assert.Equal(new[] { "160 per side, 0.55 m near you, 6 waves.", "192 per side, 0.45 m near you, 8 waves.", "128 per side, 0.65 m near you, 5 waves." },
            o.Split('\n').Where(l => l.StartsWith("[PrileNor] [verbose] Ocean mesh: ")).Select(l => l.Substring(33)));
        Assert.Contains("[PrileNor] Sky: Ultra quality, 4096 px photo skies.", o);
        Assert.Contains("[PrileNor] Sky: Medium quality, 2048 px photo skies.", o);
        var cam = Shows(o, "PrileNor_ReflectionCamera");
        // 691x389 is 1152x648 scaled by 0.6 and rounded (691.2, 388.8), so both targets keep the
        // same 16:9 shape.
        Assert.StartsWith("PrileNor_Reflection 1152x648", Field(cam[0], "target"));
        Assert.StartsWith("PrileNor_Reflection 691x389", Field(cam[1], "target"));
        Assert.Equal(new[] { "PrileNor_Sky_day 64x32", "PrileNor_Sky_day 32x16" }, Shows(o, "PrileNor_SkyA").Select(b => Field(b, "_MainTex = ")));
    }

    [Fact]
    public void TheReflectionCameraRendersTheMirroredViewIntoTheOcean()
    {
        string o = Play("scene Main; frames 5; show PrileNor_ReflectionCamera; show PrileNor_Ocean; set ReflectionShadows true; " +
                        "set ReflectionDistance 200; set ReflectionQuality 1; frames 2; show PrileNor_ReflectionCamera; show PrileNor_Ocean; " +
                        "set Reflections false; frames 2; show PrileNor_Ocean");
        var cam = Shows(o, "PrileNor_ReflectionCamera");
        var ocean = Shows(o, "PrileNor_Ocean");
        Assert.Equal(new Vector3(-5f, -2.6f, 0f), Vec(Field(cam[0], "position")));   // the camera, mirrored in y = 0
        // The default target 922x518 is the 1152x648 size scaled by 0.8 and rounded (921.6,
        // 518.4), and the far plane is 500 before ReflectionDistance is set.
        Assert.Contains("target PrileNor_Reflection 922x518, far 500", cam[0][2]);
        Assert.Contains("renderShadows False", Field(cam[0], "UniversalAdditionalCameraData:"));
        string drew = Field(cam[0], "drew");
        Assert.Contains("SeaBed", drew);
        Assert.DoesNotContain("PrileNor_Ocean", drew);   // the water layer is left out
        Assert.Equal("PrileNor_Reflection 922x518", Field(ocean[0], "_PlanarReflection = "));
        Assert.Equal(1f, Prop(ocean[0], "_PlanarReflectionsEnabled"));

        // After ReflectionQuality 1 and ReflectionDistance 200 the target grows to 1536x864 and
        // far drops to 200; ocean[1] is not checked, and ocean[2] comes after Reflections false.
        Assert.Contains("target PrileNor_Reflection 1536x864, far 200", cam[1][2]);
        Assert.Contains("renderShadows True", Field(cam[1], "UniversalAdditionalCameraData:"));
        Assert.Equal(0f, Prop(ocean[2], "_PlanarReflectionsEnabled"));

        // The pier swim followed by a 90-frame dive: once the player is under water, the ocean's
        // planar reflection must be off.
        string under = Play("scene Main; frames 10; teleport 48 1 25; frames 10; input forward; frames 120; input crouch; frames 90; show PrileNor_Ocean");
        Assert.Equal(0f, Prop(Shows(under, "PrileNor_Ocean")[0], "_PlanarReflectionsEnabled"));
    }

    [Fact]
    public void TreesAndScreenEffectsAreLeftOutOfTheReflectionOnly()
    {
        // ReflectVegetation false is set before the scene so the first reflection snapshot already
        // leaves trees out, while the tree's own renderer stays enabled and the main camera still
        // draws it.
        string o = Play("set ReflectVegetation false; scene Main; frames 5; show PrileNor_ReflectionCamera; show PlayerCamera; show Tree; " +
                        "set ReflectVegetation true; set ReflectionEffects true; frames 2; show PrileNor_ReflectionCamera");
        var refl = Shows(o, "PrileNor_ReflectionCamera");
        string[] main = Shows(o, "PlayerCamera")[0];
        Assert.DoesNotContain("Tree", Field(refl[0], "drew"));
        Assert.Contains("Tree", Field(main, "drew"));
        Assert.Contains("enabled True", Field(Shows(o, "Tree")[0], "MeshRenderer:"));
        Assert.Equal("StylizedWaterRenderFeature (SSR off)", Field(refl[0], "features:"));
        Assert.Equal("StylizedWaterRenderFeature (SSR off), GodRays", Field(main, "features:"));

        // After ReflectVegetation and ReflectionEffects are both set true, the reflection camera
        // must draw the tree and carry the same GodRays feature as the main camera.
        Assert.Contains("Tree", Field(refl[1], "drew"));
        Assert.Equal("StylizedWaterRenderFeature (SSR off), GodRays", Field(refl[1], "features:"));
    }
}
