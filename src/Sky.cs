/*
 * Renders a photographic sky as a dome of meshes centred on the camera. Tick runs each frame: it
 * hides the dome when it should not show, rebuilds everything when the quality level changes, and
 * then updates it. Each update ranks the five photos by weight, draws the top two as stacked
 * layers, and adds a sun-facing glow layer and sun and moon quads. Per-vertex colours are
 * rewritten only on a timer or when the sun or weather changes noticeably. A render-pipeline
 * callback moves and scales the root before each camera draws. All three dome meshes share one
 * vertex layout, so one direction array (s_dirs) serves every colour pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PrileNor;

/// <summary>
/// Photo sky: a dome around the camera on the game's sky layer, with its own materials.
///  - two photos blended through vertex alpha, tinted toward the horizon colour near
///    the horizon,
///  - an additive glow layer around the sun direction,
///  - sun and moon discs placed along their true directions.
/// Hidden while the sky quality is off, lighting is disabled or no main camera exists.
/// </summary>
internal static class Sky
{
    /// <summary>
    /// Order must match Names, because UpdatePhotos casts a photo index straight to Kind.
    /// </summary>
    enum Kind { Sunrise, Day, Sunset, Overcast, Night }

    /// <summary>
    /// Each name forms the embedded resource name of a photo and its key in skies.txt.
    /// </summary>
    private static readonly string[] Names = { "sunrise", "day", "sunset", "overcast", "night" };
    /// <summary>
    /// SunU is the horizontal texture coordinate of the sun in the picture, read from skies.txt, or
    /// 0.5 when the listing lacks it.
    /// </summary>
    private sealed class Photo { public Texture2D Tex; public float SunU; }
    /// <summary>
    /// A null slot is a photo that failed to load; UpdatePhotos skips it.
    /// </summary>
    private static readonly Photo[] s_photos = new Photo[Names.Length];
    /// <summary>
    /// Local dome radius; the root's scale maps it to the radius picked in OnBeginCamera.
    /// </summary>
    private const float Radius = 50f;
    /// <summary>
    /// The lowest ring sits 6° below the horizon; vertex alpha fades to zero before reaching it, so
    /// the dome's edge never shows.
    /// </summary>
    private const float MinElev = -6f;
    /// <summary>
    /// These queues lie after 2500 and before the 3000 transparent queue, so layer B blends over A,
    /// the glow over both, and the discs last.
    /// </summary>
    private const int PhotoQueueA = 2501, PhotoQueueB = 2502, GlowQueue = 2503, DiscQueue = 2504;
    // the game sky's dome radius, passed in each tick; the photo dome stays inside it
    private static float s_skyRadius;
    /// <summary>
    /// Resolution of the loaded photos; LoadPhotos skips reloading when it is unchanged.
    /// </summary>
    private static int s_photoRes;
    /// <summary>
    /// -1 forces a Build on the next Tick. Build sets this even when it fails, so a missing shader
    /// is not retried every frame.
    /// </summary>
    private static int s_builtLevel = -1;

    private static GameObject s_root, s_aGo, s_bGo, s_glowGo, s_sunGo, s_moonGo;
    private static Mesh s_aMesh, s_bMesh, s_glowMesh, s_quad;
    private static Material s_aMat, s_bMat, s_glowMat, s_sunMat, s_moonMat;
    /// <summary>
    /// Unit direction of each dome vertex; valid for all three meshes because they share vertices.
    /// </summary>
    private static Vector3[] s_dirs;
    /// <summary>
    /// Reused on every colour refresh instead of allocating new arrays.
    /// </summary>
    private static Color[] s_aColors, s_bColors, s_glowColors;
    /// <summary>
    /// Start outside any real value, so the first comparisons in Tick trigger a refresh.
    /// </summary>
    private static float s_lastElev = 999f, s_lastClarity = -1f;
    private static bool s_loggedQueue;

    /// <summary>
    /// Tears the dome down and forces a rebuild on the next Tick; loaded photos are kept.
    /// </summary>
    public static void Reset()
    {
        Destroy();
        s_builtLevel = -1;
        s_loggedQueue = false;
    }

    private static void Destroy()
    {
        // Destroying the root also destroys its child GameObjects.
        try { if (s_root != null) UnityEngine.Object.Destroy(s_root); } catch { }
        // The meshes, materials and disc textures are not children of the root, so they go by
        // hand. The photos stay loaded for the next build.
        try
        {
            // The glow material's texture is Unity's shared white texture, so it is left out here.
            // The disc textures are read from their materials while building this array.
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { s_aMesh, s_bMesh, s_glowMesh, s_quad, s_aMat, s_bMat, s_glowMat,
                     s_sunMat, s_moonMat, s_sunMat != null ? s_sunMat.mainTexture : null, s_moonMat != null ? s_moonMat.mainTexture : null })
                if (o != null) UnityEngine.Object.Destroy(o);
        }
        catch { }
        // Only the GameObject fields are cleared. OnBeginCamera and CloudsActive test s_root, so
        // nulling it is what stops them.
        s_root = s_aGo = s_bGo = s_glowGo = s_sunGo = s_moonGo = null;
    }

    /// <summary>
    /// True only while a built dome is shown.
    /// </summary>
    public static bool CloudsActive => s_root != null && s_root.activeSelf;

    public static void Hide()
    {
        // Deactivating the root hides every layer; Tick reactivates it.
        if (s_root != null && s_root.activeSelf) s_root.SetActive(false);
    }

    // the dome follows the game camera; the mod's own cameras reuse its last position
    static Vector3 s_mainPos;
    /// <summary>
    /// Kept in a static so the callback is added to beginCameraRendering once only; Reset does not
    /// remove it, and it returns early while s_root is null.
    /// </summary>
    private static Il2CppSystem.Action<ScriptableRenderContext, Camera> s_follow;

    /// <summary>
    /// Runs before each camera draws and centres the dome on it, so the dome stays fixed relative
    /// to the viewer. Game cameras record their position. Cameras named "PrileNor…" reuse that
    /// recorded position, and any other camera leaves the dome where it is.
    /// </summary>
    private static void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            if (s_root == null || cam == null) return;
            Vector3 cp;
            if (cam.cameraType == CameraType.Game) cp = s_mainPos = cam.transform.position;
            else if (cam.name.StartsWith("PrileNor")) cp = s_mainPos;
            else return;
            // scale the dome to 90% of the camera's far clip
            float r = cam.farClipPlane * 0.9f;
            // Example: far clip 1000 gives 900, and a sky radius of 500 caps it at 475, so the
            // scale is 475 / 50 = 9.5.
            if (s_skyRadius > 100f) r = Mathf.Min(r, s_skyRadius * 0.95f); // the game sky must show
            s_root.transform.position = cp;
            // Never smaller than 20 world units, i.e. scale 0.4.
            s_root.transform.localScale = Vector3.one * (Mathf.Max(r, 20f) / Radius);
        }
        catch { }
    }

    public static void Tick(in SkyFrame f, Material gameSky, int skyLayer, float skyRadius)
    {
        s_skyRadius = skyRadius;
        int level = SkyQuality.Level;
        if (level <= 0 || !AtmosphericsMod.Cfg.Lighting.Value || Game.MainCamera == null)
        {
            Hide();
            return;
        }
        // If Build fails, s_root stays null and the next line returns. There is no retry until the
        // level changes or Reset runs.
        if (s_builtLevel != level) Build(level, gameSky, skyLayer);
        if (s_root == null) return;
        if (!s_root.activeSelf) s_root.SetActive(true);

        // Colours refresh every 0.5 s at most, or sooner when elevation moves 0.08°, clarity moves
        // 0.02, or the sun turns about 0.36° (acos 0.99998 ≈ 0.0063 rad).
        bool refresh = Time.unscaledTime >= s_nextColors || Mathf.Abs(f.Elev - s_lastElev) > 0.08f
            || Mathf.Abs(f.Clarity - s_lastClarity) > 0.02f || Vector3.Dot(f.ToSun, s_lastSun) < 0.99998f;
        if (refresh)
        {
            s_nextColors = Time.unscaledTime + 0.5f;
            s_lastElev = f.Elev;
            s_lastClarity = f.Clarity;
            s_lastSun = f.ToSun;
            UpdatePhotos(in f, true);
            UpdateGlow(in f);
        }
        else UpdatePhotos(in f, false);
        UpdateDiscs(in f);
    }

    private static float s_nextColors;
    private static Vector3 s_lastSun;

    /// <summary>
    /// The first shader found serves every layer. All layers rely on it taking tint and
    /// transparency from vertex or material colour.
    /// </summary>
    private static Shader FindShader()
    {
        foreach (string n in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended",
                                     "Mobile/Particles/Alpha Blended" })
        {
            Shader s = Shader.Find(n);
            if (s != null) return s;
        }
        return null;
    }

    private static void Build(int level, Material gameSky, int skyLayer)
    {
        // Destroy first, so a rebuild on a quality change does not leave the old objects behind.
        Destroy();
        s_builtLevel = level;
        Shader shader = FindShader();
        if (shader == null)
        {
            AtmosphericsMod.Log.Warning("Sky: no usable shader in this build; keeping the game's sky.");
            return;
        }
        if (!s_loggedQueue)
        {
            s_loggedQueue = true;
            AtmosphericsMod.Log.Msg($"Sky: game sky shader '{(gameSky != null ? gameSky.shader.name : "?")}', " +
                $"dome radius {s_skyRadius:0}; layers use '{shader.name}'.");
        }

        // Level 3 and above loads 4096 px photos, otherwise 2048; switching level reloads them
        // only when the resolution differs.
        LoadPhotos(level >= 3 ? 4096 : 2048);

        // Level 3 gives 49 × 129 = 6321 vertices, lower levels 37 × 97 = 3589, both within 16-bit
        // indices.
        int rings = level >= 3 ? 48 : 36, segs = level >= 3 ? 128 : 96;
        BuildDome(rings, segs, out Vector3[] verts, out int[] tris, out Vector2[] uv);
        s_dirs = new Vector3[verts.Length];
        // All vertices lie at Radius, so normalising equals dividing by Radius.
        for (int i = 0; i < verts.Length; i++) s_dirs[i] = verts[i].normalized;
        s_aColors = new Color[verts.Length];
        s_bColors = new Color[verts.Length];
        s_glowColors = new Color[verts.Length];

        s_root = new GameObject("PrileNor_Sky") { layer = skyLayer };
        // The dome survives scene loads; only Destroy removes it.
        UnityEngine.Object.DontDestroyOnLoad(s_root);

        s_aMesh = MakeMesh("PrileNor_SkyA", verts, tris, uv);
        s_bMesh = MakeMesh("PrileNor_SkyB", verts, tris, uv);
        s_glowMesh = MakeMesh("PrileNor_Glow", verts, tris, uv);
        s_aMat = new Material(shader) { name = "PrileNor_SkyA", renderQueue = PhotoQueueA };
        s_bMat = new Material(shader) { name = "PrileNor_SkyB", renderQueue = PhotoQueueB };
        s_glowMat = new Material(shader) { name = "PrileNor_Glow", renderQueue = GlowQueue };
        // With a white texture, the glow's colour and alpha come only from its vertex colours.
        s_glowMat.mainTexture = Texture2D.whiteTexture;
        s_aGo = MakeObject("SkyA", s_aMesh, s_aMat, skyLayer);
        s_bGo = MakeObject("SkyB", s_bMesh, s_bMat, skyLayer);
        s_glowGo = MakeObject("Glow", s_glowMesh, s_glowMat, skyLayer);

        // One quad mesh is shared by the sun and the moon; Place sizes each through its transform.
        s_quad = Quad();
        s_sunMat = new Material(shader) { name = "PrileNor_Sun", renderQueue = DiscQueue };
        s_sunMat.mainTexture = SunTexture();
        s_moonMat = new Material(shader) { name = "PrileNor_Moon", renderQueue = DiscQueue };
        s_moonMat.mainTexture = MoonTexture();
        s_sunGo = MakeObject("Sun", s_quad, s_sunMat, skyLayer);
        s_moonGo = MakeObject("Moon", s_quad, s_moonMat, skyLayer);

        if (s_follow == null)
        {
            s_follow = (Action<ScriptableRenderContext, Camera>)OnBeginCamera;
            RenderPipelineManager.beginCameraRendering += s_follow;
        }
        AtmosphericsMod.Log.Msg($"Sky: {(level >= 3 ? "Ultra" : level == 2 ? "High" : "Medium")} quality, {s_photoRes} px photo skies.");
    }

    /// <summary>
    /// Builds rings from MinElev to the zenith, eased by 1 - (1 - t)² so rings crowd near the
    /// horizon. With 36 rings, ring 1 has t = 0.0278, eased 0.0548, elevation -6 + 96 × 0.0548 ≈
    /// -0.74°. The top ring collapses onto the zenith.
    /// </summary>
    private static void BuildDome(int rings, int segs, out Vector3[] verts, out int[] tris, out Vector2[] uv)
    {
        verts = new Vector3[(rings + 1) * (segs + 1)];
        uv = new Vector2[verts.Length];
        for (int r = 0; r <= rings; r++)
        {
            float t = r / (float)rings;
            float eased = 1f - (1f - t) * (1f - t);
            float elevDeg = Mathf.Lerp(MinElev, 90f, eased);
            float ev = elevDeg * Mathf.Deg2Rad;
            float sy = Mathf.Sin(ev), cy = Mathf.Cos(ev);
            for (int s = 0; s <= segs; s++)
            {
                // Column segs repeats column 0's position with u = 1, so the texture wraps around
                // the dome without a stitched seam.
                float az = (s / (float)segs) * Mathf.PI * 2f;
                int i = r * (segs + 1) + s;
                verts[i] = new Vector3(Mathf.Cos(az) * cy, sy, Mathf.Sin(az) * cy) * Radius;
                // V runs from 0 at -6° to 1 at the zenith.
                uv[i] = new Vector2(s / (float)segs, (elevDeg - MinElev) / (90f - MinElev));
            }
        }
        // Each cell between ring r and ring r + 1 becomes two triangles, six indices.
        tris = new int[rings * segs * 6];
        int k = 0;
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < segs; s++)
            {
                int a = r * (segs + 1) + s, b = a + segs + 1;
                tris[k++] = a; tris[k++] = b; tris[k++] = a + 1;
                tris[k++] = a + 1; tris[k++] = b; tris[k++] = b + 1;
            }
    }

    private static Mesh MakeMesh(string name, Vector3[] verts, int[] tris, Vector2[] uv)
    {
        Mesh m = new Mesh { name = name };
        // Only larger grids than Build requests would need 32-bit indices.
        if (verts.Length > 65000) m.indexFormat = IndexFormat.UInt32;
        m.vertices = verts;
        m.uv = uv;
        m.triangles = tris;
        m.colors = new Color[verts.Length];
        // Large fixed bounds keep the dome from being culled as it moves and scales with the
        // camera.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * Radius * 4f);
        // Hints to Unity that the colours will be rewritten often.
        m.MarkDynamic();
        return m;
    }

    private static Mesh Quad()
    {
        Mesh m = new Mesh { name = "PrileNor_Quad" };
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                             new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        // Unit quad centred on the origin, facing +Z; Place scales and orients it.
        m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        m.bounds = new Bounds(Vector3.zero, Vector3.one * Radius * 4f);
        return m;
    }

    private static GameObject MakeObject(string name, Mesh mesh, Material mat, int layer)
    {
        GameObject go = new GameObject("PrileNor_" + name) { layer = layer };
        // Requires s_root to exist already; false keeps the child's local transform at identity.
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return go;
    }

    // ---------- photos ----------

    private static void LoadPhotos(int res)
    {
        // Only photo 0 is checked as the sign that a set is already loaded at this resolution.
        if (s_photoRes == res && s_photos[0] != null && s_photos[0].Tex != null) return;
        s_photoRes = res;
        // where the real sun is in each picture
        var u0 = new Dictionary<string, float>();
        try
        {
            // Each line is "name u". Lines with fewer than two space-separated fields are skipped,
            // and a parse error stops reading, keeping the entries read so far.
            string listing = ReadText("PrileNor.skies.txt");
            foreach (string line in listing.Split('\n'))
            {
                string[] p = line.Trim().Split(' ');
                if (p.Length >= 2) u0[p[0]] = float.Parse(p[1], CultureInfo.InvariantCulture);
            }
        }
        catch (Exception e) { AtmosphericsMod.Log.Warning("Sky: couldn't read skies.txt: " + e.Message); }
        for (int k = 0; k < Names.Length; k++)
        {
            try
            {
                // Frees the texture from a previous resolution before loading the replacement.
                if (s_photos[k]?.Tex != null) UnityEngine.Object.Destroy(s_photos[k].Tex);
                byte[] bytes = ReadBytes($"PrileNor.sky_{Names[k]}_{res}.jpg");
                // The 2×2 size is replaced by LoadImage with the image's own size.
                var t = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "PrileNor_Sky_" + Names[k] };
                // false keeps the pixels readable, because Compress below needs them.
                if (!ImageConversion.LoadImage(t, bytes, false))
                    throw new Exception("not a valid image");
                t.wrapModeU = TextureWrapMode.Repeat;   // sphere wrap: left and right edge meet
                t.wrapModeV = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                // After compression, makeNoLongerReadable drops the CPU copy.
                t.Compress(true);
                t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                // Keeps the photos through unused-asset unloading.
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                s_photos[k] = new Photo { Tex = t, SunU = u0.TryGetValue(Names[k], out float su) ? su : 0.5f };
            }
            catch (Exception e)
            {
                AtmosphericsMod.Log.Warning("Sky: couldn't load the " + Names[k] + $" sky: {e.Message}");
                // A failed photo is left null, so it drops out of the weighting.
                s_photos[k] = null;
            }
        }
    }

    private static byte[] ReadBytes(string resource)
    {
        var asm = Assembly.GetExecutingAssembly();
        // A missing resource throws, and the caller's catch logs it.
        using (var s = asm.GetManifestResourceStream(resource) ?? throw new FileNotFoundException(resource))
        using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
    }

    private static string ReadText(string resource) => Encoding.UTF8.GetString(ReadBytes(resource));

    // ---------- per-dome-vertex tints and glow ----------

    /// <summary>Each picture's weight at this elevation and clarity, and the tint it is
    /// drawn with.</summary>
    private static float Weight(Kind k, in SkyFrame f, out Color tint)
    {
        // day ramps in between 5° and 18°; night is 1 below -14° and 0 above -5°; twilight takes
        // the rest. At 0° both are 0, so twi = 1, and at clarity 1 with Morning 1 the sunrise
        // photo gets weight 1.
        float el = f.Elev;
        float day = SmoothStep(5f, 18f, el), night = 1f - SmoothStep(-14f, -5f, el);
        float twi = Mathf.Clamp01(1f - day - night);
        float ov = 1f - f.Clarity;
        // Bluish at -9° and below, white from 2° up.
        Color warm = Color.Lerp(new Color(0.42f, 0.46f, 0.72f), Color.white, SmoothStep(-9f, 2f, el));
        switch (k)
        {
            case Kind.Day: tint = Color.white; return day * (1f - ov);
            case Kind.Sunrise: tint = warm; return twi * f.Morning * (1f - ov);
            case Kind.Sunset: tint = warm; return twi * (1f - f.Morning) * (1f - ov);
            // darker at twilight, brightest by day
            case Kind.Overcast: tint = Color.white * Mathf.Lerp(0.12f, 1f, SmoothStep(-10f, 12f, el)); tint.a = 1f;
                return ov * (1f - night);
            // Night is dimmed to 0.35 under full overcast; alpha is reset because multiplying the
            // colour also scaled it.
            default: tint = Color.white * Mathf.Lerp(1f, 0.35f, ov); tint.a = 1f; return night;
        }
    }

    /// <summary>
    /// Filled by Weight on every UpdatePhotos call; index k is Kind k.
    /// </summary>
    private static readonly Color[] s_tints = new Color[Names.Length];

    // the two heaviest photos are shown at once: the first opaque, the second blended
    // over it by its share of the two weights
    private static void UpdatePhotos(in SkyFrame f, bool colors)
    {
        // Weights of -1 ensure any loaded photo, even at weight 0, ranks above the start value. wa
        // stays -1 only when no photo loaded.
        Kind a = Kind.Day, b = Kind.Day;
        float wa = -1f, wb = -1f;
        for (int k = 0; k < Names.Length; k++)
        {
            if (s_photos[k] == null) continue;
            float v = Weight((Kind)k, in f, out s_tints[k]);
            if (v > wa) { b = a; wb = wa; a = (Kind)k; wa = v; }
            else if (v > wb) { b = (Kind)k; wb = v; }
        }
        if (wa < 0f) { s_aGo.SetActive(false); s_bGo.SetActive(false); return; }
        // Example: wa = 0.6 and wb = 0.2 give frac 0.25, so B is drawn at 25% alpha over an opaque
        // A. A lone loaded photo leaves wb at -1 and frac at 0.
        float frac = wb > 0f ? wb / Mathf.Max(wa + wb, 0.0001f) : 0f;

        // Slow scroll that wraps at 1; it uses scaled delta time, so it stops when game time
        // stops.
        s_drift = Mathf.Repeat(s_drift + AtmosphericsMod.Cfg.CloudSpeed.Value * 0.00012f * Time.deltaTime, 1f);
        // line each photo's sun up with the real sun's azimuth
        float sunAz = Mathf.Atan2(f.ToSun.z, f.ToSun.x) / (Mathf.PI * 2f);

        ApplyPhoto(s_aGo, s_aMat, s_aMesh, s_aColors, s_photos[(int)a], s_tints[(int)a], 1f, sunAz, in f, colors);
        // Layer B is hidden once its share is 0.3% or less.
        if (frac > 0.003f && s_photos[(int)b] != null)
            ApplyPhoto(s_bGo, s_bMat, s_bMesh, s_bColors, s_photos[(int)b], s_tints[(int)b], frac, sunAz, in f, colors);
        else if (s_bGo.activeSelf) s_bGo.SetActive(false);
    }

    private static void ApplyPhoto(GameObject go, Material mat, Mesh mesh, Color[] colors, Photo p,
                                   Color tint, float alpha, float sunAz, in SkyFrame f, bool refresh)
    {
        // A layer just re-enabled may hold stale colours, so it is always rewritten.
        bool show = !go.activeSelf;
        if (show) go.SetActive(true);
        // A new photo brings a different tint, so it forces a colour rewrite.
        if (mat.mainTexture != p.Tex) { mat.mainTexture = p.Tex; refresh = true; }
        // A vertex at u samples u + SunU - sunAz + drift, so the vertex at the sun's azimuth (u =
        // sunAz) samples SunU when drift is 0, where the photo's own sun lies.
        mat.mainTextureOffset = new Vector2(p.SunU - sunAz + s_drift, 0f);
        if (!refresh && !show) return;

        Color hor = f.Horizon;
        float hm = Mathf.Max(hor.r, Mathf.Max(hor.g, hor.b));
        // Scales the horizon colour so its brightest channel is 1, changing hue without darkening.
        // For example, (0.4, 0.2, 0.1) becomes (1, 0.5, 0.25); black becomes white.
        hor = hm > 0.0001f ? hor / hm : Color.white;

        for (int i = 0; i < s_dirs.Length; i++)
        {
            float elev = s_dirs[i].y;
            // lift is 1 at the horizon and 0 above y = 0.12 (about 7°); it pulls the tint up to
            // 35% toward the horizon hue.
            float lift = 1f - SmoothStep(0f, 0.12f, elev);
            Color c = Color.Lerp(tint, tint * hor, lift * 0.35f);
            // Fades out between y = -0.06 (about -3.4°) and the horizon; layer A otherwise stays
            // fully opaque.
            c.a = alpha * SmoothStep(-0.06f, 0f, elev);
            colors[i] = c;
        }
        mesh.colors = colors;
    }

    /// <summary>Glow where you're looking toward the sun: a forward-scatter lobe, a
    /// corona around the sun, a faint counter-light at twilight opposite the sun.</summary>
    private static void UpdateGlow(in SkyFrame f)
    {
        Vector3 toSun = f.ToSun;
        Vector3 toSunH = new Vector3(toSun.x, 0f, toSun.z);
        // With the sun straight overhead there is no horizontal direction, so forward stands in.
        toSunH = toSunH.sqrMagnitude > 0.000001f ? toSunH.normalized : Vector3.forward;
        float warm = Mathf.Max(f.Golden, f.Afterglow * 0.8f) * f.Strength;
        Color orange = Color.Lerp(new Color(1f, 0.62f, 0.12f), new Color(1f, 0.86f, 0.62f), f.Morning);
        Color red = Color.Lerp(new Color(1f, 0.32f, 0.08f), new Color(1f, 0.66f, 0.55f), f.Morning);
        Color ultra = Color.Lerp(new Color(0.85f, 0.45f, 0.55f), new Color(0.95f, 0.7f, 0.75f), f.Morning);
        float aureole = f.Day * f.Clarity * 0.3f * f.Strength;
        for (int i = 0; i < s_dirs.Length; i++)
        {
            Vector3 dir = s_dirs[i];
            float d = Vector3.Dot(dir, toSun);
            // A tight lobe (power 48) plus a broad one (power 8). At d = 0.95: 0.085 × 0.9 + 0.663
            // × 0.4 ≈ 0.34.
            float forward = Mathf.Pow(Mathf.Max(0f, d), 48f) * 0.9f + Mathf.Pow(Mathf.Max(0f, d), 8f) * 0.4f;
            Vector3 dirH = new Vector3(dir.x, 0f, dir.z);
            // Cosine of the horizontal angle to the sun; zenith vertices get 0.
            float az = dirH.sqrMagnitude > 0.000001f ? Vector3.Dot(dirH.normalized, toSunH) : 0f;
            // 1 at the horizon, fading to 0 by y = 0.4 in the evening or 0.55 in the morning.
            float above = 1f - SmoothStep(-0.03f, Mathf.Lerp(0.4f, 0.55f, f.Morning), dir.y);
            float wide = Mathf.Pow(Mathf.Clamp01(az * 0.5f + 0.5f), Mathf.Lerp(5f, 3f, f.Morning)) * above;
            // Opposite the sun, in a band that peaks at y = 0.12.
            float anti = Mathf.Pow(Mathf.Clamp01(-az * 0.5f + 0.5f), 3f) * Bell01(dir.y, 0.02f, 0.12f, 0.3f);
            float orangeAmt = warm * (forward * 0.7f + wide * 0.35f), redAmt = warm * wide * 0.2f;
            float ultraAmt = f.Afterglow * f.Strength * anti * 0.35f * (1f - f.Morning * 0.3f), aureoleAmt = aureole * forward;
            Color c = orange * orangeAmt + red * redAmt + ultra * ultraAmt + Color.white * aureoleAmt;
            float alpha = Mathf.Clamp01(orangeAmt + redAmt + ultraAmt + aureoleAmt);
            // Dividing by the total makes the colour a weighted mix of hues, while alpha carries
            // the strength. For example, orange 0.3 and red 0.1 give c = (0.3 orange + 0.1 red) /
            // 0.4 and alpha 0.4.
            if (alpha > 0.0001f) c /= Mathf.Max(orangeAmt + redAmt + ultraAmt + aureoleAmt, 0.0001f);
            // Fades out at night and below the horizon.
            c.a = alpha * (1f - f.Night) * SmoothStep(-0.06f, 0f, dir.y);
            s_glowColors[i] = c;
        }
        s_glowMesh.colors = s_glowColors;
    }

    /// <summary>
    /// Triangle that is 0 at a and c and 1 at b. With (0.02, 0.12, 0.3), x = 0.21 gives (0.3 -
    /// 0.21) / 0.18 = 0.5.
    /// </summary>
    private static float Bell01(float x, float a, float b, float c)
    {
        if (x <= a || x >= c) return 0f;
        return x < b ? (x - a) / (b - a) : (c - x) / (c - b);
    }

    // ---------- sun and moon discs ----------

    private static float s_drift;

    private static void UpdateDiscs(in SkyFrame f)
    {
        // 0 below -1.5°, full above 0.8°; at clarity 0 the sun is capped at 0.15.
        float ss = SmoothStep(-1.5f, 0.8f, f.Elev) * Mathf.Lerp(0.15f, 1f, f.Clarity);
        // The quad spans 7° at the horizon, shrinking to 5° by 30° up; the texture's disc fills
        // only its centre.
        Place(s_sunGo, f.ToSun, Mathf.Lerp(7f, 5f, SmoothStep(0f, 30f, f.Elev)));
        // Whitened by up to 60% as the sun climbs from 5° to 40°.
        Color sunC = Color.Lerp(f.SunColor, Color.white, SmoothStep(5f, 40f, f.Elev) * 0.6f);
        sunC.a = ss;
        s_sunMat.color = sunC;
        // SetActive is called only when visibility actually flips.
        if (s_sunGo.activeSelf != ss > 0.01f) s_sunGo.SetActive(ss > 0.01f);

        // The clamp keeps Asin defined when y drifts just past ±1.
        float moonElev = Mathf.Asin(Mathf.Clamp(f.ToMoon.y, -1f, 1f)) * Mathf.Rad2Deg;
        // A near-zero moon direction means no moon and gives 0.
        float ms = f.ToMoon.sqrMagnitude > 0.5f
            ? SmoothStep(-1f, 2f, moonElev) * Mathf.Lerp(0.2f, 1f, f.Night) * Mathf.Lerp(0.3f, 1f, f.Clarity) : 0f;
        Place(s_moonGo, f.ToMoon, 2.4f);
        s_moonMat.color = new Color(0.92f, 0.94f, 1f, ms);
        if (s_moonGo.activeSelf != ms > 0.01f) s_moonGo.SetActive(ms > 0.01f);
    }

    /// <summary>A quad on the dome along the body's true azimuth/elevation.</summary>
    private static void Place(GameObject go, Vector3 dir, float angularSizeDeg)
    {
        // A zero direction leaves the quad where it was.
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        float R = Radius * 0.97f;
        go.transform.localPosition = dir * R;
        // Turns the quad's face along the direction. Near the zenith, up would be parallel to it,
        // so forward is used as up instead.
        go.transform.localRotation = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.99f ? Vector3.forward : Vector3.up);
        // Width subtending the angle at distance R. For 5°: 2 × 48.5 × tan 2.5° ≈ 4.24.
        float size = 2f * R * Mathf.Tan(angularSizeDeg * 0.5f * Mathf.Deg2Rad);
        go.transform.localScale = new Vector3(size, size, 1f);
    }

    private static Texture2D SunTexture()
    {
        const int n = 128;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "PrileNor_SunTex", wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Maps the pixel centre to -1..1 across the texture.
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float rr = Mathf.Sqrt(u * u + v * v);
                // Sharp disc edge between radius 0.085 and 0.11, with a soft halo of (1 - r)^4 ×
                // 0.55 beyond it.
                float disc = 1f - SmoothStep(0.085f, 0.11f, rr);
                float halo = Mathf.Pow(Mathf.Clamp01(1f - rr), 4f) * 0.55f;
                float a = Mathf.Clamp01(disc + halo);
                // Red stays 255 while green and blue run from 0.75 outside to 1 in the disc,
                // giving a warm halo and a white core.
                byte g = (byte)(255f * Mathf.Clamp01(0.75f + disc * 0.25f));
                px[y * n + x] = new Color32(255, g, g, (byte)(255f * a));
            }
        t.SetPixels32(px);
        t.Apply(true, true);
        return t;
    }

    private static Texture2D MoonTexture()
    {
        const int n = 128;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "PrileNor_MoonTex", wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[n * n];
        // A fixed seed gives the same spots on every build.
        var rng = new System.Random(5);
        var spots = new Vector3[7];
        for (int i = 0; i < spots.Length; i++)
            spots[i] = new Vector3((float)rng.NextDouble() * 1.2f - 0.6f, (float)rng.NextDouble() * 1.2f - 0.6f,
                0.15f + (float)rng.NextDouble() * 0.25f);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float rr = Mathf.Sqrt(u * u + v * v);
                float disc = 1f - SmoothStep(0.36f, 0.4f, rr);
                float halo = Mathf.Pow(Mathf.Clamp01(1f - rr), 3f) * 0.25f;
                float lum = 1f;
                foreach (var s in spots)
                {
                    // Dividing by 0.4, the disc radius, puts the pixel in the same units as the
                    // spots.
                    float dist = Vector2.Distance(new Vector2(u, v) / 0.4f, new Vector2(s.x, s.y));
                    // Each spot darkens by up to 0.18 within 60% of its radius, fading out at its
                    // edge.
                    lum -= (1f - SmoothStep(s.z * 0.6f, s.z, dist)) * 0.18f;
                }
                // Darkens the rim by up to 25% at the disc's edge.
                lum *= 1f - Mathf.Pow(rr / 0.4f, 6f) * 0.25f;
                byte g = (byte)(255f * Mathf.Clamp01(lum));
                // Halo alpha is added only outside the disc.
                px[y * n + x] = new Color32(g, g, g, (byte)(255f * Mathf.Clamp01(disc + halo * (1f - disc))));
            }
        t.SetPixels32(px);
        t.Apply(true, true);
        return t;
    }

    /// <summary>
    /// Takes the edges first and the value last. Example: SmoothStep(5, 18, 11.5) = 0.5.
    /// </summary>
    private static float SmoothStep(float a, float b, float x)
    {
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }
}
