/*
 * Drives the mod from MelonLoader's callbacks. It creates the settings and wave state at startup
 * and resets each subsystem when a scene loads. Each frame, it ticks ocean, swimming, lighting,
 * reflections and underwater effects only while a non-menu scene is active.
 */
using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(PrileNor.AtmosphericsMod), "PrileNor", "1.0.0", "PrileNor")]

namespace PrileNor;

public class AtmosphericsMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static AtmoConfig Cfg;
    private bool _inWorld;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Cfg = new AtmoConfig();
        Waves.Init();
        Log.Msg("PrileNor loaded: realistic ocean, lighting, reflections and swimming.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Loading screen is up; everything in the old scene is gone.
        Swimming.Reset();
        Underwater.Reset();
        Lighting.Reset();
        Sky.Reset();
        Ocean.Reset();
        // Ticks stay off until OnSceneWasInitialized reports a scene other than "Menu".
        _inWorld = false;
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        _inWorld = sceneName != "Menu";
    }

    public override void OnUpdate()
    {
        if (!_inWorld) return;
        try
        {
            // A throw skips the rest of the block for that frame; for example, an Ocean.Tick
            // exception leaves Swimming.Tick unrun. The exception is logged only with
            // VerboseLogging on.
            Waves.Tick(Time.deltaTime);
            Ocean.Tick();
            Swimming.Tick();
        }
        catch (Exception e) { Verbose("Update failed: " + e); }
    }

    public override void OnLateUpdate()
    {
        if (!_inWorld) return;
        try
        {
            Lighting.Tick();
            Reflections.Render();
            Underwater.LateTick();
        }
        catch (Exception e) { Verbose("Late update failed: " + e); }
    }

    public override void OnGUI()
    {
        if (!_inWorld) return;
        try { Underwater.OnGUI(); }
        catch { }
    }

    internal static void Verbose(string msg)
    {
        // The property pattern is false while Cfg is null, so nothing is logged before
        // initialisation.
        if (Cfg is { VerboseLogging.Value: true }) Log.Msg("[verbose] " + msg);
    }
}
