/*
 * Reports a quality level from 0 to 3: a non-negative config value is clamped and used directly;
 * otherwise the game's graphics setting is polled at most once a second and the last reading,
 * starting at 2, is returned.
 */
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
namespace PrileNor
{
    internal static class SkyQuality
    {
        private static float s_nextRead;
        private static int s_level = 2;
        public static int Level
        {
            get
            {
                int cfg = AtmosphericsMod.Cfg.SkyQuality.Value;
                if (cfg >= 0) { return Mathf.Clamp(cfg, 0, 3); }
                // at most once a second
                if (Time.unscaledTime >= s_nextRead)
                {
                    s_nextRead = Time.unscaledTime + 1f;
                    try
                    {
                        if (Singleton<Settings>.InstanceExists)
                        {
                            int g = (int)Singleton<Settings>.Instance.GraphicsSettings.GraphicsQuality;   // 0 low - 3 ultra
                            // Clamped so callers can use it as an index into four-entry tables
                            // such as the one in Reflections.Setup.
                            s_level = Mathf.Clamp(g, 0, 3);
                        }
                    }
                    catch { /* keep the last reading */ }
                }
                return s_level;
            }
        }
    }
}
