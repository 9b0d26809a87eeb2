using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.Rendering.Universal;
// UnityEngine has a ShadowResolution of its own; the URP asset takes this one.
using ShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution;

namespace PrileNor
{
    internal static class Lighting
    {
        /// <summary>
        /// Holds 1 until Apply first runs.
        /// </summary>
        public static float Daylight { get; private set; } = 1f;

        // ===== round-trip rule ===============================================
        // For each value we target, the last value WE wrote and the game's
        // independent base. A changed base means the game legitimately moved
        // (settings menu, ...) and that becomes the new base.
        private struct Slot<T> where T : struct
        {
            public T Written;   // last value we wrote
            public T Base;      // last known base, without our multiplier
            public bool Has;
        }

        private static Slot<Color> s_sunColor, s_ambSky, s_ambEq, s_ambGround, s_fog;
        private static Slot<Color> s_skyUp, s_skyMid, s_skyLow, s_sunDisc, s_ambLight;
        private static Slot<float> s_sunIntensity, s_sunShadow, s_sunSize;
        private static Slot<Vector4> s_sunDirProp;
        private static Slot<float> s_cloudDensity;

        // Direction toward the sun as the game itself placed it.
        private static Vector3 s_gameToSun = Vector3.up;

        // The sun transform's rotation: writtenLocal detects the game taking
        // the rotation back; gameLocal holds the game's own local rotation so
        // it can be restored.
        private static bool s_rotWritten;
        private static Quaternion s_writtenLocal, s_gameLocal;

        /// <summary>
        /// Clearing a slot to default sets Has to false, so the next Base call takes whatever the
        /// game holds then as the base. The held rotations are ignored once s_rotWritten is false.
        /// </summary>
        public static void Reset()
        {
            s_dnc = null;
            s_nextFind = 0f;
            s_lastFrame = -1;
            s_nextShadowCheck = 0f;
            s_sunColor = s_ambSky = s_ambEq = s_ambGround = s_fog = default;
            s_skyUp = s_skyMid = s_skyLow = s_sunDisc = s_ambLight = default;
            s_sunIntensity = s_sunShadow = s_sunSize = default;
            s_sunDirProp = default;
            s_cloudDensity = default;
            s_rotWritten = false;
        }

        /// <summary>
        /// Round-trip rule: this returns the game's own value as long as the property still holds
        /// exactly what we last wrote. Otherwise it adopts the current value as the new base. Every
        /// write must go through Base before it and Wrote after it, or multipliers compound. For
        /// example, a base intensity of 1.0 times 0.5 is written as 0.5. Next frame, reading 0.5
        /// returns 1.0 again, where a direct read would give 0.25, then 0.125 and so on.
        /// </summary>
        private static T Base<T>(ref Slot<T> slot, T current) where T : struct
        {
            if (slot.Has && slot.Written.Equals(current))
                return slot.Base;          // still ours: the untouched base
            slot.Base = current;           // the game changed it
            return current;
        }

        private static void Wrote<T>(ref Slot<T> slot, T value) where T : struct
        {
            slot.Written = value;
            slot.Has = true;
        }

        // Last frame this ran in, so more than one camera can call Tick per frame
        // without applying twice.
        private static int s_lastFrame = -1;

        public static void Tick()
        {
            // Several cameras may call Tick in one frame; only the first applies.
            if (UnityEngine.Time.frameCount == s_lastFrame) return;
            s_lastFrame = UnityEngine.Time.frameCount;

            if (!AtmosphericsMod.Cfg.Lighting.Value)
            {
                Sky.Hide();
                // Apply no longer runs, so the game's clouds get their own density back here.
                Material sky = s_dnc != null && s_cloudDensity.Has ? SkyMaterial() : null;
                if (sky != null) { float bd = Base(ref s_cloudDensity, sky.GetFloat(CloudDensityID)); sky.SetFloat(CloudDensityID, bd); Wrote(ref s_cloudDensity, bd); }
                return;
            }

            if (s_dnc == null)
            {
                // The search runs at most every 2 s of unscaled time, so it keeps retrying while
                // the game is paused.
                if (UnityEngine.Time.unscaledTime < s_nextFind) return;
                s_nextFind = UnityEngine.Time.unscaledTime + 2f;
                s_dnc = UnityEngine.Object.FindObjectOfType<DayNightController>();
                if (s_dnc == null) return;
                AtmosphericsMod.Log.Msg("Lighting: found the game's day/night controller.");
            }

            // These are separate tries, so a failure in the shadow settings never skips the
            // lighting.
            try { ApplyShadowQuality(); }
            catch (System.Exception ex) { AtmosphericsMod.Verbose("Shadow settings failed: " + ex.Message); }
            try { Apply(); }
            catch (System.Exception ex) { AtmosphericsMod.Verbose("Lighting failed: " + ex.Message); }
        }

        private static void Apply()
        {
            Light sun = s_dnc._sunLight;
            float hour = s_dnc._timeInHours;
            DayNightPhaseTimes phases = s_dnc._dayNightPhaseTimes;
            float rise = phases.SunRiseHour;
            float set = phases.SunSetHour;
            // SunVector divides by set - rise and by 24 - (set - rise), so a zero or reversed day
            // falls back to 6h to 20h.
            if (set <= rise) { rise = 6f; set = 20f; }

            // The actual sun direction, a smooth arc rather than the game's
            // steps. It's set on the sun's transform as well as fed to the sky
            // shader, so lighting and shadows follow it.
            Vector3 sunDir = SunVector(hour, rise, set);

            // Capture once: the object's own forward BEFORE we touch it.
            if (sun != null)
            {
                Transform t = sun.transform;
                Quaternion cur;
                // Unity's quaternion == is approximate, so small float drift in the read-back
                // still counts as our write.
                if (s_rotWritten && t.localRotation == s_writtenLocal)
                {
                    // Our write still stands: rebuild the game's rotation from
                    // the parent and the local rotation we hold, so neither the
                    // write nor the read feeds back into the other.
                    Quaternion pw = t.parent != null ? t.parent.rotation : Quaternion.identity;
                    cur = pw * s_gameLocal;
                }
                else
                {
                    cur = t.rotation;
                    // This must be captured before the write below, which replaces localRotation.
                    s_gameLocal = t.localRotation;
                }
                // A directional light shines along its forward, so the direction toward the sun is
                // the negated forward.
                s_gameToSun = -(cur * Vector3.forward);

                if (AtmosphericsMod.Cfg.RealisticSunPath.Value)
                {
                    // LookRotation(-sunDir) makes the light's forward point from the sun down into
                    // the scene.
                    t.rotation = Quaternion.LookRotation(-sunDir, Vector3.up);
                    s_writtenLocal = t.localRotation;
                    s_rotWritten = true;
                }
                else
                {
                    // Off: hand the rotation back and follow the game again.
                    if (s_rotWritten) t.localRotation = s_gameLocal;
                    s_rotWritten = false;
                    // With the path off, the game's own direction drives everything that follows.
                    sunDir = s_gameToSun;
                }
            }

            // sunDir is unit length, so its y is the sine of the elevation. The clamp keeps Asin
            // defined when rounding pushes y past 1.
            float elev = Mathf.Asin(Mathf.Clamp(sunDir.y, -1f, 1f)) * Mathf.Rad2Deg;

            Material sky = SkyMaterial();
            float clarity = Clarity(sky);

            // Sunset push, added on top and scaled by the detected quality.
            float strength = Mathf.Max(0f, AtmosphericsMod.Cfg.SunsetStrength.Value);
            int qlevel = SkyQuality.Level;
            // Quality level 0 or below turns the sky push off, and level 1 keeps 70% of it.
            float strengthQ = strength * (qlevel <= 0 ? 0f : qlevel == 1 ? 0.7f : 1f);

            // This is the midpoint of rise and set. For rise 6 and set 20 it is 13, so hours
            // between 2 and 13 count as morning and every other hour uses the evening tints.
            float middayHour = (rise + set) * 0.5f;
            float morning = hour < middayHour && hour > rise - 4f ? 1f : 0f;

            // Golden is 0 at -3°, peaks at 3° and ends at 18°. Afterglow peaks at -2.5°, blue at
            // -7°. Night ramps from 0 at -6° to 1 at -14°, and day from 0 at 4° to 1 at 24°.
            float golden = Bell(elev, -3f, 3f, 18f);
            float after = Bell(elev, -9f, -2.5f, 1f);
            float blue = Bell(elev, -13f, -7f, -2f);
            float night = Mathf.Clamp01((-elev - 6f) / 8f);
            float day = Mathf.Clamp01((elev - 4f) / 20f);

            // Elevation -10° or below gives 0.08 and 18° or above gives 1, then scaled by 0.7 to 1
            // with clarity. The overall range is 0.056 to 1. At 4° with clarity 0 the value is
            // 0.54 × 0.7 ≈ 0.38.
            Daylight = Mathf.Lerp(0.08f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 10f) / 28f)))
                * Mathf.Lerp(0.7f, 1f, clarity);

            // ===== sun =======================================================
            if (sun != null)
            {
                Color c = Base(ref s_sunColor, sun.color);
                Color temp = KelvinToRgb(SunKelvin(elev));
                Color sc = TintKeepLum(c, temp, Mathf.Lerp(0.55f, 0.9f, golden) * Mathf.Lerp(0.6f, 1f, clarity));
                sun.color = sc; Wrote(ref s_sunColor, sc);

                float bi = Base(ref s_sunIntensity, sun.intensity);
                // Dimmed near the horizon, slightly above the base once the sun
                // is high.
                float mul = Mathf.Lerp(0.5f, 1.08f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elev / 30f)));
                float si = bi * mul;
                sun.intensity = si; Wrote(ref s_sunIntensity, si);

                sun.shadows = LightShadows.Soft;
                float bs = Base(ref s_sunShadow, sun.shadowStrength);
                // At clarity 1 the shadow strength is 0.92. At clarity 0 it is the game's strength
                // capped at 0.5.
                float ss = Mathf.Lerp(Mathf.Min(bs, 0.5f), 0.92f, clarity);
                sun.shadowStrength = ss; Wrote(ref s_sunShadow, ss);
            }

            // ===== sky gradient ================================================
            Color low = Color.black, zenith = Color.black;
            bool skySet = false;
            if (sky != null && sky.HasProperty(SkyLowerID) && sky.HasProperty(SkyUpperID))
            {
                skySet = true;
                Color up = Base(ref s_skyUp, sky.GetColor(SkyUpperID));
                Color mid = sky.HasProperty(SkyMiddleID) ? Base(ref s_skyMid, sky.GetColor(SkyMiddleID)) : up;
                Color lo = Base(ref s_skyLow, sky.GetColor(SkyLowerID));
                if (!s_loggedSky)
                {
                    s_loggedSky = true;
                    AtmosphericsMod.Log.Msg($"Lighting: sky colours at {hour:0.0}h: upper {up}, middle {mid}, lower {lo}; clarity {clarity:0.00}.");
                }

                // How much the sunset push reaches each sky layer.
                float tg = golden * clarity * strengthQ, tafter = after * clarity * strengthQ;
                float tblue = blue * Mathf.Lerp(0.5f, 1f, clarity) * strengthQ;

                // Golden hour: each band goes toward its tint keeping its own
                // luminance; morning tints are paler than evening ones. The
                // lower bands are also brightened to restore what the hue
                // blend costs.
                Color goldH = Color.Lerp(new Color(1.00f, 0.60f, 0.14f), new Color(1.00f, 0.80f, 0.60f), morning);
                Color goldU = Color.Lerp(new Color(0.96f, 0.36f, 0.14f), new Color(1.00f, 0.74f, 0.70f), morning);
                Color goldZ = Color.Lerp(new Color(0.62f, 0.38f, 0.42f), new Color(0.64f, 0.66f, 0.86f), morning);
                lo = TintKeepLum(lo, goldH, Mathf.Clamp01(tg * 0.9f))
                     * (1f + Mathf.Lerp(0.6f, 0.4f, morning) * tg);
                mid = TintKeepLum(mid, goldU, Mathf.Clamp01(tg * 0.85f))
                      * (1f + 0.25f * tg);
                up = TintKeepLum(up, goldZ, Mathf.Clamp01(tg * Mathf.Lerp(0.7f, 0.55f, morning)));

                Color coolH = Color.Lerp(new Color(1.00f, 0.42f, 0.18f), new Color(1.00f, 0.66f, 0.50f), morning);
                Color coolU = Color.Lerp(new Color(0.82f, 0.28f, 0.36f), new Color(0.92f, 0.56f, 0.66f), morning);
                Color coolZ = Color.Lerp(new Color(0.34f, 0.24f, 0.44f), new Color(0.48f, 0.46f, 0.70f), morning);
                // Afterglow: the low band is kept slightly more luminous so it
                // doesn't darken into the night below.
                lo = TintKeepLum(lo, coolH, Mathf.Clamp01(tafter * 0.85f)) * (1f + 0.30f * tafter);
                mid = TintKeepLum(mid, coolU, Mathf.Clamp01(tafter * 0.8f));
                up = TintKeepLum(up, coolZ, Mathf.Clamp01(tafter * 0.7f));

                Color blueH = new Color(0.45f, 0.42f, 0.70f);
                Color blueU = new Color(0.22f, 0.28f, 0.60f);
                Color blueZ = new Color(0.08f, 0.13f, 0.38f);
                lo = TintKeepLum(lo, blueH, Mathf.Clamp01(tblue * 0.7f));
                mid = TintKeepLum(mid, blueU, Mathf.Clamp01(tblue * 0.75f));
                up = TintKeepLum(up, blueZ, Mathf.Clamp01(tblue * 0.8f));

                // Night: each band sinks toward a dark blue and dims, the upper
                // band the most.
                float nightC = night * strengthQ;
                // At full night the upper band goes 80% of the way toward dark blue at 55% of its
                // luminance.
                up = Color.Lerp(up, TintKeepLum(up, new Color(0.05f, 0.08f, 0.22f), 1f) * 0.55f, nightC * 0.8f);
                mid = Color.Lerp(mid, TintKeepLum(mid, new Color(0.07f, 0.10f, 0.25f), 1f) * 0.65f, nightC * 0.7f);
                lo = Color.Lerp(lo, TintKeepLum(lo, new Color(0.10f, 0.13f, 0.25f), 1f) * 0.75f, nightC * 0.6f);

                // Clear day: a deeper zenith and a paler horizon.
                float cd = day * clarity * strengthQ;
                up = Saturate(up, 1f + 0.3f * cd);
                lo = Color.Lerp(lo, Color.Lerp(lo, Gray(lo) * 1.1f, 0.5f), cd * 0.4f);

                // The alpha values are forced to 1 after the blends.
                up.a = 1f; mid.a = 1f; lo.a = 1f;
                sky.SetColor(SkyUpperID, up); Wrote(ref s_skyUp, up);
                if (sky.HasProperty(SkyMiddleID)) { sky.SetColor(SkyMiddleID, mid); Wrote(ref s_skyMid, mid); }
                sky.SetColor(SkyLowerID, lo); Wrote(ref s_skyLow, lo);
                low = lo; zenith = up;

                if (sky.HasProperty(SunDiscID))
                {
                    Color bd = Base(ref s_sunDisc, sky.GetColor(SunDiscID));
                    Color hot = TintKeepLum(bd, KelvinToRgb(SunKelvin(elev)), 0.8f);
                    // The disc keeps the game's alpha and only takes the sun's temperature hue.
                    hot.a = bd.a; sky.SetColor(SunDiscID, hot); Wrote(ref s_sunDisc, hot);
                }
                if (sky.HasProperty(SunSizeID))
                {
                    float bs = Base(ref s_sunSize, sky.GetFloat(SunSizeID));
                    // The sun disc is up to 35% larger at the golden peak.
                    float s = bs * (1f + 0.35f * golden);
                    sky.SetFloat(SunSizeID, s); Wrote(ref s_sunSize, s);
                }
                if (sky.HasProperty(SunDirID))
                {
                    // Leave the game's direction alone with the realistic path
                    // off.
                    if (AtmosphericsMod.Cfg.RealisticSunPath.Value)
                    {
                        Vector4 bd = Base(ref s_sunDirProp, sky.GetVector(SunDirID));
                        Vector3 baseDir = new Vector3(bd.x, bd.y, bd.z);
                        // Keep the original handedness and length of the
                        // game's vector.
                        float hand = Vector3.Dot(baseDir, s_gameToSun) >= 0f ? 1f : -1f;
                        Vector3 d = sunDir * hand * (baseDir.sqrMagnitude > 1e-6f ? baseDir.magnitude : 1f);
                        Vector4 v = new Vector4(d.x, d.y, d.z, bd.w);
                        sky.SetVector(SunDirID, v); Wrote(ref s_sunDirProp, v);
                    }
                }
            }

            // Thin the game's clouds while our own cloud layer is active; restore
            // the game's own density the moment it is off again.
            if (sky != null && sky.HasProperty(CloudDensityID))
            {
                float bd = Base(ref s_cloudDensity, sky.GetFloat(CloudDensityID));
                // The game's cloud density drops to 15% while our clouds show. The base keeps the
                // full value, so turning them off restores it.
                float d = Sky.CloudsActive ? bd * 0.15f : bd;
                sky.SetFloat(CloudDensityID, d); Wrote(ref s_cloudDensity, d);
            }

            // Render the sky layers. Done after the sky colours are written so
            // it reads them; reverted by Sky.Hide() whenever the sky is hidden.
            {
                // Without the sky gradient, the horizon falls back to the fog colour and the
                // zenith to black.
                SkyFrame frame = new SkyFrame
                {
                    ToSun = sunDir, Elev = elev,
                    Golden = golden * clarity, Afterglow = after * clarity, Blue = blue, Night = night, Day = day,
                    Morning = morning, Clarity = clarity, Strength = strengthQ,
                    Horizon = skySet ? low : RenderSettings.fogColor,
                    Zenith = skySet ? zenith : Color.black,
                    SunColor = KelvinToRgb(SunKelvin(elev)),
                    ToMoon = s_dnc._moonLight != null ? -s_dnc._moonLight.transform.forward : Vector3.zero
                };
                try
                {
                    MeshRenderer skyRenderer = s_dnc._skyRenderer;
                    // The game's sky renderer supplies the layer and a size. Both are 0 if it is
                    // absent.
                    Sky.Tick(in frame, sky, skyRenderer != null ? skyRenderer.gameObject.layer : 0, skyRenderer != null ? skyRenderer.bounds.extents.x : 0f);
                }
                catch (System.Exception ex) { AtmosphericsMod.Verbose("Sky layers failed: " + ex.Message); }
            }

            // ===== ambient + fog ===============================================
            // A nudge, not a repaint: ambient follows the sky colours at 45% of
            // the push.
            float push = 0.45f * strength;
            Color airA = Base(ref s_ambSky, RenderSettings.ambientSkyColor);
            Color airE = Base(ref s_ambEq, RenderSettings.ambientEquatorColor);
            Color airG = Base(ref s_ambGround, RenderSettings.ambientGroundColor);
            if (skySet) { airA = TintKeepLum(airA, zenith, push); airE = TintKeepLum(airE, low, push); }
            airA *= Mathf.Lerp(1f, 0.85f, golden * clarity);
            airG = TintKeepLum(airG, new Color(0.50f, 0.42f, 0.35f), 0.3f) * Mathf.Lerp(1f, 0.8f, golden * clarity);
            RenderSettings.ambientSkyColor = airA; Wrote(ref s_ambSky, airA);
            RenderSettings.ambientEquatorColor = airE; Wrote(ref s_ambEq, airE);
            RenderSettings.ambientGroundColor = airG; Wrote(ref s_ambGround, airG);

            Light amb = s_dnc._ambientLight;
            if (amb != null && skySet)
            {
                Color bc = Base(ref s_ambLight, amb.color);
                Color nc = TintKeepLum(bc, zenith, push * 0.7f);
                amb.color = nc; Wrote(ref s_ambLight, nc);
            }

            // Fog: the game's own colour re-tinted toward the horizon, unless
            // underwater.
            if (skySet && !Underwater.Active)
            {
                Color bf = Base(ref s_fog, RenderSettings.fogColor);
                Color df = TintKeepLum(bf, low, 0.55f * strength);
                df.a = bf.a;
                RenderSettings.fogColor = df; Wrote(ref s_fog, df);
            }
        }

        // ===== math =======================================================

        private static Vector3 SunVector(float hours, float rise, float set)
        {
            // For rise 6 and set 20, hour 13 gives PI/2, the top of the arc. Hour 2 lies 6 h into
            // a 10 h night, so the angle is 1.6 PI, below the horizon.
            float daylen = set - rise;
            float ang;
            if (hours >= rise && hours <= set)
                ang = (hours - rise) / daylen * Mathf.PI;   // 0 at sunrise, PI at sunset
            else
            {
                float night = 24f - daylen;
                float past = hours > set ? hours - set : hours + 24f - set;
                ang = Mathf.PI + past / night * Mathf.PI;
            }
            float tilt = Mathf.Clamp(AtmosphericsMod.Cfg.SunPathTilt.Value, 0f, 70f) * Mathf.Deg2Rad;
            // Main axis points EAST, rising and falling along the horizon; the
            // tilt leans the arc toward the horizon at its peak.
            Vector3 dome = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang) * Mathf.Cos(tilt), -Mathf.Sin(ang) * Mathf.Sin(tilt));
            // ...and the whole dome turns about the vertical by the configured
            // north heading.
            return (Quaternion.Euler(0f, AtmosphericsMod.Cfg.NorthHeading.Value, 0f) * dome).normalized;
        }

        private static float SunKelvin(float elev)
        {
            float x = Mathf.Clamp01((elev + 1f) / 40f);
            // The temperature runs from 1850 K at -1° elevation to 6500 K at 39°. The 0.6 power
            // makes it rise fast, so 9° already gives about 3870 K.
            return Mathf.Lerp(1850f, 6500f, Mathf.Pow(x, 0.6f));
        }

        private static Color KelvinToRgb(float kelvin)
        {
            float t = kelvin / 100f;
            float r, g, b;
            if (t <= 66f)
            {
                r = 255f;
                g = 99.4708f * Mathf.Log(t) - 161.11957f;
                // Below 1900 K blue is zero. For example, 1850 K comes out as about (1, 0.51, 0)
                // after scaling.
                b = t <= 19f ? 0f : 138.51773f * Mathf.Log(t - 10f) - 305.0448f;
            }
            else
            {
                r = 329.69873f * Mathf.Pow(t - 60f, -0.13320476f);
                g = 288.12216f * Mathf.Pow(t - 60f, -0.075514846f);
                b = 255f;
            }
            Color c = new Color(Mathf.Clamp(r, 0f, 255f) / 255f, Mathf.Clamp(g, 0f, 255f) / 255f,
                                Mathf.Clamp(b, 0f, 255f) / 255f, 1f);
            // Hue only: scale to full so luminance carries it.
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // The colour is scaled so its largest channel is 1. An all-zero result gives white.
            return m > 0f ? new Color(c.r / m, c.g / m, c.b / m, 1f) : Color.white;
        }

        private static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        private static Color Gray(Color c)
        {
            float l = Lum(c);
            return new Color(l, l, l, c.a);
        }

        private static Color Saturate(Color c, float amount)
        {
            Color g = Gray(c);
            // An amount above 1 pushes away from gray. Channels that go negative are clamped to 0.
            Color s = g + (c - g) * amount;
            s.r = Mathf.Max(0f, s.r); s.g = Mathf.Max(0f, s.g); s.b = Mathf.Max(0f, s.b);
            s.a = c.a;
            return s;
        }

        /// <summary>
        /// The hue is rescaled to c's luminance before blending. Since luminance is linear, every t
        /// keeps it. A near-black hue leaves c unchanged, and t ≤ 0 returns c as is. Channels may
        /// exceed 1.
        /// </summary>
        private static Color TintKeepLum(Color c, Color hue, float t)
        {
            if (t <= 0f) return c;
            float lc = Lum(c);
            float lh = Lum(hue);
            Color target = lh > 1e-5f ? hue * (lc / lh) : c;
            Color o = Color.Lerp(c, target, Mathf.Clamp01(t));
            o.a = c.a;
            return o;
        }

        // 0..1 bell rising from a to a peak at b and falling back to 0 at c,
        // smoothed on both sides.
        private static float Bell(float x, float a, float b, float c)
        {
            // This assumes a < b < c. At x == b it returns 1.
            if (x <= a || x >= c) return 0f;
            return x < b
                ? Mathf.SmoothStep(0f, 1f, (x - a) / (b - a))
                : Mathf.SmoothStep(1f, 0f, (x - b) / (c - b));
        }

        // How much of the stock sky actually reads as a sky: 0 on a featureless
        // overcast dome, 1 on a colourful clear one.
        private static float Clarity(Material sky)
        {
            if (sky == null || !sky.HasProperty(SkyUpperID)) return 1f;
            Color.RGBToHSV(s_skyUp.Has ? s_skyUp.Base : sky.GetColor(SkyUpperID), out _, out float sat, out float val);
            if (val < 0.04f) return 1f;               // too dark to judge
            // Saturation 0.12 or less gives 0 and 0.4 or more gives 1. Very dark skies return 1.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.4f, sat));
        }

        private static Material SkyMaterial()
        {
            try
            {
                MeshRenderer r = s_dnc._skyRenderer;
                // sharedMaterial avoids making a per-renderer copy, so our writes reach every
                // renderer using that material.
                return r != null ? r.sharedMaterial : null;
            }
            catch { return null; }
        }
        private static readonly int SkyUpperID = Shader.PropertyToID("_SkyUpperColor");
        private static readonly int SkyMiddleID = Shader.PropertyToID("_SkyMiddleColor");
        private static readonly int SkyLowerID = Shader.PropertyToID("_SkyLowerColor");
        private static readonly int SunDiscID = Shader.PropertyToID("_SunColor");
        private static readonly int SunSizeID = Shader.PropertyToID("_SunSize");
        private static readonly int SunDirID = Shader.PropertyToID("_SunDirection");
        private static readonly int CloudDensityID = Shader.PropertyToID("_CloudDensity");

        // ===== shadow settings (URP) =======================================
        private static float s_nextShadowCheck;

        // Shadow settings live on the URP asset (UniversalRenderPipelineAsset).
        private static void ApplyShadowQuality()
        {
            if (UnityEngine.Time.unscaledTime < s_nextShadowCheck) return;
            s_nextShadowCheck = UnityEngine.Time.unscaledTime + 2f;

            int level = AtmosphericsMod.Cfg.ShadowQuality.Value;
            // Level 0 or below leaves the URP asset exactly as it is.
            if (level <= 0) return;

            UniversalRenderPipelineAsset asset =
                UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
            if (asset == null)
                asset = QualitySettings.renderPipeline?.TryCast<UniversalRenderPipelineAsset>();
            if (asset == null) return; // no URP asset reachable; nothing to touch

            // Level 1 gives 90 m, 2 cascades and 2048 px. Level 2 gives 120 m and 3 cascades.
            // Level 3 and above give 150 m, 4 cascades and 4096 px.
            float distance = level >= 3 ? 150f : level == 2 ? 120f : 90f;
            int cascades = level >= 3 ? 4 : level == 2 ? 3 : 2;
            ShadowResolution resolution = level >= 3 ? ShadowResolution._4096 : ShadowResolution._2048;

            // Never below the configured shadow distance.
            distance = Mathf.Max(distance, AtmosphericsMod.Cfg.ShadowDistance.Value);
            bool changed = false;
            // Tolerant comparisons mean only real differences are written and logged.
            if (Mathf.Abs(asset.shadowDistance - distance) > 0.5f) { asset.shadowDistance = distance; changed = true; }
            if (asset.shadowCascadeCount != cascades) { asset.shadowCascadeCount = cascades; changed = true; }

            // Cascade split fractions
            Vector3 split4 = new Vector3(0.06f, 0.18f, 0.45f);
            if (cascades == 4 && (asset.cascade4Split - split4).sqrMagnitude > 0.000001f)
            { asset.cascade4Split = split4; changed = true; }
            if (cascades == 2 && Mathf.Abs(asset.cascade2Split - 0.25f) > 0.0001f)
            { asset.cascade2Split = 0.25f; changed = true; }

            // 3-cascade split vector
            Vector2 split3 = new Vector2(0.1f, 0.35f);
            if (cascades == 3 && (asset.cascade3Split - split3).sqrMagnitude > 0.000001f)
            { asset.cascade3Split = split3; changed = true; }

            if (asset.m_MainLightShadowmapResolution != resolution)
            { asset.m_MainLightShadowmapResolution = resolution; changed = true; }

            if (!asset.supportsSoftShadows)
            { asset.supportsSoftShadows = true; changed = true; }

            SoftShadowQuality soft = level >= 3 ? SoftShadowQuality.High : SoftShadowQuality.Medium;
            if (asset.softShadowQuality != soft)
            { asset.softShadowQuality = soft; changed = true; }

            // A little more bias so close geometry doesn't acne against its own surface
            if (Mathf.Abs(asset.shadowDepthBias - 0.6f) > 0.001f)
            { asset.shadowDepthBias = 0.6f; changed = true; }
            if (Mathf.Abs(asset.shadowNormalBias - 0.6f) > 0.001f)
            { asset.shadowNormalBias = 0.6f; changed = true; }

            if (changed)
                AtmosphericsMod.Log.Msg($"Shadows: {(int)resolution} px, {cascades} cascades, {distance:0} m, soft ({soft}).");
        }

        // ===== detection ====================================================
        private static DayNightController s_dnc;
        private static float s_nextFind;
        private static bool s_loggedSky;
    }
}
