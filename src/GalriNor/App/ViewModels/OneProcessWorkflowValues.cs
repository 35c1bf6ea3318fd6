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

/// <summary>
/// The action names the workflow dialog's step buttons pass to RunWorkflowActionCommand, each the
/// first pattern of its branch in RunPathAsync.
/// </summary>
public static class OneProcessWorkflowActions
{
    public static string SurveyInfo => StringTable.FmA();
    public static string TitleOcr => StringTable.cmO();
    public static string ResetTitleOcr => StringTable.FMM();
    public static string PasteTitleOcrImages => StringTable.FMp();
    public static string PickTitleOcrImages => StringTable.FMQ();
    public static string RemoveSelectedPage => StringTable.FMq();
    public static string MovePageUp => StringTable.FMR();
    public static string MovePageDown => StringTable.FMr();
    public static string ClearPages => StringTable.FMS();
    public static string OpenRawOcr => StringTable.FMs();
    public static string OpenParserDebug => StringTable.FMt();
    public static string OpenOcrDebug => StringTable.FMu();
    public static string SaveTitleOcrReviewedValues => StringTable.FMo();
    public static string DrawTitleParcel => StringTable.FMO();
    public static string WriteTitleTd => StringTable.FMn();
    public static string ImportFile => StringTable.Fmf();
    public static string LocationProjection => StringTable.Fmh();
    public static string TiePointDatabase => StringTable.Fmg();
    public static string MoreSettings => StringTable.FmH();
    public static string Partition => StringTable.FmJ();
    public static string ParcelDatabase => StringTable.Fmk();
    public static string LotInfoFromMotherLot => StringTable.FMy();
    public static string LotInfo => StringTable.FMz();
    public static string LabelParcelNo => StringTable.Fmn();
    public static string LabelArea => StringTable.Fmm();
    public static string BoundaryTd => StringTable.FMm();
    public static string CreateBoundaryTd => StringTable.FmM();
    public static string AdjustParcel => StringTable.Fmp();
    public static string AdjoiningParcel => StringTable.EMO();
    public static string LoadAdjoiningFromTitleTd => StringTable.FMw();
    public static string AdjoiningUp => StringTable.FMX();
    public static string AdjoiningDown => StringTable.FMx();
    public static string ClearAdjoining => StringTable.FMY();
    public static string TraverseEditor => StringTable.FmL();
    public static string SurveyReturns => StringTable.Fmq();
}
