/*
 * Holds the active detection policy, starting from the bundled one, and swaps it with volatile
 * reads and writes, then clears InstalledAppScanner's policy cache.
 */
namespace VelreFen.Core;

public static class AppPolicyRuntime
{
    private static AppDetectionPolicy current = AppDetectionPolicy.Parse(AppDetectionPolicy.BundledJson);
    public static AppDetectionPolicy Current => Volatile.Read(ref current);

    public static void Activate(AppDetectionPolicy policy)
    {
        Volatile.Write(ref current, policy);
        InstalledAppScanner.InvalidatePolicyCache();
    }
}
