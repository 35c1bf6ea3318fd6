/*
 * Runs drawing commands on the active document and reports on each one: GNSS project actions, topo
 * point file import, exit confirmation and DXF export. ExecuteProjectActionAsync builds the
 * project's control points, then hands the request to one gnssProjectImporter method chosen by
 * request.Action. It wraps that call's outcome as a success flag, message, count and optional file
 * path. ImportTopoPointsAsync checks the request, adds document and canvas data, runs
 * topoPointImporter and records provenance in the active document's sidecar. Both methods report
 * problems through returned values rather than thrown exceptions, and they share Engine,
 * documentService.ActiveDocument and the CommandLineService log.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.VisualTree;
using Core;
using static BussinessLogic.Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Layers;
using GalriNor.App.CAD.Services;
using GalriNor.App.Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Survey;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Maps one requested action to one importer call and builds the result from that call's
    /// outcome; any action not listed falls to the default branch and fails with a count of 0.
    /// </summary>
    private async Task<GnssCadWorkspaceActionResult> ExecuteProjectActionAsync(GnssProject project, ControlActionPair request)
    {
        // Control points are built once up front and used both as a gate and, for Fourth, to
        // resolve the two chosen controls.
        IReadOnlyList<ControlPoint> controlPoints = GnssCadExporter.BuildControlPoints(project);
        // FirstAlt is the only action that skips this gate, because block creation does not take
        // the project. For example, a project with no control points and action Import returns
        // false with the NoFiles text and a count of 0.
        if (controlPoints.Count == 0 && request.Action != LicenseFeature.FirstAlt)
        {
            return new GnssCadWorkspaceActionResult(false, L("GNSS.HolderCad.NoFiles"), 0);
        }

        switch (request.Action)
        {
            case LicenseFeature.Import:
            {
                // Success means at least one entity was created, yet the message reports
                // StationCount, so the text and the returned count can differ.
                GnssCadImportResult result = gnssProjectImporter.ImportAdjustedControls(Engine, project);
                bool importedProjectPoints = result.CreatedEntityCount > 0;
                string message = $"{L("GNSS.CAD.ImportProjectPointsComplete")}{result.StationCount}{L("GNSS.CAD.ImportProjectPointsOverlay")}";
                return new GnssCadWorkspaceActionResult(importedProjectPoints, message, result.CreatedEntityCount);
            }
            case LicenseFeature.FirstAlt:
            {
                GnssBlockCreationResult result = gnssProjectImporter.CreateBlockDefinitions(Engine);
                string message = result.CreatedBlockCount <= 0
                    ? L("GNSS.CAD.NoBlocksNeededComplete")
                    : $"{L("GNSS.CAD.CreatedBlocksComplete")}{result.CreatedBlockCount}{L("GNSS.CAD.CreatedBlocksSuffix")}";
                // FirstAlt always reports success, even when no blocks were needed; only the
                // message changes when CreatedBlockCount is 0 or less.
                return new GnssCadWorkspaceActionResult(true, message, result.CreatedBlockCount);
            }
            case LicenseFeature.Second:
            {
                GnssCadTableResult result = gnssProjectImporter.ImportCoordinateTable(Engine, project, null);
                // Success follows CreatedEntityCount alone, while UpdatedExistingTable only picks
                // between the updated and inserted messages.
                bool insertedTable = result.CreatedEntityCount > 0;
                string message = result.UpdatedExistingTable
                    ? $"{L("GNSS.CAD.TableUpdatedComplete")}{result.RowCount}{L("GNSS.CAD.TableRowsSuffix")}"
                    : $"{L("GNSS.CAD.TableInsertedComplete")}{result.RowCount}{L("GNSS.CAD.TableRowsSuffix")}";
                return new GnssCadWorkspaceActionResult(insertedTable, message, result.CreatedEntityCount);
            }
            case LicenseFeature.SecondAlt:
            {
                GnssCadDiagramResult result = gnssProjectImporter.ImportControlDiagram(Engine, project, null);
                // As with the table, success depends on created entities, and Regenerated only
                // chooses the wording.
                bool insertedDiagram = result.CreatedEntityCount > 0;
                string message = result.Regenerated
                    ? $"{L("GNSS.CAD.DiagramRegeneratedComplete")}{result.StationCount}{L("GNSS.CAD.ItemsSuffix")}"
                    : $"{L("GNSS.CAD.DiagramInsertedComplete")}{result.StationCount}{L("GNSS.CAD.ItemsSuffix")}";
                return new GnssCadWorkspaceActionResult(insertedDiagram, message, result.CreatedEntityCount);
            }
            case LicenseFeature.Third:
            {
                GnssPointDatabaseExportResult result = gnssProjectImporter.ExportPointDatabase(Engine, project);
                // Success requires at least one exported point, and the message names both the
                // count and the point group.
                bool exportedPoints = result.PointCount > 0;
                string message = $"{L("GNSS.CAD.ExportPointDatabaseComplete")}{result.PointCount}{L("GNSS.CAD.GroupToken")}{result.PointGroupName}{L("GNSS.CAD.ExportPointDatabaseSuffix")}";
                return new GnssCadWorkspaceActionResult(exportedPoints, message, result.PointCount);
            }
            case LicenseFeature.ThirdAlt:
            {
                GnssTinIntegrationResult result = gnssProjectImporter.IntegrateWithTin(Engine, project);
                // The message text comes straight from the TIN result rather than being built
                // here.
                return new GnssCadWorkspaceActionResult(result.PointCount > 0, result.Message, result.PointCount);
            }
            case LicenseFeature.Fourth:
            {
                (string firstControlName, string secondControlName) = ResolvePointNumbers(controlPoints, request.ControlA, request.ControlB);

                // Rejects a missing name on either side, or the same control picked twice,
                // compared without regard to case; for example, "cp1" and "CP1" are refused.
                if (string.IsNullOrWhiteSpace(firstControlName) || string.IsNullOrWhiteSpace(secondControlName) || firstControlName.Equals(secondControlName, StringComparison.OrdinalIgnoreCase))
                {
                    return new GnssCadWorkspaceActionResult(false, L("GNSS.CAD.PickValidControls"), 0);
                }

                GnssTraverseControlFileResult exportResult = await gnssProjectImporter.WriteTraverseControlFileAsync(project, firstControlName, secondControlName);
                // A successful write reports a count of 2, one for each control, along with the
                // written file's path; a failed write reports 0.
                return new GnssCadWorkspaceActionResult(exportResult.Succeeded, exportResult.Message, exportResult.Succeeded ? 2 : 0, exportResult.FilePath);
            }
            case LicenseFeature.FourthAlt:
            {
                GnssStakeoutExportResult result = await gnssProjectImporter.ExportStakeoutAsync(project, true, true);
                // The returned path is the CSV path, and success needs at least one exported
                // point.
                return new GnssCadWorkspaceActionResult(
                    result.PointCount > 0,
                    $"{L("GNSS.CAD.ExportPointDatabaseComplete")}{result.PointCount}{L("GNSS.CAD.StakeoutExported")}",
                    result.PointCount,
                    result.CsvPath);
            }
            default:
                return new GnssCadWorkspaceActionResult(false, L("GNSS.HolderCad.UnsupportedAction"), 0);
        }
    }

    /// <summary>
    /// Runs the checks in order (point file named, file present, format named, block size valid),
    /// and the first failure reports through progress, logs and returns null. Only a completed
    /// import with data returns a result, and that result carries the caller's original request,
    /// not the enriched copy.
    /// </summary>
    private async Task<ImportTopoPointsDialogResult?> ImportTopoPointsAsync(ImportTopoPointsRequest request, IProgress<string> progress)
    {
        CommandLineService.Record(L("CommandLog.ImportTopoPoints.Started"));
        CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.PointFile")}{request.PointFile}");

        if (string.IsNullOrWhiteSpace(request.PointFile))
        {
            progress.Report(L("CommandLog.ImportTopoPoints.DialogWarning"));
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.NothingImported"));
            return null;
        }

        // File.Exists also returns false for paths the process cannot read, so those take this
        // branch too.
        if (!File.Exists(request.PointFile))
        {
            progress.Report(L("CommandLog.ImportTopoPoints.FileMissing"));
            CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.FileMissingLog")}{request.PointFile}");
            return null;
        }

        if (string.IsNullOrWhiteSpace(request.PointFormat))
        {
            progress.Report(L("CommandLog.ImportTopoPoints.FormatMissing"));
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.NothingImported"));
            return null;
        }

        if (!ImportTopoPointsServiceBlockSizeValidator.IsValidBlockSize(request.BlockSize))
        {
            progress.Report(L("CommandLog.ImportTopoPoints.BlockSizeInvalid"));
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.NothingImported"));
            return null;
        }

        ImportTopoPointsExecutionResult result;
        try
        {
            (float canvasWidth, float canvasHeight) = GetCanvasSize();
            // The with expression leaves the caller's request unchanged. Zoom to extents is
            // requested only when both canvas sides are positive; for example, a canvas of 0 by
            // 600 turns it off.
            ImportTopoPointsRequest effectiveRequest = request with
            {
                NodData = documentService.ActiveDocument.NodSidecarData,
                ZoomExtentsAfterImport = canvasWidth > 0f && canvasHeight > 0f,
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight
            };

            progress.Report(L("CommandLog.ImportTopoPoints.Started"));
            // Any exception from the importer is caught below, and only its message is shown and
            // logged.
            result = await topoPointImporter.ImportTopoPointsAsync(Engine, effectiveRequest, progress);
        }
        catch (Exception ex)
        {
            progress.Report($"{L("Commands.ImportTopoPoints.DialogFailurePrefix")}{ex.Message}");
            CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.ResultFailed")}{ex.Message}");
            return null;
        }

        CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.ParsedImported")}{result.ParsedPointCount}");
        CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.BlocksCreated")}{result.CreatedPointBlockCount}");
        CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.ParseWarnings")}{result.ParseWarnings.Count}");

        // With no data, the message appends at most the first three parse warnings, joined by ";
        // ", and nothing is stored in the sidecar.
        if (!result.HasData)
        {
            string completionNoData = result.ParseWarnings.Count > 0
                ? L("CommandLog.ImportTopoPoints.ResultNoPoints") + string.Join("; ", result.ParseWarnings.Take(3))
                : L("CommandLog.ImportTopoPoints.ResultNoPoints");
            progress.Report(completionNoData);
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.FailedImportComplete"));
            return null;
        }

        // Keys ignore case. The boolean flags use bool.ToString, giving "True" or "False", counts
        // use invariant culture, and ImportedAt is UTC in round-trip "o" format.
        Dictionary<string, string> provenanceValues = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PointFile"] = request.PointFile,
            ["PointGroup"] = request.PointGroup,
            ["PointFormat"] = request.PointFormat,
            ["MappingFile"] = request.MappingFile,
            ["LabelPointNumber"] = request.LabelPointNumber.ToString(),
            ["LabelElevation"] = request.LabelElevation.ToString(),
            ["LabelDescription"] = request.LabelDescription.ToString(),
            ["BlockSize"] = request.BlockSize,
            ["ParsedPoints"] = result.ParsedPointCount.ToString(CultureInfo.InvariantCulture),
            ["CreatedBlocks"] = result.CreatedPointBlockCount.ToString(CultureInfo.InvariantCulture),
            ["CreatedLinework"] = result.CreatedLineworkCount.ToString(CultureInfo.InvariantCulture),
            ["ExactPointJoin"] = "section-station-point-first",
            ["PointIdFallback"] = "computed-local-control",
            ["ImportedAt"] = DateTimeOffset.UtcNow.ToString("o")
        };
        // Provenance is written before the engine is marked dirty and the document and view are
        // refreshed, so the stored values become part of the changed document.
        SidecarStore.StoreValueSet(documentService.ActiveDocument.NodSidecarData, "TopoImport", provenanceValues, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();

        CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.ImportedImportedPrefix")}{result.CreatedPointBlockCount}{L("CommandLog.ImportTopoPoints.ImportedToken")}");
        if (result.ImportedPointsOverlay is not null)
        {
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.OverlayComplete"));
        }

        if (result.CreatedLineworkCount > 0)
        {
            CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.ImportedImportedPrefix")}{result.CreatedLineworkCount}{L("CommandLog.ImportTopoPoints.LineworkImported")}");
        }

        // At most ten warnings are logged, parse warnings first and then mapping warnings.
        foreach (string warning in result.ParseWarnings.Concat(result.MappingWarnings).Take(10))
        {
            CommandLineService.Record($"{L("CommandLog.ImportTopoPoints.WarningPrefix")}{warning}");
        }

        if (result.ZoomExtentsApplied)
        {
            CommandLineService.Record(L("CommandLog.ImportTopoPoints.ZoomExtents"));
        }

        // The redraw is requested only after the sidecar and view state are refreshed.
        redrawRequested?.Invoke();
        progress.Report($"{L("CommandLog.ImportTopoPoints.ImportedImportedPrefix")}{result.CreatedPointBlockCount}{L("CommandLog.ImportTopoPoints.ImportComplete")}{result.ParseWarnings.Count}{L("CommandLog.ImportTopoPoints.CompleteWarningsSuffix")}");
        return new ImportTopoPointsDialogResult(ImportTopoPointsDialogAction.Import, request);
    }

    /// <summary>
    /// Passes the open documents and this view model's callbacks to the shutdown handler, which
    /// decides whether to save, clean up and close. Those steps are left to the callbacks passed
    /// in.
    /// </summary>
    internal async Task ConfirmExitAndCloseAsync()
    {
        CommandLineService.Record(L("MainWindow.Command.CloseRequested"));
        bool proceed = await shutdownPermissionHandler.CheckAsync(new ShutdownContext
        {
            OpenDocuments = documentService.OpenDocuments,
            ConfirmUnsavedChangesAsync = ConfirmExitUnsavedAsync,
            SaveDocumentAsync = TrySaveDocumentAsync,
            IsExitBlocked = IsApplicationExitBlocked,
            CleanupBeforeExitAsync = StopLocationOverlayOnExitAsync,
            RequestCloseMainWindow = RaiseApplicationCloseRequest,
            ReportStatus = LogCommandLineMessage
        });

        // When exit does not go ahead, the close command is still marked complete, so the command
        // state is not left pending.
        if (!proceed)
        {
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Builds a suggested name from the drawing name plus the DXF suffix. A cancelled or blank
    /// choice only logs a cancellation, and any other path gets the DXF extension ensured before
    /// the export runs.
    /// </summary>
    private async Task ExportDxfAsync()
    {
        string suggestedFileName = documentService.ActiveDocument.DrawingName + L("CommandLog.Export.DxfFileSuffix");
        string? file = await PickExportDxfFileAsync(suggestedFileName);
        if (string.IsNullOrWhiteSpace(file))
        {
            CommandLineService.Record(L("CommandLog.Export.Cancelled"));
            return;
        }

        await ExportDxfToFileAsync(EnsureDxfExtension(file), true);
    }
}
