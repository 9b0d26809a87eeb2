/*
 * Registers the mod's settings as MelonLoader preference entries in a single "PrileNor" category,
 * then brings values saved under an older settings layout up to date. The constructor creates
 * every entry with its default, display name and description, which binds it to any value already
 * stored. It then runs numbered migration steps keyed on a hidden ConfigVersion entry. Other code
 * reaches the entries through the static AtmosphericsMod.Cfg and reads or writes their Value. The
 * instance is built once in OnInitializeMelon, before Waves.Init.
 */
using MelonLoader;

namespace PrileNor;

/// <summary>
/// The fields are readonly references, but each entry's Value stays writable, which is how the
/// migration steps below rewrite stored settings. Nothing in this class clamps a value to the
/// ranges its description gives.
/// </summary>
internal sealed class AtmoConfig
{
    public readonly MelonPreferences_Entry<bool> Ocean;
    public readonly MelonPreferences_Entry<float> DayWaveHeight;
    public readonly MelonPreferences_Entry<float> NightWaveHeight;
    public readonly MelonPreferences_Entry<float> NightWaveSpeed;
    /// <summary>
    /// With the defaults, night begins at 20 and day at 5.5, so the calm period wraps past
    /// midnight. Both are fractional hours in the same form Game.Hours returns, where 5.5 means
    /// 5:30.
    /// </summary>
    public readonly MelonPreferences_Entry<float> NightStartHour;
    public readonly MelonPreferences_Entry<float> DayStartHour;
    public readonly MelonPreferences_Entry<float> TransitionHours;
    public readonly MelonPreferences_Entry<float> WindDirection;
    /// <summary>
    /// 0 is a sentinel rather than a mesh size: it means take the vertex count from the game's
    /// graphics quality, while any other value is a vertices-per-side count.
    /// </summary>
    public readonly MelonPreferences_Entry<int> OceanDetail;
    public readonly MelonPreferences_Entry<bool> RealisticColors;

    public readonly MelonPreferences_Entry<bool> Reflections;
    public readonly MelonPreferences_Entry<float> ReflectionQuality;
    public readonly MelonPreferences_Entry<float> ReflectionDistance;

    public readonly MelonPreferences_Entry<bool> Swimming;
    public readonly MelonPreferences_Entry<float> SwimSpeed;
    public readonly MelonPreferences_Entry<float> MaxDiveDepth;
    public readonly MelonPreferences_Entry<float> MaxSwimDistance;
    public readonly MelonPreferences_Entry<bool> UnderwaterEffects;

    public readonly MelonPreferences_Entry<bool> VerboseLogging;

    public readonly MelonPreferences_Entry<bool> Lighting;
    public readonly MelonPreferences_Entry<bool> RealisticSunPath;
    public readonly MelonPreferences_Entry<float> SunPathTilt;
    public readonly MelonPreferences_Entry<float> NorthHeading;
    public readonly MelonPreferences_Entry<float> SunsetStrength;
    /// <summary>
    /// The "leave it to the game" sentinels differ: it is 0 here, but -1 for SkyQuality, where 0
    /// instead forces Low.
    /// </summary>
    public readonly MelonPreferences_Entry<int> ShadowQuality;
    public readonly MelonPreferences_Entry<float> ShadowDistance;
    public readonly MelonPreferences_Entry<int> SkyQuality;
    public readonly MelonPreferences_Entry<float> CloudSpeed;

    public readonly MelonPreferences_Entry<bool> ReflectVegetation;
    public readonly MelonPreferences_Entry<bool> ReflectionShadows;
    public readonly MelonPreferences_Entry<bool> ReflectionEffects;   // god rays etc. in the reflection
    public readonly MelonPreferences_Entry<bool> ScreenSpaceReflections; // water SSR (picks up what's on screen)
    public readonly MelonPreferences_Entry<bool> Whitecaps;
    public readonly MelonPreferences_Entry<float> WaterColorVariety;  // patches / crest-trough colour mix
    public readonly MelonPreferences_Entry<bool> SeaFloorCollision;

    /// <summary>
    /// Hidden schema counter saved in the same category. A new settings file starts it at 0, so
    /// every migration step below runs once and leaves it at 4.
    /// </summary>
    private readonly MelonPreferences_Entry<int> _version;

    public AtmoConfig()
    {
        // The identifier is the section name the entries are saved under, so changing it would
        // make every entry load its default instead of the user's stored value.
        var cat = MelonPreferences.CreateCategory("PrileNor", "PrileNor");

        // Each entry's first argument is its saved key; renaming a key loses the user's value for
        // that setting and falls back to the default given here.
        Ocean = cat.CreateEntry("Ocean", true, "Realistic ocean",
            "Replace the sea with a rolling, wave-animated ocean surface.");
        DayWaveHeight = cat.CreateEntry("DayWaveHeight", 1.0f, "Day wave height",
            "Wave size during the day (1 = a moderate swell of about a metre, 2 = rough sea, 0 = flat).");
        NightWaveHeight = cat.CreateEntry("NightWaveHeight", 0.08f, "Night wave height",
            "Wave size at night, as a fraction of a normal swell. 0 = dead calm, glassy water.");
        NightWaveSpeed = cat.CreateEntry("NightWaveSpeed", 0.4f, "Night wave speed",
            "How fast what's left of the waves moves at night (1 = same as day).");
        NightStartHour = cat.CreateEntry("NightStartHour", 20f, "Night starts (hour)",
            "Hour (0-24) the sea starts calming down. 20 = 8:00 PM.");
        DayStartHour = cat.CreateEntry("DayStartHour", 5.5f, "Day starts (hour)",
            "Hour (0-24) the waves start picking back up. 5.5 = 5:30 AM.");
        TransitionHours = cat.CreateEntry("TransitionHours", 1.5f, "Transition (hours)",
            "In-game hours the sea takes to calm down or pick up.");
        WindDirection = cat.CreateEntry("WindDirection", 25f, "Wind direction",
            "Compass heading (degrees) the swell travels towards.");
        OceanDetail = cat.CreateEntry("OceanDetail", 0, "Ocean detail",
            "Ocean mesh vertices per side (96 - 320). 0 = follow the game's graphics quality (Low 112, Medium 160, High 208, Ultra 256).");
        RealisticColors = cat.CreateEntry("RealisticColors", true, "Realistic colours",
            "Deep blue-green sea with depth-based shallows. Off keeps the game's own water colours.");

        Reflections = cat.CreateEntry("Reflections", true, "Reflections",
            "Mirror the world (buildings, sky, lights) in the water.");
        ReflectionQuality = cat.CreateEntry("ReflectionQuality", 0.6f, "Reflection quality",
            "Reflection resolution as a fraction of the screen (0.25 - 1). Lower it if reflections cost you frames.");
        ReflectionDistance = cat.CreateEntry("ReflectionDistance", 500f, "Reflection distance",
            "How far away (m) objects still show up in reflections.");

        Swimming = cat.CreateEntry("Swimming", true, "Swimming",
            "Swim and dive in the sea instead of being warped back to shore.");
        SwimSpeed = cat.CreateEntry("SwimSpeed", 5f, "Swim speed",
            "Swimming speed in m/s. Sprint swims 50% faster.");
        MaxDiveDepth = cat.CreateEntry("MaxDiveDepth", 18f, "Max dive depth",
            "How deep (m) you can dive below the surface.");
        MaxSwimDistance = cat.CreateEntry("MaxSwimDistance", 300f, "Max swim distance",
            "How far (m) you can swim from where you got in before the current pushes you back.");
        UnderwaterEffects = cat.CreateEntry("UnderwaterEffects", true, "Underwater effects",
            "Blue-green fog, tint and muffled sound with your head under water.");
        ReflectVegetation = cat.CreateEntry("ReflectVegetation", true, "Reflect trees",
            "Show trees and plants in the water's reflections.");
        ReflectionShadows = cat.CreateEntry("ReflectionShadows", false, "Reflection shadows",
            "Render shadows in the reflection (costs frames).");
        ReflectionEffects = cat.CreateEntry("ReflectionEffects", false, "Screen effects in reflections",
            "Run the game's screen effects (god rays etc.) on the reflection too. They draw pink streaks there, so this is off.");
        ScreenSpaceReflections = cat.CreateEntry("ScreenSpaceReflections", false, "Screen-space reflections",
            "The water's screen-space reflections (reflecting what's on screen). They streak pink along tree edges, so this is off; the planar reflections stay.");
        WaterColorVariety = cat.CreateEntry("WaterColorVariety", 1.0f, "Water colour variety",
            "Colour across the water: teal-green crests, navy troughs, drifting cobalt and teal patches (0 = off, 2 = strong). Medium quality and up.");
        Whitecaps = cat.CreateEntry("Whitecaps", true, "Whitecaps",
            "Foam on the tops of the bigger waves.");
        SeaFloorCollision = cat.CreateEntry("SeaFloorCollision", true, "Solid sea floor",
            "Give the sea floor collision so you can't swim or sink through it.");

        Lighting = cat.CreateEntry("Lighting", true, "Realistic lighting",
            "Real sunlight colours, golden-hour and blue-hour skies, matching ambient light and haze, better shadows.");
        RealisticSunPath = cat.CreateEntry("RealisticSunPath", true, "Realistic sun path",
            "The sun crosses the sky on a tilted arc (highest to the south) instead of straight overhead, so shadows fall at an angle and stretch out at sunrise and sunset.");
        SunPathTilt = cat.CreateEntry("SunPathTilt", 40f, "Sun path tilt",
            "How far (degrees) the sun's arc leans south. 40 = sun peaks 50 degrees high at noon; 0 = straight overhead.");
        NorthHeading = cat.CreateEntry("NorthHeading", 0f, "North heading",
            "Turns the whole sun path (degrees) to change where the sun rises and sets on the map.");
        SunsetStrength = cat.CreateEntry("SunsetStrength", 1.0f, "Sunset strength",
            "How strong the sunrise/sunset colours, blue hour and night darkening are (0 = the game's own sky, 1.5 = vivid).");
        ShadowQuality = cat.CreateEntry("ShadowQuality", 2, "Shadow quality",
            "0 = leave the game's shadow settings, 1 = medium (2048 px, 2 cascades, 100 m), 2 = high (4096 px, 4 cascades, 150 m), 3 = ultra (4096 px, 4 cascades, 220 m, best soft shadows).");
        ShadowDistance = cat.CreateEntry("ShadowDistance", 0f, "Shadow distance",
            "Draw shadows at least this far away (m). 0 = use the shadow quality's distance.");
        SkyQuality = cat.CreateEntry("SkyQuality", -1, "Sky quality",
            "-1 = follow the game's graphics quality (Low = the game's own sky, Ultra = everything). 0-3 = force Low/Medium/High/Ultra.");
        CloudSpeed = cat.CreateEntry("CloudSpeed", 1.0f, "Cloud speed",
            "How fast the sky's clouds drift round (0 = still).");
        VerboseLogging = cat.CreateEntry("VerboseLogging", false, "Verbose logging",
            "Extra log lines for troubleshooting.");
        // The trailing true marks the entry hidden, keeping it out of preference editors while it
        // is still saved with the others.
        _version = cat.CreateEntry("ConfigVersion", 0, "Config version",
            "Used by the mod to update old settings. Don't change.", true);

        // Migration steps run in ascending order, and each sets the counter to its own number. A
        // file saved at version 2 therefore skips this block and runs only the 3 and 4 steps. A
        // step must not be removed or renumbered, or files already past it would miss or repeat
        // changes.
        if (_version.Value < 2)
        {
            // Only values at or below 3 m/s are raised: a stored 2.5 becomes 5, while a user's
            // choice of 4 is kept.
            if (SwimSpeed.Value <= 3f) SwimSpeed.Value = 5f;     // 1.3.0 had 3
            _version.Value = 2;
        }
        if (_version.Value < 3)
        {
            // Unlike the other steps, this one overwrites both settings unconditionally,
            // discarding whatever the user had stored for them.
            ReflectVegetation.Value = true;
            ReflectionShadows.Value = false;
            _version.Value = 3;
        }
        if (_version.Value < 4)
        {
            // Only the exact value 192 is swapped for the quality-following sentinel 0; any other
            // custom count, such as 160, is kept.
            if (OceanDetail.Value == 192) OceanDetail.Value = 0;
            _version.Value = 4;
        }
    }
}
