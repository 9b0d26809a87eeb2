using System;
using UnityEngine;

namespace PrileNor;

/// <summary>
/// The shared wave model: Gerstner waves (choppy crests, peaked troughs), a direction
/// spread around the wind heading, amplitudes that grow with wavelength, and a per-call
/// shoaling + anti-alias factor so short wavelengths that the mesh spacing can't
/// reproduce don't alias into high-frequency artifacts.
/// </summary>
static class Waves
{
    public const int Count = 8;

    // Base spectrum at full height.
    static readonly float[] BaseLength = { 46f, 29f, 19f, 12f, 7.6f, 4.8f, 3.2f, 2.2f };
    /// <summary>
    /// Amplitude in metres for the matching BaseLength.
    /// </summary>
    static readonly float[] BaseAmp    = { 0.40f, 0.25f, 0.16f, 0.10f, 0.06f, 0.035f, 0.022f, 0.014f };
    /// <summary>
    /// Degrees added to the wind heading for each component.
    /// </summary>
    static readonly float[] DirOffset  = { 0f, 21f, -27f, 44f, -13f, 62f, -48f, 31f };
    const float Gravity = 9.81f;
    const float Steepness = 0.72f;     // Gerstner crest sharpness (lower for high amplitudes)
    /// <summary>Active component count per sky quality level (Low/Medium/High/Ultra);
    /// the dropped ones are the shortest wavelengths, whose contribution is also small.</summary>
    static readonly int[] ActiveByQuality = { 4, 5, 6, 8 };
    public static int Active { get; private set; } = Count;

    public static readonly float[] Length = new float[Count];
    public static readonly float[] K      = new float[Count];
    public static readonly float[] Omega  = new float[Count];
    public static readonly float[] Q      = new float[Count];
    public static readonly float[] DirX   = new float[Count];
    public static readonly float[] DirZ   = new float[Count];
    public static readonly float[] Amp    = new float[Count];
    public static readonly double[] Phase = new double[Count];

    /// <summary>Multiplies every amplitude (the day height by day, day height times the night multiplier at night, settled smoothly).</summary>
    public static float Height { get; private set; } = 1f;
    /// <summary>Multiplies phase velocity (below 1 = slower waves at night).</summary>
    public static float Speed { get; private set; } = 1f;
    /// <summary>0 day / 1 night, settled smoothly (drives the fog colour elsewhere).</summary>
    public static float Night { get; private set; }

    /// <summary>Sum of the active components' amplitudes at the current settings.</summary>
    public static float MaxAmplitude { get; private set; }
    /// <summary>Re-settle from the game's actual hour on the next Tick (call after scene changes). Any valid hour (0..24) is a valid settlement point.</summary>
    public static void ResetSettle() => s_settled = false;

    /// <summary>
    /// NaN never equals a heading, so the first Tick always calls SetWind.
    /// </summary>
    static float s_wind = float.NaN;
    static bool s_settled;

    public static void Init()
    {
        for (int i = 0; i < Count; i++)
        {
            Length[i] = BaseLength[i];
            // The wavenumber: 46 m gives about 0.137 rad/m.
            K[i] = 2f * Mathf.PI / Length[i];
            // Deep-water dispersion ω = √(gk): 46 m gives about 1.16 rad/s.
            Omega[i] = Mathf.Sqrt(Gravity * K[i]);
            // The cap keeps Q·k·A at most 0.72/8 per component for the base amplitudes, so the
            // eight summed stay at 0.72 and crests don't loop. It isn't recomputed when Height
            // changes. The 46 m wave gives 0.72 / (0.137·0.40·8) ≈ 1.64, capped to 1.
            Q[i] = Mathf.Min(1f, Steepness / (K[i] * BaseAmp[i] * Count));
            // Spread starting phases so the components don't peak together.
            Phase[i] = i * 1.7;
        }
        SetWind(AtmosphericsMod.Cfg.WindDirection.Value);
        Apply();
    }

    static void SetWind(float heading)
    {
        s_wind = heading;
        for (int i = 0; i < Count; i++)
        {
            // Heading is in degrees: 0 points along +Z and 90 along +X.
            float a = (heading + DirOffset[i]) * Mathf.Deg2Rad;
            DirX[i] = Mathf.Sin(a);
            DirZ[i] = Mathf.Cos(a);
        }
    }

    public static void Tick(float dt)
    {
        AtmoConfig cfg = AtmosphericsMod.Cfg;
        if (cfg.WindDirection.Value != s_wind) SetWind(cfg.WindDirection.Value);

        float night = NightFactor(Game.Hours, cfg);
        float targetHeight = Mathf.Lerp(Mathf.Max(0f, cfg.DayWaveHeight.Value),
                                        Mathf.Max(0f, cfg.NightWaveHeight.Value) * Mathf.Max(0f, cfg.DayWaveHeight.Value), night);
        float targetSpeed = Mathf.Lerp(1f, Mathf.Clamp(cfg.NightWaveSpeed.Value, 0f, 2f), night);
        if (!s_settled)
        {
            Height = targetHeight; Speed = targetSpeed; Night = night;
            // A negative hour means no game time yet. Values then snap and stay unsettled until
            // the hour is valid.
            s_settled = Game.Hours >= 0f;   // "settled" whenever Hours is valid (0..24)
        }
        else
        {
            // Time constant of 6 s, about 0.3% per frame at 60 fps.
            float k = 1f - Mathf.Exp(-dt / 6f);   // swell over ~6 s, don't snap
            Height += (targetHeight - Height) * k;
            Speed += (targetSpeed - Speed) * k;
            Night += (night - Night) * k;
        }

        for (int i = 0; i < Count; i++)
        {
            Phase[i] += Omega[i] * Speed * dt;
            // Removes whole turns of 2π, leaving 0..2π, so the phase never grows large enough to
            // lose precision.
            if (Phase[i] > 1000.0) Phase[i] -= 2.0 * Math.PI * Math.Floor(Phase[i] / (2.0 * Math.PI));
        }
        Apply();
    }

    static void Apply()
    {
        Active = ActiveByQuality[Mathf.Clamp(SkyQuality.Level, 0, 3)];
        float maxAmp = 0f;
        for (int i = 0; i < Count; i++)
        {
            // Dropped components get zero amplitude, which Displace then skips.
            Amp[i] = i < Active ? BaseAmp[i] * Height : 0f;
            maxAmp += Amp[i];
        }
        MaxAmplitude = maxAmp;
    }

    static float NightFactor(float hours, AtmoConfig cfg)
    {
        // No valid hour counts as full day.
        if (hours < 0f) return 0f;
        float night = Mathf.Repeat(cfg.NightStartHour.Value, 24f);
        float day = Mathf.Repeat(cfg.DayStartHour.Value, 24f);
        // The floor keeps the transition width, and so the divisions below, away from zero.
        float t = Mathf.Max(0.05f, cfg.TransitionHours.Value);
        float dNight = Mathf.Repeat(hours - night, 24f);
        float dDay = Mathf.Repeat(hours - day, 24f);
        // Whichever boundary was crossed more recently wins. With night at 20, day at 6 and a 2 h
        // transition, 21:00 gives dNight 1 and dDay 15, so 0.5; 07:00 gives 1 - 0.5 = 0.5.
        if (dDay < dNight) return 1f - Mathf.SmoothStep(0f, 1f, dDay / t);
        return Mathf.SmoothStep(0f, 1f, dNight / t);
    }

    // ------------------------------------------------------------------- query

    /// <summary>Gerstner displacement at a point for the currently active spectrum.
    /// `shoal` scales every amplitude (0 in the deep/off-pool water); `spacing` (> 0) is the
    /// on-screen mesh spacing in metres, used to fade out wavelengths that can't be reproduced.</summary>
    public static Vector3 Displace(float x, float z, float shoal, float spacing, out Vector3 normal)
    {
        float sx = 0f, sy = 0f, sz = 0f, nx = 0f, nz = 0f, ny = 1f;
        for (int i = 0; i < Count; i++)
        {
            float fade = shoal * AntiAlias(i, spacing);
            if (fade <= 0f) continue;
            float amp = Amp[i] * fade;
            if (amp < 1e-5f) continue;
            // Double, so large world coordinates keep their precision in the phase.
            double arg = K[i] * ((double)DirX[i] * x + (double)DirZ[i] * z) - Phase[i];
            float c = (float)Math.Cos(arg), s = (float)Math.Sin(arg);
            float qa = Q[i] * amp;
            sx += qa * DirX[i] * c;
            sz += qa * DirZ[i] * c;
            sy += amp * s;
            float w = K[i] * amp;
            nx -= DirX[i] * w * c;
            nz -= DirZ[i] * w * c;
            ny -= Q[i] * w * s;
        }
        normal = new Vector3(nx, ny, nz).normalized;
        return new Vector3(sx, sy, sz);
    }

    /// <summary>1 = full detail for waves much longer than the mesh spacing, fading out to 0 around 2 spacings.</summary>
    public static float AntiAlias(int i, float spacing)
    {
        if (spacing <= 0f) return 1f;
        // Full at 4 spacings or more, zero at 2 or less: a 4.8 m wave on a 2 m spacing gets 0.4.
        return Mathf.Clamp01((Length[i] / spacing - 2f) * 0.5f);
    }

    /// <summary>Surface height at any point: the flat surface warped by the waves (four fixed-point iterations).</summary>
    public static float SurfaceHeight(float level, float x, float z, out Vector3 normal)
    {
        float px = x, pz = z;
        Vector3 n = Vector3.up;
        Vector3 d = Vector3.zero;
        // Gerstner waves move points sideways, so this searches for the undisplaced point that
        // lands on (x, z) and reads its height.
        for (int it = 0; it < 4; it++)
        {
            float shoal = Shoals.Factor(px, pz, level);
            d = Displace(px, pz, shoal, 0f, out n);
            // The shoal factor is read again at each guess.
            px = x - d.x;
            pz = z - d.z;
        }
        normal = n;
        return level + d.y;
    }
}
