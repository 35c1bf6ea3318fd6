/*
 * Immutable record that bundles the dialog's chosen action, source tab, conversion type and option
 * flags; GeSurveyFilePath is its only nullable field.
 */
namespace GalriNor.App.Models.Survey;

public sealed record MigrateToSeltaNoDialogResult(
    MigrateToSeltaNoDialogAction Action,
    MigrateToSeltaNoSourceTab SourceTab,
    NMaxConversionType ConversionType,
    bool ConvertExistingTraverse,
    bool HasBackSightPoint,
    bool FromGedFile,
    string? GeSurveyFilePath);
