/*
 * Routes command-line input, block attribute edits, title technical description actions and GNSS
 * workspace actions for the main window, all against the document service's active document and
 * its engine. Typed input flows from SubmitCommandLineAsync into SwitchProfileAsync, which tries
 * an environment-specific path, then TryRunCadCommandAsync, then the command dispatcher. The edit
 * and command methods share the redrawRequested and commandCompleted callbacks, and they call
 * RefreshViewState after changing the engine so the view reflects the new state.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.LotAdjustment;
using CadUndoCommands;
using CloudSync2;
using Collections;
using Core;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Dispatches straight to the command dispatcher with a silent context, bypassing
    /// SwitchProfileAsync's fallback chain, its error handling and its commandCompleted
    /// notification.
    /// </summary>
    private async Task ExecuteCommandSilentlyAsync(string commandName)
    {
        this.UpdateSketchHover(commandName);
        await this.commandDispatcher.ExecuteAsync(commandName, this.BuildCommandContext(true), true);
    }

    private async Task<OneProcessWorkflowTitleTechDescActionResult> ApplyTitleTechDescAsync(IReadOnlyList<BoundaryCourse> courses)
    {
        // With no open document there is no ActiveDocument to draw into, so this returns before
        // any recording or message dialog.
        if (this.documentService.OpenDocuments.Count == 0)
        {
            return OneProcessWorkflowTitleTechDescActionResult.A(StringTable.FCN());
        }
        CadOpenDocument activeDocument = this.documentService.ActiveDocument;
        OneProcessWorkflowTitleTechDescActionResult actionResult = new ProcessWorkflowRunner().AddTraverseToDrawing(activeDocument.Engine, activeDocument.NodSidecarData, courses);
        this.CommandLineService.Record(actionResult.Message);
        if (actionResult.Success)
        {
            this.documentService.RefreshActiveDocument();
            this.RefreshViewState();
            (float width, float height) = this.GetCanvasSize();
            if (width > 0f && height > 0f)
            {
                this.ZoomExtents(width, height);
            }
            else
            {
                this.redrawRequested?.Invoke();
            }
            await this.ShowMessageAsync(StringTable.Ie(), actionResult.Message);
            return actionResult;
        }
        // A failed draw still reports its message but leaves the document and view unrefreshed.
        await this.ShowMessageAsync(StringTable.Ie(), actionResult.Message);
        return actionResult;
    }

    /// <summary>
    /// Writes the title technical description calls to a text file the user picks, through the
    /// same runner that draws them.
    /// </summary>
    private async Task<OneProcessWorkflowTitleTechDescActionResult> WriteTitleTdFileAsync(IReadOnlyList<BoundaryCourse> courses)
    {
        if (this.documentService.OpenDocuments.Count == 0)
        {
            return OneProcessWorkflowTitleTechDescActionResult.A(StringTable.FCN());
        }
        CadOpenDocument activeDocument = this.documentService.ActiveDocument;
        // An unset picker delegate is treated the same as a cancelled pick, giving a null path.
        string? outputPath = this.PickOneProcessWorkflowTitleTdSaveFileAsync is null
            ? null
            : await this.PickOneProcessWorkflowTitleTdSaveFileAsync(activeDocument.DrawingName + ".txt");
        // A null or blank path ends the export with a failure result, before the runner is called
        // and before anything is recorded.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure(StringTable.Fkw());
        }
        OneProcessWorkflowTitleTechDescActionResult actionResult = new ProcessWorkflowRunner().ExportCallsToFile(activeDocument.NodSidecarData, courses, outputPath);
        this.CommandLineService.Record(actionResult.Message);
        if (actionResult.Success)
        {
            // Only a successful export marks the engine dirty and refreshes the document.
            this.Engine.MarkDirty();
            this.documentService.RefreshActiveDocument();
        }
        return actionResult;
    }

    internal async Task EditBlockAttributesCoreAsync(ScBlockReference blockReference)
    {
        // The reference must still belong to the engine's entities and carry attributes; otherwise
        // the command ends at once without opening the dialog.
        if (!this.Engine.Entities.Contains(blockReference) || !blockReference.HasAttributes())
        {
            this.CommandLineService.Record(StringTable.FCn());
            this.commandCompleted?.Invoke();
            return;
        }
        // Selecting the block before the dialog opens makes it the highlighted entity while the
        // user edits.
        this.Engine.Selection.SetSelection(this.Engine.Entities, blockReference);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        // The snapshot is taken before any change but pushed only after a confirmed edit, so
        // cancelling leaves the undo stack untouched.
        EntitiesUndoAction undoAction = new EntitiesUndoAction(StringTable.FCO(), this.Engine.Entities, null);
        BlockAttributeEditorResult? blockAttributeEditorResult = await this.ShowBlockAttributeEditorDialogAsync(new BlockAttributeEditorDialogViewModel(blockReference));
        if (blockAttributeEditorResult == null)
        {
            this.CommandLineService.Record(StringTable.FCo());
            this.commandCompleted?.Invoke();
            return;
        }
        // Dialog values are queued per tag, case-insensitively, so repeated tags are consumed in
        // order: with NAME=A then NAME=B returned and three NAME attributes, the first gets A, the
        // second B, and the third keeps its old value.
        Dictionary<string, Queue<string>> dictionary = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (BlockAttributeValue value in blockAttributeEditorResult.Values)
        {
            if (!dictionary.TryGetValue(value.Tag, out Queue<string>? queue))
            {
                queue = new Queue<string>();
                dictionary[value.Tag] = queue;
            }
            queue.Enqueue(value.Value);
        }
        List<ScBlockAttributeReference> list = new List<ScBlockAttributeReference>();
        foreach (ScBlockAttributeReference item in blockReference.Attributes)
        {
            // An attribute whose tag has no queued value left keeps its current value.
            string newValue = ((dictionary.TryGetValue(item.Tag, out Queue<string>? pendingValues) && pendingValues.Count > 0) ? pendingValues.Dequeue() : item.Value);
            list.Add(item.WithValue(newValue));
        }
        // Tags already present on the block, collected so that only definitions missing from the
        // block can add new references below.
        HashSet<string> hashSet = new HashSet<string>(blockReference.Attributes.Select((ScBlockAttributeReference item) => item.Tag), StringComparer.OrdinalIgnoreCase);
        foreach (ScBlockAttributeDefinition attributeDefinition in blockReference.Definition.AttributeDefinitions)
        {
            // A new reference is added only for a non-constant definition that still has an
            // unconsumed dialog value; constant definitions never gain a reference here.
            if (!hashSet.Contains(attributeDefinition.Tag) && !attributeDefinition.IsConstant && dictionary.TryGetValue(attributeDefinition.Tag, out Queue<string>? remainingValues) && remainingValues.Count > 0)
            {
                list.Add(attributeDefinition.ToAttributeReference(remainingValues.Dequeue()));
            }
        }
        // The undo action goes onto the stack before the attributes are replaced, so undo restores
        // the pre-edit entity state.
        this.Engine.PushUndo(undoAction);
        blockReference.SetAttributes((IEnumerable<ScBlockAttributeReference>)list);
        this.Engine.MarkDirty();
        this.CommandLineService.Record(StringTable.FCP());
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// As async void it cannot be awaited, so callers cannot observe when the edit finishes or
    /// whether it threw.
    /// </summary>
    private async void RunBlockAttributeEditAsync(ScBlockReference blockReference)
    {
        await this.EditBlockAttributesCoreAsync(blockReference);
    }

    internal async Task SwitchProfileAsync(string commandName, bool silent)
    {
        try
        {
            MainWindowViewModel.ReportCadCommandStatus(commandName, StringTable.FCr());
            string normalizedName = CadCommandInfo.NormalizeName(commandName);
            // Short-circuiting means ExecuteCadCommandAsync runs only in an unsupported
            // environment for a matching key that the dispatcher can resolve; returning true ends
            // the command here.
            bool flag = MainWindowViewModel.IsUnsupportedEnvironment() && MainWindowViewModel.MatchesCommandKey(normalizedName) && this.commandDispatcher.TryResolve(commandName, out CadCommandInfo commandInfo) && await this.ExecuteCadCommandAsync(commandInfo, commandName);
            if (flag)
            {
                return;
            }
            if (await this.TryRunCadCommandAsync(commandName))
            {
                // After a successful CAD command, the dispatcher may yield resolved input for
                // repeat handling, which is echoed to the command line.
                if (this.commandDispatcher.TryRecordRepeatCommand(commandName, out string resolvedInput))
                {
                    this.SendCommandLineInput(commandName, resolvedInput, true, StringTable.aB());
                }
                return;
            }
            // Last resort: the dispatcher runs the command with the caller's silent flag.
            this.UpdateSketchHover(commandName);
            await this.commandDispatcher.ExecuteAsync(commandName, this.BuildCommandContext(silent), silent);
        }
        catch (Exception ex)
        {
            string message = MainWindowViewModel.GetErrorMessage(ex);
            // One specific error message is only logged; every other exception also reports its
            // type name and message as command status.
            if (message == StringTable.EFS())
            {
                AppLogger.WriteLog(StringTable.FCS() + commandName);
                AppLogger.WriteLog(StringTable.FCs() + ex);
                AppLogger.LogException(ex, StringTable.FCS() + commandName);
            }
            else
            {
                MainWindowViewModel.ReportCadCommandStatus(commandName, StringTable.efH() + ex.GetType().Name + StringTable.bIz() + ex.Message);
                AppLogger.LogException(ex, StringTable.FCT() + commandName);
            }
            this.StatusText = message;
            // The command-line text is prefixed differently depending on whether the message is
            // that specific one and on the environment check.
            this.CommandLineService.Record(message == StringTable.EFS() ? message : (MainWindowViewModel.IsUnsupportedEnvironment() ? StringTable.FCU() + message : StringTable.FCt() + message));
            this.RefreshViewState();
        }
        finally
        {
            // Runs on every exit, including the early returns and caught errors, so listeners
            // waiting for completion are always notified.
            this.commandCompleted?.Invoke();
        }
    }

    private async Task SubmitCommandLineAsync()
    {
        string inputText = this.CommandLine.InputText;
        // Input is cleared before running the command so the line is empty even when the command
        // fails.
        this.CommandLine.InputText = string.Empty;
        // While the sketchpad is enabled, submitting blank input commits the pending sketch
        // operation instead of dispatching a command.
        if (this.Engine.Sketchpad.IsEnabled && string.IsNullOrWhiteSpace(inputText))
        {
            this.Engine.Sketchpad.TryCommitOperation();
            this.RefreshViewState();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
            return;
        }
        await this.SwitchProfileAsync(inputText, false);
    }

    private async Task<GnssCadWorkspaceActionResult> ExecuteWorkspaceActionAsync(ControlActionPair request)
    {
        CadOpenDocument document = this.documentService.ActiveDocument;
        // The project is loaded from the document's sidecar data on each call and saved back only
        // when the action succeeds, so changes made by a failed action are not persisted.
        GnssProject project = this.gnssProjectStore.LoadProject(document.NodSidecarData, document.DrawingName, MainWindowViewModel.GetDocumentPath(document));
        GnssCadWorkspaceActionResult actionResult = await this.ExecuteProjectActionAsync(project, request);
        if (actionResult.Succeeded)
        {
            this.gnssProjectStore.SaveProject(document.NodSidecarData, project, MainWindowViewModel.GetDocumentPath(document));
            document.Engine.MarkDirty();
            this.RefreshViewState();
            this.redrawRequested?.Invoke();
        }
        return actionResult;
    }
}
