using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PrileNor;

internal sealed partial class OceanMesh
{
    /// <summary>
    /// Copies a managed array into the reused native array of the same length, element by element,
    /// so the per-frame upload allocates nothing.
    /// </summary>
    private static void Copy<T>(T[] src, Il2CppStructArray<T> dst) where T : unmanaged
    {
        for (int i = 0; i < src.Length; i++)
        {
            dst[i] = src[i];
        }
    }
}
