using CadImport;
using Collections;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Delete Duplicates command: removes duplicate polylines and lines from the
/// drawing and reports how many of each were removed.
/// </summary>
public sealed class DeleteDuplicatesCommand : ICadCommand
{
    /// <summary>
    /// Runs entirely in Start; no user input is used.
    /// </summary>
    private readonly CadDrawing workspace;
    private readonly CommandHistory commandLine;
    private bool isComplete;

    public DeleteDuplicatesCommand(
        CadDrawing workspace,
        CommandHistory commandLine)
    {
        this.workspace = workspace;
        this.commandLine = commandLine;
    }

    public string Name => MainWindow.DeleteDuplicatesCommandName;
    public CadToolKind Tool => CadToolKind.Unknown;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }

    public void Start()
    {
        commandLine.Record(MainWindow.LogDeleteDuplicatesStarted);
        var result = new DuplicateRemover().RemoveDuplicates(workspace);
        // Separate polyline and line counts are reported only when something was removed.
        commandLine.Record(result.TotalCount > 0
            ? $"Removed {result.PolylineCount} polyline(s) and {result.LineCount} line(s)."
            : MainWindow.LogDeleteDuplicatesNone);
        isComplete = true;
    }

    public bool HandleTextInput(string input) => false;
    public void HandlePointInput(ScPoint worldPoint) { }
    public void HandlePointMove(ScPoint worldPoint) { }
    public void Draw(SKCanvas canvas, ViewTransform view, bool drawPoints) { }
    public void Cancel() => isComplete = true;
}
