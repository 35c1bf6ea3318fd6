/*
 * Render code adds to the public per-frame counters, with BeginFrame resetting them and returning
 * a start timestamp. EndFrame copies the counters and the elapsed time into the private last*
 * fields, and OverlayText builds its text only from those copies. The overlay therefore always
 * shows the last completed frame, and BeginFrame must come before EndFrame in each frame.
 */
using System.Diagnostics;
using Localization;
namespace GalriNor.App.CAD.Models;
public static class CadRenderDiagnostics
{
    private static readonly bool EnvironmentEnabled =
        Environment.GetEnvironmentVariable(StringTable.dIJ()) == StringTable.JL();
    private static bool toggled = false;
    private static long frameCount;
    private static double lastFrameMilliseconds;
    private static int lastVisibleCount;
    private static int lastLatestCount;
    private static int lastTextMeasurementCount;
    private static int lastBlockRenderCount;
    private static int lastHitTestCount;
    private static int lastSpatialQueryCount;
    private static int lastSpatialCandidateCount;
    private static int lastSpatialRebuildCount;
    private static int lastTextRenderCount;
    private static int lastTextLodSkipCount;
    public static bool Enabled => EnvironmentEnabled || toggled;
    public static int TextMeasurementCount { get; set; }
    public static int BlockRenderCount { get; set; }
    public static int HitTestCount { get; set; }
    public static int SpatialQueryCount { get; set; }
    public static int SpatialCandidateCount { get; set; }
    public static int SpatialRebuildCount { get; set; }
    public static int TextRenderCount { get; set; }
    public static int TextLodSkipCount { get; set; }

    /// <summary>
    /// This reads only the snapshot fields, so counts added during a frame still in progress never
    /// appear.
    /// </summary>
    public static string OverlayText =>
        $"{StringTable.dIb()}{FramesPerSecond.ToString()}{StringTable.dIC()}{lastFrameMilliseconds.ToString()}{StringTable.dIc()}" +
        $"{StringTable.dID()}{lastLatestCount}{StringTable.BBL()}{lastVisibleCount}{StringTable.dId()}" +
        $"{StringTable.dIE()}{lastTextRenderCount}{StringTable.dIe()}{lastTextLodSkipCount}{StringTable.dIF()}" +
        $"{lastTextMeasurementCount}{StringTable.dIf()}{StringTable.dIG()}{lastBlockRenderCount}" +
        $"{StringTable.dIg()}{lastSpatialQueryCount}{StringTable.dIH()}{lastSpatialCandidateCount}{StringTable.dIh()}" +
        $"{lastSpatialRebuildCount}{StringTable.dII()}{StringTable.dIi()}{lastHitTestCount}";
    /// <summary>
    /// A frame of 16.7 ms gives about 59.9; times of 0.001 ms or less, including the 0 stored while
    /// disabled, give 0 to avoid dividing by zero.
    /// </summary>
    private static double FramesPerSecond => lastFrameMilliseconds <= 0.001d ? 0d : 1000d / lastFrameMilliseconds;

    public static bool Toggle()
    {
        toggled = !toggled;
        return Enabled;
    }

    /// <summary>
    /// HitTestCount is left out here; EndFrame clears it instead, so hit tests made between frames
    /// count toward the next snapshot.
    /// </summary>
    public static long BeginFrame()
    {
        TextMeasurementCount = 0;
        BlockRenderCount = 0;
        TextRenderCount = 0;
        TextLodSkipCount = 0;
        SpatialQueryCount = 0;
        SpatialCandidateCount = 0;
        SpatialRebuildCount = 0;
        // When diagnostics are disabled, the 0 returned here makes EndFrame record 0 ms instead of
        // measuring.
        return Enabled ? Stopwatch.GetTimestamp() : 0;
    }

    public static void EndFrame(long startTimestamp, int visibleCount, int latestCount)
    {
        frameCount++;
        lastFrameMilliseconds = Enabled ? Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds : 0d;
        lastVisibleCount = visibleCount;
        lastLatestCount = latestCount;
        lastTextMeasurementCount = TextMeasurementCount;
        lastBlockRenderCount = BlockRenderCount;
        lastHitTestCount = HitTestCount;
        lastSpatialQueryCount = SpatialQueryCount;
        lastSpatialCandidateCount = SpatialCandidateCount;
        lastSpatialRebuildCount = SpatialRebuildCount;
        lastTextRenderCount = TextRenderCount;
        lastTextLodSkipCount = TextLodSkipCount;

        // This is cleared only after the snapshot, so hit tests made before the next BeginFrame
        // are still counted.
        HitTestCount = 0;
    }
}
