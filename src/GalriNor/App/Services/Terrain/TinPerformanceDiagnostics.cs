/*
 * Timing hooks that record nothing: the timestamp is always zero, so the elapsed-time check always
 * returns early.
 */
using System.Diagnostics;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// 速度計測用の副作用を持たない入口。測定値を記録せず、no-op として扱う。
/// </summary>
internal static class TinPerformanceDiagnostics
{
    public static long GetTimestamp() => 0;

    /// <summary>
    /// Conditional DEBUG removes calls, including argument evaluation, from non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    public static void LogElapsed(string name, long startedAt, string? details = null)
    {
        if (startedAt == 0)
        {
            return;
        }

        _ = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
    }
}
