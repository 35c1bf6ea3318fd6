using Localization;

namespace GalriNor.App.ViewModels;

// The values that the one-process workflow dialog writes into its step states
// (OneProcessWorkflowDialogViewModel), read back when a state is applied to a step's own dialog.

internal static class OneProcessPartitionMode
{
    public static string Simple => StringTable.SimpleFormatValue();
    public static string Complex => StringTable.ComplexFormatValue();
    public static string Offset => StringTable.OffsetPartitionPlanValue();
}

internal static class OneProcessSubdivisionMethod
{
    public static string Area => StringTable.SubdivisionByArea();
    public static string Portions => StringTable.SubdivisionByPortions();
}

internal static class OneProcessAreaUnits
{
    /// <summary>The second of the workflow's area units; the first, square metres, is the default.</summary>
    public static string Hectares => StringTable.AreaUnitOption2();
}

internal static class OneProcessLotInfoProcedure
{
    public static string Simple => StringTable.SimpleFormatValue();
    public static string Complex => StringTable.ComplexFormatValue();
}

/// <summary>The parcel classes in the order the lot information dialog offers them.</summary>
internal static class OneProcessLotInfoParcelClass
{
    public static string OriginalLot => StringTable.jG();
    public static string SubdivisionLot => StringTable.jF();
    public static string PublicRoad => StringTable.jq();
    public static string WorksLot => StringTable.jH();
    public static string LibraryLot => StringTable.jI();
    public static string Superlot => StringTable.jJ();
}
