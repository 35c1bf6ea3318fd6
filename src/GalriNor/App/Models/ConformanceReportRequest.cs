namespace GalriNor.App.Models;

/// <summary>Layers and tolerances for a Conformance Report run.</summary>
public sealed record ConformanceReportRequest(
    string SetoutLayer,
    string StakeLayer,
    string SearchRadius,
    string Tolerance);
