/*
 * Runs a handful of main-window commands against the open CAD document: the adjoining-parcel
 * labelling dialog, traverse conversion, map-imagery export, migration from a GED file, and a GNSS
 * demo. Most of them follow one pattern. They build a key/value set, store it in the document's
 * sidecar data through SidecarStore.StoreValueSet, mark the engine dirty, and refresh the document
 * and view. They then record text on the command line and invoke commandCompleted. The
 * adjoining-parcel flow can loop: picking text on the drawing calls back through
 * ApplyAdjoiningParcelText, which reopens the same dialog instance.
 */
using App.Validation;
using Avalonia.Threading;
using BaselineProcessing;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Survey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The text picked on the drawing is attached to the dialog, which then opens again on the UI
    /// thread with it.
    /// </summary>
    private void ApplyAdjoiningParcelText(AdjoiningParcelDialogViewModel adjoiningParcelDialog, CadOpenDocument cadOpenDocument, string text)
    {
        adjoiningParcelDialog.Attach(text);
        // The reopen is queued on the UI thread rather than run inline, and its task is discarded,
        // so this method returns without waiting for the dialog.
        Dispatcher.UIThread.Post(() => _ = NewAdjParcelInMainAsync(adjoiningParcelDialog, cadOpenDocument));
    }

    /// <summary>
    /// Each run ends in one of three ways. It stops when the dialog returns false, it starts a
    /// text-pick command that loops back here, or it stores the dialog state and then may start a
    /// segment or corner command chosen by LastAction.
    /// </summary>
    private async Task NewAdjParcelInMainAsync(AdjoiningParcelDialogViewModel adjoiningParcelDialog, CadOpenDocument cadOpenDocument)
    {
        // A false dialog result ends the flow after one record, and commandCompleted is still
        // raised.
        if (!await ShowAdjoiningParcelDialogAsync(adjoiningParcelDialog).ConfigureAwait(continueOnCapturedContext: true))
        {
            CommandLineService.Record(StringTable.Fei());
            commandCompleted?.Invoke();
            return;
        }
        // Action names are compared case-insensitively here and below.
        if (adjoiningParcelDialog.LastAction.Equals(StringTable.dRr(), StringComparison.OrdinalIgnoreCase))
        {
            CommandLineService.Record(StringTable.FeJ());
            // The callback captures this same dialog and document, so the picked text is attached
            // to the dialog that already holds the user's other settings. commandCompleted fires
            // as soon as the pick command starts, not when it finishes.
            cadInputController.StartCommand(new AdjParcelGetTextCommand(Engine, CommandLineService, text => ApplyAdjoiningParcelText(adjoiningParcelDialog, cadOpenDocument, text)), CadToolKind.Text, false);
            commandCompleted?.Invoke();
            return;
        }
        // Only the row count goes into the stored set below, not the rows themselves.
        IReadOnlyList<AdjoiningParcel> otherParcelLabels = adjoiningParcelDialog.GetRowData();
        // Keys match case-insensitively. Booleans are stored as lowercase "true"/"false", and a
        // null option or lot number becomes an empty string. The mode entry checks table mode
        // first: with IsTableMode false and IsCornerMode true it gets bM(), and with both false it
        // gets bn(). The timestamp uses DateTimeOffset.ToString() without a culture, so its format
        // follows the current culture.
        Dictionary<string, string> sidecarData = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.awC(),
            [StringTable.bUY()] = StringTable.cKc(),
            [StringTable.bWe()] = StringTable.bw(),
            [StringTable.bD()] = adjoiningParcelDialog.AdjoiningParcelText,
            [StringTable.bG()] = adjoiningParcelDialog.SelectedPredefinedOption ?? string.Empty,
            [StringTable.bH()] = adjoiningParcelDialog.IsTitleCase ? StringTable.bh() : StringTable.bi(),
            [StringTable.bK()] = adjoiningParcelDialog.IsTableMode ? StringTable.bk() : (adjoiningParcelDialog.IsCornerMode ? StringTable.bM() : StringTable.bn()),
            [StringTable.bR()] = adjoiningParcelDialog.SelectedLotNumber ?? string.Empty,
            [StringTable.cKF()] = adjoiningParcelDialog.IsAutomaticCreation.ToString().ToLowerInvariant(),
            [StringTable.CB()] = adjoiningParcelDialog.DrawRiver.ToString().ToLowerInvariant(),
            [StringTable.CC()] = adjoiningParcelDialog.CreateRiverEasement.ToString().ToLowerInvariant(),
            [StringTable.CD()] = adjoiningParcelDialog.RiverEasementWidth,
            [StringTable.Ce()] = adjoiningParcelDialog.DrawWaterBody.ToString().ToLowerInvariant(),
            [StringTable.CF()] = adjoiningParcelDialog.CreateWaterBodyEasement.ToString().ToLowerInvariant(),
            [StringTable.Cf()] = adjoiningParcelDialog.WaterBodyEasementWidth,
            [StringTable.CH()] = adjoiningParcelDialog.DrawRoad.ToString().ToLowerInvariant(),
            [StringTable.CI()] = adjoiningParcelDialog.CreateRoadEdge.ToString().ToLowerInvariant(),
            [StringTable.CJ()] = adjoiningParcelDialog.RoadRightOfWayWidth,
            [StringTable.Ck()] = adjoiningParcelDialog.RunEasementTrimmer.ToString().ToLowerInvariant(),
            [StringTable.cKd()] = otherParcelLabels.Count.ToString(CultureInfo.InvariantCulture),
            [StringTable.boR()] = StringTable.awC(),
            [StringTable.bSH()] = StringTable.Fej(),
            [StringTable.Clg()] = adjoiningParcelDialog.LastAction,
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        };
        // The set is written under the same key that is also stored as one of its own entries.
        SidecarStore.StoreValueSet(cadOpenDocument.NodSidecarData, StringTable.bw(), sidecarData, true);
        // The set is stored and the document refreshed before any follow-up command starts, so
        // that command runs against the updated data.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        if (!string.IsNullOrWhiteSpace(adjoiningParcelDialog.StatusMessage))
        {
            CommandLineService.Record(adjoiningParcelDialog.StatusMessage);
        }
        // Every action below runs after the sidecar write. The segment command uses the Text tool,
        // and the corner command uses the Readonly tool and gets the lot number, with null
        // becoming empty. Any other action only records a message.
        if (adjoiningParcelDialog.LastAction.Equals(StringTable.cJR(), StringComparison.OrdinalIgnoreCase))
        {
            CommandLineService.Record(StringTable.FeJ());
            cadInputController.StartCommand(new AdjParcelSegmentCommand(Engine, cadOpenDocument.NodSidecarData, CommandLineService, adjoiningParcelDialog.AdjoiningParcelText, adjoiningParcelDialog.IsTitleCase), CadToolKind.Text, false);
        }
        else if (adjoiningParcelDialog.LastAction.Equals(StringTable.cJt(), StringComparison.OrdinalIgnoreCase))
        {
            CommandLineService.Record(StringTable.FeJ());
            cadInputController.StartCommand(new AdjParcelCornerCommand(Engine, cadOpenDocument.NodSidecarData, CommandLineService, adjoiningParcelDialog.AdjoiningParcelText, adjoiningParcelDialog.SelectedLotNumber ?? string.Empty, adjoiningParcelDialog.IsTitleCase), CadToolKind.Readonly, false);
        }
        else
        {
            CommandLineService.Record(StringTable.FeK());
        }
        // Completion is signalled right after a follow-up command starts, not when it ends.
        commandCompleted?.Invoke();
    }
    /// <summary>
    /// Adds or overwrites one entry in the built set before storing it. Awaiting the message means
    /// commandCompleted fires only after the user closes it.
    /// </summary>
    private async Task ApplyTraverseConversionAsync(CadOpenDocument document, ConvertTraverseDialogResult dialog)
    {
        Dictionary<string, string> sidecarData = BuildTraverseSidecarValues(dialog, StringTable.Fek());
        sidecarData[StringTable.ETh()] = StringTable.FeL();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Ehj(), sidecarData, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        CommandLineService.Record(StringTable.Fel());
        await ShowMessageAsync(StringTable.Nu(), StringTable.FeM()).ConfigureAwait(continueOnCapturedContext: true);
        commandCompleted?.Invoke();
    }
    /// <summary>
    /// Every path returns a status string: the busy text, a key-validation error, a prerequisite
    /// error, an area-cancel text, the download status, the cancel text, or an error text.
    /// </summary>
    private async Task<string> ExportToKmlAsync(CadOpenDocument document, ExportToKmlDialogViewModel dialog)
    {
        // A non-null autoOverlayCancellation stops the export before any validation or storage
        // happens.
        if (autoOverlayCancellation != null)
        {
            CommandLineService.Record(StringTable.Fem());
            return StringTable.Fem();
        }
        string validationError;
        // A key-validation error is only recorded and returned. A prerequisite error below is also
        // shown in a message box.
        if (!dialog.ValidateSentinelHubKey(out validationError))
        {
            CommandLineService.Record(StringTable.FeN() + validationError);
            return validationError;
        }
        if (!dialog.BuildExportOptions(document.DrawingName, out var request, out var prerequisiteError))
        {
            CommandLineService.Record(StringTable.FeN() + prerequisiteError);
            await ShowMessageAsync(StringTable.Vi(), prerequisiteError).ConfigureAwait(continueOnCapturedContext: true);
            return prerequisiteError;
        }
        // The key and settings are saved before the area pick, so they stay stored even if the
        // pick is abandoned.
        SaveSentinelHubApiKey(dialog.SentinelHubApiKey);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axo(), dialog.ToSettingsDictionary(), true);
        // The previous request is read from the sidecar before the new one is persisted over it.
        MapDataDownloadRequest previousRequest = mapDataDownloader.Create(document.NodSidecarData);
        MapDataDownloadArea area = await PickMapDataDownloadAreaAsync().ConfigureAwait(continueOnCapturedContext: true);
        if (area == null || !area.IsValid)
        {
            CommandLineService.Record(StringTable.Fen());
            return StringTable.Fen();
        }
        // Merges the previous request, the new options, the picked area, the selected tile source
        // and the key into one request.
        MapDataDownloadRequest request3 = CreateImageryDownloadRequest(previousRequest, request, area, dialog.GetSelectedTileSource(), dialog.SentinelHubApiKey);
        // The request is persisted with a status before downloading and again on cancel or
        // failure, so the sidecar keeps the latest outcome.
        mapDataDownloader.PersistRequest(document.NodSidecarData, request3, StringTable.FeO());
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CancellationTokenSource cancellationTokenSource = await BeginAutoOverlayProgressAsync().ConfigureAwait(continueOnCapturedContext: true);
        // Progress<T> invokes OnMapDownloadProgress through the synchronization context captured
        // here at construction.
        Progress<MapDataDownloadProgress> progress = new(OnMapDownloadProgress);
        MapDataDownloadResult result;
        try
        {
            result = await mapDataDownloader.DownloadAndInsertAsync(document, request3, progress, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: true);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
            CommandLineService.Record(StringTable.Feo());
            CommandLineService.Record(result.StatusMessage);
            ResetAutoOverlayDownloadState();
            await ShowMessageAsync(StringTable.Vi(), result.StatusMessage).ConfigureAwait(continueOnCapturedContext: true);
            return result.StatusMessage;
        }
        catch (OperationCanceledException)
        {
            mapDataDownloader.PersistRequest(document.NodSidecarData, request3, StringTable.FeP());
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            CommandLineService.Record(StringTable.FeP());
            return StringTable.FeP();
        }
        catch (Exception ex)
        {
            Exception ex2 = ex;
            // The error text is the prefix plus the exception message. It is persisted, recorded,
            // shown and returned.
            string text = StringTable.Fep() + ex2.Message;
            mapDataDownloader.PersistRequest(document.NodSidecarData, request3, text);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            CommandLineService.Record(text);
            ResetAutoOverlayDownloadState();
            await ShowMessageAsync(StringTable.Vi(), text).ConfigureAwait(continueOnCapturedContext: true);
            return text;
        }
        finally
        {
            // Runs on every exit, including the cancellation path, whose catch block does not
            // reset the state itself.
            ResetAutoOverlayDownloadState();
        }
    }
    /// <summary>
    /// Only a GED-file migration with a non-blank path imports anything; every other choice just
    /// records and shows a message. The result set is stored even when the import fails, but the
    /// view is refreshed only on success.
    /// </summary>
    private async Task ApplyMigrationAsync(CadOpenDocument document, MigrateToSeltaNoDialogResult dialog)
    {
        if (!dialog.FromGedFile || string.IsNullOrWhiteSpace(dialog.GeSurveyFilePath))
        {
            CommandLineService.Record(StringTable.FeQ());
            await ShowMessageAsync(StringTable.avV(), StringTable.Feq()).ConfigureAwait(continueOnCapturedContext: true);
            commandCompleted?.Invoke();
        }
        else
        {
            // The import runs synchronously on the calling thread.
            GeSurveyGedImportResult geSurveyGedImportResult = new GedImporter().ImportGedFile(Engine, dialog.GeSurveyFilePath);
            // The import outcome selects the status value, and the polyline count and import
            // message are stored either way.
            Dictionary<string, string> sidecarData = BuildMigrationSidecarValues(dialog, geSurveyGedImportResult.Success ? StringTable.Fer() : StringTable.FeR());
            sidecarData[StringTable.FeS()] = geSurveyGedImportResult.PolylineCount.ToString(CultureInfo.InvariantCulture);
            sidecarData[StringTable.ETh()] = geSurveyGedImportResult.Message;
            SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Ehi(), sidecarData, true);
            if (geSurveyGedImportResult.Success)
            {
                Engine.MarkDirty();
                documentService.RefreshActiveDocument();
                RefreshViewState();
                redrawRequested?.Invoke();
            }
            CommandLineService.Record(StringTable.Fes() + geSurveyGedImportResult.Message);
            await ShowMessageAsync(StringTable.avV(), geSurveyGedImportResult.Message).ConfigureAwait(continueOnCapturedContext: true);
            commandCompleted?.Invoke();
        }
    }
    /// <summary>
    /// Runs the demo with null options and no cancellation. The drawing is built only when Success
    /// is true, and a returned count of 0 skips the refresh.
    /// </summary>
    private async Task RunGnssDemoInternalAsync()
    {
        CommandLineService.Record(StringTable.FeT());
        CommandLineService.Record(StringTable.Fet());
        GnssDemoRunResult result = await gnssDemoRunner.RunAsync((GnssDemoRunOptions)null, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: true);
        int num = (result.Success ? demoDrawingBuilder.BuildDemoDrawing(Engine, result) : 0);
        if (num > 0)
        {
            // This marks the active document's engine dirty, unlike the other commands, which use
            // Engine directly.
            documentService.ActiveDocument.Engine.MarkDirty();
            RefreshViewState();
            redrawRequested?.Invoke();
        }
        CommandLineService.Record(StringTable.FeU() + result.SolutionStatus);
        // These numbers use current-culture ToString(), while Rms below is formatted with the
        // invariant culture.
        CommandLineService.Record(StringTable.Feu() + result.Latitude.ToString() + StringTable.iR() + result.Longitude.ToString() + StringTable.iR() + result.EllipsoidalHeight.ToString() + StringTable.Cxk());
        // A null Rms becomes an empty string before it is passed to GetPathOrPlaceholder.
        CommandLineService.Record(StringTable.FeV() + GetPathOrPlaceholder(result.Rms?.ToString(CultureInfo.InvariantCulture) ?? string.Empty) + StringTable.Cxk());
        CommandLineService.Record(StringTable.Fev() + result.BaselineLength.ToString() + StringTable.Cxk());
        CommandLineService.Record(StringTable.FeW() + (result.Comparison.Passed ? StringTable.bsh() : StringTable.bsH()) + StringTable.Few() + result.Comparison.HorizontalErrorMeters.ToString() + StringTable.FeX() + result.Comparison.VerticalErrorMeters.ToString() + StringTable.bKh());
        // This line checks Pass, a separate flag from the Success that gated drawing. The pass
        // line includes the entity count, and the fail line shows the error message through
        // GetPathOrPlaceholder.
        CommandLineService.Record(result.Pass ? (StringTable.FeY() + num + StringTable.Fey() + StringTable.cvU() + StringTable.aRH()) : (StringTable.Fex() + GetPathOrPlaceholder(result.ErrorMessage)));
        // The command line is reset after all the lines are recorded and before the full report
        // opens in the text viewer.
        CommandLineService.Reset();
        await ShowTextViewerDialogAsync(StringTable.FeZ(), GnssDemoRunner.BuildReport(result), null).ConfigureAwait(continueOnCapturedContext: true);
    }
}
