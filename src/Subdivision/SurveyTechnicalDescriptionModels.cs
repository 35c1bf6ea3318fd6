/*
 * Record shapes for progress updates and per-measurement outcomes of survey processing.
 */
namespace Subdivision;

public sealed record ProgressReport(int Percent, string Message);

public sealed record MeasurementResult(double Number, string Name, bool Success, string Message);
