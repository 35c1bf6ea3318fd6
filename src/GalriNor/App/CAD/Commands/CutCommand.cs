/*
 * Runs entirely in Start. It keeps the selected entities that ClipboardService accepts, loads them
 * into the clipboard with the current source path and session id, and only then removes them from
 * the drawing through the undo-recording removal. If nothing was captured, nothing is deleted and
 * the command ends with a message. All later input is ignored.
 */
using CadImport;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Cut command: copies the eligible selected entities to the clipboard and
/// deletes the originals.
/// </summary>
public sealed class CutCommand : ICadCommand
{
    /// <summary>
    /// Completes in Start and takes no further input.
    /// </summary>
    private readonly CadDrawing workspace;
    private readonly ClipboardService clipboardHost;
    private readonly CommandHistory commandLine;
    private readonly Func<(string? sourcePath, string? sessionId)> getSourceContext;
    private bool isComplete;

    public CutCommand(CadDrawing workspace, ClipboardService clipboardHost, CommandHistory commandLine,
        Func<(string? sourcePath, string? sessionId)> getSourceContext)
    {
        this.workspace = workspace;
        this.clipboardHost = clipboardHost;
        this.commandLine = commandLine;
        this.getSourceContext = getSourceContext;
    }

    public string Name => MainWindow.CutCommandName;
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }

    public void Start()
    {
        commandLine.Record(MainWindow.LogPromptCut);
        // Materialised with ToList so the same filtered set is both copied and removed.
        var selected = workspace.GetSelectedEntities().Where(ClipboardService.IsClipboardEligible).ToList();
        var (sourcePath, sessionId) = getSourceContext();
        var captured = clipboardHost.LoadEntities(
            selected, workspace.Layers.Layers, sourcePath, sessionId, null, false);
        // Stopping here when nothing was captured means no entity is deleted without first being
        // copied to the clipboard.
        if (captured == 0)
        {
            commandLine.Record(MainWindow.LogCutNothingCaptured);
            isComplete = true;
            return;
        }
        // Deletion goes through the undo-recording removal, labelled with the cut description, and
        // the count it returns is the one logged.
        var removed = workspace.RemoveEntitiesWithUndo(selected, MainWindow.SelectCutEntityToDelete);
        commandLine.Record($"Cut object(s); deleted {removed}");
        isComplete = true;
    }

    public bool HandleTextInput(string input) => false;
    public void HandlePointInput(ScPoint worldPoint) { }
    public void HandlePointMove(ScPoint worldPoint) { }
    public void Draw(SKCanvas canvas, ViewTransform view, bool drawPoints) { }
    public void Cancel() => isComplete = true;
}
