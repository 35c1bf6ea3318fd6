/*
 * Drives the traverse editor for the main window. It builds the editor dialog from a workflow
 * state or from key/value data saved with the drawing, starts on-screen point picks that reopen
 * the dialog when they finish, and writes dialog results back as key/value sets through
 * SidecarStore.StoreValueSet into the document's NodSidecarData. Writing and reading share one key
 * layout: fixed CadTraverseMetadataKeys entries, plus RowCount and one RowPrefix{index}_ group per
 * row, so BuildTraverseSidecarValues and ParseTraverseRows must change together. Every store is
 * followed by Engine.MarkDirty, a document refresh and RefreshViewState. Sibling builders store
 * setting-point and setout-point dialog results the same way under their own nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Main window ViewModel for the standalone desktop application.
    /// </summary>
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds the suggested workbook path from the saved file path, falling back to the bridge
        /// source path and then to the drawing name. For example, an empty FilePath with
        /// BridgeSourceFilePath "C:\jobs\site.dwg" gives "C:\jobs\site.xlsx". With no path at all
        /// and an empty DrawingName, it gives "Drawing1.xlsx" in My Documents.
        /// </summary>
        private static string BuildDefaultSavePath(CadOpenDocument document)
        {
            // A blank FilePath counts as absent, so an unsaved drawing can still borrow the folder
            // and name of its bridge source file.
            string value = string.IsNullOrWhiteSpace(document.FilePath)
                ? document.BridgeSourceFilePath ?? string.Empty
                : document.FilePath;
            // Path.GetDirectoryName returns null for a root path such as "C:\", so the null case
            // also falls back to My Documents.
            string directory = string.IsNullOrWhiteSpace(value)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(value) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The drawing name is used only when there is no path at all. Otherwise the file name
            // comes from the path with its extension dropped, so ".dwg" becomes ".xlsx".
            string name = !string.IsNullOrWhiteSpace(value)
                ? Path.GetFileNameWithoutExtension(value)
                : string.IsNullOrWhiteSpace(document.DrawingName) ? "Drawing1" : document.DrawingName;
            return Path.Combine(directory, name + ".xlsx");
        }

        /// <summary>
        /// Clears the engine selection and asks for a repaint. It does nothing when no document is
        /// open.
        /// </summary>
        private void DeselectAllAndRedraw()
        {
            if (documentService.OpenDocuments.Count == 0)
            {
                return;
            }

            Engine.Selection.DeselectAll(Engine.Entities);
            // redrawRequested may have no subscriber, hence the null-conditional invoke.
            redrawRequested?.Invoke();
        }

        /// <summary>
        /// Delegates to reportPathBuilder with two fixed StringTable values as extra inputs. The
        /// path rules live in that builder, not here.
        /// </summary>
        private string BuildDefaultReportPath(CadOpenDocument document)
        {
            return reportPathBuilder.BuildReportPath(document, StringTable.CXU(), StringTable.Ehn());
        }

        /// <summary>
        /// Passes null so RunWorkflowAsync starts without a saved workflow state, unlike
        /// StartWorkflowAsync.
        /// </summary>
        public Task StartDefaultWorkflowAsync()
        {
            return RunWorkflowAsync(null);
        }

        private Task StartWorkflowAsync(OneProcessWorkflowTraverseState workflowState)
        {
            return RunWorkflowAsync(workflowState);
        }

        /// <summary>
        /// Copies a workflow state into the dialog before it is shown. Only non-blank scalar values
        /// overwrite the dialog's values, and rows are loaded only when at least one row holds some
        /// text.
        /// </summary>
        internal static void FillDialogFromWorkflow(TraverseEditorDialogViewModel dialog, OneProcessWorkflowTraverseState workflowState)
        {
            // Only the chosen option of each pair is set true here; the other flag of the pair is
            // not written by this method.
            if (workflowState.SetAlongBoundary)
            {
                dialog.SetAlongBoundary = true;
            }
            else
            {
                dialog.ByTraverse = true;
            }

            if (workflowState.Encoding)
            {
                dialog.Encoding = true;
            }
            else
            {
                dialog.PickOnScreen = true;
            }

            // The two adjustment flags are copied as they are, so both can end up true or both
            // false, depending on the state.
            dialog.CompassAdjustment = workflowState.CompassAdjustment;
            dialog.TransitAdjustment = workflowState.TransitAdjustment;
            SetIfPresent(workflowState.LoopNumber, value => dialog.LoopNumber = value);
            SetIfPresent(workflowState.StartingTraverseNumber, value => dialog.StartingTraverseNumber = value);
            SetIfPresent(workflowState.StartingNorthing, value => dialog.StartingNorthing = value);
            SetIfPresent(workflowState.StartingEasting, value => dialog.StartingEasting = value);
            SetIfPresent(workflowState.BackSightNorthing, value => dialog.BackSightNorthing = value);
            SetIfPresent(workflowState.BackSightEasting, value => dialog.BackSightEasting = value);

            // Workflow rows map Station to StationOccupied, Foresight to StationObserved and Angle
            // to Azimuth. Northing and Easting start empty because the workflow rows carry no
            // coordinates.
            TraverseEditorRowSnapshot[] rows = workflowState.Rows
                .Select(row => new TraverseEditorRowSnapshot(
                    row.Station,
                    row.Foresight,
                    row.Angle,
                    row.Distance,
                    string.Empty,
                    string.Empty))
                .Where(row => !string.IsNullOrWhiteSpace(row.StationOccupied)
                    || !string.IsNullOrWhiteSpace(row.StationObserved)
                    || !string.IsNullOrWhiteSpace(row.Azimuth)
                    || !string.IsNullOrWhiteSpace(row.Distance)
                    || !string.IsNullOrWhiteSpace(row.Northing)
                    || !string.IsNullOrWhiteSpace(row.Easting))
                .ToArray();

            // With no usable rows, the dialog keeps whatever rows it already had, and the starting
            // number is not taken from a row.
            if (rows.Length == 0)
            {
                return;
            }

            // If the state gave no starting traverse number, the first kept row's occupied station
            // is used instead. For example, rows starting at station "101" set
            // StartingTraverseNumber to "101", unless that cell is blank too.
            if (string.IsNullOrWhiteSpace(workflowState.StartingTraverseNumber))
            {
                SetIfPresent(rows[0].StationOccupied, value => dialog.StartingTraverseNumber = value);
            }

            dialog.LoadRows(rows);
        }

        /// <summary>
        /// Rebuilds the dialog from saved key/value data, as written by BuildTraverseSidecarValues.
        /// Missing coordinate keys default to "5000.00000000", but a key that is present and empty
        /// stays empty, because GetValueOrDefault falls back only on absence.
        /// </summary>
        private static TraverseEditorDialogViewModel CreateTraverseDialogModel(IReadOnlyDictionary<string, string> sidecarData)
        {
            TraverseEditorDialogViewModel dialog = new()
            {
                LoopNumber = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.LoopNumber),
                StartingTraverseNumber = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.StartingTraverseNumber),
                StartingNorthing = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.StartingNorthing, "5000.00000000"),
                StartingEasting = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.StartingEasting, "5000.00000000"),
                BackSightNorthing = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.BackSightNorthing, "5000.00000000"),
                BackSightEasting = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.BackSightEasting, "5000.00000000")
            };

            // A missing setout method is read as ByTraverse. Any value other than
            // SetAlongBoundary, compared case-insensitively, also selects ByTraverse, so exactly
            // one of the two flags ends up true.
            string setMethod = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.SetoutMethod, CadTraverseValueCodes.ByTraverse);
            dialog.SetAlongBoundary = setMethod.Equals(CadTraverseValueCodes.SetAlongBoundary, StringComparison.OrdinalIgnoreCase);
            dialog.ByTraverse = !dialog.SetAlongBoundary;

            // Same rule for the field method: only a case-insensitive match of Encoding selects
            // it, and anything else selects PickOnScreen.
            string fieldMethod = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.FieldMethod, CadTraverseValueCodes.PickOnScreen);
            dialog.Encoding = fieldMethod.Equals(CadTraverseValueCodes.Encoding, StringComparison.OrdinalIgnoreCase);
            dialog.PickOnScreen = !dialog.Encoding;

            // A missing or unknown adjustment value leaves both adjustment flags false. This
            // matches the empty string the writer stores when neither option was chosen.
            string adjustmentMethod = GetValueOrDefault(sidecarData, CadTraverseMetadataKeys.AdjustmentMethod);
            dialog.CompassAdjustment = adjustmentMethod.Equals(CadTraverseValueCodes.CompassAdjustment, StringComparison.OrdinalIgnoreCase);
            dialog.TransitAdjustment = adjustmentMethod.Equals(CadTraverseValueCodes.TransitAdjustment, StringComparison.OrdinalIgnoreCase);

            IReadOnlyList<TraverseEditorRowSnapshot> rows = ParseTraverseRows(sidecarData);
            // The dialog's own rows are replaced only when the saved data yields at least one
            // non-blank row.
            if (rows.Count > 0)
            {
                dialog.LoadRows(rows);
            }

            return dialog;
        }

        /// <summary>
        /// Reads rows saved under keys of the form RowPrefix + index + "_" + suffix. Indexes run
        /// from 0 up to the row count minus one. Rows whose six fields are all blank are skipped,
        /// so later rows move up and their saved indexes are not kept.
        /// </summary>
        private static IReadOnlyList<TraverseEditorRowSnapshot> ParseTraverseRows(IReadOnlyDictionary<string, string> sidecarData)
        {
            int savedRowCount = 0;
            // The row count is parsed with the invariant culture. A missing, unparsable or
            // non-positive value leaves savedRowCount at 0 or below, which triggers the fallback
            // below.
            if (sidecarData.TryGetValue(CadTraverseMetadataKeys.RowCount, out string? rawCount))
            {
                _ = int.TryParse(rawCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out savedRowCount);
            }

            if (savedRowCount <= 0)
            {
                // Fallback count: the largest value DelegateCache.Instance.ParseBracketedIndex
                // returns for any key, or 0 when the dictionary has no keys, in which case no rows
                // are read.
                savedRowCount = sidecarData.Keys.Select(DelegateCache.Instance.ParseBracketedIndex).DefaultIfEmpty(0).Max();
            }

            List<TraverseEditorRowSnapshot> rows = [];
            for (int index = 0; index < savedRowCount; index++)
            {
                // With RowCount "3", the loop reads the prefixes for indexes 0, 1 and 2. A missing
                // cell reads as an empty string, not an error.
                string prefix = $"{CadTraverseMetadataKeys.RowPrefix}{index}_";
                TraverseEditorRowSnapshot row = new(
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixStationOccupied),
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixStationObserved),
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixAzimuth),
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixDistance),
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixNorthing),
                    GetValueOrDefault(sidecarData, prefix + CadTraverseMetadataKeys.RowSuffixEasting));
                // Keeps the row if any one of its six fields has text. For example, a row with
                // only a distance is kept.
                if (!string.IsNullOrWhiteSpace(row.StationOccupied)
                    || !string.IsNullOrWhiteSpace(row.StationObserved)
                    || !string.IsNullOrWhiteSpace(row.Azimuth)
                    || !string.IsNullOrWhiteSpace(row.Distance)
                    || !string.IsNullOrWhiteSpace(row.Northing)
                    || !string.IsNullOrWhiteSpace(row.Easting))
                {
                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns defaultValue only when the key is absent. A stored empty or whitespace value is
        /// returned as it is. Key matching follows the comparer of the dictionary passed in.
        /// </summary>
        private static string GetValueOrDefault(IReadOnlyDictionary<string, string> sidecarData, string key, string defaultValue = "")
        {
            return sidecarData.TryGetValue(key, out string? value) ? value : defaultValue;
        }

        /// <summary>
        /// Starts a CAD command that picks either the backsight point or the starting point for the
        /// open dialog. Both commands take two callbacks: the first stores the picked point through
        /// ApplyPickedPoint, and the second only reopens the dialog, without storing anything.
        /// </summary>
        private void PickStartPoint(TraverseEditorDialogViewModel dialog, TraverseEditorDialogResult result, bool isBackSight)
        {
            if (isBackSight)
            {
                // The backsight pick gets a tolerance from GetBackSightPickTolerance and runs as a
                // Choice tool. The starting-point pick runs as a Text tool with a command-line
                // prompt.
                float tolerance = GetBackSightPickTolerance();
                ICadCommand backSightCommand = new BackSightPickCommand(
                    Engine,
                    CommandLineService,
                    tolerance,
                    point => ApplyPickedPoint(dialog, result, point, true),
                    () => PostToUiThread(dialog));
                cadInputController.StartCommand(backSightCommand, CadToolKind.Choice, false);
                return;
            }

            ICadCommand command = new TraverseEditorPickPointCommand(
                CommandLineService,
                SearchPickCoordinator.StationOccupiedPrompt,
                "Station Occupied",
                point => ApplyPickedPoint(dialog, result, point, false),
                () => PostToUiThread(dialog));
            cadInputController.StartCommand(command, CadToolKind.Text, false);
        }

        /// <summary>
        /// Stores a picked point in both the dialog and the drawing's traverse data, then reopens
        /// the dialog. The DialogResult field records which kind of pick produced the data.
        /// </summary>
        private void ApplyPickedPoint(
            TraverseEditorDialogViewModel dialog,
            TraverseEditorDialogResult result,
            ScPoint point,
            bool isBackSight)
        {
            CadOpenDocument document = documentService.ActiveDocument;
            Dictionary<string, string> sidecarData = BuildTraverseSidecarValues(
                result,
                isBackSight ? CadTraverseValueCodes.PickAStationOnScreen : CadTraverseValueCodes.PickAnObservationOnScreen);
            // Point Y is written as northing and X as easting. Both are formatted with the
            // invariant culture and the round-trip coordinate format, so they read back the same
            // on any locale, and each gets its prefix.
            string northing = CadMetadataWriter.BriefcaseLatitudePrefix + point.Y.ToString(CadSurveyValueFormats.CoordinateRoundTrip, CultureInfo.InvariantCulture);
            string easting = CadMetadataWriter.BriefcaseLongitudePrefix + point.X.ToString(CadSurveyValueFormats.CoordinateRoundTrip, CultureInfo.InvariantCulture);

            // These assignments run after BuildTraverseSidecarValues, so the picked coordinates
            // replace the snapshot's values for the same keys.
            if (isBackSight)
            {
                dialog.ApplyBackSight(point.Y, point.X);
                sidecarData[CadTraverseMetadataKeys.BackSightNorthing] = northing;
                sidecarData[CadTraverseMetadataKeys.BackSightEasting] = easting;
                sidecarData[CadTraverseMetadataKeys.BackSightNorthingPrimary] = point.X.ToString(CultureInfo.InvariantCulture);
                sidecarData[CadTraverseMetadataKeys.BackSightEastingPrimary] = point.Y.ToString(CultureInfo.InvariantCulture);
                sidecarData[CadTraverseMetadataKeys.IntersectionResult] = CadTraverseValueCodes.UseManualEntries;
            }
            else
            {
                dialog.ApplyStartingPoint(point.Y, point.X);
                sidecarData[CadTraverseMetadataKeys.StartingNorthing] = northing;
                sidecarData[CadTraverseMetadataKeys.StartingEasting] = easting;
                sidecarData[StringTable.EhX()] = point.X.ToString(CultureInfo.InvariantCulture);
                sidecarData[StringTable.Ehx()] = point.Y.ToString(CultureInfo.InvariantCulture);
            }

            // The data is stored under the traverse model node before the dialog is reopened, so
            // the stored set already holds the pick when the user sees the dialog again.
            SidecarStore.StoreValueSet(document.NodSidecarData, CadTraverseMetadataKeys.ModelNode, sidecarData, true);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
            PostToUiThread(dialog);
        }

        /// <summary>
        /// Queues the dialog to reopen on the UI thread at Background priority, after the command
        /// or callback that called this method has returned. The returned task is discarded, so
        /// Post returns at once.
        /// </summary>
        private void PostToUiThread(TraverseEditorDialogViewModel dialog)
        {
            Dispatcher.UIThread.Post(
                () => _ = RestoreTraverseEditorDialogBehindCadCommand(dialog),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows the traverse editor again with the edits it held when the pick started, and hands
        /// its answer to the same save step as the first showing.
        /// </summary>
        private async Task RestoreTraverseEditorDialogBehindCadCommand(TraverseEditorDialogViewModel dialog)
        {
            TraverseEditorDialogResult result = await ShowTraverseEditorDialogAsync.Invoke(dialog);
            // The answer is saved to whichever document is active when the dialog closes.
            await SaveTraverseDialogAsync(documentService.ActiveDocument, dialog, result);
        }

        /// <summary>Command names of the traverse editor's on-screen picks.</summary>
        private static class SearchPickCoordinator
        {
            /// <summary>
            /// Command name given to TraverseEditorPickPointCommand for the starting-point pick;
            /// the backsight pick does not use it.
            /// </summary>
            public const string StationOccupiedPrompt = "StationOccupiedPrompt";
        }

        /// <summary>
        /// Records the outcome of a set-along-boundary command, makes sure the document lists the
        /// SurveyorTools application, and then signals completion.
        /// </summary>
        private void HandleSetAlongBoundaryResult(
            CadOpenDocument document,
            TraverseEditorDialogResult result,
            TraverseEditorSetAlongBoundaryResult commandResult)
        {
            // Cancellation is checked first, so a result that is both cancelled and successful is
            // recorded as Canceled.
            string field = commandResult.Cancelled
                ? CadTraverseValueCodes.Canceled
                : commandResult.Success
                    ? CadTraverseValueCodes.Success
                    : CadTraverseValueCodes.Failure;
            // Unlike the pick-on-screen handler, a cancelled run still writes the traverse data,
            // with Canceled as the result field.
            WriteTraverseSidecar(document, result, field);
            // The case-insensitive check keeps the application name from being added twice. For
            // example, an entry differing only in letter case counts as already present.
            if (!document.RegisteredApplications.Contains(CadMetadataWriter.SurveyorToolsAppName, StringComparer.OrdinalIgnoreCase))
            {
                document.RegisteredApplications.Add(CadMetadataWriter.SurveyorToolsAppName);
            }
            // Refreshes again after the application list may have changed, since
            // WriteTraverseSidecar refreshed before the name was added.
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
        }

        /// <summary>
        /// Records the outcome of a pick-on-screen command. A cancelled run writes nothing and only
        /// signals completion.
        /// </summary>
        private void HandlePickOnScreenResult(CadOpenDocument document, TraverseEditorPickOnScreenResult result)
        {
            if (result.Cancelled)
            {
                commandCompleted?.Invoke();
                return;
            }

            // Wraps the command's snapshot as a Pick action, so the stored DialogAction says Pick
            // whatever button opened the dialog.
            TraverseEditorDialogResult pickResult = new(TraverseEditorDialogAction.Pick, result.Snapshot);
            WriteTraverseSidecar(document, pickResult, result.Success ? CadTraverseValueCodes.Success : CadTraverseValueCodes.Failure);
            // A failed pick still stores its data, marked Failure, but skips the extra refresh and
            // redraw.
            if (result.Success)
            {
                documentService.RefreshActiveDocument();
                RefreshViewState();
                redrawRequested?.Invoke();
            }

            commandCompleted?.Invoke();
        }

        /// <summary>
        /// Checks that the loop number and the starting traverse number are present and parse as
        /// whole numbers. The message is empty on success.
        /// </summary>
        private static bool TryValidateTraverseSnapshot(
            TraverseEditorDialogSnapshot snapshot,
            out string message)
        {
            if (string.IsNullOrWhiteSpace(snapshot.LoopNumber) || string.IsNullOrWhiteSpace(snapshot.StartingTraverseNumber))
            {
                message = "Loop number and trav number are required.";
                return false;
            }

            // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so "-3" and
            // " 12 " pass. "1.5", "1,000" and values beyond the int range fail.
            if (!int.TryParse(snapshot.LoopNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                || !int.TryParse(snapshot.StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                message = "Loop number and starting trav number must be whole numbers.";
                return false;
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Stores the dialog result under the traverse model node, then marks the engine dirty and
        /// refreshes the document and view state. It does not redraw; callers do that when needed.
        /// </summary>
        private void WriteTraverseSidecar(
            CadOpenDocument document,
            TraverseEditorDialogResult result,
            string field)
        {
            SidecarStore.StoreValueSet(document.NodSidecarData, CadTraverseMetadataKeys.ModelNode, BuildTraverseSidecarValues(result, field), true);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
        }

        /// <summary>
        /// Builds the full key/value set for a traverse dialog result, with fixed codes, the
        /// snapshot's settings, its closure figures and one key group per row. The dictionary
        /// ignores letter case, and indexer initializers assign, so a key repeated later replaces
        /// the earlier value instead of throwing.
        /// </summary>
        private static Dictionary<string, string> BuildTraverseSidecarValues(
            TraverseEditorDialogResult result,
            string field)
        {
            TraverseEditorDialogSnapshot snapshot = result.Snapshot;
            Dictionary<string, string> sidecarData = new(StringComparer.OrdinalIgnoreCase)
            {
                [CadMetadataWriter.AppNameKey] = CadTraverseMetadataKeys.AppName,
                [CadMetadataWriter.ModelNodeKey] = CadTraverseMetadataKeys.ModelNode,
                [CadSetoutMetadataKeys.WorkbookType] = CadTraverseMetadataKeys.AppName,
                [CadTraverseMetadataKeys.SetoutMethod] = snapshot.SetAlongBoundary
                    ? CadTraverseValueCodes.SetAlongBoundary
                    : CadTraverseValueCodes.ByTraverse,
                [StringTable.EIB()] = snapshot.SetAlongBoundary
                    ? StringTable.CachedText12409()
                    : StringTable.baj(),
                [CadTraverseMetadataKeys.FieldMethod] = snapshot.Encoding
                    ? CadTraverseValueCodes.Encoding
                    : CadTraverseValueCodes.PickOnScreen,
                [CadTraverseMetadataKeys.AdjustmentMethod] = snapshot.CompassAdjustment
                    ? CadTraverseValueCodes.CompassAdjustment
                    : snapshot.TransitAdjustment
                        ? CadTraverseValueCodes.TransitAdjustment
                        : string.Empty,
                [CadTraverseMetadataKeys.LoopNumber] = snapshot.LoopNumber,
                [CadTraverseMetadataKeys.StartingTraverseNumber] = snapshot.StartingTraverseNumber,
                [CadTraverseMetadataKeys.StartingNorthing] = snapshot.StartingNorthing,
                [CadTraverseMetadataKeys.StartingEasting] = snapshot.StartingEasting,
                [CadTraverseMetadataKeys.BackSightNorthing] = snapshot.BackSightNorthing,
                [CadTraverseMetadataKeys.BackSightEasting] = snapshot.BackSightEasting,
                [CadTraverseMetadataKeys.TotalLength] = snapshot.TotalLength,
                [CadTraverseMetadataKeys.ErrorNorthing] = snapshot.ErrorNorthing,
                [CadTraverseMetadataKeys.ErrorEasting] = snapshot.ErrorEasting,
                [CadTraverseMetadataKeys.LinearError] = snapshot.LinearError,
                [CadTraverseMetadataKeys.WorkbookType] = CadTraverseValueCodes.ModelSpaceTraverseEditor,
                [CadTraverseMetadataKeys.InsertionScale] = CadTraverseValueCodes.InsertionScale(CadInsertionScale.Unitless),
                [CadTraverseMetadataKeys.IntersectionResult] = CadTraverseValueCodes.UseManualEntries,
                [CadTraverseMetadataKeys.RegisteredApplication] = CadMetadataWriter.SurveyorToolsAppName,
                [CadTraverseMetadataKeys.ObservationOffsetAction] = CadTraverseValueCodes.ObservationOffsetActionValue(ObservationOffsetAction.NoAction),
                [CadTraverseMetadataKeys.LastUpdated] = CadTraverseValueCodes.NotModeled,
                [StringTable.EIE()] = StringTable.CachedText12419(),
                [StringTable.boR()] = CadTraverseMetadataKeys.ModelNode,
                [CadTraverseMetadataKeys.DialogAction] = result.Action.ToString(),
                [CadTraverseMetadataKeys.DialogResult] = field,
                [CadTraverseMetadataKeys.UpdatedUtc] = DateTimeOffset.UtcNow.ToString(CadSurveyValueFormats.DateTimeOffsetRoundTrip)
            };

            // The count covers every snapshot row, blank ones included. The reader uses it to
            // bound its loop, then drops the blank rows.
            sidecarData[CadTraverseMetadataKeys.RowCount] = snapshot.Rows.Count.ToString(CultureInfo.InvariantCulture);
            for (int index = 0; index < snapshot.Rows.Count; index++)
            {
                TraverseEditorRowSnapshot row = snapshot.Rows[index];
                // For two rows this writes RowPrefix + "0_" and RowPrefix + "1_" groups of six
                // keys each. These are the exact keys ParseTraverseRows reads.
                string prefix = $"{CadTraverseMetadataKeys.RowPrefix}{index}_";
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixStationOccupied] = row.StationOccupied;
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixStationObserved] = row.StationObserved;
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixAzimuth] = row.Azimuth;
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixDistance] = row.Distance;
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixNorthing] = row.Northing;
                sidecarData[prefix + CadTraverseMetadataKeys.RowSuffixEasting] = row.Easting;
            }

            return sidecarData;
        }

        /// <summary>
        /// Same store, dirty and refresh sequence as WriteTraverseSidecar, but for a setting-points
        /// result under the setout model node.
        /// </summary>
        private void WriteSettingPointsSidecar(
            CadOpenDocument document,
            GenerateSettingPointsDialogResult result,
            string field)
        {
            SidecarStore.StoreValueSet(document.NodSidecarData, CadSetoutMetadataKeys.ModelNode, BuildSettingPointsValues(result, field), true);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
        }

        /// <summary>
        /// DialogMethod records the method the user chose, while SelectedSettingPointMethod is
        /// always NearestFromTraverseStation, whatever the choice.
        /// </summary>
        private static Dictionary<string, string> BuildSettingPointsValues(GenerateSettingPointsDialogResult result, string field)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [CadMetadataWriter.AppNameKey] = CadSetoutMetadataKeys.AppName,
                [CadMetadataWriter.ModelNodeKey] = CadSetoutMetadataKeys.ModelNode,
                [CadSetoutMetadataKeys.WorkbookType] = StringTable.axB(),
                [CadSetoutMetadataKeys.DialogMethod] = result.Method.ToString(),
                [CadSetoutMetadataKeys.SelectedSettingPointMethod] = GenerateSettingPointsMethod.NearestFromTraverseStation.ToString(),
                [CadSetoutMetadataKeys.RequestedOutput] = CadSetoutMetadataKeys.Output,
                [CadMetadataWriter.SettingPointAction] = CadSetoutMetadataKeys.SettingPointAction,
                [CadMetadataWriter.SettingPointCommand] = CadSetoutMetadataKeys.SettingPointCommand,
                [CadMetadataWriter.SettingPointUpdateKey] = CadSetoutValueCodes.CurrentVersion,
                [CadTraverseMetadataKeys.RegisteredApplication] = CadMetadataWriter.SurveyorToolsAppName,
                [StringTable.boR()] = CadSetoutMetadataKeys.ModelNode,
                [CadTraverseMetadataKeys.DialogResult] = field,
                [CadTraverseMetadataKeys.UpdatedUtc] = DateTimeOffset.UtcNow.ToString(CadSurveyValueFormats.DateTimeOffsetRoundTrip)
            };
        }

        /// <summary>
        /// Reads back the method stored in DialogMethod, matching enum names case-insensitively. A
        /// missing or unparsable value gives NearestFromTraverseStation. Enum.TryParse also accepts
        /// numeric text, so a number parses even if no member has that value.
        /// </summary>
        private static GenerateSettingPointsMethod ParseSettingPointsMethod(IReadOnlyDictionary<string, string> sidecarData)
        {
            if (!sidecarData.TryGetValue(CadSetoutMetadataKeys.DialogMethod, out string? value)
                || !Enum.TryParse(value, true, out GenerateSettingPointsMethod method))
            {
                return GenerateSettingPointsMethod.NearestFromTraverseStation;
            }

            return method;
        }

        /// <summary>
        /// Same store, dirty and refresh sequence for a setout-points result. The node name
        /// StringTable.axY() matches the ModelNodeKey value that BuildSetoutPointsValues writes.
        /// </summary>
        private void WriteSetoutPointsSidecar(
            CadOpenDocument document,
            CreateSetoutPointsDialogResult result,
            string field)
        {
            SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axY(), BuildSetoutPointsValues(result, field), true);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
        }

        /// <summary>
        /// Maps seven named units to their StringTable text. Any other value, Unitless included,
        /// gives an empty string.
        /// </summary>
        private static string GetInsertionScaleUnit(CadInsertionScale scale)
        {
            return scale switch
            {
                CadInsertionScale.Inches => StringTable.EIh(),
                CadInsertionScale.Feet => StringTable.EII(),
                CadInsertionScale.Miles => StringTable.EIi(),
                CadInsertionScale.Millimeters => StringTable.CachedString6536(),
                CadInsertionScale.Centimeters => StringTable.EIJ(),
                CadInsertionScale.Meters => StringTable.bKh(),
                CadInsertionScale.Kilometers => StringTable.EIj(),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Builds the key/value set for a setout-points result. Numbers are written with the
        /// invariant culture, so the decimal point does not change with the user's locale, and enum
        /// choices are written by name.
        /// </summary>
        private static Dictionary<string, string> BuildSetoutPointsValues(CreateSetoutPointsDialogResult result, string field)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [CadMetadataWriter.AppNameKey] = StringTable.Pn(),
                [CadMetadataWriter.ModelNodeKey] = StringTable.axY(),
                [StringTable.bUY()] = StringTable.GetString16772(),
                [CadSetoutMetadataKeys.WorkbookType] = StringTable.axx(),
                [StringTable.PQ()] = result.StartingPointNumber.ToString(CultureInfo.InvariantCulture),
                [StringTable.dTX()] = result.CreationMethod.ToString(),
                [StringTable.dTx()] = result.MarkerSize.CircleDiameterMode.ToString(),
                [StringTable.PW()] = result.MarkerSize.CircleDiameterOverride.ToString(CultureInfo.InvariantCulture),
                [StringTable.dTY()] = result.MarkerSize.TextSizeMode.ToString(),
                [StringTable.PZ()] = result.MarkerSize.TextSizeOverride.ToString(CultureInfo.InvariantCulture),
                [StringTable.EIK()] = StringTable.EIk(),
                [StringTable.EIL()] = StringTable.EIl(),
                [StringTable.EIM()] = StringTable.EIm(),
                [StringTable.EIN()] = StringTable.EIn(),
                [CadMetadataWriter.SettingPointCommand] = StringTable.boc(),
                [StringTable.EIO()] = StringTable.CachedText12384(),
                [CadTraverseMetadataKeys.RegisteredApplication] = CadMetadataWriter.SurveyorToolsAppName,
                [StringTable.EIo()] = StringTable.EIP(),
                [StringTable.EIp()] = StringTable.EIQ(),
                [CadTraverseMetadataKeys.DialogAction] = result.Action.ToString(),
                [StringTable.boR()] = StringTable.axY(),
                [CadTraverseMetadataKeys.DialogResult] = field,
                [CadTraverseMetadataKeys.UpdatedUtc] = DateTimeOffset.UtcNow.ToString(CadSurveyValueFormats.DateTimeOffsetRoundTrip)
            };
        }

        /// <summary>
        /// Hands a saved value to the dialog only when it holds text, so blank saved values leave the
        /// dialog's own value in place.
        /// </summary>
        private static void SetIfPresent(string? value, Action<string> apply)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                apply(value);
            }
        }
    }
}
