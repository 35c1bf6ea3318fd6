/*
 * Holds the plot scale and display percentage choices for a section guide dialog as strings that
 * match fixed option lists. The constructor formats both lists with invariant culture and snaps
 * each incoming value to the nearest listed option. TryBuildResult parses the chosen strings back
 * into numbers, falling back to defaults when the text is unusable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Collections;

namespace GalriNor.App.ViewModels;

public sealed class SectionGuideInputDialogViewModel : ViewModelBase
{
    private const double DefaultPlotScale = 1000d;
    private const double DefaultDisplayPercentage = 70d;

    /// <summary>
    /// The list is not sorted. Its order decides ties in SelectClosest, where the earlier entry
    /// wins.
    /// </summary>
    public static readonly double[] PlotScaleOptions =
    {
        1000d, 800d, 600d, 500d, 400d, 300d, 200d, 100d, 2000d, 3000d, 4000d, 5000d, 6000d, 8000d, 10000d
    };

    public static readonly double[] DisplayPercentageOptions =
    {
        100d, 90d, 80d, 70d, 60d, 50d, 40d, 30d, 20d, 10d
    };

    private string _selectedPlotScale;
    private string _selectedDisplayPercentage;

    public SectionGuideInputDialogViewModel(double plotScale, double displayPercentage)
    {
        // Invariant formatting makes these strings match the exact-match check in SelectClosest;
        // 500d formats as "500".
        PlotScales = new ListReadOnlyWrapper<string>(new List<string>(Array.ConvertAll(PlotScaleOptions, static candidate => candidate.ToString(CultureInfo.InvariantCulture))));
        DisplayPercentages = new ListReadOnlyWrapper<string>(new List<string>(Array.ConvertAll(DisplayPercentageOptions, static candidate => candidate.ToString(CultureInfo.InvariantCulture))));

        _selectedPlotScale = SelectClosest(plotScale, PlotScaleOptions, PlotScales);
        _selectedDisplayPercentage = SelectClosest(displayPercentage, DisplayPercentageOptions, DisplayPercentages);
    }

    public IReadOnlyList<string> PlotScales { get; }

    public IReadOnlyList<string> DisplayPercentages { get; }

    public string SelectedPlotScale
    {
        get => _selectedPlotScale;
        set => SetProperty(ref _selectedPlotScale, value, nameof(SelectedPlotScale));
    }

    public string SelectedDisplayPercentage
    {
        get => _selectedDisplayPercentage;
        set => SetProperty(ref _selectedDisplayPercentage, value, nameof(SelectedDisplayPercentage));
    }

    /// <summary>
    /// This always returns true. Bad or out-of-range text is replaced by a default value and is
    /// never reported as a failure.
    /// </summary>
    public bool TryBuildResult(out SectionGuideInputDialogResult result)
    {
        result = default;
        var plotScale = ParsePlotScale(SelectedPlotScale, DefaultPlotScale);
        var displayPercentage = ParseDisplayPercentage(SelectedDisplayPercentage, DefaultDisplayPercentage);
        result = new SectionGuideInputDialogResult(plotScale, displayPercentage);
        return true;
    }

    /// <summary>
    /// The candidate list must be non-empty because the scan starts from the first entry.
    /// </summary>
    private static string SelectClosest(double value, IReadOnlyList<double> candidates, IReadOnlyList<string> formattedCandidates)
    {
        var exactMatch = value.ToString(CultureInfo.InvariantCulture);
        if (formattedCandidates.Contains(exactMatch, StringComparer.Ordinal))
        {
            return exactMatch;
        }

        var closest = candidates[0];
        var closestDelta = Math.Abs(value - closest);
        // Only a strictly smaller distance replaces the current best, so on a tie the candidate
        // listed first wins. For example, 700 scans 1000 (distance 300), then 800 (distance 100),
        // and 600 ties at 100, so the result is "800". A percentage of 75 ties 80 and 70 and
        // returns "80".
        for (var index = 1; index < candidates.Count; index++)
        {
            var delta = Math.Abs(value - candidates[index]);
            if (delta < closestDelta)
            {
                closest = candidates[index];
                closestDelta = delta;
            }
        }

        return closest.ToString(CultureInfo.InvariantCulture);
    }

    private static double ParsePlotScale(string? text, double fallback)
    {
        // Zero or negative scales fall back to the default of 1000.
        return TryParseDouble(text, out var value) && value > 0.0 ? value : fallback;
    }

    private static double ParseDisplayPercentage(string? text, double fallback)
    {
        // The accepted range is 10 to 100 inclusive; anything else falls back to 70.
        return TryParseDouble(text, out var value) && value >= 10.0 && value <= 100.0 ? value : fallback;
    }

    private static bool TryParseDouble(string? text, out double value)
    {
        // Invariant culture is tried first, then the current culture. Under a culture whose
        // decimal separator is a comma, "1,5" fails the invariant parse and is then read as 1.5.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}

public readonly record struct SectionGuideInputDialogResult(
    double PlotScale,
    double DisplayPercentage);
