/*
 * Routes a free-text workflow command to the matching dialog action. RunPathAsync trims the
 * command and lowercases a copy, then saves the workflow. It tests the copy against string-table
 * keys in a fixed top-to-bottom order and dispatches the first branch that matches; a command that
 * matches nothing only gets a status message. RunGuardedActionAsync wraps optional handler
 * delegates: it reports a missing handler, or shows a status before the handler runs, saves the
 * workflow after it completes and shows a final status.
 */
using System;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    private async Task RunPathAsync(string path)
    {
        // The trimmed text, with its case kept, is what every handler and status message receives
        // as its prefix.
        var command = path.Trim();
        // Invariant lowering makes matching independent of the user's culture; only this lowered
        // copy is tested against the keys.
        var lower = command.ToLowerInvariant();
        // Saving before dispatch means every branch, including the unmatched fallback, starts from
        // persisted state.
        SaveWorkflow();

        // Branch order is significant: this exact-equality test runs before the substring tests,
        // and a command containing several keys goes to the earliest branch whose test passes.
        if (lower == StringTable.FMM())
        {
            await ResetTitleOcrAsync(command);
        }
        else if (lower.Contains(StringTable.FMm(), StringComparison.OrdinalIgnoreCase))
        {
            // This key and the next one lead to the same ShowDialog boundary action.
            await RunBoundaryTdActionAsync(command, OneProcessWorkflowBoundaryTdAction.ShowDialog);
        }
        else if (lower.Contains(StringTable.FMN(), StringComparison.OrdinalIgnoreCase))
        {
            await RunBoundaryTdActionAsync(command, OneProcessWorkflowBoundaryTdAction.ShowDialog);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FMn() }))
        {
            await SaveAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FMO() }))
        {
            await DrawTitleParcelAsync(command);
        }
        else if (lower.Contains(StringTable.FMo(), StringComparison.OrdinalIgnoreCase))
        {
            await SaveTitleOcrReviewedValuesStepAsync(command);
        }
        else if (lower == StringTable.FMP() ||
                 lower.Contains(StringTable.FMp(), StringComparison.OrdinalIgnoreCase))
        {
            await PasteTitleOcrImagesToolbarButtonAsync(command);
        }
        else if (lower.Contains(StringTable.FMQ(), StringComparison.OrdinalIgnoreCase))
        {
            await PickTitleOcrImagesAsync(command);
        }
        else if (lower.Contains(StringTable.FMq(), StringComparison.OrdinalIgnoreCase))
        {
            RemoveSelectedPage(command);
        }
        else if (lower.Contains(StringTable.FMR(), StringComparison.OrdinalIgnoreCase))
        {
            // The two page-move branches differ only in the offset, -1 here and 1 below.
            MoveSelectedPage(-1, command);
        }
        else if (lower.Contains(StringTable.FMr(), StringComparison.OrdinalIgnoreCase))
        {
            MoveSelectedPage(1, command);
        }
        else if (lower.Contains(StringTable.FMS(), StringComparison.OrdinalIgnoreCase))
        {
            ClearPages(command);
        }
        else if (lower.Contains(StringTable.FMs(), StringComparison.OrdinalIgnoreCase))
        {
            // When no page is selected or its path is null, an empty path is passed on, leaving
            // that case to OpenTitleOcrPathAsync.
            await OpenTitleOcrPathAsync(SelectedTitleOcrPage?.RawTextPath ?? string.Empty, command, StringTable.FMT());
        }
        else if (lower.Contains(StringTable.FMt(), StringComparison.OrdinalIgnoreCase))
        {
            await OpenTitleOcrPathAsync(titleOcrResult?.CombinedDebugPath ?? string.Empty, command, StringTable.FMU());
        }
        else if (lower.Contains(StringTable.FMu(), StringComparison.OrdinalIgnoreCase))
        {
            await OpenTitleOcrPathAsync(titleOcrDebugLogPath ?? string.Empty, command, StringTable.FMV());
        }
        else if (lower.Contains(StringTable.FMv(), StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(command, StringTable.FMW());
        }
        else if (lower.Contains(StringTable.FMw(), StringComparison.OrdinalIgnoreCase))
        {
            await LoadAdjoiningFromTitleTdAsync(command);
        }
        else if (lower.Contains(StringTable.FMX(), StringComparison.OrdinalIgnoreCase))
        {
            // The two branches call the same method and differ only in the boolean argument, true
            // here and false below.
            MoveAdjoiningParcelSelection(true);
        }
        else if (lower.Contains(StringTable.FMx(), StringComparison.OrdinalIgnoreCase))
        {
            MoveAdjoiningParcelSelection(false);
        }
        else if (lower.Contains(StringTable.FMY(), StringComparison.OrdinalIgnoreCase))
        {
            ClearAdjoiningParcels();
        }
        else if (lower.Contains(StringTable.FMy(), StringComparison.OrdinalIgnoreCase))
        {
            // Each lot-info field is filled only when blank. For example, an empty
            // LotInfoLotNumber with MotherLotNo "12" becomes "12", while an existing "7" stays
            // "7".
            LotInfoLotNumber = string.IsNullOrWhiteSpace(LotInfoLotNumber) ? MotherLotNo : LotInfoLotNumber;
            LotInfoSurveyNumber = string.IsNullOrWhiteSpace(LotInfoSurveyNumber) ? SurveyNo : LotInfoSurveyNumber;
            LotInfoClaimant = string.IsNullOrWhiteSpace(LotInfoClaimant) ? MotherLotClaimant : LotInfoClaimant;
            // A second save is needed because these fields change after the save at the top of the
            // method.
            SaveWorkflow();
            SetStatus(command, StringTable.FMZ());
        }
        else if (lower.Contains(StringTable.FMz(), StringComparison.OrdinalIgnoreCase))
        {
            await OpenLotInfoAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FmA(), StringTable.Fma(), StringTable.FmB(), StringTable.Fmb(), StringTable.FmC() }))
        {
            // Handlers taken from ActionHandlers may be null, so they go through
            // RunGuardedActionAsync, which reports that case instead of invoking them.
            await RunGuardedActionAsync(command, ActionHandlers.ShowSurveyInfoAsync, StringTable.Fmc());
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.cmO(), StringTable.FmD(), StringTable.Fmd(), StringTable.FmE(), StringTable.Fme(), StringTable.FmF() }))
        {
            await RunTitleOcrStepAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmf(), StringTable.FmG() }))
        {
            await OpenImportFileAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmg() }))
        {
            await RunGuardedActionAsync(command, ActionHandlers.ShowTiePointDatabaseAsync, StringTable.aHf());
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FmH() }))
        {
            await RunGuardedActionAsync(command, ActionHandlers.ShowMoreSettingsAsync, StringTable.avS());
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmh(), StringTable.FmI(), StringTable.Fmi() }))
        {
            await ApplyLocationProjectionStepAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FmJ(), StringTable.Fmj(), StringTable.FmK() }))
        {
            await OpenPartitionAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmk() }))
        {
            await RunGuardedActionAsync(command, ActionHandlers.ShowParcelDatabaseAsync, StringTable.awe());
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FmL(), StringTable.Fml() }))
        {
            await OpenTraverseEditorAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.FmM() }))
        {
            await RunBoundaryTdActionAsync(command, OneProcessWorkflowBoundaryTdAction.CreateTechDescBoundary);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmm(), StringTable.FmN() }))
        {
            await RunGuardedActionAsync(command, ActionHandlers.ShowLabelAreaAsync, StringTable.wa());
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmn(), StringTable.FmO(), StringTable.Fmo() }))
        {
            await OpenLabelParcelNoAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.EMO(), StringTable.FmP() }))
        {
            await OpenAdjoiningParcelAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmp(), StringTable.FmQ() }))
        {
            await OpenAdjustParcelAsync(command);
        }
        else if (MatchesAnyPattern(lower, new[] { StringTable.Fmq(), StringTable.FmR(), StringTable.Fmr() }))
        {
            await OpenSurveyReturnsAsync(command);
        }
        else
        {
            // Reached only when no earlier branch matched; nothing runs beyond the status update.
            SetStatus(command, StringTable.FmS());
        }
    }

    /// <summary>
    /// prefix is the command text, and detail names the action in each status message.
    /// </summary>
    private async Task RunGuardedActionAsync(string prefix, Func<Task>? operation, string detail)
    {
        if (operation is null)
        {
            // A null handler produces only a status message: no save is made and nothing runs.
            SetStatus(prefix, string.Concat(detail, StringTable.Fms()));
            return;
        }

        // The in-progress status is set before awaiting, so it stays visible while the operation
        // runs.
        StatusText = string.Concat(prefix, StringTable.FmT(), detail, StringTable.Fmt());
        await operation();
        // If the operation throws, this save and the final status are skipped, and the exception
        // propagates to RunPathAsync's caller.
        SaveWorkflow();
        StatusText = string.Concat(prefix, StringTable.FmU(), detail, StringTable.Fmu());
    }
}
