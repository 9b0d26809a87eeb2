using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace PrileNor;

internal sealed partial class OceanMesh
{
    /// <summary>Radius reached at the grid edge.</summary>
    private const float Reach = 2500f;

    /// <summary>Core (dense region) quad edge in world metres. The ring around it grows by a fixed
    /// ratio so the reach is covered.</summary>
    private readonly float _coreSpacing;

    /// <summary>Shoal factors are solved for this many vertices per frame, round-robin.</summary>
    private const int ShoalBudget = 2500;

    public readonly GameObject Go;
    public readonly MeshRenderer Renderer;
    public readonly MeshFilter Filter;

    private readonly Mesh _mesh;
    private readonly int _n;

    /// <summary>Offset of grid line i from the mesh centre, in metres. Symmetric; index N/2 is zero.</summary>
    private readonly float[] _off;

    /// <summary>Largest neighbour gap of that line, so the anti-alias term is conservative at every point.</summary>
    private readonly float[] _spacing;
    private readonly float[][] _aa;
    private readonly Vector3[] _verts;
    private readonly Vector3[] _normals;

    /// <summary>Per-vertex shallow-water factor: 1 open water, 0 on the sand bank.</summary>
    private readonly float[] _shoal;
    private readonly int[] _nearIdx;
    private int _shoalCursor;

    // Il2Cpp has no SetArray<T>, and Unity copies managed to native on assignment anyway, so the
    // per-frame update writes into reused native arrays: allocation on the path stays at zero.
    private readonly Il2CppStructArray<Vector3> _vArr;
    private readonly Il2CppStructArray<Vector3> _nArr;

    // Per-wave displacement tables, indexed [wave][line]. The trig factors the Gerstner sum needs
    // split into per-x and per-z halves, computed once per line instead of once per vertex.
    //   cos(a+b) = cos a cos b - sin a sin b        sin(a+b) = sin a cos b + cos a sin b
    private readonly float[][] _cosA, _sinA, _cosB, _sinB;
    private readonly Material _waterMat;

    // Mottled tint layer. A second Sprites/Default submesh sharing this mesh's geometry.
    private readonly Material _tintMat;
    private bool _tintOn;
    private readonly Color32[] _tint;
    private readonly Il2CppStructArray<Color32> _tArr;

    // The mottle is a baked texture; two drifting patch fields drive the per-vertex colour.
    private const int PatchN = 128;
    private static float[] s_patchA, s_patchB;
    private static Texture2D s_mottle;
    private float _patchDrift;

    // Quad-level culling: a quad whose centre lies outside the footprint union is removed.
    private readonly List<Rect> _footprint;
    private bool[] _quadMask;

    /// <summary>UV units per world metre.</summary>
    private readonly float _uvPerMeter;

    private readonly float _level;
    private readonly float _snap;
    private readonly int[] _active = new int[Waves.Count];

    /// <summary>NaN forces the very first Update to build</summary>
    private Vector3 _center = new(float.NaN, 0f, 0f);

    public OceanMesh(Material material, int layer, float level, int detail, float coreSpacing, List<Rect> footprint, float uvPerMeter)
    {
        _coreSpacing = coreSpacing;
        _level = level;
        _footprint = footprint;
        _uvPerMeter = uvPerMeter;
        // The "| 1" makes the line count odd, so index N/2 sits exactly on the centre. The range
        // is 97..321 lines, which gives 9,409 to 103,041 vertices.
        _n = Mathf.Clamp(detail, 96, 320) | 1;

        // Dense core, then a ring whose spacing grows geometrically out to Reach.
        int half = _n / 2;
        int dHalf = Mathf.RoundToInt(half * 0.42f);
        int aHalf = half - dHalf;
        float h = dHalf * _coreSpacing;
        // Worked numbers: detail 200 gives N=201, half=100, dHalf=42, aHalf=58. With a 2 m core,
        // h=84, so 58 growing quads must span the remaining 2416 m.
        float g = SolveGrowth(aHalf, _coreSpacing, Reach - h);

        var gridLine = new float[half + 1];
        float s = _coreSpacing;
        for (int i = 1; i <= half; i++)
        {
            if (i > dHalf)
            {
                // The ratio is applied before the add, so the first outer quad is already core*g.
                // This matches the sum that SolveGrowth solves.
                s *= g;
            }

            gridLine[i] = gridLine[i - 1] + s;
        }

        _off = new float[_n];
        _spacing = new float[_n];
        for (int i = 0; i < _n; i++)
        {
            int j = i - half;
            _off[i] = j < 0 ? -gridLine[-j] : gridLine[j];
        }

        for (int i = 0; i < _n; i++)
        {
            // The end lines have only one neighbour, so that single gap is used on both sides.
            float behind = i > 0 ? _off[i] - _off[i - 1] : _off[1] - _off[0];
            float ahead = i < _n - 1 ? _off[i + 1] - _off[i] : behind;
            _spacing[i] = Mathf.Max(behind, ahead);
        }

        // Snap step = two core spacings.
        _snap = _coreSpacing * 2f;

        // Per-line anti-alias factor for each wave.
        _aa = new float[Waves.Count][];
        _cosA = new float[Waves.Count][]; _sinA = new float[Waves.Count][];
        _cosB = new float[Waves.Count][]; _sinB = new float[Waves.Count][];
        for (int w = 0; w < Waves.Count; w++)
        {
            _aa[w] = new float[_n];
            for (int i = 0; i < _n; i++)
            {
                _aa[w][i] = Waves.AntiAlias(w, _spacing[i]);
            }

            _cosA[w] = new float[_n];
            _sinA[w] = new float[_n];
            _cosB[w] = new float[_n];
            _sinB[w] = new float[_n];
        }

        int nv = _n * _n;
        _verts = new Vector3[nv];
        _normals = new Vector3[nv];
        _shoal = new float[nv];
        for (int k = 0; k < nv; k++)
        {
            _shoal[k] = 1f;
            _normals[k] = Vector3.up;
        }

        var near = new List<int>();
        for (int z = 0; z < _n; z++)
        {
            for (int x = 0; x < _n; x++)
            {
                _verts[z * _n + x] = new Vector3(_off[x], 0f, _off[z]);
                // The near square is within 180 m of the centre on both axes. Only these vertices
                // ever get a shoal factor below 1.
                if (Mathf.Abs(_off[x]) <= 180f && Mathf.Abs(_off[z]) <= 180f)
                {
                    near.Add(z * _n + x);
                }
            }
        }

        _nearIdx = near.ToArray();

        _vArr = new Il2CppStructArray<Vector3>(nv);
        _nArr = new Il2CppStructArray<Vector3>(nv);

        _mesh = new Mesh { name = "PrileNor_Ocean" };
        // At the upper detail end the vertex count passes the 16-bit index range, which needs
        // 32-bit indices.
        _mesh.indexFormat = nv > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        _mesh.MarkDynamic();
        Copy(_verts, _vArr);
        _mesh.vertices = _vArr;

        // Tangents are never rewritten.
        var tan = new Vector4[nv];
        for (int k = 0; k < nv; k++)
        {
            // w = -1 sets the bitangent sign.
            tan[k] = new Vector4(1f, 0f, 0f, -1f);
        }

        _mesh.tangents = tan;

        Go = new GameObject("PrileNor_Ocean");
        Go.SetActive(false);
        Go.layer = layer;
        UnityEngine.Object.DontDestroyOnLoad(Go);
        Filter = Go.AddComponent<MeshFilter>();
        Filter.sharedMesh = _mesh;
        Renderer = Go.AddComponent<MeshRenderer>();
        Renderer.sharedMaterial = material;

        Renderer.shadowCastingMode = ShadowCastingMode.Off;
        Renderer.receiveShadows = true;
        Renderer.lightProbeUsage = LightProbeUsage.Off;
        Renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbesAndSkybox;

        _waterMat = material;
        _tint = new Color32[nv];
        _tArr = new Il2CppStructArray<Color32>(nv);

        _mesh.subMeshCount = 2;
        var tintShader = Shader.Find("Sprites/Default");
        if (tintShader != null)
        {
            MakePatches();
            _tintMat = new Material(tintShader) { name = "PrileNor_OceanTint" };
            // Queue +1 draws the tint after the water it covers.
            _tintMat.renderQueue = material.renderQueue + 1;
            _tintMat.mainTexture = s_mottle;
        }
    }

    private void SetTint(bool on)
    {
        if (_tintMat == null)
        {
            on = false;
        }

        // The material array is reassigned only on a toggle, so steady frames allocate nothing
        // here.
        if (on == _tintOn)
        {
            return;
        }

        _tintOn = on;
        Renderer.sharedMaterials = on ? new[] { _waterMat, _tintMat } : new[] { _waterMat };
    }

    private static void MakePatches()
    {
        // The patch fields and texture are static and built once for all instances.
        if (s_patchA != null)
        {
            return;
        }

        s_patchA = new float[PatchN * PatchN];
        s_patchB = new float[PatchN * PatchN];
        for (int y = 0; y < PatchN; y++)
        {
            for (int x = 0; x < PatchN; x++)
            {
                float u = x / (float)PatchN, v = y / (float)PatchN;
                s_patchA[y * PatchN + x] = Fbm(u, v, 3, 4, 11);
                s_patchB[y * PatchN + x] = Fbm(u + 0.37f, v + 0.61f, 4, 4, 29);
            }
        }

        Normalize(s_patchA);
        Normalize(s_patchB);

        // The mottling layer.
        s_mottle = new Texture2D(256, 256, TextureFormat.RGBA32, true)
        { name = "PrileNor_Mottle", wrapMode = TextureWrapMode.Repeat };
        var field = new Color32[256 * 256];
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float m = Fbm(x / 256f, y / 256f, 8, 4, 53);

                // Centred below white on purpose, so the mottle only ever darkens the sheet.
                byte v = (byte)(255f * (0.72f + 0.28f * m));
                field[y * 256 + x] = new Color32(v, v, v, 255);
            }
        }

        s_mottle.SetPixels32(field);
        // The CPU copy is released after upload, so the pixels of s_mottle cannot be rewritten
        // later.
        s_mottle.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        // This flag keeps the shared static texture alive through unused-asset unloads.
        s_mottle.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }

    private static void Normalize(float[] a)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (float v in a)
        {
            lo = Math.Min(lo, v);
            hi = Math.Max(hi, v);
        }

        // A constant field has hi == lo and maps to all zeros.
        float k = hi > lo ? 1f / (hi - lo) : 1f;
        for (int i = 0; i < a.Length; i++)
        {
            a[i] = (a[i] - lo) * k;
        }
    }

    private static float Fbm(float u, float v, int f, int octaves, int seed)
    {
        float sum = 0f, amp = 0.5f, norm = 0f;
        for (int o = 0; o < octaves; o++)
        {
            // The octave frequency doubles each pass and is also the noise period, so every octave
            // tiles over the unit square. With 4 octaves, norm is 0.9375.
            sum += amp * ValueNoise(u * f, v * f, f, seed + o * 97);
            norm += amp;
            amp *= 0.5f;
            f *= 2;
        }

        return sum / norm;
    }

    /// <summary>Periodic value noise on an integer lattice with smooth interpolation.</summary>
    private static float ValueNoise(float x, float y, int period, int seed)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = x - x0, fy = y - y0;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        // The double modulo wraps negative lattice coordinates into [0, period).
        int ax = ((x0 % period) + period) % period, ay = ((y0 % period) + period) % period;
        int bx = (ax + 1) % period, by = (ay + 1) % period;
        float v00 = Hash(ax, ay, seed), v10 = Hash(bx, ay, seed);
        float v01 = Hash(ax, by, seed), v11 = Hash(bx, by, seed);
        return v00 + ((v10 - v00) * fx) + ((v01 - v00) * fy) + (((v00 - v10) - v01 + v11) * fx * fy);
    }

    private static float Hash(int x, int y, int seed)
    {
        // Integer overflow wraps here, which the mixing relies on. The low 24 bits divided by
        // 2^24-1 give [0,1].
        int h = (x * 374761393) + (y * 668265263) + (seed * 1442695041);
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
    }

    /// <summary>Bilinear, wrapping.</summary>
    private static float Patch(float[] field, float u, float v)
    {
        u -= (float)Math.Floor(u); v -= (float)Math.Floor(v);
        float px = u * PatchN, py = v * PatchN;
        int x0 = (int)px, y0 = (int)py;
        float fx = px - x0, fy = py - y0;
        int x1 = (x0 + 1) % PatchN, y1 = (y0 + 1) % PatchN;
        // Float rounding can push u*PatchN to PatchN, and this wrap keeps the index in range.
        x0 %= PatchN; y0 %= PatchN;
        float v00 = field[(y0 * PatchN) + x0], v10 = field[(y0 * PatchN) + x1];
        float v01 = field[(y1 * PatchN) + x0], v11 = field[(y1 * PatchN) + x1];
        return v00 + ((v10 - v00) * fx) + ((v01 - v00) * fy) + (((v00 - v10) - v01 + v11) * fx * fy);
    }

    /// <summary>Ratio g > 1 such that a = core*(1+g+...+g^(n-1)) lands exactly on <paramref name="total"/></summary>
    private static float SolveGrowth(int n, float s0, float total)
    {
        double lo = 1.0001, hi = 2.0;
        for (int i = 0; i < 60; i++)
        {
            double mid = (lo + hi) * 0.5;
            // This is core*(g+g^2+...+g^n), the span of the ring. If the target is out of reach
            // within the bracket, the result pins near 1.0001 or near 2.
            if (s0 * mid * (Math.Pow(mid, n) - 1.0) / (mid - 1.0) > total)
            {
                hi = mid;
            }
            else
            {
                lo = mid;
            }
        }

        return (float)((lo + hi) * 0.5);
    }

    public void Destroy()
    {
        if (Go != null)
        {
            UnityEngine.Object.Destroy(Go);
        }

        // The mesh and tint material are separate assets that destroying Go does not free. The
        // water material belongs to the caller.
        if (_mesh != null)
        {
            UnityEngine.Object.Destroy(_mesh);
        }

        if (_tintMat != null)
        {
            UnityEngine.Object.Destroy(_tintMat);
        }
    }

    // True when the point lies inside any footprint rect, or when there is no footprint at all.
    public static bool InFootprint(List<Rect> footprint, float x, float z)
    {
        if (footprint == null || footprint.Count == 0)
        {
            return true;
        }

        var p = new Vector2(x, z);
        for (int i = 0; i < footprint.Count; i++)
        {
            if (footprint[i].Contains(p))
            {
                return true;
            }
        }

        return false;
    }

    public void Update(Vector3 cameraPos)
    {
        if (!Go.activeSelf)
        {
            Go.SetActive(true);
        }

        // Snapping to multiples of two core spacings moves the grid by whole core quads, so core
        // vertices land back on the same world positions. On the first call, the NaN in _center
        // makes this comparison true.
        var wanted = new Vector3(Mathf.Round(cameraPos.x / _snap) * _snap, _level, Mathf.Round(cameraPos.z / _snap) * _snap);
        if (wanted.x != _center.x || wanted.z != _center.z)
        {
            _center = wanted;
            // The rotation is kept at identity so that _off maps straight onto world x and z.
            Go.transform.SetPositionAndRotation(_center, Quaternion.identity);
            RebuildUv();
            RebuildTriangles();
        }

        UpdateShoals();
        Displace();
    }

    private void UpdateShoals()
    {
        // Each frame covers at most ShoalBudget slots, so a full pass takes ceil(near count /
        // 2500) frames. Vertices outside the near square are never revisited and stay at 1.
        int count = Math.Min(ShoalBudget, _nearIdx.Length);
        for (int i = 0; i < count; i++)
        {
            if (_shoalCursor >= _nearIdx.Length)
            {
                _shoalCursor = 0;
            }

            int k = _nearIdx[_shoalCursor++];
            int ix = k % _n, iz = k / _n;
            // Shoal values are stored per grid slot, not per world point. After a recentre, each
            // slot keeps its old factor until the cursor comes back round to it.
            _shoal[k] = Shoals.Factor(_center.x + _off[ix], _center.z + _off[iz], _level);
        }
    }

    private void Displace()
    {
        // Gather the waves that contribute, then fill the trig displacement tables ONCE per line.
        int nActive = 0;
        for (int wv = 0; wv < Waves.Count; wv++)
        {
            if (Waves.Amp[wv] > 1.0e-5f)
            {
                _active[nActive++] = wv;
            }
        }

        // The origin is held in double because k times a large world coordinate loses phase
        // precision in float far from the world origin.
        double originX = _center.x, originZ = _center.z;
        for (int t = 0; t < nActive; t++)
        {
            int wv = _active[t];
            double k = Waves.K[wv];
            double phase = Waves.Phase[wv];
            var aC = _cosA[wv]; var aS = _sinA[wv]; var bC = _cosB[wv]; var bS = _sinB[wv];
            for (int x = 0; x < _n; x++)
            {
                // The wave's time phase goes only into this half, so the recombined phase carries
                // it exactly once.
                double arg = k * Waves.DirX[wv] * (originX + _off[x]) - phase;
                double argZ = k * Waves.DirZ[wv] * (originZ + _off[x]);
                aC[x] = (float)Math.Cos(arg);
                aS[x] = (float)Math.Sin(arg);
                bC[x] = (float)Math.Cos(argZ);
                bS[x] = (float)Math.Sin(argZ);
            }
        }

        int n = _n;
        bool whitecaps = AtmosphericsMod.Cfg.Whitecaps.Value && SkyQuality.Level >= 1;

        // The whole tint pass is skipped when there is nothing to show.
        float variety = Mathf.Clamp(AtmosphericsMod.Cfg.WaterColorVariety.Value, 0f, 2f);
        bool tint = (SkyQuality.Level >= 1 && variety > 0.01f) || whitecaps;
        SetTint(tint);
        // Without the tint shader SetTint keeps the layer off, and nothing is tinted.
        tint = _tintOn;
        float light = Lighting.Daylight;

        // Here h reaches 1 at 45% of the maximum amplitude. The floor keeps the divisor from going
        // near zero on calm water.
        float heightRef = Mathf.Max(0.05f, Waves.MaxAmplitude * 0.45f);

        // The 0.2 floor keeps the patches moving when Speed is near zero. At Speed 1, field A
        // slides one 160 m tile in about 667 s.
        _patchDrift += Time.deltaTime * 0.0015f * Mathf.Max(0.2f, Waves.Speed);
        float drift = _patchDrift;
        float cxf = _center.x, czf = _center.z;

        // capStrength is solved once per frame rather than per vertex.
        float capRange = Mathf.Max(0.01f, Waves.MaxAmplitude);
        // Whitecaps start at Height 0.3 and reach full strength at 0.8.
        float capStrength = whitecaps ? Mathf.Clamp01((Waves.Height - 0.3f) / 0.5f) : 0f;

        // Each row j writes only its own slice of _verts, _normals and _tint. The trig tables are
        // filled before this point and only read here, so the rows need no locking. Parallel.For
        // returns only after every row is done.
        System.Threading.Tasks.Parallel.For(0, n, j =>
        {
            for (int i = 0; i < n; i++)
            {
                int idx = (j * n) + i;
                float shoal = _shoal[idx];
                float ox = 0f, oy = 0f, oz = 0f;
                float dhdx = 0f, ny = 1f, dhdz = 0f;

                // The wave sum runs only where the shoal factor leaves something to displace.
                if (shoal > 0f)
                {
                    for (int t = 0; t < nActive; t++)
                    {
                        int wv = _active[t];
                        // This takes the smaller anti-alias factor of the vertex's two lines,
                        // scaled by shoal. A zero result drops the wave at that vertex.
                        float s = Math.Min(_aa[wv][i], _aa[wv][j]) * shoal;
                        if (s <= 0f)
                        {
                            continue;
                        }
                        // Angle addition rebuilds the full phase from the per-line halves: the
                        // x-line half at index i plus the z-line half at index j. This costs a few
                        // multiplies per wave instead of a Sin and a Cos per vertex.
                        float cosP = (_cosA[wv][i] * _cosB[wv][j]) - (_sinA[wv][i] * _sinB[wv][j]);
                        float sinP = (_sinA[wv][i] * _cosB[wv][j]) + (_cosA[wv][i] * _sinB[wv][j]);

                        float ampS = Waves.Amp[wv] * s;
                        float qa = Waves.Q[wv] * ampS;
                        float ka = Waves.K[wv] * ampS;
                        float dx = Waves.DirX[wv], dz = Waves.DirZ[wv];
                        ox += qa * dx * cosP;
                        oz += qa * dz * cosP;
                        oy += ampS * sinP;
                        dhdx -= dx * ka * cosP;
                        dhdz -= dz * ka * cosP;
                        // ny is the vertical part of the Gerstner normal, 1 minus the sum of
                        // Q*k*A*sin. It is normalised below together with the two slopes.
                        ny -= Waves.Q[wv] * ka * sinP;
                    }
                }

                float px = _off[i] + ox;
                float pz = _off[j] + oz;
                _verts[idx].x = px;
                _verts[idx].y = oy;
                _verts[idx].z = pz;

                float inv = 1f / (float)Math.Sqrt((dhdx * dhdx) + (ny * ny) + (dhdz * dhdz));
                _normals[idx].x = dhdx * inv;
                _normals[idx].y = ny * inv;
                _normals[idx].z = dhdz * inv;

                if (tint)
                {
                    // The crest ramps from 0 at 0.28 of max amplitude to 1 at about 0.64. It is
                    // then squared and scaled by capStrength and shoal.
                    float crest = Math.Clamp(((oy / capRange) - 0.28f) * 2.8f, 0f, 1f);
                    crest *= crest * capStrength * shoal;

                    TintAt(ref _tint[idx], cxf + _off[i], czf + _off[j], oy / heightRef,
                        1f - (ny * inv),
                        Math.Max(Math.Abs(_off[i]), Math.Abs(_off[j])), shoal, drift, variety, light, crest);
                }
            }
        });

        Copy(_verts, _vArr);
        Copy(_normals, _nArr);
        _mesh.vertices = _vArr;
        _mesh.normals = _nArr;
        // Colours are uploaded only while the tint is on. Otherwise SetTint has dropped the tint
        // material, and submesh 1 is not drawn.
        if (tint)
        {
            Copy(_tint, _tArr);
            _mesh.colors32 = _tArr;
        }

        // The bounds are fixed: ±2500 m horizontally, which matches Reach, and ±10 m vertically
        // about the object.
        _mesh.bounds = new Bounds(Vector3.zero, new Vector3(5000f, 20f, 5000f));
    }

    private static void TintAt(ref Color32 o, float x, float z, float h, float slope, float dist, float shoal, float drift, float variety, float light, float foam)
    {
        // Two fields at different drifts (see MakePatches).
        float a = Patch(s_patchA, (x / 160f) + drift, z / 160f);
        float b = Patch(s_patchB, (x / 70f) - (drift * 0.6f), (z / 70f) + (drift * 0.3f));
        float hi = Math.Clamp(h, 0f, 1f);
        float lo = Math.Clamp(-h, 0f, 1f);

        // Band selection by patch, height and slope.
        var c = Rgb.Lerp(Navy, Cobalt, a);
        float wide = Math.Clamp((b - 0.4f) * 1.8f, 0f, 1f);
        c = Rgb.Lerp(c, Teal, wide * 0.85f);
        c = Rgb.Lerp(c, CrestGreen, hi * hi * 0.6f);
        c = Rgb.Lerp(c, Deep, lo * 0.6f);
        c = Rgb.Lerp(c, Steel, Math.Clamp(slope * 5f, 0f, 1f) * 0.45f);

        // Whitecaps. Last, so nothing of depth or drift shows through it.
        c = Rgb.Lerp(c, Foam, foam);

        // Alpha is the strength of the colour layer.
        float alpha = 0.18f + (0.14f * hi) + (0.10f * lo) + (0.30f * Math.Abs(a - 0.5f)) + (0.12f * wide)
            + (0.08f * Math.Clamp(slope * 5f, 0f, 1f));

        // Distance fade.
        alpha *= variety;
        // The colour layer is full strength out to 120 m and gone by 700 m.
        alpha *= 1f - SmoothStep01((dist - 120f) / 580f);

        // Shoals fade the colour with the surface itself.
        alpha *= 0.35f + (0.65f * shoal);

        // Foam overrides the ceiling on purpose.
        alpha = Math.Max(alpha, foam * 0.75f);

        // Upper bound.
        alpha = Math.Clamp(alpha, 0f, 0.85f);

        // RGB is computed in linear light and written as sRGB.
        o.r = ToByte(LinearToSrgb(c.R * light));
        o.g = ToByte(LinearToSrgb(c.G * light));
        o.b = ToByte(LinearToSrgb(c.B * light));
        o.a = ToByte(alpha);
    }

    private static float SmoothStep01(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    private static float LinearToSrgb(float v)
    {
        return v <= 0.0031308f ? v * 12.92f : (1.055f * (float)Math.Pow(v, 1.0 / 2.4)) - 0.055f;
    }

    private static byte ToByte(float v)
    {
        return (byte)(v <= 0f ? 0 : v >= 1f ? 255 : (int)((v * 255f) + 0.5f));
    }

    private static readonly Rgb Navy = new Rgb(0.002f, 0.012f, 0.045f);
    private static readonly Rgb Cobalt = new Rgb(0.004f, 0.040f, 0.160f);
    private static readonly Rgb Teal = new Rgb(0.000f, 0.075f, 0.085f);
    private static readonly Rgb CrestGreen = new Rgb(0.012f, 0.200f, 0.170f);
    private static readonly Rgb Steel = new Rgb(0.050f, 0.080f, 0.120f);
    private static readonly Rgb Deep = new Rgb(0.000f, 0.004f, 0.018f);
    private static readonly Rgb Foam = new Rgb(0.620f, 0.680f, 0.720f);

    private readonly struct Rgb
    {
        public readonly float R;
        public readonly float G;
        public readonly float B;

        public Rgb(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static Rgb Lerp(Rgb a, Rgb b, float t)
        {
            return new Rgb(a.R + ((b.R - a.R) * t), a.G + ((b.G - a.G) * t), a.B + ((b.B - a.B) * t));
        }
    }

    /// <summary>World-anchored UVs, derived from each vertex's grid position.</summary>
    private void RebuildUv()
    {
        int n = _n;
        var uv = new Vector2[n * n];
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                // UVs come from the undisplaced grid, so horizontal wave motion does not drag the
                // texture. They change only when the centre moves.
                uv[(z * n) + x] = new Vector2(((_center.x + _off[x]) * _uvPerMeter), ((_center.z + _off[z]) * _uvPerMeter));
            }
        }

        _mesh.uv = uv;
    }

    private void RebuildTriangles()
    {
        int n = _n;
        int n1 = n - 1;
        int tileCount = n1 * n1;

        // Per-quad footprint mask, decided on the quad center.
        var inside = new bool[tileCount];
        int keep = 0;
        for (int z = 0; z < n1; z++)
        {
            for (int x = 0; x < n1; x++)
            {
                float wx = _center.x + ((_off[x] + _off[x + 1]) * 0.5f);
                float wz = _center.z + ((_off[z] + _off[z + 1]) * 0.5f);
                // Rect.Contains tests (x, z), so Rect.y holds world z. A quad whose centre is
                // inside is kept whole, even where its corners stick out.
                bool k = InFootprint(_footprint, wx, wz);
                inside[(z * n1) + x] = k;
                if (k)
                {
                    keep++;
                }
            }
        }

        // Only rebuild when the mask actually changed.
        if (_quadMask != null)
        {
            bool same = true;
            for (int i = 0; i < tileCount && same; i++)
            {
                same = inside[i] == _quadMask[i];
            }
            if (same)
            {
                return;
            }
        }
        _quadMask = inside;

        // 6 indices per kept quad; sub-mesh 0 (the water material) and 1 (the tint) share them.
        var tris = new int[keep * 6];
        int ti = 0;
        for (int z = 0; z < n1; z++)
        {
            for (int x = 0; x < n1; x++)
            {
                if (!inside[(z * n1) + x])
                {
                    continue;
                }

                int i = (z * n) + x;

                // The diagonal is chosen per quadrant so the split is symmetric about the centre.
                bool core = (x < (n / 2)) == (z < (n / 2));
                if (core)
                {
                    tris[ti++] = i; tris[ti++] = i + n; tris[ti++] = i + n + 1;
                    tris[ti++] = i; tris[ti++] = i + n + 1; tris[ti++] = i + 1;
                }
                else
                {
                    tris[ti++] = i; tris[ti++] = i + n; tris[ti++] = i + 1;
                    tris[ti++] = i + 1; tris[ti++] = i + n; tris[ti++] = i + n + 1;
                }
            }
        }

        _mesh.SetTriangles(tris, 0);
        _mesh.SetTriangles(tris, 1);
    }
}
