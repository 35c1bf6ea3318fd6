namespace GalriNor.App.ViewModels;

/// <summary>
/// Texts and formats of the resultant lot suggestion dialog and its projected report. Formats and
/// separators hold what the dialog formats with; each text holds its own name, since the text
/// itself is not in the source. The block filter entry only has to differ from every block number.
/// </summary>
internal static class ResultantLotSuggestionDialogStrings
{
    public const string AreaFormat = "0.####";
    public const string EmptyMetricValue = "-";
    public const string ReportDivider = "----------------------------------------";
    public const string ReportValueFormat = "0.000";
    public const string SuggestionSeparator = " / ";
    public const string AllBlocksFilter = nameof(AllBlocksFilter);
    public const string NextActionDescription = nameof(NextActionDescription);
    public const string NoSuggestionsAvailable = nameof(NoSuggestionsAvailable);
    public const string NoSuggestionsAvailableReport = nameof(NoSuggestionsAvailableReport);
    public const string ReportAreaSectionHeader = nameof(ReportAreaSectionHeader);
    public const string ReportAreaToSubtractLabel = nameof(ReportAreaToSubtractLabel);
    public const string ReportAreaUnit = nameof(ReportAreaUnit);
    public const string ReportAreaUnitSuffix = nameof(ReportAreaUnitSuffix);
    public const string ReportBalancedLine = nameof(ReportBalancedLine);
    public const string ReportBlockLinePrefix = nameof(ReportBlockLinePrefix);
    public const string ReportCurrentAreaLabel = nameof(ReportCurrentAreaLabel);
    public const string ReportImbalanceAfterPrefix = nameof(ReportImbalanceAfterPrefix);
    public const string ReportImbalanceBeforePrefix = nameof(ReportImbalanceBeforePrefix);
    public const string ReportImbalanceSectionHeader = nameof(ReportImbalanceSectionHeader);
    public const string ReportLineNumberLinePrefix = nameof(ReportLineNumberLinePrefix);
    public const string ReportNextActionLine = nameof(ReportNextActionLine);
    public const string ReportProposedAreaLabel = nameof(ReportProposedAreaLabel);
    public const string ReportResultantLotLinePrefix = nameof(ReportResultantLotLinePrefix);
    public const string ReportStillImbalancedLine = nameof(ReportStillImbalancedLine);
    public const string ReportTitle = nameof(ReportTitle);
    public const string SuggestionIndexPrefix = nameof(SuggestionIndexPrefix);
}
