/*
 * Wraps the game's camera, player, time and notification singletons so callers get null, -1 or a
 * fallback instead of an exception while the game is not ready. It also paints the notification
 * icon in code on first use and caches it.
 */
using System;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace PrileNor;

/// <summary>Thin wrappers around the game's singletons.</summary>
internal static class Game
{
    private static Sprite s_icon;

    public static Camera MainCamera
    {
        get
        {
            try
            {
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    var c = PlayerSingleton<PlayerCamera>.Instance.Camera;
                    if (c != null) return c;
                }
            }
            catch { }
            // Used when the player camera is missing, null or throws; Camera.main may itself be
            // null.
            return UnityEngine.Camera.main;
        }
    }

    public static Transform Camera => MainCamera != null ? MainCamera.transform : null;

    public static PlayerMovement Movement
    {
        get
        {
            try { return PlayerSingleton<PlayerMovement>.InstanceExists ? PlayerSingleton<PlayerMovement>.Instance : null; }
            catch { return null; }
        }
    }

    public static Player LocalPlayer
    {
        get { try { return Player.Local; } catch { return null; } }
    }

    /// <summary>In-game time as fractional hours 0-24 (9:05 -> 9.083). -1 if not known yet.</summary>
    public static float Hours
    {
        get
        {
            try
            {
                if (!NetworkSingleton<TimeManager>.InstanceExists) return -1;
                int t = NetworkSingleton<TimeManager>.Instance.CurrentTime;
                // Reads CurrentTime as HHMM: 2330 gives 2330 / 100 = 23, plus 30 / 60, for 23.5.
                return t / 100 + (t % 100) / 60f;
            }
            catch { return -1; }
        }
    }

    /// <summary>Draws a note on the game's scrolling notifications popup.</summary>
    public static void Notify(string title, string subtitle, float seconds = 4f)
    {
        try
        {
            // Without the manager the note is dropped silently.
            if (Singleton<NotificationsManager>.InstanceExists)
                Singleton<NotificationsManager>.Instance
                    .SendNotification(title, subtitle, Icon, seconds, true);
        }
        catch (Exception e) { AtmosphericsMod.Verbose("Notification failed: " + e.Message); }
    }

    /// <summary>A little ocean-wave badge, drawn once in code (no image file).</summary>
    private static Sprite Icon
    {
        get
        {
            if (s_icon != null) return s_icon;
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var deep = new Color(0.05f, 0.35f, 0.55f);
            var shallow = new Color(0.45f, 0.85f, 0.95f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = y / (float)n;
                    // a round badge with a wave across it
                    float dx = u - 0.5f, dy = v - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Two sine periods span the width, so the wave line swings between 0.43 and
                    // 0.61 of the height. Rows below it blend from deep at the bottom up to
                    // shallow, and rows above are near white.
                    float wave = 0.52f + 0.09f * Mathf.Sin(u * Mathf.PI * 4f + 0.6f);
                    var col = v < wave
                        ? Color.Lerp(deep, shallow, v / wave)
                        : new Color(0.93f, 0.97f, 1f);
                    // Anti-aliased rim about two pixels wide: alpha is 0 at r = 0.47 and reaches 1
                    // by r ≈ 0.439, where (0.47 - r) * 32 = 1.
                    float a = Mathf.Clamp01((0.47f - r) * n * 0.5f);
                    col.a = a;
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            // Stops Resources.UnloadUnusedAssets from freeing the texture and sprite that only the
            // static field refers to.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s_icon = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            s_icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s_icon;
        }
    }
}
