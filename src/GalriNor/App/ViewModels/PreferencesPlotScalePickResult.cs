namespace GalriNor.App.ViewModels;

/// <summary>
/// Outcome of picking the plot scale from the map. Success or failure is
/// carried on the <see cref="Success"/> flag, not an exception.
/// </summary>
public sealed record PreferencesPlotScalePickResult(
    bool Success,
    string Message,
    string? PlotScale = null,
    string? CenterX = null,
    string? CenterY = null);
