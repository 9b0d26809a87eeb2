/*
 * Keeps a lazily filled grid of 3-unit cells holding a shallowness factor from 0 (shore) to 1
 * (deep), sampled by downward raycasts, and blends it for any point. Tick queues unsampled cells
 * within Radius around a point, nearest first, samples at most 150 per call and bumps Version when
 * any were added. Factor reads the grid bilinearly, treating unsampled cells as deep. Reset clears
 * everything and also bumps Version.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PrileNor
{
    internal static class Shoals
    {
        private const float Cell = 3f;
        private const float FullDepth = 6f;
        public const float Radius = 180f;
        private const int BudgetPerFrame = 150;
        public static int Mask = Physics.DefaultRaycastLayers;
        public static int Version { get; private set; }
        private static readonly Dictionary<long, float> s_cells = new Dictionary<long, float>();
        private static readonly List<long> s_pending = new List<long>();
        private static int s_pendingIndex;
        private static Vector2Int s_lastCenter = new Vector2Int(int.MinValue, int.MinValue);
        private static Vector2Int[] s_spiral;
        public static void Reset()
        {
            s_cells.Clear(); s_pending.Clear(); s_pendingIndex = 0; s_lastCenter = new Vector2Int(int.MinValue, int.MinValue); Version++;
        }
        /// <summary>
        /// Packs cx into the high 32 bits and cz as unsigned into the low 32; the loop in Tick
        /// unpacks them the same way.
        /// </summary>
        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;
        public static float Factor(float x, float z, float level)
        {
            // Example: x 4.5 gives fx 1.5, cell 1 and weight 0.5, so the result is halfway between
            // cells 1 and 2 on that axis.
            float fx = x / Cell, fz = z / Cell;
            int cx = Mathf.FloorToInt(fx), cz = Mathf.FloorToInt(fz);
            float tx = fx - cx, tz = fz - cz;
            float a = Get(cx, cz), b = Get(cx + 1, cz), c = Get(cx, cz + 1), d = Get(cx + 1, cz + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
        }
        private static float Get(int cx, int cz) => s_cells.TryGetValue(Key(cx, cz), out float d) ? d : 1f;
        public static void Tick(Vector3 around, float level)
        {
            if (s_spiral == null) { BuildSpiral(); }
            Vector2Int c = new Vector2Int(Mathf.FloorToInt(around.x / Cell), Mathf.FloorToInt(around.z / Cell));
            // The queue is rebuilt only after moving more than 2 cells. A shift of (2,0) gives 4
            // and keeps it; (2,1) gives 5 and rebuilds. After a reset it is always rebuilt: the
            // distance from the int.MinValue marker overflows and can come out small.
            if (s_lastCenter.x == int.MinValue || (c - s_lastCenter).sqrMagnitude > 4)
            {
                s_lastCenter = c;
                s_pending.Clear(); s_pendingIndex = 0;
                foreach (var o in s_spiral)
                {
                    long k = Key(c.x + o.x, c.y + o.y);
                    if (!s_cells.ContainsKey(k)) { s_pending.Add(k); }
                }
            }
            int done = 0;
            while (s_pendingIndex < s_pending.Count && done < BudgetPerFrame)
            {
                long k = s_pending[s_pendingIndex++];
                // Skips keys that already have a value instead of raycasting them again.
                if (s_cells.ContainsKey(k)) { continue; }
                int cx = (int)(k >> 32), cz = (int)(uint)k;
                // Samples the cell centre, so cell 1 is probed at 4.5.
                s_cells[k] = Sample((cx + 0.5f) * Cell, (cz + 0.5f) * Cell, level);
                done++;
            }
            // Version changes only when new data arrived, so readers can tell when the grid
            // changed.
            if (done > 0) { Version++; }
        }
        private static float Sample(float x, float z, float level)
        {
            // Starts 80 above the surface and reaches 300 below it.
            if (!Physics.Raycast(new Vector3(x, level + 80f, z), Vector3.down, out var hit, 380f, Mask, QueryTriggerInteraction.Ignore))
            {
                return 1f;   // no ground found: treat as deep
            }
            float depth = level - hit.point.y;
            // Ground at or above 0.1 below the surface counts as dry shore.
            if (depth <= 0.1f) { return 0f; }
            float f = Mathf.Clamp01(depth / FullDepth);
            // Smoothstep of depth over 6: depth 3 gives 0.5, depth 1.5 gives 0.156.
            return f * f * (3f - 2f * f);
        }
        private static void BuildSpiral()
        {
            // r is 60 cells, so the disc holds roughly 11,300 offsets, which takes about 76
            // full-budget calls to fill.
            int r = Mathf.CeilToInt(Radius / Cell);
            var list = new List<Vector2Int>();
            for (int z = -r; z <= r; z++)
            {
                for (int x = -r; x <= r; x++)
                {
                    if (x * x + z * z <= r * r) { list.Add(new Vector2Int(x, z)); }
                }
            }
            // Sorting by distance makes sampling grow outward from the centre; the order among
            // equal distances is not fixed.
            list.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
            s_spiral = list.ToArray();
        }
    }
}
