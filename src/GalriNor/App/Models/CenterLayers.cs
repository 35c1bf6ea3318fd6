using Localization;

namespace GalriNor.App.Models;

/// <summary>
/// The lot types that the center parcel label dialog offers. Each value is the preference key
/// that the dialog puts in CenterParcelLabelOptions.BoundaryLayers, so a lookup by these values
/// finds the selected types.
/// </summary>
public static class CenterLayers
{
    public static string MotherLot => StringTable.CenterParcelLabelMotherPreferenceKey();
    public static string ResultantLot => StringTable.CenterParcelLabelResultantPreferenceKey();
    public static string ConsolidationBoundary => StringTable.CenterParcelLabelBoundaryPreferenceKey();
    public static string BlockLot => StringTable.CenterParcelLabelBlockPreferenceKey();
    public static string RoadLot => StringTable.CenterParcelLabelRoadPreferenceKey();
    public static string Alley => StringTable.CenterParcelLabelAlleyPreferenceKey();
}
