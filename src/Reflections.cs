/*
 * Renders a mirror image of the scene across the ocean surface into a render texture once per
 * frame, then binds it to the ocean material and as a global shader texture. A Harmony postfix on
 * PlayerCamera.LateUpdate calls Render. Render checks config, ocean state and camera height, then
 * Setup builds or resizes the texture and a hidden camera, and Place mirrors that camera below the
 * water with an oblique near plane. All state is static and shared. Any exception turns
 * reflections off until Reset destroys the objects and clears the failure flag.
 */
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace PrileNor
{
    internal static class Reflections
    {
        private static readonly int PlanarReflectionID = Shader.PropertyToID("_PlanarReflection");
        private static readonly int PlanarEnabledID = Shader.PropertyToID("_PlanarReflectionsEnabled");
        private const float ClipOffset = 0.07f;
        private static GameObject s_go;
        private static Camera s_cam;
        private static RenderTexture s_rt;
        /// <summary>
        /// Frame number of the last pass; -1 lets the first call through, so at most one reflection
        /// is rendered per frame however often Render is called.
        /// </summary>
        private static int s_lastFrame = -1;
        private static bool s_on, s_failed;
        public static void Reset()
        {
            try { if (s_go != null) { Object.Destroy(s_go); } } catch { }
            try { if (s_rt != null) { s_rt.Release(); Object.Destroy(s_rt); } } catch { }
            s_go = null; s_cam = null; s_rt = null; s_lastFrame = -1; s_on = false; s_failed = false;
        }
        public static void Render()
        {
            if (Time.frameCount == s_lastFrame) { return; }
            s_lastFrame = Time.frameCount;
            Lighting.Tick();
            Material mat = Ocean.Material;
            Camera main = Game.MainCamera;
            // Camera height must be more than 0.05 above the surface: with level 0, a camera at y
            // 0.04 gets no reflection and the effect is switched off.
            bool want = !s_failed && mat != null && main != null && Ocean.Ready && Ocean.Shown && AtmosphericsMod.Cfg.Reflections.Value && main.transform.position.y > Ocean.Level + 0.05f;
            // Wanted but ocean not seen last frame: nothing is rendered or changed, so the flag
            // and last texture stay as they were.
            if (want && !Ocean.VisibleLastFrame) { return; }
            if (!want)
            {
                // Only switches off when currently on, so the globals are not rewritten every
                // frame while idle.
                if (s_on) { SetEnabled(mat, false); }
                return;
            }
            try
            {
                Setup(main);
                Place(main, Ocean.Level);
                WorldFixups.HideForReflection(main.transform.position);
                // The mirrored view matrix reverses triangle winding, so culling is inverted
                // around the render and restored after.
                bool savedInvert = GL.invertCulling;
                float savedLodBias = QualitySettings.lodBias;
                try
                {
                    GL.invertCulling = !savedInvert;
                    QualitySettings.lodBias = savedLodBias * 0.5f;   // forces coarser detail in the reflection
                    s_cam.Render();
                }
                finally
                {
                    QualitySettings.lodBias = savedLodBias;
                    GL.invertCulling = savedInvert;
                    WorldFixups.RestoreAfterReflection();
                }
                mat.SetTexture(PlanarReflectionID, s_rt);
                // Set both on the material and globally so shaders other than the ocean material
                // can sample it too.
                Shader.SetGlobalTexture(PlanarReflectionID, s_rt);
                SetEnabled(mat, true);
            }
            catch (System.Exception ex)
            {
                s_failed = true;
                SetEnabled(mat, false);
                AtmosphericsMod.Log.Warning("Reflections failed and are off for this session: " + ex.Message);
            }
        }
        private static void SetEnabled(Material mat, bool on)
        {
            s_on = on;
            float f = on ? 1f : 0f;
            Shader.SetGlobalFloat(PlanarEnabledID, f);
            if (mat != null) { mat.SetFloat(PlanarEnabledID, f); }
        }
        private static void Setup(Camera main)
        {
            // Worked example: SkyQuality.Level 1 gives 0.6; with ReflectionQuality 0.5 the
            // multiplier is 0.3, so a 1920x1080 view gets a 576x324 texture. The multiplier is
            // clamped to 0.2 to 1 and each side is at least 64 pixels.
            float[] byRank = { 0.35f, 0.6f, 0.8f, 1f };
            float scale = byRank[Mathf.Clamp(SkyQuality.Level, 0, 3)];
            float mul = Mathf.Clamp(AtmosphericsMod.Cfg.ReflectionQuality.Value * scale, 0.2f, 1f);
            int w = Mathf.Max(64, Mathf.RoundToInt(main.pixelWidth * mul));
            int h = Mathf.Max(64, Mathf.RoundToInt(main.pixelHeight * mul));
            // Recreated only when the size differs, such as after a resolution or quality change;
            // the old texture is released first.
            if (s_rt == null || s_rt.width != w || s_rt.height != h)
            {
                if (s_rt != null) { s_rt.Release(); Object.Destroy(s_rt); }
                s_rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
                {
                    name = "PrileNor_Reflection",
                    antiAliasing = 1,
                    useMipMap = false,
                    autoGenerateMips = false,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                s_rt.Create();
            }
            // Created once and again after Reset; left disabled so it draws only on the explicit
            // Render call.
            if (s_cam == null)
            {
                s_go = new GameObject("PrileNor_ReflectionCamera");
                Object.DontDestroyOnLoad(s_go);
                s_go.hideFlags = HideFlags.HideAndDontSave;
                s_cam = s_go.AddComponent<Camera>();
                s_cam.enabled = false;
                s_cam.cameraType = CameraType.Reflection;
                s_cam.allowHDR = false;
                s_cam.allowMSAA = false;
                s_cam.useOcclusionCulling = true;

                var data = s_cam.GetUniversalAdditionalCameraData();
                if (data != null)
                {
                    data.renderPostProcessing = false;
                    data.antialiasing = AntialiasingMode.None;
                    data.requiresColorOption = CameraOverrideOption.Off;   // don't inherit game renderer flags
                    data.requiresDepthOption = CameraOverrideOption.Off;
                    data.stopNaN = true;
                }
                AtmosphericsMod.Log.Msg("Reflections: own reflection camera created.");
            }
            // Reread on every call so a change to the shadow option applies without rebuilding the
            // camera.
            var d2 = s_cam.GetUniversalAdditionalCameraData();
            if (d2 != null) { d2.renderShadows = AtmosphericsMod.Cfg.ReflectionShadows.Value; }
            s_cam.targetTexture = s_rt;
            s_cam.clearFlags = (main.clearFlags == CameraClearFlags.Skybox) ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            s_cam.backgroundColor = main.backgroundColor;
            s_cam.fieldOfView = main.fieldOfView;
            s_cam.nearClipPlane = main.nearClipPlane;
            // The far plane is the smaller of the main camera's and the clamped config distance: a
            // setting of 5000 becomes 3000, and a main far plane of 1000 then wins.
            s_cam.farClipPlane = Mathf.Min(main.farClipPlane, Mathf.Clamp(AtmosphericsMod.Cfg.ReflectionDistance.Value, 50f, 3000f));
            s_cam.useOcclusionCulling = main.useOcclusionCulling;
            s_cam.aspect = main.aspect;
            int waterBit = 1 << Ocean.Layer;
            // Drops the water layer so the ocean does not reflect itself, and also clears layer
            // bit 5.
            s_cam.cullingMask = main.cullingMask & ~waterBit & ~(1 << 5);
        }
        private static void Place(Camera main, float level)
        {
            Transform mt = main.transform;
            Vector3 pos = mt.position, fwd = mt.forward, up = mt.up;
            // Mirror across y = level: with level 2 and the camera at y 10, the reflection camera
            // sits at y -6 with its forward and up vertically flipped.
            Vector3 rPos = new Vector3(pos.x, 2f * level - pos.y, pos.z);
            Vector3 rFwd = new Vector3(fwd.x, -fwd.y, fwd.z);
            Vector3 rUp = new Vector3(up.x, -up.y, up.z);
            s_go.transform.SetPositionAndRotation(rPos, Quaternion.LookRotation(rFwd, rUp));
            Matrix4x4 flip = Matrix4x4.identity;
            // This matrix maps y to 2*level - y, so multiplying it into the main view matrix
            // renders the world as seen in the mirror.
            flip.m11 = -1f; flip.m13 = 2f * level;
            s_cam.worldToCameraMatrix = main.worldToCameraMatrix * flip;
            Matrix4x4 v = s_cam.worldToCameraMatrix;
            Vector3 camSpacePos = v.MultiplyPoint(new Vector3(0f, level + ClipOffset, 0f));   // a little above the real surface
            Vector3 camSpaceNormal = v.MultiplyVector(Vector3.up).normalized;
            // Clip plane in camera space: upward normal through a point slightly above the
            // surface; w is minus the normal's dot with that point.
            Vector4 plane = new Vector4(camSpaceNormal.x, camSpaceNormal.y, camSpaceNormal.z, -Vector3.Dot(camSpacePos, camSpaceNormal));
            // CalculateObliqueMatrix works from the camera's current projection, so it is reset to
            // the main camera's first; otherwise last frame's oblique matrix would be skewed
            // again.
            s_cam.projectionMatrix = main.projectionMatrix;                                     // plain seed
            s_cam.projectionMatrix = s_cam.CalculateObliqueMatrix(plane);
        }
    }
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.LateUpdate))]
    internal static class PlayerCameraReflectionPatch
    {
        /// <summary>
        /// Swallows any exception that escapes Render so the game's LateUpdate is never
        /// interrupted.
        /// </summary>
        private static void Postfix()
        {
            try { Reflections.Render(); }
            catch { }
        }
    }
}
