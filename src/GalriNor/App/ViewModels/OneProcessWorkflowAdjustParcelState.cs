/*
 * Immutable record holding parcel area-adjustment inputs and check results, all as strings.
 */
namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowAdjustParcelState(
    string ParcelLayer,
    string TargetArea,
    string Tolerance,
    string ComputedArea,
    string AreaDifference,
    string CheckResult);
