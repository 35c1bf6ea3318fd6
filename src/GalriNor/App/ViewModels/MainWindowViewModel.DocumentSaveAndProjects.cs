/*
 * Reads and writes traverse rows from files the user picks, and saves the active CAD document
 * together with its GNSS project data. The traverse read and write methods each pick a path and
 * call TraverseDrawingBuilder. They record a history entry through WriteTraverseSidecar whether
 * the file step succeeds or fails, and they raise commandCompleted at the end, cancel included.
 * Every document save ends in the three-argument SaveDocumentAsync, which writes through
 * seltaNoProjectService, marks the document saved and refreshes status and view.
 * TrySaveDocumentAsync first runs the create-project dialog when the document has no FilePath, so
 * callers must read the path again after it returns.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services;
using GalriNor.App.Services.Gnss;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SCtext = global::Localization.StringTable;
using VbCos = Microsoft.VisualBasic.CompilerServices.Conversions;
using VbStr = Microsoft.VisualBasic.CompilerServices.StringType;

namespace GalriNor.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {

        /// <summary>
        /// Replaces the dialog's rows with the rows read from the file. On failure it instead
        /// writes the result passed in, under a preview-failed label, so the sidecar history still
        /// gets an entry.
        /// </summary>
        private async Task ReadTraverseFileAsync(CadOpenDocument document, TraverseEditorDialogViewModel dialog, global::GalriNor.App.Models.Survey.TraverseEditorDialogResult result)
        {
            string? file_path = await PickTraverseEditorReadFileAsync();
            // A null, empty or whitespace path counts as a cancel, and commandCompleted is still
            // raised so the command ends.
            if (string.IsNullOrWhiteSpace(file_path))
            {
                CommandLineService.Record(SCtext.Cmdline_TraverseReadCancelled());
                commandCompleted?.Invoke();
                return;
            }

            try
            {
                IReadOnlyList<global::GalriNor.App.Models.Survey.TraverseEditorRowSnapshot> rows = global::TiePoints.TraverseDrawingBuilder.ReadTraverseRows(file_path);
                dialog.LoadRows(rows);
                // BuildResult runs after LoadRows so the Reload snapshot holds the rows just read
                // rather than the earlier result.
                global::GalriNor.App.Models.Survey.TraverseEditorDialogResult reloaded = dialog.BuildResult(global::GalriNor.App.Models.Survey.TraverseEditorDialogAction.Reload);
                WriteTraverseSidecar(document, reloaded, SCtext.Survey_TraverseHistory_ReloadLabel());
                CommandLineService.Record($"{SCtext.Cmdline_TraverseReadDoneI()}{rows.Count}{SCtext.Cmdline_ReadSuffix_1()}{Path.GetFileName(file_path)}{SCtext.GlobalCmdInfo()}");
            }
            catch (Exception ex)
            {
                WriteTraverseSidecar(document, result, SCtext.Survey_TraverseHistory_PreviewFailedLabel());
                CommandLineService.Record($"{SCtext.Cmdline_TraverseReadFailure()}{ex.Message}");
                await ShowMessageAsync(SCtext.Dlg_Default_TraverseFileFailT(), $"{SCtext.Dlg_Survey_TraverseReadFailCtx()}{ex.Message}");
            }

            // Reached after both success and a caught failure, so each run that is not cancelled
            // signals completion once.
            commandCompleted?.Invoke();
        }

        private async Task WriteTraverseFileAsync(CadOpenDocument document, TraverseEditorDialogViewModel dialog, global::GalriNor.App.Models.Survey.TraverseEditorDialogResult result)
        {
            string? file_path = await PickTraverseEditorWriteFileAsync();
            if (string.IsNullOrWhiteSpace(file_path))
            {
                CommandLineService.Record(SCtext.Cmdline_TraverseWriteCancelled());
                commandCompleted?.Invoke();
                return;
            }

            try
            {
                // Writes the snapshot carried by the result passed in. The rows are not rebuilt
                // from the dialog.
                global::TiePoints.TraverseDrawingBuilder.WriteTraverseRows(file_path, result.Snapshot);
                WriteTraverseSidecar(document, result, SCtext.Survey_TraverseHistory_SwitchToTextLabel());
                CommandLineService.Record($"{SCtext.Cmdline_TraverseWriteDone()}{Path.GetFileName(file_path)}{SCtext.GlobalCmdInfo()}");
            }
            catch (Exception ex)
            {
                WriteTraverseSidecar(document, result, SCtext.Survey_TraverseHistory_SaveFailedLabel());
                CommandLineService.Record($"{SCtext.Cmdline_TraverseWriteFailure()}{ex.Message}");
                await ShowMessageAsync(SCtext.Dlg_Default_TraverseFileFailT(), $"{SCtext.Dlg_Survey_TraverseWriteFailCtx()}{ex.Message}");
            }

            commandCompleted?.Invoke();
        }
        /// <summary>
        /// Returns true on success. Any exception is reported to the status text, the command line
        /// and a message box, and the method returns false instead of rethrowing. With
        /// apply_drawing_name, a path such as "C:\jobs\Site A.nez" renames the drawing to "Site A",
        /// while a blank file name keeps the old name.
        /// </summary>
        private async Task<bool> SaveDocumentAsync(CadOpenDocument open_document, string file_path, bool apply_drawing_name)
        {
            try
            {
                string project_name = Path.GetFileNameWithoutExtension(file_path);
                if (apply_drawing_name)
                {
                    open_document.DrawingName = string.IsNullOrWhiteSpace(project_name) ? open_document.DrawingName : project_name;
                }

                await seltaNoProjectService.SaveProjectAsync(
                    file_path,
                    open_document.Engine,
                    open_document.DrawingName,
                    open_document.AppMetadata,
                    open_document.NodSidecarData,
                    open_document.RegisteredApplications);
                // MarkStateSaved and the FilePath update run only after SaveProjectAsync
                // completes, so a failed write leaves the saved state and path unchanged.
                open_document.MarkStateSaved();
                if (apply_drawing_name)
                {
                    open_document.FilePath = file_path;
                }

                // Falls back to BridgeSourceFilePath while FilePath is still null, which can
                // happen when apply_drawing_name is false on a document that has never been saved.
                open_document.CommandManager.SetClipboardText(
                    open_document.DrawingName,
                    open_document.FilePath ?? open_document.BridgeSourceFilePath);
                PinRecentFile(file_path);
                StatusText = $"{SCtext.StatusOpeningGnssProject()}{Path.GetFileName(file_path)}";
                CommandLineService.Record(StatusText);
                RefreshViewState();
                redrawRequested?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                StatusText = $"{SCtext.StatusGnssProjectLoadFailure()}{ex.Message}";
                CommandLineService.Record(StatusText);
                RefreshViewState();
                await ShowMessageAsync(SCtext.DialogOpenGnssProjectFailedTitle(), $"{SCtext.DialogOpenGnssProjectFailedBody()}{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A document that already has a path is saved in place. Otherwise, dismissing the
        /// create-project dialog returns false with no message. A failed project-storage write is
        /// reported and returns false without saving the drawing.
        /// </summary>
        private async Task<bool> TrySaveDocumentAsync(CadOpenDocument open_document)
        {
            if (!string.IsNullOrWhiteSpace(open_document.FilePath))
            {
                return await SaveDocumentAsync(open_document, open_document.FilePath, true);
            }

            CreateProjectResult? create_result = await ShowCreateProjectDialogAsync(GetDocumentDisplayName(open_document));
            if (create_result is null)
            {
                return false;
            }

            try
            {
                await projectStorage.SaveProjectAsync(create_result, CancellationToken.None);
            }
            catch (Exception ex)
            {
                StatusText = $"{SCtext.StatusGnssProjectLoadFailure()}{ex.Message}";
                CommandLineService.Record(StatusText);
                await ShowMessageAsync(SCtext.DialogOpenGnssProjectFailedTitle(), $"{SCtext.DialogOpenGnssProjectFailedBody()}{ex.Message}");
                return false;
            }

            // The drawing goes to the new project's file path, with the native extension ensured.
            return await SaveDocumentAsync(open_document, EnsureNativeExtension(create_result.ProjectFilePath), true);
        }

        /// <summary>
        /// Hands the project to gnssProjectStore with the document's sidecar data and path, then
        /// marks the engine dirty so the change counts as unsaved. The document file itself is not
        /// written here.
        /// </summary>
        private async Task SaveGnssProjectAsync(global::GalriNor.App.Models.Gnss.GnssProject project)
        {
            CadOpenDocument active_document = documentService.ActiveDocument;
            gnssProjectStore.SaveProject(active_document.NodSidecarData, project, GetDocumentPath(active_document));
            active_document.Engine.MarkDirty();
            // Awaiting a completed task keeps the async signature without doing any asynchronous
            // work.
            await Task.CompletedTask;
        }

        private async Task<bool> SaveGnssProjectFileAsync(global::GalriNor.App.Models.Gnss.GnssProject project)
        {
            CadOpenDocument active_document = documentService.ActiveDocument;
            string project_file_path = GetDocumentPath(active_document);
            // This first store uses the path before saving, which may be blank for a new document.
            // The store is repeated at the end once the final path is known.
            gnssProjectStore.SaveProject(active_document.NodSidecarData, project, project_file_path);
            if (!await TrySaveDocumentAsync(active_document))
            {
                return false;
            }

            // The path is read again because TrySaveDocumentAsync may have just given an unsaved
            // document its first FilePath.
            project_file_path = GetDocumentPath(active_document);
            if (string.IsNullOrWhiteSpace(project_file_path))
            {
                return false;
            }

            project.ProjectFilePath = project_file_path;
            // Layer defaults are applied after ProjectFilePath is set and before the final store,
            // so the stored project carries both.
            global::BaselineProcessing.LayerNames.ApplyDefaults(project);
            gnssProjectStore.SaveProject(active_document.NodSidecarData, project, project_file_path);
            // A second full save writes the document again, so the file includes the sidecar data
            // stored under the final path.
            return await SaveDocumentAsync(active_document, project_file_path, true);
        }

        private async Task SaveDocumentAsync()
        {
            CadOpenDocument active_document = documentService.ActiveDocument;
            // The bool from TrySaveDocumentAsync is discarded, because a cancel or a failure has
            // already been reported or simply ends the command.
            if (string.IsNullOrWhiteSpace(active_document.FilePath))
            {
                await TrySaveDocumentAsync(active_document);
                return;
            }

            await SaveDocumentAsync(active_document, active_document.FilePath, true);
        }

        private async Task SaveDocumentAsAsync()
        {
            CadOpenDocument active_document = documentService.ActiveDocument;
            // An unsaved drawing is suggested as its DrawingName plus ".dwg", for example "Plan1"
            // becomes "Plan1.dwg". A saved one is suggested under its current file name.
            string suggested_file_name = string.IsNullOrWhiteSpace(active_document.FilePath)
                ? $"{active_document.DrawingName}.dwg"
                : Path.GetFileName(active_document.FilePath);
            SaveAsDialogResult? result = await PickSaveDrawingFileAsync(suggested_file_name);
            if (result is null || string.IsNullOrWhiteSpace(result.FilePath))
            {
                CommandLineService.Record(SCtext.Cmdline_SaveAsCancelled());
                return;
            }

            string target_file_path = result.FilePath;
            string output_ext = Path.GetExtension(target_file_path);
            // The comparison ignores case, so ".NEZ" also matches. The path is used exactly as
            // chosen, without EnsureNativeExtension.
            if (output_ext.Equals(".nez", StringComparison.OrdinalIgnoreCase))
            {
                await SaveDocumentAsync(active_document, target_file_path, true);
                return;
            }

            if (output_ext.Equals(".nex", StringComparison.OrdinalIgnoreCase))
            {
                // A .nex choice writes the target through ExportDxfToFileAsync with a .dwg extension
                // enforced instead of saving the active document.
                await ExportDxfToFileAsync(EnsureDwgExtension(target_file_path), true);
                return;
            }

            // Any other extension, ".dwg" included, is passed through EnsureNativeExtension before
            // the save.
            await SaveDocumentAsync(active_document, EnsureNativeExtension(target_file_path), true);
        }
    }
}
