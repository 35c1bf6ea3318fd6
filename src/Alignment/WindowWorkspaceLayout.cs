/*
 * Computes window size constraints from the available work area, the window insets and an optional
 * measured content size. CalculateLayout produces flexible preferred, minimum and maximum sizes.
 * CalculateFittedLayout and CalculateScaledLayout call it, keep its safe margin, and return
 * constraints whose preferred, minimum and maximum values are equal, fixing the window at one
 * size. MeasureDesiredSize supplies the content size those methods take, and ConstraintFactory
 * forwards the insets from a WindowInsets value.
 */
using System.Text;
using Avalonia;
using Avalonia.Layout;

namespace Alignment;

public readonly record struct SizeConstraints(
  double Width,
  double Height,
  double MinWidth,
  double MinHeight,
  double MaxWidth,
  double MaxHeight,
  Thickness SafeMargin)
{
  /// <summary>
  /// Formats as "SizeConstraints { Width = 800, Height = 600, ... }", using each number's default
  /// ToString for the current culture.
  /// </summary>
  public override string ToString()
  {
    var builder = new System.Text.StringBuilder();
    builder.Append(nameof(SizeConstraints));
    builder.Append(" { ");

    // PrintMembers always returns true, so the space before the closing brace is always written.
    if (PrintMembers(builder))
    {
      builder.Append(' ');
    }

    builder.Append('}');
    return builder.ToString();
  }

  private bool PrintMembers(StringBuilder builder)
  {
    builder.Append(nameof(Width));
    builder.Append(" = ");
    builder.Append(Width.ToString());

    builder.Append(", ");
    builder.Append(nameof(Height));
    builder.Append(" = ");
    builder.Append(Height.ToString());

    builder.Append(", ");
    builder.Append(nameof(MinWidth));
    builder.Append(" = ");
    builder.Append(MinWidth.ToString());

    builder.Append(", ");
    builder.Append(nameof(MinHeight));
    builder.Append(" = ");
    builder.Append(MinHeight.ToString());

    builder.Append(", ");
    builder.Append(nameof(MaxWidth));
    builder.Append(" = ");
    builder.Append(MaxWidth.ToString());

    builder.Append(", ");
    builder.Append(nameof(MaxHeight));
    builder.Append(" = ");
    builder.Append(MaxHeight.ToString());

    builder.Append(", ");
    builder.Append(nameof(SafeMargin));
    builder.Append(" = ");
    builder.Append(SafeMargin.ToString());
    return true;
  }
}

public static class SizeCalculator
{
  private const double StandardMinWidth = 320;
  private const double StandardMinHeight = 360;
  private const double CompactMinWidth = 420;
  private const double CompactMinHeight = 420;
  private const double StandardMaxWidth = 920;
  private const double StandardMaxHeight = 780;

  public const double halfScale = 0.50;

  public static SizeConstraints CalculateLayout(
    Size availableSize,
    bool isDesktop,
    Thickness windowInsets = default,
    Size? contentSize = null,
    double visualInsetHeight = 0)
  {
    // Each inset side is raised to at least 12 on desktop or 8 otherwise. Usable size never drops
    // below 1, which keeps later divisions finite.
    var baseMargin = isDesktop ? 12.0 : 8.0;
    var safeMargin = new Thickness(
      Math.Max(baseMargin, windowInsets.Left),
      Math.Max(baseMargin, windowInsets.Top),
      Math.Max(baseMargin, windowInsets.Right),
      Math.Max(baseMargin, windowInsets.Bottom));
    var usableWidth = Math.Max(1, availableSize.Width - safeMargin.Left - safeMargin.Right);
    var usableHeight = Math.Max(1, availableSize.Height - safeMargin.Top - safeMargin.Bottom);
    // A display whose smaller side is under 700 counts as small. It gets larger preferred ratios
    // and the 320x360 minimum instead of 420x420, and on desktop it has no fixed maximum beyond
    // the usable area. Example: desktop 1920x1080 with no insets gives usable 1896x1056, which is
    // not small, so preferred size is clamp(1554.7, 420, 920)=920 by clamp(844.8, 420, 780)=780.
    var smallDisplay = Math.Min(availableSize.Width, availableSize.Height) < 700;
    var preferredWidthRatio = isDesktop ? (smallDisplay ? 0.92 : 0.82) : 0.70;
    var preferredHeightRatio = isDesktop ? (smallDisplay ? 0.86 : 0.80) : 0.68;
    var minWidth = Math.Min(usableWidth, smallDisplay ? StandardMinWidth : CompactMinWidth);
    var minHeight = Math.Min(usableHeight, smallDisplay ? StandardMinHeight : CompactMinHeight);
    var maxWidth = isDesktop
      ? Math.Min(usableWidth, smallDisplay ? usableWidth : StandardMaxWidth)
      : Math.Min(usableWidth, StandardMaxWidth);
    var maxHeight = isDesktop
      ? Math.Min(usableHeight, smallDisplay ? usableHeight : StandardMaxHeight)
      : Math.Min(usableHeight, StandardMaxHeight);
    var preferredWidth = Math.Clamp(usableWidth * preferredWidthRatio, minWidth, maxWidth);
    var preferredHeight = Math.Clamp(usableHeight * preferredHeightRatio, minHeight, maxHeight);

    // Measured content replaces the ratio-based preferred size with one that keeps the content's
    // aspect ratio; the vertical inset is kept outside the scaled content.
    if (contentSize is { } content && HasUsableDimension(content.Width) && HasUsableDimension(content.Height))
    {
      var safeInsetVertical = Math.Max(0, visualInsetHeight);

      // One proportional scale drives both dimensions.
      var preferredScale = Math.Min(
        preferredWidth / content.Width,
        Math.Max(1, preferredHeight - safeInsetVertical) / content.Height);
      var minimumFootprintScale = Math.Max(
        minWidth / content.Width,
        Math.Max(1, minHeight - safeInsetVertical) / content.Height);
      var maximumFootprintScale = Math.Min(
        maxWidth / content.Width,
        Math.Max(1, maxHeight - safeInsetVertical) / content.Height);

      // Keep the stable constraints satisfiable on very small work areas, then
      // preserve the intended display-relative footprint whenever possible.
      var preferredFootprintScale = Math.Min(minimumFootprintScale, maximumFootprintScale);
      var footprintScale = Math.Clamp(
        preferredScale,
        preferredFootprintScale,
        maximumFootprintScale);

      preferredWidth = Math.Clamp(content.Width * footprintScale, 1, maxWidth);
      preferredHeight = Math.Clamp(
        (content.Height * footprintScale) + safeInsetVertical,
        1,
        maxHeight);
      // Minimums are lowered to the preferred size when scaling left the preferred size below
      // them, so minimum never exceeds preferred.
      minWidth = Math.Min(minWidth, preferredWidth);
      minHeight = Math.Min(minHeight, preferredHeight);
    }

    return new(
      preferredWidth,
      preferredHeight,
      minWidth,
      minHeight,
      maxWidth,
      maxHeight,
      safeMargin);
  }

  public static SizeConstraints CalculateFittedLayout(
    Size availableSize,
    bool isDesktop,
    Thickness windowInsets,
    Size contentSize,
    double visualInsetHeight = 0,
    bool desktopAllowsChromeExtension = false)
  {
    // Only the safe margin is taken from this result, plus the pinned copy returned when the
    // content size is unusable.
    var workspace = CalculateLayout(
      availableSize,
      isDesktop,
      windowInsets,
      contentSize,
      visualInsetHeight);

      if (!HasUsableDimension(contentSize.Width) || !HasUsableDimension(contentSize.Height))
      {
        return Clone(workspace);
      }

      var usableWidth = Math.Max(
        1,
        availableSize.Width - workspace.SafeMargin.Left - workspace.SafeMargin.Right);
      var usableHeight = Math.Max(
        1,
        availableSize.Height - workspace.SafeMargin.Top - workspace.SafeMargin.Bottom);
      var safeInsetVertical = Math.Max(0, visualInsetHeight);

      // Content is never enlarged because the scale is capped at 1; width fills the usable area
      // when chrome extension is allowed. Example: usable 1896x1056, content 2400x1200 and inset
      // 40 give width 1896, scale 0.79 and height 948+40=988.
      var width = desktopAllowsChromeExtension
        ? usableWidth
        : Math.Min(contentSize.Width, usableWidth);
      var scale = Math.Min(1, width / contentSize.Width);
      var height = Math.Min(
        Math.Min(contentSize.Height * scale, Math.Max(1, usableHeight - safeInsetVertical)) + safeInsetVertical,
        usableHeight);

      return new(
        width,
        height,
        width,
        height,
        width,
        height,
        workspace.SafeMargin);
  }

  /// <summary>
  /// Calculates a split-view workspace while returning the same transform scale
  /// used for the split content.
  /// </summary>
  public static (SizeConstraints Metrics, double ContentScale) CalculateScaledLayout(
    Size availableSize,
    bool isDesktop,
    Thickness windowInsets,
    Size contentSize,
    double visualInsetHeight = 0,
    bool desktopAllowsChromeExtension = false,
    double minimumFootprintScale = halfScale)
  {
    var workspace = CalculateLayout(
      availableSize,
      isDesktop,
      windowInsets,
      contentSize,
      visualInsetHeight);

    if (!HasUsableDimension(contentSize.Width) || !HasUsableDimension(contentSize.Height))
    {
      return (Clone(workspace), 1);
    }

    var usableWidth = Math.Max(
      1,
      availableSize.Width - workspace.SafeMargin.Left - workspace.SafeMargin.Right);
    var usableHeight = Math.Max(
      1,
      availableSize.Height - workspace.SafeMargin.Top - workspace.SafeMargin.Bottom);
    var safeInsetVertical = Math.Max(0, visualInsetHeight);
    var contentBudgetHeight = Math.Max(1, usableHeight - safeInsetVertical);
    var preferredScale = Math.Min(
      1,
      Math.Min(usableWidth / contentSize.Width, contentBudgetHeight / contentSize.Height));
    // The scale never falls below the floor, which is itself capped at 1. When the content needs a
    // smaller scale, width and height are capped by the usable area while the returned scale stays
    // at the floor. Example: usable 1000x800, content 4000x2000, no inset: the fit scale 0.25 is
    // raised to 0.5, width is min(2000, 1000)=1000 and height is min(1000, 800)=800.
    var scale = Math.Max(preferredScale, Math.Min(1, minimumFootprintScale));
      // Sizes are rounded up so the box covers fractional scaled content, except where the usable
      // area caps them.
      var width = desktopAllowsChromeExtension
        ? usableWidth
        : Math.Min(Math.Ceiling(contentSize.Width * scale), usableWidth);
      var height = Math.Min(
        Math.Ceiling((contentSize.Height * scale) + safeInsetVertical),
        usableHeight);

    return (
      new SizeConstraints(
        width,
        height,
        width,
        height,
        width,
        height,
        workspace.SafeMargin),
      scale);
  }

  /// <summary>
  /// Copies Width and Height into the minimum and maximum slots as well, so the result fixes the
  /// window at that size and drops the original ranges.
  /// </summary>
  public static SizeConstraints Clone(SizeConstraints metrics)
  {
    return new SizeConstraints(
      metrics.Width,
      metrics.Height,
      metrics.Width,
      metrics.Height,
      metrics.Width,
      metrics.Height,
      metrics.SafeMargin);
  }

  /// <summary>
  /// Measures with unbounded height, and with unbounded width when the given width is unusable. It
  /// then invalidates the measure so the next layout pass measures again under real constraints. A
  /// zero, NaN or infinite desired size yields null.
  /// </summary>
  public static Size? MeasureDesiredSize(Layoutable content, double availableWidth)
  {
    var constrainedWidth = HasUsableDimension(availableWidth) ? availableWidth : double.PositiveInfinity;
    content.Measure(new Size(constrainedWidth, double.PositiveInfinity));
    var desired = content.DesiredSize;
    content.InvalidateMeasure();

    return HasUsableDimension(desired.Width) && HasUsableDimension(desired.Height)
      ? desired
      : null;
  }

  /// <summary>
  /// Accepts only finite values above zero, so 0 counts as unusable.
  /// </summary>
  private static bool HasUsableDimension(double dimension)
  {
    return !double.IsNaN(dimension) && !double.IsInfinity(dimension) && dimension > 0;
  }
}

public static class ConstraintFactory
{
  /// <summary>
  /// Forwards to CalculateLayout with the combined insets of the given WindowInsets.
  /// </summary>
  public static SizeConstraints CreateConstraints(
    Size availableSize,
    bool isDesktop,
    WindowInsets chrome,
    Size? contentSize = null,
    double visualInsetHeight = 0)
  {
    return SizeCalculator.CalculateLayout(
      availableSize,
      isDesktop,
      chrome.CombinedInsets,
      contentSize,
      visualInsetHeight);
  }
}
