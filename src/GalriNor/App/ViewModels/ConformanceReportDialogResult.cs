namespace GalriNor.App.ViewModels;

/// <summary>
/// Represents the conformance report dialog result data.
/// </summary>
public sealed record ConformanceReportDialogResult(ConformanceReportLayerPickTarget PickTarget);
