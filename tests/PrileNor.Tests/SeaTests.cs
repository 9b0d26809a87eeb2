/*
 * Checks the sea features end to end: each test builds a command script of scene loads, frame
 * counts, settings, inputs, teleports and status or show requests, hands it to Play and asserts on
 * the text that comes back. Shows, Field, Values, Positions and Prop pick values out of that text
 * in request order, so an index such as sea[1] or p[3] means the second or fourth snapshot in the
 * script. FromThePier and FromTheBeach are shared prefixes that leave the player swimming, and the
 * rest of each script runs on from that state.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using static PrileNor.Tests.HostRun;

namespace PrileNor.Tests;

/// <summary>The sea's jobs, driven through the host: ocean, waves, shoals, screen-space
/// reflections, swimming, the game's water warp, teleports, underwater and the sea floor.</summary>
public class SeaTests
{
    /// <summary>Off the end of the pier into deep water (sea bed at y = -6), swimming from then on.</summary>
    private const string FromThePier = "scene Main; frames 10; teleport 48 1 25; frames 10; input forward; frames 120; input; frames 30; ";

    /// <summary>From the beach down the shelf until the water is deep enough to swim.</summary>
    private const string FromTheBeach = "scene Main; frames 10; input forward; frames 360; input; frames 30; ";

    /// <summary>
    /// Joins copies of the command text end to end, so Repeat("frames 5; status; ", 40) gives forty
    /// status snapshots five frames apart.
    /// </summary>
    private static string Repeat(string commands, int times) => string.Concat(Enumerable.Repeat(commands, times));

    [Fact]
    public void TheOceanReplacesTheGamesSeaUntilSwitchedOff()
    {
        // The first show pair is taken with the ocean on and the second after set Ocean false, so
        // index 0 and 1 of each Shows list line up with those two states.
        string o = Play("scene Main; frames 30; show Sea; show PrileNor_Ocean; set Ocean false; frames 2; show Sea; show PrileNor_Ocean");
        var sea = Shows(o, "Sea");
        var ocean = Shows(o, "PrileNor_Ocean");
        Assert.Contains("enabled False", Field(sea[0], "MeshRenderer:"));
        Assert.StartsWith("PrileNor_Ocean: active True", ocean[0][0]);
        Assert.EndsWith("layer 4", ocean[0][0]);
        var (lo, hi) = YRange(ocean[0]);
        Assert.InRange(hi - lo, 1f, 2.4f);   // about a metre of swell either way

        Assert.Contains("enabled True", Field(sea[1], "MeshRenderer:"));
        Assert.StartsWith("PrileNor_Ocean: active False", ocean[1][0]);
    }

    [Fact]
    public void MeshDetailFollowsQualityUnlessOceanDetailIsSet()
    {
        string o = Play("scene Main; frames 5; show PrileNor_Ocean; quality 0; frames 70; show PrileNor_Ocean; set OceanDetail 200; frames 2; show PrileNor_Ocean");
        // Takes the first number after MeshFilter: in each ocean block; the expected counts are
        // grids of 161, 97 and 201 per side for the default, for quality 0 after 70 frames, and
        // for OceanDetail 200.
        int[] counts = Shows(o, "PrileNor_Ocean").Select(b => (int)Numbers(Field(b, "MeshFilter:"))[0]).ToArray();
        Assert.Equal(new[] { 161 * 161, 97 * 97, 201 * 201 }, counts);
    }

    [Fact]
    public void TheSearchGivesUpNinetySecondsIntoASceneWithoutSea()
    {
        // Only the warning's position is checked: it must come later in the output than the status
        // line printed at frame 5300.
        string o = Play("scene Other; frames 5300; status; frames 300");
        int warning = o.IndexOf("[WARNING] Couldn't find the sea", StringComparison.Ordinal);
        Assert.True(warning > o.IndexOf("frame: 5300", StringComparison.Ordinal));
    }

    [Fact]
    public void TheSwellSettlesAtNightAndComesBackByDay()
    {
        // quality 0 is set before the scene so all four snapshots share one mesh setting, and each
        // time or height change gets 1200 frames to settle before its show.
        string o = Play("quality 0; scene Main; frames 60; show PrileNor_Ocean; time 2200; frames 1200; show PrileNor_Ocean; " +
                        "time 1200; frames 1200; show PrileNor_Ocean; set DayWaveHeight 0; frames 1200; show PrileNor_Ocean");
        var b = Shows(o, "PrileNor_Ocean");
        // Span is the y spread of snapshot i: 0 the first day, 1 at 22:00, 2 back at 12:00, 3
        // after DayWaveHeight 0.
        float Span(int i) => YRange(b[i]).Hi - YRange(b[i]).Lo;
        Assert.InRange(Span(1), 0.05f * Span(0), 0.16f * Span(0));   // NightWaveHeight 0.08 of the day's
        Assert.True(Prop(b[1], "_NormalStrength") < 0.5f * Prop(b[0], "_NormalStrength"));
        Assert.True(Prop(b[1], "_Speed") < 0.5f * Prop(b[0], "_Speed"));
        Assert.InRange(Span(2), 0.75f * Span(0), 1.25f * Span(0));
        // With DayWaveHeight 0 the spread must fall under a tenth of the first day's, so the
        // daytime swell comes only from that setting.
        Assert.True(Span(3) < 0.1f * Span(0));
    }

    [Fact]
    public void WavesAreSmallerOverTheShelfThanOverDeepWater()
    {
        string bob = Repeat("frames 5; status; ", 40);
        // Range is the vertical travel of the player over the 40 sampled positions, which measures
        // how much the waves lift a floating swimmer.
        float Range(string o) { var ys = Positions(o).Select(p => p.y).ToList(); return ys.Max() - ys.Min(); }
        float shelf = Range(Play(FromTheBeach + "frames 90; " + bob));
        float deep = Range(Play(FromThePier + "frames 90; " + bob));
        // The deep run must bob more than 0.3 so the shelf comparison is not made between two
        // near-zero values.
        Assert.True(deep > 0.3f, $"deep {deep}");
        Assert.True(shelf < 0.4f * deep, $"shelf {shelf}, deep {deep}");
    }

    [Fact]
    public void ScreenSpaceReflectionsFollowTheSetting()
    {
        string o = Play("scene Main; frames 3; show PlayerCamera; show PrileNor_Ocean; set ScreenSpaceReflections true; frames 2; " +
                        "show PlayerCamera; show PrileNor_Ocean");
        Assert.Contains("Stylized Water feature 'StylizedWaterRenderFeature': screen-space reflections were ON in the game.", o);
        var cams = Shows(o, "PlayerCamera");
        var ocean = Shows(o, "PrileNor_Ocean");
        // The first snapshot still reports SSR off even though the game had it on, so the
        // ScreenSpaceReflections setting decides until it is set true.
        Assert.Contains("StylizedWaterRenderFeature (SSR off)", Field(cams[0], "features:"));
        Assert.DoesNotContain("_SSR", Field(ocean[0], "keywords"));
        Assert.Contains("StylizedWaterRenderFeature (SSR on)", Field(cams[1], "features:"));
        Assert.Contains("_SSR", Field(ocean[1], "keywords"));
    }

    [Fact]
    public void WalkingIntoDeepWaterStartsSwimmingWithTheHeadAtTheSurface()
    {
        string o = Play(FromTheBeach + "status; input back; frames 40; input; frames 20; input forward; frames 40; input; frames 30; status");
        // Both statuses must report movement disabled: backing out for 40 frames and coming
        // forward again must not drop the player out of swimming.
        Assert.Equal(new[] { "False", "False" }, Values(o, "movement enabled"));
        Vector3 p = Positions(o)[0];
        Assert.InRange(p.x, 10.4f, 25f);
        Assert.InRange(p.y + 1.6f, 0f, 0.6f);   // the camera rides just above the waterline
        // The tip shows once, with the wave badge.
        Assert.Single(o.Split('\n'), l => l == "[notification] Swimming - Jump: swim up / climb out. Crouch: dive. Sprint: swim faster. (icon 64x64)");
    }

    [Fact]
    public void SwimmingFollowsTheControls()
    {
        string o = Play(FromThePier + "status; input forward; frames 60; status; input forward sprint; frames 60; status; " +
                        "input crouch; frames 60; status; input jump; frames 60; status; input crouch; frames 90; input; frames 240; status; frames 120; status");
        // Snapshots: p[0] at the start, p[1] after 60 frames forward, p[2] after 60 sprinting,
        // p[3] after 60 crouching, p[4] after 60 jumping, p[5] after a 90-frame dive and 240 idle
        // frames, p[6] 120 frames later.
        var p = Positions(o);
        Assert.InRange(p[1].x - p[0].x, 3.5f, 5.2f);   // SwimSpeed 5, easing in
        Assert.InRange(p[2].x - p[1].x, 6f, 7.6f);     // sprint is 50% faster
        Assert.True(p[3].y < p[2].y - 2f, "crouch dives");
        Assert.True(p[4].y > p[3].y + 1f, "jump rises");
        Assert.True(p[6].y > p[5].y + 0.5f, "no input drifts up");
    }

    [Fact]
    public void TheCurrentPushesBackPastMaxSwimDistance()
    {
        // MaxSwimDistance 30 is set before the scene so the limit holds from the first stroke; 900
        // frames forward reach the point where the current holds, and 300 more must gain under 5
        // m.
        string o = Play("set MaxSwimDistance 30; " + FromThePier + "input forward; frames 900; status; frames 300; status");
        var p = Positions(o);
        Assert.Single(o.Split('\n'), l => l == "[notification] Strong current - You can't swim any further out. (icon 64x64)");
        // Entered at about x = 54: held where the current matches the stroke, 17.5 m past the limit.
        Assert.InRange(p[0].x, 90f, 105f);
        Assert.True(p[1].x - p[0].x < 5f);
    }

    [Fact]
    public void ShallowsStandYouUpAndJumpClimbsOutOntoThePier()
    {
        // Back to the shelf: a hop onto it and the player stands and walks.
        string shore = Play(FromTheBeach + "look 270 0; input forward; frames 120; input forward jump; frames 2; input forward; frames 60; status; frames 60; status");
        var s = Positions(shore);
        Assert.Equal(new[] { "True", "True" }, Values(shore, "movement enabled"));
        // After the hop the player stands on the shelf at y = -0.5, and facing 270 the two
        // statuses 60 frames apart show x falling by a walking distance.
        Assert.Equal(-0.5f, s[1].y, 2);
        Assert.InRange(s[0].x - s[1].x, 2.5f, 3.5f);   // walking pace

        // Facing back toward the pier, a single jump frame is enough to climb out; the player must
        // end on the deck at y = 1 with movement enabled.
        string pier = Play(FromThePier + "look 270 0; input forward; frames 90; input forward jump; frames 2; input; frames 60; status");
        Vector3 top = Positions(pier)[0];
        Assert.Equal("True", Values(pier, "movement enabled")[0]);
        Assert.Equal(1f, top.y, 2);
        Assert.InRange(top.x, 40f, 50f);
    }

    [Fact]
    public void TheGamesWaterWarpIsSkippedOnlyWhileSwimmingIsOn()
    {
        // With swimming on, the walk from the beach ends out in the water at x 10 to 25; with
        // Swimming false the game's warp takes over and the player ends near the start, x -5.1 to
        // 2.
        Assert.InRange(Positions(Play(FromTheBeach + "status"))[0].x, 10f, 25f);
        Assert.InRange(Positions(Play("set Swimming false; " + FromTheBeach + "status"))[0].x, -5.1f, 2f);
    }

    [Fact]
    public void ATeleportEndsSwimmingFirst()
    {
        // The teleport back to land must put the player exactly at (-5, 1, 0) with walking
        // restored; 60 frames forward along z then cover 2.5 to 3.5 m, the same pace as on the
        // shelf.
        string o = Play(FromThePier + "teleport -5 1 0; frames 30; status; look 0 0; input forward; frames 60; status");
        Assert.Equal(new[] { "True", "True" }, Values(o, "movement enabled"));
        var p = Positions(o);
        Assert.Equal(new Vector3(-5f, 1f, 0f), p[0]);
        Assert.InRange(p[1].z - p[0].z, 2.5f, 3.5f);

        // Put straight into deep water, the player swims there: the jump is no entry speed.
        Vector3 q = Positions(Play("scene Main; frames 10; teleport 100 -1.3 0; frames 120; status"))[0];
        // After 120 frames the player is still within a metre of the drop point in x and floats
        // between -2 and -0.5 in y.
        Assert.InRange(q.x, 99f, 101f);
        Assert.InRange(q.y, -2f, -0.5f);
    }

    [Fact]
    public void UnderwaterFogSoundAndTintComeAndGoWithTheSurface()
    {
        // Three statuses: under water after the dive, back at the surface after jumping up, and
        // dived again with UnderwaterEffects off, so the second and third must both show the
        // surface fog.
        string o = Play(FromThePier + "input crouch; frames 90; status; input jump; frames 150; input; frames 30; status; " +
                        "set UnderwaterEffects false; input crouch; frames 90; status");
        Assert.Equal(new[] { "ExponentialSquared", "Linear", "Linear" }, Values(o, "fog mode"));
        Assert.Equal(new[] { "0.075", "0.01", "0.01" }, Values(o, "fog density"));
        float[] deep = Numbers(Values(o, "fog colour")[0]);
        Assert.True(deep[2] < 0.2f && deep[1] < 0.2f, "deep blue-green");
        // Values ending in off are folded to "off" whatever frequency they carry, so only the
        // first, under water, must report 700 Hz on.
        Assert.Equal(new[] { "700 Hz, on", "off", "off" }, Values(o, "low-pass").Select(v => v.EndsWith("off") ? "off" : v));
        // Insert adds a leading space to the value so it lines up with the leading space of the
        // expected text; the overlay must be a 1x1 tint with that colour.
        Assert.StartsWith(" 1x1 RGBA(0.010, 0.070, 0.100, 0.320)", Values(o, "gui")[0].Insert(0, " "));
        Assert.Equal(new[] { "none", "none" }, Values(o, "gui").Skip(1));
    }

    [Fact]
    public void TheSeaFloorIsSolidOnlyWithSeaFloorCollision()
    {
        // 240 frames of diving with collision on must stop on the sea bed at y = -6, to one
        // decimal.
        float solid = Positions(Play(FromThePier + "input crouch; frames 240; status"))[0].y;
        Assert.Equal(-6f, solid, 1);

        // With SeaFloorCollision false the SeaBed's MeshCollider must be disabled, and 600 frames
        // of diving end at the depth limit instead of the floor.
        string o = Play(FromThePier + "set SeaFloorCollision false; input crouch; frames 600; status; show SeaBed");
        Assert.Contains("enabled False", Field(Shows(o, "SeaBed")[0], "MeshCollider:"));
        // MaxDiveDepth 18 holds the camera (1.6 m above the feet) about 18 m under the surface.
        Assert.InRange(Positions(o)[0].y + 1.6f, -19f, -16f);
    }
}
