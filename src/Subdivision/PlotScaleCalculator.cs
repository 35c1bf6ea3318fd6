using System.Globalization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using Localization;

namespace Subdivision;

/// <summary>
/// Reads and writes a drawing's plotting settings (plot scale and sheet centre) in its sidecar
/// data, and derives a plot scale from picked extents. The settings live in the value set named
/// StringTable.pl(), under the same keys the plot-scale pick of the preferences writes: cp() for
/// the scale, CKP()/CKo() for the centre and BNP() for the method.
/// </summary>
public sealed class PlotScaleCalculator
{
    /// <summary>Source text of a value that was not found in the drawing.</summary>
    private const string DefaultSource = "default";

    /// <summary>Plot scale used while a drawing has none saved.</summary>
    private const double DefaultPlotScale = 1000d;

    /// <summary>
    /// Length of the sheet's drawing area in millimetres; a scale fits when the picked span,
    /// plotted at it, is no longer than this.
    /// </summary>
    private const double SheetDrawingLengthMillimetres = 400d;

    /// <summary>Survey drawing scale that the line type scale is derived with when none is stored.</summary>
    private const double DefaultSurveyDrawingScale = 40d;

    private static readonly double[] StandardPlotScales = [100d, 200d, 250d, 500d, 1000d, 2000d, 2500d, 5000d, 10000d];

    /// <summary>The standard plot scales offered in the dialogs, smallest first.</summary>
    public static IReadOnlyList<string> DefaultPlotScaleOptions { get; } =
        StandardPlotScales.Select(scale => scale.ToString(CultureInfo.InvariantCulture)).ToList();

    public SurveyPlottingSettings ReadPlottingSettings(CadNodSidecarData? sidecar)
    {
        var values = sidecar is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : SidecarStore.CollectStringValues(sidecar, StringTable.pl());

        var hasScale = TryReadPositive(values, StringTable.cp(), out var plotScale);
        if (!hasScale)
        {
            plotScale = DefaultPlotScale;
        }

        var hasCenter = TryReadNumber(values, StringTable.CKP(), out var centerX) &
                        TryReadNumber(values, StringTable.CKo(), out var centerY);
        var center = hasCenter ? new ScPoint(centerX, centerY, 0d) : new ScPoint(0d, 0d, 0d);
        var textFactor = TryReadPositive(values, StringTable.Chl(), out var storedTextFactor)
            ? storedTextFactor
            : plotScale / 1000d;
        var source = StringTable.pl();

        return new SurveyPlottingSettings(
            hasCenter,
            center,
            plotScale,
            textFactor,
            hasCenter ? FormatCenter(centerX, centerY) : string.Empty,
            plotScale / 1000d,
            hasCenter ? source : DefaultSource,
            hasScale ? source : DefaultSource);
    }

    /// <summary>
    /// Stores the plot scale text and the sheet centre in the plotting value set, keeping the other
    /// values of the set, and notes the command, the source and the layer they came from.
    /// </summary>
    public void WritePlottingMetadata(
        CadNodSidecarData sidecar,
        string commandName,
        string plotScale,
        ScPoint center,
        string source,
        string layerName)
    {
        var values = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
        values[StringTable.cp()] = plotScale;
        values[StringTable.CKP()] = center.PreciseX.ToString(CultureInfo.InvariantCulture);
        values[StringTable.CKo()] = center.PreciseY.ToString(CultureInfo.InvariantCulture);
        values[StringTable.BNP()] = source;
        values[nameof(commandName)] = commandName;
        values[nameof(layerName)] = layerName;
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        SidecarStore.StoreValueSet(sidecar, StringTable.pl(), values, true);
    }

    /// <summary>
    /// Plot scale and sheet centre from picked points: the scale fits the larger side of their
    /// bounding box, the centre is the box's midpoint written with the given decimals.
    /// </summary>
    public SurveyPlottingPickResult ComputePlotPick(IReadOnlyList<ScPoint> points, string label, string layerName, int precision)
    {
        if (points.Count == 0)
        {
            return new SurveyPlottingPickResult(false, StringTable.CVy());
        }

        var minX = points.Min(p => p.PreciseX);
        var minY = points.Min(p => p.PreciseY);
        var maxX = points.Max(p => p.PreciseX);
        var maxY = points.Max(p => p.PreciseY);
        var maxSpan = Math.Max(maxX - minX, maxY - minY);
        var plotScale = ResolvePlotScaleName(maxSpan, label);
        if (plotScale.Equals(StringTable.CHX(), StringComparison.OrdinalIgnoreCase))
        {
            return new SurveyPlottingPickResult(
                false,
                $"{StringTable.rl()}{label}{StringTable.CVZ()}{maxSpan.ToString()}{StringTable.EGU()}");
        }

        var format = "F" + Math.Max(0, precision).ToString(CultureInfo.InvariantCulture);
        var xText = (minX + (maxX - minX) / 2d).ToString(format, CultureInfo.InvariantCulture);
        var yText = (minY + (maxY - minY) / 2d).ToString(format, CultureInfo.InvariantCulture);
        return new SurveyPlottingPickResult(
            true,
            $"{StringTable.EGu()}{plotScale}{StringTable.CBL()}{label}{StringTable.Cva()}{xText}{StringTable.iR()}{yText}{StringTable.aRH()}",
            plotScale,
            xText,
            yText);
    }

    /// <summary>The saved sheet centre, or the origin when none is saved.</summary>
    public static ScPoint GetEffectiveCenter(SurveyPlottingSettings settings)
        => settings.HasCenter ? settings.Center : new ScPoint(0d, 0d, 0d);

    /// <summary>True when the drawing has a saved plot scale that is a positive finite number.</summary>
    public static bool HasValidPlotScale(SurveyPlottingSettings settings)
        => double.IsFinite(settings.PlotScale) && settings.PlotScale > 0d &&
           !settings.PlotScaleSource.Equals(DefaultSource, StringComparison.OrdinalIgnoreCase);

    public static SeltaNoLineTypeScaleSettings ReadLineTypeScale(CadNodSidecarData? sidecar, double? fallbackPlottingScale)
        => ReadLineTypeScaleSettings(sidecar, fallbackPlottingScale);

    /// <summary>
    /// Plotting scale from the plotting settings (or the fallback, or 1000), and the line type scale
    /// saved with the line type scale settings, else the plotting scale over the survey drawing
    /// scale.
    /// </summary>
    public static SeltaNoLineTypeScaleSettings ReadLineTypeScaleSettings(CadNodSidecarData? sidecar, double? fallbackPlottingScale)
    {
        var settings = new PlotScaleCalculator().ReadPlottingSettings(sidecar);
        var plottingScale = HasValidPlotScale(settings)
            ? settings.PlotScale
            : fallbackPlottingScale is > 0d ? fallbackPlottingScale.Value : DefaultPlotScale;

        var saved = sidecar is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : SidecarStore.CollectStringValues(sidecar, CadLineTypeScaleSidecarManager.SaveSettingsDictionaryName);
        if (!TryReadPositive(saved, CadNodSidecarKeys.LineTypeScale, out var lineTypeScale))
        {
            var drawingScale = TryReadPositive(saved, SeltaNoLineTypeScaleService.KeySurveyDrawingScale, out var storedDrawingScale)
                ? storedDrawingScale
                : DefaultSurveyDrawingScale;
            lineTypeScale = plottingScale / drawingScale;
        }

        return new SeltaNoLineTypeScaleSettings(plottingScale, lineTypeScale);
    }

    /// <summary>
    /// The smallest standard plot scale at which the span, plotted, fits the sheet's drawing
    /// length; StringTable.CHX() when even the largest scale is too small.
    /// </summary>
    public static string ResolvePlotScaleName(double span, string? method)
    {
        if (!double.IsFinite(span) || span < 0d)
        {
            return StringTable.CHX();
        }

        foreach (var scale in StandardPlotScales)
        {
            if (span * 1000d / scale <= SheetDrawingLengthMillimetres)
            {
                return scale.ToString(CultureInfo.InvariantCulture);
            }
        }

        return StringTable.CHX();
    }

    private static string FormatCenter(double x, double y)
        => x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture);

    private static bool TryReadNumber(IReadOnlyDictionary<string, string> values, string key, out double value)
    {
        value = 0d;
        return values.TryGetValue(key, out var text) &&
               double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) &&
               double.IsFinite(value);
    }

    private static bool TryReadPositive(IReadOnlyDictionary<string, string> values, string key, out double value)
        => TryReadNumber(values, key, out value) && value > 0d;
}
