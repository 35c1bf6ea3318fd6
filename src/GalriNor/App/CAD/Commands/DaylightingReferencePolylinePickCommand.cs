/*
 * Lets an awaiting caller obtain one polyline. Each click hit-tests the drawing within the pick
 * tolerance; on a polyline with at least two vertices it selects that polyline, completes,
 * resolves SelectionTask with it and raises Completed. A miss, or a polyline with fewer vertices,
 * logs a message and repeats the prompt. Blank text or Cancel resolve the task with null instead.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Single-click command that picks one polyline and completes immediately.
/// Used for daylighting design reference selection.
/// Cancel returns null via the completion task.
/// </summary>
public sealed class DaylightingReferencePolylinePickCommand : ICadCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing workspace;
    private readonly CommandHistory commandLine;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting SelectionTask from running inline inside
    /// the click or cancel handler.
    /// </summary>
    private readonly TaskCompletionSource<ScPolyline?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool isComplete;

    public DaylightingReferencePolylinePickCommand(CadDrawing workspace, CommandHistory commandLine)
    {
        this.workspace = workspace;
        this.commandLine = commandLine;
    }

    public event EventHandler? Completed;

    public string Name => MainWindow.DaylightingReferencePolylinePickCommandName;
    public CadToolKind Tool => CadToolKind.Pin;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }
    /// <summary>
    /// Object picking stays on until a polyline is chosen or the command is cancelled.
    /// </summary>
    public bool IsPickingObject => !IsComplete;
    public Task<ScPolyline?> SelectionTask => completion.Task;
    public CadToolMode InputMode => CadToolMode.Select;

    public void Start()
    {
        commandLine.Record(MainWindow.LogPromptDaylightingReferencePolyline);
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
            return false;

        CompleteCancelled(MainWindow.LogDaylightingReferencePolylineCancelled);
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        var point = workspace.HitTestEntityWithTolerance(worldPoint, workspace.PickToleranceScreenPixels);
        if (point is not ScPolyline polyline)
        {
            commandLine.Record(MainWindow.LogNoPolylineIdentifiedAtSelectedPoint);
            commandLine.Record(MainWindow.LogPromptDaylightingReferencePolyline);
            return;
        }

        // A polyline with fewer than two vertices is rejected, and the user is prompted again.
        if (polyline.Vertices.Count < 2)
        {
            commandLine.Record(MainWindow.LogPromptSelectSourcePolyline);
            commandLine.Record(MainWindow.LogPromptDaylightingReferencePolyline);
            return;
        }

        workspace.Selection.SetSelectionRange(workspace.Entities, [polyline]);
        commandLine.Record(MainWindow.LogDaylightingReferencePolylineSelected + polyline.LayerName);
        IsComplete = true;
        // TrySetResult does not throw if the task has already been resolved.
        completion.TrySetResult(polyline);
        Completed?.Invoke(this, EventArgs.Empty);
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool drawPoints)
    {
    }

    public void Cancel()
    {
        CompleteCancelled(MainWindow.LogDaylightingReferencePolylineCancelled);
    }

    private void CompleteCancelled(string message)
    {
        // Returns early after a pick or an earlier cancel, so on this path the message, the null
        // result and the Completed event each happen at most once.
        if (IsComplete)
            return;

        commandLine.Record(message);
        IsComplete = true;
        completion.TrySetResult(null);
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
