/*
 * Positional record pairing the dialog action with the chosen setting-points method.
 */
namespace GalriNor.App.Models.Survey;

public sealed record GenerateSettingPointsDialogResult(
    GenerateSettingPointsDialogAction Action,
    GenerateSettingPointsMethod Method);
