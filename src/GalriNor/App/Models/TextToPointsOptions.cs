/*
 * Holds text-to-points settings as an immutable positional record, so two option sets compare
 * equal field by field.
 */
namespace GalriNor.App.Models;

public sealed record TextToPointsOptions(
    bool SelectSourceLayerFromText,
    bool IncludeSingleLineText,
    bool IncludeMultilineText,
    bool NumericTextOnly,
    bool TrimTextBeforeParsing,
    string OutputLayerName,
    string OutputColorName,
    string PointStyleName,
    double PointSize,
    bool CreateElevationLabels,
    string LabelLayerName);
