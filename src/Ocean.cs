using UnityEngine;
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppStylizedWater2;

namespace PrileNor
{
    /// <summary>
    /// The sea: finds the game's Stylized Water surface, hides it and draws its
    /// own mesh following the camera, built on the same wave function the
    /// swimming code samples, so the sea you see is the sea you swim in.
    /// </summary>
    internal static class Ocean
    {
        static readonly List<Renderer> s_hidden = new List<Renderer>();
        static readonly List<Behaviour> s_disabled = new List<Behaviour>();
        static List<Rect> s_footprint = new List<Rect>();
        static OceanMesh s_mesh;
        static Material s_material;
        static float s_nextSearch, s_searchStarted = -1f;
        static bool s_gaveUp;
        static float s_baseNormalStrength = -1f, s_baseSpeed = -1f, s_uvPerMeter = 0.1f;
        static int s_meshQuality = -1, s_meshDetail = int.MinValue;
        static int s_waterLayer;
        static bool s_maskFromPlayer;
        static List<StylizedWaterRenderFeature> s_waterFeatures;
        static int s_ssrApplied = -1;

        /// <summary>True once the sea was found and taken over.</summary>
        public static bool Ready { get; private set; }
        /// <summary>Height of the game's water surface.</summary>
        public static float Level { get; private set; }
        /// <summary>True when this frame's sea is the ocean mesh.</summary>
        public static bool Shown { get; private set; }
        /// <summary>The copy of the sea's material the ocean mesh draws with.</summary>
        public static Material Material { get { return s_material; } }
        /// <summary>True if the ocean mesh was visible in the last frame.</summary>
        public static bool VisibleLastFrame
        {
            get
            {
                // If visibility can't be read, callers get true and treat the mesh as visible.
                try { return s_mesh != null && s_mesh.Renderer != null && s_mesh.Renderer.isVisible; }
                catch { return true; }
            }
        }
        /// <summary>The layer the sea was found on.</summary>
        public static int Layer { get { return s_waterLayer; } }

        public static void Reset()
        {
            try { if (s_mesh != null) s_mesh.Destroy(); }
            catch { }
            Reflections.Reset();
            // The mesh goes before the material it draws with.
            try { if (s_material != null) UnityEngine.Object.Destroy(s_material); }
            catch { }
            s_mesh = null;
            s_material = null;
            s_hidden.Clear();
            s_disabled.Clear();
            s_footprint = new List<Rect>();
            Ready = false;
            Shown = false;
            s_nextSearch = 0f;
            s_searchStarted = -1f;
            s_gaveUp = false;
            s_baseNormalStrength = s_baseSpeed = -1f;
            s_maskFromPlayer = false;
            s_ssrApplied = -1;
            Shoals.Reset();
            Waves.ResetSettle();
            WorldFixups.Reset();
        }

        // How far below and above the surface a point may be and still count
        // as in the sea for swimming.
        const float BelowDepth = 80f, AboveDepth = 6f;


        /// <summary>
        /// The sea's height at a point, from the wave function. NegativeInfinity
        /// before the sea was found, so callers treat that as "no water here".
        /// </summary>
        public static float SurfaceHeight(float x, float z)
        {
            return SurfaceHeight(x, z, out _);
        }

        /// <summary>Height and the surface normal at that point.</summary>
        public static float SurfaceHeight(float x, float z, out Vector3 normal)
        {
            // Flat normal when there is no sea yet.
            normal = Vector3.up;
            if (!Ready)
                return float.NegativeInfinity;
            return Waves.SurfaceHeight(Level, x, z, out normal);
        }

        /// <summary>
        /// True where swimming is allowed: within the depth band around the
        /// surface and inside the sea's footprint.
        /// </summary>
        public static bool CanSwimAt(Vector3 p)
        {
            if (!Ready) return false;
            // With Level at 0, the band runs from y = -80 to y = 6.
            if (p.y > Level + AboveDepth || p.y < Level - BelowDepth) return false;
            return OceanMesh.InFootprint(s_footprint, p.x, p.z);
        }

        public static void Tick()
        {
            if (!Ready)
            {
                // Searches every 2 s and gives up 90 s after the first attempt, about 45 tries.
                // Only Reset clears the give-up.
                if (s_gaveUp || Time.unscaledTime < s_nextSearch) return;
                s_nextSearch = Time.unscaledTime + 2f;
                if (s_searchStarted < 0f) s_searchStarted = Time.unscaledTime;
                if (!TryFindSea())
                {
                    if (Time.unscaledTime - s_searchStarted > 90f)
                    {
                        s_gaveUp = true;
                        AtmosphericsMod.Log.Warning("Couldn't find the sea in this scene; ocean and swimming are off here.");
                    }
                    return;
                }
            }

            WorldFixups.RestoreAfterReflection();

            // Retry the ground mask until the player's own mask could be read.
            if (!s_maskFromPlayer && Game.Movement != null)
                ConfigureGroundMask(s_waterLayer);

            Camera cam = Game.MainCamera;
            // Without a camera the rest of the tick is skipped, and Shown keeps its previous
            // value.
            if (cam == null) return;
            Vector3 c = cam.transform.position;

            Shoals.Tick(c, Level);
            WorldFixups.Tick(Level, s_footprint);
            if (s_mesh != null
                && (s_meshQuality != Mathf.Clamp(SkyQuality.Level, 0, 3)
                    || s_meshDetail != AtmosphericsMod.Cfg.OceanDetail.Value))
                BuildMesh();

            bool doOcean = AtmosphericsMod.Cfg.Ocean.Value;
            // Runs every tick, so turning the setting off shows the game's sea again.
            SetOriginalsHidden(doOcean);
            if (s_mesh != null)
            {
                if (doOcean)
                    s_mesh.Update(c);
                else if (s_mesh.Go.activeSelf)
                    s_mesh.Go.SetActive(false);
            }
            UpdateMaterial();
            Shown = doOcean && s_mesh != null;
            UpdateScreenSpaceReflections();
        }

        // ------------------------------------------------------------------
        // Find and adopt
        // ------------------------------------------------------------------
        static bool TryFindSea()
        {
            var sea = new List<Renderer>();

            try
            {
                var all = WaterObject.Instances;            // Il2Cpp list of alive objects
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                    {
                        WaterObject w = all[i];
                        if (w == null) continue;
                        // Falls back to the component when the water object's renderer field is
                        // empty.
                        Renderer r = w.meshRenderer != null ? w.meshRenderer : w.GetComponent<Renderer>();
                        if (r != null && !sea.Contains(r)) sea.Add(r);
                    }
            }
            catch (Exception e) { AtmosphericsMod.Verbose("WaterObject.Instances failed: " + e.Message); }

            // Used only when no water object gave a renderer.
            if (sea.Count == 0)     // fall back: renderers that live on the SWS shader
            {
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    // Skips this mod's own objects, whose names start with PrileNor.
                    if (r == null || r.name.StartsWith("PrileNor")) continue;
                    Material m = r.sharedMaterial;
                    if (m == null || m.shader == null) continue;
                    string sn = m.shader.name;
                    if (sn.IndexOf("StylizedWater", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Stylized Water", StringComparison.OrdinalIgnoreCase) >= 0)
                        sea.Add(r);
                }
            }
            if (sea.Count == 0) return false;

            Renderer biggest = null;
            float best = 0f;
            foreach (Renderer r in sea)
            {
                if (r.name.StartsWith("PrileNor")) continue;   // our own leftovers
                Bounds b = r.bounds;
                float a = b.size.x * b.size.z;
                if (a > best) { best = a; biggest = r; }
            }
            // The biggest surface must cover at least 50 × 50 m before the search counts as a
            // success.
            if (biggest == null || best < 50f * 50f) return false;
            // The centre of a flat plane's bounds is its surface height.
            Level = biggest.bounds.center.y;

            var here = new List<Renderer>();
            bool anyEndless = false;
            foreach (Renderer r in sea)
            {
                if (r.name.StartsWith("PrileNor")) continue;
                Bounds b = r.bounds;
                // Only surfaces within 1.5 m of the biggest one's height are taken over. Water at
                // other heights stays as the game draws it.
                if (Mathf.Abs(b.center.y - Level) > 1.5f) continue;
                // Pieces under 100 × 100 m are skipped unless they are the biggest.
                if (r != biggest && b.size.x * b.size.z < 100f * 100f) continue;
                here.Add(r);
                if (r.GetComponentInParent<WaterGrid>() != null) anyEndless = true;
            }

            // An Endless grid recycles, so it has no footprint at all: being
            // over the sea is being over the sea. A manual WaterObject keeps
            // the renderer bounds.
            s_footprint = new List<Rect>();
            if (!anyEndless)
                foreach (Renderer r in here)
                {
                    Bounds b = r.bounds;
                    // A 4 m margin on each side. Bounds of 0..500 on x become -4..504.
                    s_footprint.Add(Rect.MinMaxRect(b.min.x - 4f, b.min.z - 4f, b.max.x + 4f, b.max.z + 4f));
                }

            Material src = biggest.sharedMaterial;
            AtmosphericsMod.Log.Msg($"Found the sea: {here.Count} surface(s) at Y={Level:0.00}, shader '{(src != null && src.shader != null ? src.shader.name : "?")}'"
                + (anyEndless ? ", endless grid." : $", {best / 1000000f:0.00} km²."));

            // Must run before Build, because it sets s_waterLayer, which BuildMesh hands to the
            // mesh.
            ConfigureGroundMask(biggest.gameObject.layer);
            Build(biggest, src, here);
            // Set only after Build, so SurfaceHeight and CanSwimAt report no water until the mesh
            // exists. If Build bailed out for lack of a material, Ready is still true with no mesh
            // and nothing hidden.
            Ready = true;
            WorldFixups.OnSeaFound();
            return true;
        }

        /// <summary>
        /// Sets the ground mask for the shoal and swimming probes: the player's
        /// own ground mask if it can be read, else a fallback, without the
        /// water layer.
        /// </summary>
        static void ConfigureGroundMask(int waterLayer)
        {
            s_waterLayer = waterLayer;
            // Used when the player's mask can't be read or is zero; s_maskFromPlayer then stays
            // false and Tick keeps retrying.
            int mask = Physics.DefaultRaycastLayers;   // the fallback
            try
            {
                PlayerMovement m = Game.Movement;
                if (m != null && m.GroundDetectionMask.value != 0)
                {
                    mask = m.GroundDetectionMask.value;
                    s_maskFromPlayer = true;
                }
            }
            catch { }
            mask &= ~(1 << waterLayer);     // the sea seeing itself grounds the probe
            // Tick calls this repeatedly until the player's mask is read, so the shoals are reset
            // only when the mask actually differs.
            if (Shoals.Mask != mask) Shoals.Reset();
            Shoals.Mask = mask;
            Swimming.GroundMask = mask;
        }

        static void Build(Renderer biggest, Material src, List<Renderer> sea)
        {
            // A copy, so the game's own sea material is never changed.
            s_material = src != null ? new Material(src) : null;
            if (s_material == null)
            {
                AtmosphericsMod.Log.Warning("The sea has no material; leaving it as it is.");
                return;
            }
            s_material.name = "PrileNor_Ocean";
            ApplyLook(s_material);

            // Must come before BuildMesh, which reads s_uvPerMeter.
            s_uvPerMeter = GuessUvPerMeter(biggest);
            BuildMesh();

            foreach (Renderer r in sea) s_hidden.Add(r);
            foreach (Renderer r in sea)
            {
                WaterGrid g = r.GetComponentInParent<WaterGrid>();
                // Several tiles can share one grid, so each grid is listed once.
                if (g != null && !s_disabled.Contains(g)) s_disabled.Add(g);
            }
        }

        static void BuildMesh()
        {
            // The old mesh is destroyed before a new one replaces it.
            try { if (s_mesh != null) s_mesh.Destroy(); }
            catch { }
            int q = Mathf.Clamp(SkyQuality.Level, 0, 3);
            int detail = AtmosphericsMod.Cfg.OceanDetail.Value;
            // Zero or less means automatic detail by quality. Quality 2 gives 160 per side and
            // 0.55 m spacing near the camera.
            if (detail <= 0)
                detail = new[] { 96, 128, 160, 192 }[q];
            float inner = new[] { 0.8f, 0.65f, 0.55f, 0.45f }[q];
            s_mesh = new OceanMesh(s_material, s_waterLayer, Level, detail, inner, s_footprint, s_uvPerMeter);
            s_meshQuality = q;
            // Stores the raw setting, not the resolved count, so the comparison in Tick matches
            // while the setting stays at zero or below; storing the resolved count would rebuild
            // the mesh every tick.
            s_meshDetail = AtmosphericsMod.Cfg.OceanDetail.Value;
            AtmosphericsMod.Verbose($"Ocean mesh: {detail} per side, {inner:0.00} m near you, {Waves.Active} waves.");
        }

        /// <summary>
        /// U-coordinate span divided by the world width. For example, u running from 0 to 50 across
        /// a 500 m plane gives 0.1 per metre. Needs a readable mesh; anything else falls back to
        /// 0.1.
        /// </summary>
        static float GuessUvPerMeter(Renderer r)
        {
            try
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh != null && mesh.isReadable)
                {
                    Il2CppStructArray<Vector2> uv = mesh.uv;
                    if (uv != null && uv.Length > 1)
                    {
                        float lo = float.MaxValue, hi = float.MinValue;
                        for (int i = 0; i < uv.Length; i++)
                        {
                            lo = Mathf.Min(lo, uv[i].x);
                            hi = Mathf.Max(hi, uv[i].x);
                        }
                        float ws = r.bounds.size.x;
                        // A flat u range or a tiny width would give a zero or runaway scale, so
                        // those fall through to the default.
                        if (ws > 1f && hi > lo) return (hi - lo) / ws;
                    }
                }
            }
            catch { }
            return 0.1f;
        }

        /// <summary>Hides or shows the game's own sea renderers and grids.</summary>
        static void SetOriginalsHidden(bool hidden)
        {
            foreach (Renderer r in s_hidden)
                if (r != null && r.enabled == hidden) r.enabled = !hidden;
            foreach (Behaviour b in s_disabled)
                if (b != null && b.enabled == hidden) b.enabled = !hidden;
        }


        // ------------------------------------------------------------------
        // Material matching the game's own SWS ocean
        // ------------------------------------------------------------------
        /// <summary>Sets a float or a colour only where the material has that property.</summary>
        static void F(Material m, string name, float v) { if (m.HasProperty(name)) m.SetFloat(name, v); }
        static void C(Material m, string name, Color v) { if (m.HasProperty(name)) m.SetColor(name, v); }

        static void ApplyLook(Material m)
        {
            // The material's own waves and vertex-colour effects off; the mesh
            // carries the waves.
            m.DisableKeyword("_WAVES");
            F(m, "_WavesOn", 0f);
            F(m, "_WaveHeight", 0f);
            m.DisableKeyword("_VERTEXCOLORWAVEFLATTENING_ON");
            F(m, "_VertexColorWaveFlattening", 0f);
            F(m, "_VertexColorFoam", 0f);
            F(m, "_VertexColorDepth", 0f);

            // Two-sided and no depth writes.
            F(m, "_Cull", 0f);
            F(m, "_ZWrite", 0f);

            // No tessellation.
            F(m, "_TessValue", 1f);
            F(m, "_TessMin", 0f);
            F(m, "_TessMax", 1f);

            if (AtmosphericsMod.Cfg.RealisticColors.Value)
            {
                // Deep, dark sea colours.
                C(m, "_BaseColor", new Color(0.004f, 0.028f, 0.065f, 0.985f));
                C(m, "_ShallowColor", new Color(0.015f, 0.100f, 0.120f, 0.35f));
                C(m, "_HorizonColor", new Color(0.06f, 0.14f, 0.21f, 1f));
                F(m, "_HorizonDistance", 9f);
                F(m, "_DepthVertical", 3.5f);
                F(m, "_DepthHorizontal", 0.35f);
                F(m, "_WaveTint", 0f);
                // Translucency lifts the wave bodies with the light passing through them.
                F(m, "_TranslucencyOn", 1f);
                m.EnableKeyword("_TRANSLUCENCY");
                F(m, "_TranslucencyStrength", 0.3f);
                F(m, "_TranslucencyStrengthDirect", 0.06f);
                F(m, "_TranslucencyExp", 8f);
                F(m, "_TranslucencyCurvatureMask", 0.7f);
                F(m, "_ColorAbsorption", 0.25f);
            }

            // Normal detail, also at distance.
            F(m, "_NormalStrength", 0.9f);
            F(m, "_DistanceNormalsOn", 1f);
            m.EnableKeyword("_DISTANCE_NORMALS");
            m.EnableKeyword("_NORMALMAP");

            // Reflection and the sun's highlight.
            F(m, "_ReflectionStrength", 0.6f);
            F(m, "_ReflectionFresnel", 6f);
            F(m, "_ReflectionDistortion", 0.45f);
            F(m, "_ReflectionBlur", 0.25f);
            F(m, "_ReflectionLighting", 0.5f);
            F(m, "_SunReflectionStrength", 10f);
            F(m, "_SunReflectionDistortion", 0.8f);
            F(m, "_PointSpotLightReflectionStrength", 6f);

            // Refraction and caustics on.
            m.EnableKeyword("_REFRACTION");
            F(m, "_RefractionOn", 1f);
            F(m, "_RefractionStrength", 0.2f);
            m.EnableKeyword("_CAUSTICS");
            F(m, "_CausticsOn", 1f);
            F(m, "_CausticsBrightness", 1.2f);

            // Read after the overrides above, so the base includes the 0.9 normal strength. -1
            // marks a missing property, which UpdateMaterial then leaves alone.
            s_baseNormalStrength = m.HasProperty("_NormalStrength") ? m.GetFloat("_NormalStrength") : -1f;
            s_baseSpeed = m.HasProperty("_Speed") ? m.GetFloat("_Speed") : -1f;
        }

        static void UpdateMaterial()
        {
            if (s_material == null) return;
            // Night is scaled down by the night wave height setting. With Waves.Night at 1 and the
            // setting at 0.25, night is 0.75, so normal strength is 0.9 × lerp(1, 0.3, 0.75) = 0.9
            // × 0.475 ≈ 0.43.
            float night = Waves.Night * (1f - Mathf.Clamp01(AtmosphericsMod.Cfg.NightWaveHeight.Value));
            if (s_baseNormalStrength >= 0f)
                s_material.SetFloat("_NormalStrength", s_baseNormalStrength * Mathf.Lerp(1f, 0.3f, night));
            if (s_baseSpeed >= 0f)
                s_material.SetFloat("_Speed", s_baseSpeed * Mathf.Max(0.05f, Waves.Speed));
        }

        // ------------------------------------------------------------------
        // The reflection: SWS Screen Space
        // ------------------------------------------------------------------
        /// <summary>
        /// Switches the screen-space reflections of the game's Stylized Water
        /// renderer features, and the material's matching keyword, whenever the
        /// setting changes. The features are collected once and their original
        /// state is logged.
        /// </summary>
        static void UpdateScreenSpaceReflections()
        {
            bool want = AtmosphericsMod.Cfg.ScreenSpaceReflections.Value;
            int code = want ? 1 : 0;
            // s_ssrApplied starts at -1, and Reset puts it back there, so the first tick after the
            // sea is found always applies the setting.
            if (code == s_ssrApplied) return;        // nothing to do
            s_ssrApplied = code;

            try
            {
                // Collected once and kept across Reset. FindObjectsOfTypeAll also returns features
                // that are not in the open scene.
                if (s_waterFeatures == null)
                {
                    s_waterFeatures = new List<StylizedWaterRenderFeature>();
                    foreach (StylizedWaterRenderFeature f in Resources.FindObjectsOfTypeAll<StylizedWaterRenderFeature>())
                    {
                        if (f != null)
                            s_waterFeatures.Add(f);
                    }
                    foreach (StylizedWaterRenderFeature f in s_waterFeatures)
                    {
                        AtmosphericsMod.Log.Msg($"Stylized Water feature '{f.name}': screen-space reflections were {(f.screenSpaceReflectionSettings != null && f.screenSpaceReflectionSettings.enable ? "ON" : "off")} in the game.");
                    }
                }
                foreach (StylizedWaterRenderFeature f in s_waterFeatures)
                {
                    if (f == null) continue;
                    if (f.screenSpaceReflectionSettings != null)
                        f.screenSpaceReflectionSettings.enable = want;
                }
            }
            catch (Exception e) { AtmosphericsMod.Log.Warning("Screen-space reflection toggle failed: " + e.Message); }
            // The keyword follows the setting even if toggling the features threw.
            if (s_material != null)
            {
                if (want) s_material.EnableKeyword("_SSR");
                else s_material.DisableKeyword("_SSR");
            }
            AtmosphericsMod.Log.Msg("Screen-space reflections " + (want ? "ON" : "OFF") + ".");
        }
    }
}
