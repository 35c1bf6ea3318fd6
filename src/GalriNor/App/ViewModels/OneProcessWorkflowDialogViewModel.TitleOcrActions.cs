/*
 * Runs the title OCR toolbar actions of the workflow dialog. A shared runner wraps an action path
 * with the busy flag and turns any exception into a status line. Each toolbar action first checks
 * that its handler in ActionHandlers is set, then calls it and writes the outcome to the status of
 * the given target. Actions that can change pages or title state call SaveWorkflow before setting
 * the status. Loading adjoining rows uses the handler's rows when it succeeds and otherwise builds
 * them from the current TitleTechDescRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.LotAdjustment;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    // Status texts of the action router and the title OCR toolbar.
    private const string CoreUnknownActionText = nameof(CoreUnknownActionText);
    /// <summary>
    /// Like the constant above, each value here is its own identifier name, and the status lines
    /// below are built by joining these values.
    /// </summary>
    private const string CoreActionFailedSeparatorText = nameof(CoreActionFailedSeparatorText);
    private const string CoreOpenTitleOcrFileUnavailableStatusPrefix = nameof(CoreOpenTitleOcrFileUnavailableStatusPrefix);
    private const string CoreOpenTitleOcrFilesUnavailableStatusText = nameof(CoreOpenTitleOcrFilesUnavailableStatusText);
    private const string CoreAddedStatusPrefix = nameof(CoreAddedStatusPrefix);
    private const string CoreImageSingularSuffix = nameof(CoreImageSingularSuffix);
    private const string CoreToolbarPasteNoChangeText = nameof(CoreToolbarPasteNoChangeText);
    private const string CorePickTitleOcrImagesUnavailableStatusText = nameof(CorePickTitleOcrImagesUnavailableStatusText);
    private const string CoreDrawTitleParcelUnavailableStatusText = nameof(CoreDrawTitleParcelUnavailableStatusText);
    private const string CoreTitleOcrResetStatusText = nameof(CoreTitleOcrResetStatusText);

    /// <summary>
    /// The adjoining rows the current title technical description gives: one per row with a From
    /// or To station, with its adjoining parcel.
    /// </summary>
    private IReadOnlyList<ParcelBoundary> BuildBearingRecords()
    {
        // Drops a row only when both stations are blank, so a row with one station is kept and
        // null fields become empty strings; for example, From "1", To null and Adjoining "Lot 5"
        // give ParcelBoundary("1", "", "Lot 5").
        return TitleTechDescRows
            .Where(row => !string.IsNullOrWhiteSpace(row.From) || !string.IsNullOrWhiteSpace(row.To))
            .Select(row => new ParcelBoundary(row.From ?? string.Empty, row.To ?? string.Empty, row.Adjoining ?? string.Empty))
            .ToList();
    }

    private async Task RunWorkflowActionAsync(object? input)
    {
        // A null input is still routed, using the unknown-action text as its path.
        var path = input?.ToString() ?? CoreUnknownActionText;
        // IsBusy is set before the await and cleared in finally, so it resets whether the action
        // succeeds or throws.
        IsBusy = true;
        try
        {
            await RunPathAsync(path);
        }
        catch (Exception ex)
        {
            // The path comes first so the status names the action that failed, and only the
            // exception message is shown.
            StatusText = path + CoreActionFailedSeparatorText + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OpenTitleOcrPathAsync(string filePath, string targetId, string fallbackMessage)
    {
        // A blank path stops here with the caller's fallback message, and no handler is called.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            SetStatus(targetId, fallbackMessage);
            return;
        }

        if (ActionHandlers.OpenTitleOcrFileAsync == null)
        {
            SetStatus(targetId, $"{CoreOpenTitleOcrFileUnavailableStatusPrefix}{filePath}");
            return;
        }

        var result = await ActionHandlers.OpenTitleOcrFileAsync(filePath);
        SetStatus(targetId, result.Message);
    }

    private async Task PasteTitleOcrImagesToolbarButtonAsync(string targetId)
    {
        if (ActionHandlers.PasteTitleOcrImagesAsync == null)
        {
            SetStatus(targetId, CoreOpenTitleOcrFilesUnavailableStatusText);
            return;
        }

        var result = await ActionHandlers.PasteTitleOcrImagesAsync();
        // A failed paste shows only the handler's message; no pages are added and nothing is
        // saved.
        if (!result.Success)
        {
            SetStatus(targetId, result.Message);
            return;
        }

        // The workflow is saved even when no page was added.
        var addedCount = AddPagesFromFiles(result.ImagePaths);
        SaveWorkflow();
        SetStatus(
            targetId,
            addedCount > 0
                ? $"{CoreAddedStatusPrefix}{addedCount}{CoreImageSingularSuffix}{result.Message}"
                : CoreToolbarPasteNoChangeText);
    }

    private async Task PickTitleOcrImagesAsync(string targetId)
    {
        if (ActionHandlers.PickTitleOcrImagesAsync == null)
        {
            SetStatus(targetId, CorePickTitleOcrImagesUnavailableStatusText);
            return;
        }

        // A null result means the picker was cancelled; nothing changes and nothing is saved.
        IReadOnlyList<string>? paths = await ActionHandlers.PickTitleOcrImagesAsync();
        if (paths is null)
        {
            return;
        }

        // An empty list adds nothing but still saves and shows the no-change text, and unlike
        // paste the status omits any handler message.
        var addedCount = AddPagesFromFiles(paths);
        SaveWorkflow();
        SetStatus(
            targetId,
            addedCount > 0
                ? $"{CoreAddedStatusPrefix}{addedCount}{CoreImageSingularSuffix}"
                : CoreToolbarPasteNoChangeText);
    }

    private async Task DrawTitleParcelAsync(string targetId)
    {
        if (ActionHandlers.DrawTitleParcelAsync == null)
        {
            SetStatus(targetId, CoreDrawTitleParcelUnavailableStatusText);
            return;
        }

        // Sends the current tech description rows and saves whatever the result is, showing only
        // its message.
        OneProcessWorkflowTitleTechDescActionResult result = await ActionHandlers.DrawTitleParcelAsync(GetTechDescRows());
        SaveWorkflow();
        SetStatus(targetId, result.Message);
    }

    /// <summary>
    /// The action is synchronous and returns a completed task so it matches the async signature of
    /// the other actions.
    /// </summary>
    private Task ResetTitleOcrAsync(string targetId)
    {
        ResetTitleOcrState();
        SaveWorkflow();
        SetStatus(targetId, CoreTitleOcrResetStatusText);
        return Task.CompletedTask;
    }

    private async Task LoadAdjoiningFromTitleTdAsync(string targetId)
    {
        IReadOnlyList<ParcelBoundary> loadedTechDescRows;
        if (ActionHandlers.LoadAdjoiningFromTitleTdAsync != null)
        {
            var result = await ActionHandlers.LoadAdjoiningFromTitleTdAsync(ResolveMotherLotNo());
            if (result.Success)
            {
                // On success the handler's rows replace the adjoining rows, and the status joins
                // its message with its source.
                ReplaceAdjoiningRows(
                    targetId,
                    result.Rows,
                    AppendWithSeparator(result.Message, result.Source));
                return;
            }

            // On failure the rows come from the current tech description instead; when there are
            // none, the handler's failure message is shown as is.
            loadedTechDescRows = BuildBearingRecords();
            if (loadedTechDescRows.Count == 0)
            {
                SetStatus(targetId, result.Message);
                return;
            }

            // The status keeps the handler's message and appends a note with the row count used.
            ReplaceAdjoiningRows(
                targetId,
                loadedTechDescRows,
                $"{result.Message} 読み込み済みTech_Desc {loadedTechDescRows.Count}行から補完しました。");
            return;
        }

        // With no handler set, the same fallback runs with its own messages.
        loadedTechDescRows = BuildBearingRecords();
        if (loadedTechDescRows.Count == 0)
        {
            SetStatus(
                targetId,
                "TitleTD.docx 連携または現在の Tech_Desc を確認してください。");
            return;
        }

        ReplaceAdjoiningRows(
            targetId,
            loadedTechDescRows,
            $"Adjoining を読み込み済みTech_Descから作りました: {loadedTechDescRows.Count}行");
    }
}
