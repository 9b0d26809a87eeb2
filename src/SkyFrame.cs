using UnityEngine;

namespace PrileNor;

/// <summary>
/// One frame of the sun and sky as Lighting worked it out, handed to Sky.Tick.
/// </summary>
internal struct SkyFrame
{
    /// <summary>Unit vector toward the sun.</summary>
    public Vector3 ToSun;
    /// <summary>Sun elevation in degrees.</summary>
    public float Elev;
    public float Golden, Afterglow, Blue, Night, Day;
    /// <summary>1 before the midday point, 0 after it.</summary>
    public float Morning;
    public float Clarity;
    /// <summary>The sunset push, already scaled by sky quality.</summary>
    public float Strength;
    public Color Horizon, Zenith, SunColor;
    /// <summary>Unit vector toward the moon, or zero when there is no moon.</summary>
    public Vector3 ToMoon;
}
