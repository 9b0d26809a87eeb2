using System;
using UnityEngine;

namespace PrileNor;

/// <summary>
/// Below the water surface: a green/blue "murky depth" fog instead of the haze, muffled
/// surface sounds, and adequate visibility for exploring the pit. Anchored to the wave
/// surface at the camera's X/Z, so the transition lines up with the waves instead of
/// following you up and down.
/// </summary>
static class Underwater
{
    /// <summary>True while the camera is below the surface.</summary>
    public static bool Active { get; private set; }

    static bool s_savedFog;
    static FogMode s_savedMode;
    static Color s_savedColor;
    static float s_savedDensity;
    static AudioLowPassFilter s_lowPass;
    static Texture2D s_white;
    static float s_blend;      // 0 above the surface, 1 well underwater (fog fade)

    public static void Reset()
    {
        // Restore only when Enter has saved values.
        if (Active) Restore();
        Active = false;
        s_blend = 0f;
        // Dropped so the filter is looked up again on the next listener.
        s_lowPass = null;
    }

    /// <summary>Called from LateUpdate: detect the surface crossing and apply / restore the fog.</summary>
    public static void LateTick()
    {
        bool wantUnder = false;
        Camera cam = Game.MainCamera;
        if (cam != null && Swimming.Active && AtmosphericsMod.Cfg.UnderwaterEffects.Value)
        {
            Vector3 c = cam.transform.position;
            // The 4 cm margin keeps a camera riding the waterline from toggling.
            wantUnder = c.y < Ocean.SurfaceHeight(c.x, c.z) - 0.04f;
        }
        // A full fade in either direction takes about 0.17 s.
        s_blend = Mathf.MoveTowards(s_blend, wantUnder ? 1f : 0f, Time.deltaTime * 6.0f);

        if (wantUnder && !Active) Enter();
        else if (!wantUnder && Active && s_blend <= 0f) Restore();

        // Without a camera there is no depth to darken by; the fade then ends in Restore.
        if (Active && cam != null) Apply(cam);
    }

    static void Enter()
    {
        Active = true;
        // Saved once on entry. Apply blends from these, so Restore returns the scene's own fog.
        s_savedFog = RenderSettings.fog;
        s_savedMode = RenderSettings.fogMode;
        s_savedColor = RenderSettings.fogColor;
        s_savedDensity = RenderSettings.fogDensity;
    }

    static void Apply(Camera cam)
    {
        // Deep-water colour: near-black teal at night, murky green/blue by day.
        float day = 1f - Waves.Night;
        Color deep = Color.Lerp(new Color(0.010f, 0.030f, 0.050f), new Color(0.015f, 0.080f, 0.110f), day);
        // Deeper = darker.
        float depth = Mathf.Max(0f, Ocean.SurfaceHeight(cam.transform.position.x, cam.transform.position.z) - cam.transform.position.y);
        // Darkens linearly to 45% at 15 m depth and holds there.
        deep *= Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(depth / 15f));
        deep.a = 1f;

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = Color.Lerp(s_savedColor, deep, s_blend);
        RenderSettings.fogDensity = Mathf.Lerp(s_savedDensity, 0.075f, s_blend);

        try
        {
            if (s_lowPass == null)
            {
                AudioListener listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
                if (listener != null)
                {
                    s_lowPass = listener.GetComponent<AudioLowPassFilter>();
                    if (s_lowPass == null) s_lowPass = listener.gameObject.AddComponent<AudioLowPassFilter>();
                }
            }
            if (s_lowPass != null)
            {
                s_lowPass.enabled = true;
                // 22000 Hz at blend 0 leaves no audible cut; fully under it drops to 700 Hz.
                s_lowPass.cutoffFrequency = Mathf.Lerp(22000f, 700f, s_blend);
            }
        }
        catch (Exception e) { AtmosphericsMod.Verbose("Underwater audio failed: " + e.Message); }
    }

    static void Restore()
    {
        Active = false;
        RenderSettings.fog = s_savedFog;
        RenderSettings.fogMode = s_savedMode;
        RenderSettings.fogColor = s_savedColor;
        RenderSettings.fogDensity = s_savedDensity;
        // The filter stays on the listener and is reused next time.
        try { if (s_lowPass != null) s_lowPass.enabled = false; } catch { }
    }

    /// <summary>Full-screen tint while underwater (cheap, and sits right against the lens).</summary>
    public static void OnGUI()
    {
        if (!Active || s_blend <= 0f) return;
        // A 1x1 white texture tinted by GUI.color; the hide flag keeps asset unloading from
        // destroying it.
        if (s_white == null) { s_white = new Texture2D(1, 1); s_white.SetPixel(0, 0, Color.white); s_white.Apply(); s_white.hideFlags = HideFlags.DontUnloadUnusedAsset; }
        float day = 1f - Waves.Night;
        Color c = Color.Lerp(new Color(0f, 0.040f, 0.070f), new Color(0.010f, 0.070f, 0.100f), day);
        // At most 32% opacity, fading with the fog blend.
        c.a = 0.32f * s_blend;
        // GUI.color is restored so later GUI drawing isn't tinted.
        Color prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_white);
        GUI.color = prev;
    }
}
