/*
 * Pairs the chosen dialog action with the entered subdivision figures, all kept as unparsed
 * strings.
 */
namespace GalriNor.App.ViewModels;

public sealed record SubdivisionComplianceDialogResult(
    SubdivisionComplianceDialogAction Action,
    string GrossArea,
    string HousingType,
    bool IsByAverageLotSize,
    string NumberOfLots,
    string AverageLotSize,
    string DwellingUnits);
