namespace GalriNor.App.CAD.Models;

/// <summary>
/// Controls CAD rendering cost when a drawing contains very large coordinates or tens of thousands of imported points.
///
/// <para>The desktop profile keeps existing behavior, but Android tablets should prefer the
/// <see cref="AndroidTablet"/> profile. It collapses tiny imported point symbols/labels once the overlay is
/// zoomed far enough out that they would otherwise create thousands of paint calls before touching a geometry
/// cache path is considered.</para>
/// </summary>
public sealed record CadRenderingOptions
{
    /// <summary>
    /// Defaults that the desktop profile repeats as literals; changing one here does not change the
    /// desktop profile, which passes 1f and 1.5f directly.
    /// </summary>
    public const float DefaultMinimumGeometryScreenPixels = 1f;

    /// <summary>
    /// Text below this projected height is treated as too small to read; the desktop profile uses
    /// the same 1.5 pixels.
    /// </summary>
    public const float DefaultMinimumTextScreenHeightPixels = 1.5f;

    /// <summary>
    /// Shared singleton returned by Desktop; records are immutable through init, so callers derive
    /// variants with a with expression instead of mutating it.
    /// </summary>
    private static readonly CadRenderingOptions DesktopProfile = new(
        performanceProfile: CadRenderingPerformanceProfile.Desktop,
        optimizeImportedPointBlocksWhenZoomedOut: false,
        showImportedPointExtentsOverlay: false,
        minimumGeometryScreenPixels: 1f,
        minimumTextScreenHeightPixels: 1.5f,
        importedPointBlockMinimumScreenPixels: 0f,
        importedPointLabelMinimumScreenPixels: 0f,
        optimizeTinMeshWhenZoomedOut: false,
        tinMeshOutlineOnlyScreenPixels: 0f,
        tinMeshContourDetailScreenPixels: 0f,
        tinMeshMinimumEdgeScreenPixels: 0f);

    /// <summary>
    /// Declared after DesktopProfile on purpose: static initializers run in textual order, so
    /// reading DesktopProfile here would see null if the two fields were swapped.
    /// </summary>
    private static readonly CadRenderingOptions AndroidTabletProfile = new(
        performanceProfile: CadRenderingPerformanceProfile.AndroidTablet,
        optimizeImportedPointBlocksWhenZoomedOut: true,
        showImportedPointExtentsOverlay: true,
        minimumGeometryScreenPixels: DesktopProfile.MinimumGeometryScreenPixels,
        minimumTextScreenHeightPixels: DesktopProfile.MinimumTextScreenHeightPixels,
        importedPointBlockMinimumScreenPixels: 12f,
        importedPointLabelMinimumScreenPixels: 12f,
        optimizeTinMeshWhenZoomedOut: true,
        tinMeshOutlineOnlyScreenPixels: 24f,
        tinMeshContourDetailScreenPixels: 600f,
        tinMeshMinimumEdgeScreenPixels: 1.5f);

    /// <summary>
    /// Explicit constructor with no validation; thresholds at or below zero act as "disabled" per
    /// the property docs, and nothing enforces outline-only being at most contour-detail.
    /// </summary>
    public CadRenderingOptions(
        CadRenderingPerformanceProfile performanceProfile,
        bool optimizeImportedPointBlocksWhenZoomedOut,
        bool showImportedPointExtentsOverlay,
        float minimumGeometryScreenPixels,
        float minimumTextScreenHeightPixels,
        float importedPointBlockMinimumScreenPixels,
        float importedPointLabelMinimumScreenPixels,
        bool optimizeTinMeshWhenZoomedOut,
        float tinMeshOutlineOnlyScreenPixels,
        float tinMeshContourDetailScreenPixels,
        float tinMeshMinimumEdgeScreenPixels)
    {
        // Every value goes through the init setters, so a with expression can still override any
        // of them after construction.
        PerformanceProfile = performanceProfile;
        OptimizeImportedPointBlocksWhenZoomedOut = optimizeImportedPointBlocksWhenZoomedOut;
        ShowImportedPointExtentsOverlay = showImportedPointExtentsOverlay;
        MinimumGeometryScreenPixels = minimumGeometryScreenPixels;
        MinimumTextScreenHeightPixels = minimumTextScreenHeightPixels;
        ImportedPointBlockMinimumScreenPixels = importedPointBlockMinimumScreenPixels;
        ImportedPointLabelMinimumScreenPixels = importedPointLabelMinimumScreenPixels;
        OptimizeTinMeshWhenZoomedOut = optimizeTinMeshWhenZoomedOut;
        TinMeshOutlineOnlyScreenPixels = tinMeshOutlineOnlyScreenPixels;
        TinMeshContourDetailScreenPixels = tinMeshContourDetailScreenPixels;
        TinMeshMinimumEdgeScreenPixels = tinMeshMinimumEdgeScreenPixels;
    }

    /// <summary>
    /// Desktop-compatible rendering: all visible geometry remains rendered.
    /// </summary>
    public static CadRenderingOptions Desktop => DesktopProfile;

    /// <summary>
    /// Tablet rendering profile optimized for Android builds.
    ///
    /// <para>Prefer this profile on tablet UI so large imported point clouds skip expensive individual symbol/label
    /// paint commands when they would otherwise smear into unusable dark blobs. Exact TIN and point data remain intact;
    /// this is viewport rendering only. The profile also replaces imported-point dark blobs with a light extent overlay.
    /// In addition, imported TIN triangle meshes collapse to lightweight outlines/extents before interactive zoom-outs
    /// can churn per-triangle paths. Tablets get tighter TIN contour thresholds because Android GPU/CPU budgets are
    /// lower, while desktop keeps full-fidelity contour rendering.</para>
    /// </summary>
    public static CadRenderingOptions AndroidTablet => AndroidTabletProfile;

    /// <summary>
    /// Returns the best default rendering profile for the current platform.
    /// </summary>
    public static CadRenderingOptions ForCurrentPlatform()
        => OperatingSystem.IsAndroid() ? AndroidTablet : Desktop;

    /// <summary>
    /// Identifies which profile the values came from; the thresholds stay independent, so a copy
    /// made with a with expression keeps this tag even if its numbers no longer match that profile.
    /// </summary>
    public CadRenderingPerformanceProfile PerformanceProfile { get; init; }

    /// <summary>
    /// When enabled, imported rectangular point-block outlines and point labels are skipped while the viewport is
    /// zoomed out and replaced by desktop-style imported point extents (white/CAD linework without dark blob fills).
    /// </summary>
    public bool OptimizeImportedPointBlocksWhenZoomedOut { get; init; }

    /// <summary>
    /// Draws a whole-project imported-point extent outline over the dimmed drawing while small point symbols/labels
    /// are collapsed at low zoom. This takes the place of the old black imported-point blob fills that were unusable
    /// on Android tablets.
    /// </summary>
    public bool ShowImportedPointExtentsOverlay { get; init; }

    /// <summary>
    /// Minimum projected geometry size, in screen pixels.
    /// </summary>
    public float MinimumGeometryScreenPixels { get; init; }

    /// <summary>
    /// Minimum projected text height, in screen pixels.
    /// </summary>
    public float MinimumTextScreenHeightPixels { get; init; }

    /// <summary>
    /// Minimum projected point-block dimension before its rectangle outline is rendered. Values less than or equal to
    /// zero disable the threshold.
    /// </summary>
    public float ImportedPointBlockMinimumScreenPixels { get; init; }

    /// <summary>
    /// Minimum screen gap between low-zoom imported point labels. Values less than or equal to zero disable the
    /// threshold and allow every non-overlapping label bitmap to paint.
    /// </summary>
    public float ImportedPointLabelMinimumScreenPixels { get; init; }

    /// <summary>
    /// Allows imported TIN meshes to replace per-triangle contour paths with aggregate outlines/extents while the
    /// viewport is zoomed out. A mesh returns to full triangle/contour detail once its projected extents exceed the
    /// approximate-mode thresholds below. Requires <see cref="ShowImportedPointExtentsOverlay"/> to draw the TIN
    /// extent outline; otherwise the mesh remains suppressed at low zoom.
    /// </summary>
    public bool OptimizeTinMeshWhenZoomedOut { get; init; }

    /// <summary>
    /// Once every imported TIN mesh projects at or below this many screen pixels in its larger viewport dimension,
    /// the renderer suppresses all triangle work and draws only each mesh’s existing screen-space boundary outline
    /// via cached <see cref="SkiaSharp.SKPath"/> stroke (no new polygons). Must be less than or equal to
    /// <see cref="TinMeshContourDetailScreenPixels"/> when both are positive so the gallery tier is always narrower
    /// than the detail band.
    /// </summary>
    public float TinMeshOutlineOnlyScreenPixels { get; init; }

    /// <summary>
    /// Full triangle paths, min/max contour bands, hatch levels, optional per-face outlines, and TIN-specific vertex
    /// markers resume once the projected mesh is at least this many pixels in its larger viewport dimension. Values
    /// below or equal to <see cref="TinMeshOutlineOnlyScreenPixels"/> disable the gallery tier (full detail whenever
    /// optimization is on and the mesh still fits outside the viewport).
    /// </summary>
    public float TinMeshContourDetailScreenPixels { get; init; }

    /// <summary>
    /// Maximum screen edge extent (in pixels) that may draw per-triangle stroke outlines in the reduced-detail tier
    /// between <see cref="TinMeshOutlineOnlyScreenPixels"/> and <see cref="TinMeshContourDetailScreenPixels"/>.
    /// Larger triangulations skip face outlines until the detail tier so hatching stays lightweight. Values less than
    /// or equal to zero disable that culling.
    /// </summary>
    public float TinMeshMinimumEdgeScreenPixels { get; init; }

    /// <summary>
    /// Order of out parameters mirrors the constructor, so positional deconstruction and
    /// construction stay interchangeable; add new settings to both in the same position.
    /// </summary>
    public void Deconstruct(
        out CadRenderingPerformanceProfile performanceProfile,
        out bool optimizeImportedPointBlocksWhenZoomedOut,
        out bool showImportedPointExtentsOverlay,
        out float minimumGeometryScreenPixels,
        out float minimumTextScreenHeightPixels,
        out float importedPointBlockMinimumScreenPixels,
        out float importedPointLabelMinimumScreenPixels,
        out bool optimizeTinMeshWhenZoomedOut,
        out float tinMeshOutlineOnlyScreenPixels,
        out float tinMeshContourDetailScreenPixels,
        out float tinMeshMinimumEdgeScreenPixels)
    {
        performanceProfile = PerformanceProfile;
        optimizeImportedPointBlocksWhenZoomedOut = OptimizeImportedPointBlocksWhenZoomedOut;
        showImportedPointExtentsOverlay = ShowImportedPointExtentsOverlay;
        minimumGeometryScreenPixels = MinimumGeometryScreenPixels;
        minimumTextScreenHeightPixels = MinimumTextScreenHeightPixels;
        importedPointBlockMinimumScreenPixels = ImportedPointBlockMinimumScreenPixels;
        importedPointLabelMinimumScreenPixels = ImportedPointLabelMinimumScreenPixels;
        optimizeTinMeshWhenZoomedOut = OptimizeTinMeshWhenZoomedOut;
        tinMeshOutlineOnlyScreenPixels = TinMeshOutlineOnlyScreenPixels;
        tinMeshContourDetailScreenPixels = TinMeshContourDetailScreenPixels;
        tinMeshMinimumEdgeScreenPixels = TinMeshMinimumEdgeScreenPixels;
    }
}
