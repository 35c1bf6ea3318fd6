/*
 * Logs a prompt naming the preset point number, then waits for one pick. The picked X and Y are
 * written to the command history together with the preset number and elevation, each to three
 * decimals, and the command completes. Blank text cancels with a message, while any other text is
 * left to the caller.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Records a picked world-coordinate location for a survey point together with
/// the dialog-supplied point number and elevation.
/// </summary>
public sealed class CreateSurveyPointCommand : ICadCommand
{
    private readonly CommandHistory commandLine;
    private readonly CreateSurveyPointOptions options;
    private bool isComplete;

    public CreateSurveyPointCommand(CommandHistory commandLine, CreateSurveyPointOptions options)
    {
        this.commandLine = commandLine;
        this.options = options;
    }

    public string Name => MainWindow.CreateSurveyPointCommandName;
    public CadToolKind Tool => CadToolKind.Pan;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }
    public CadToolMode InputMode => CadToolMode.Draw;

    public void Start()
    {
        commandLine.Record(MainWindow.LogPromptCreateSurveyPoint);
        commandLine.Record(StringTable.eLK() + options.PointNumber + StringTable.eLk());
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
            return false;

        commandLine.Record(MainWindow.LogCreateSurveyPointCancelled);
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(GalriNor.App.CAD.Entities.ScPoint worldPoint)
    {
        // The point is only written to the history; nothing is added to the drawing here.
        commandLine.Record($"{MainWindow.LogCreateSurveyPointPickedPoint}{options.PointNumber}@{worldPoint.X:F3},{worldPoint.Y:F3},{options.Elevation:F3}{StringTable.bKp()}");
        IsComplete = true;
    }

    public void HandlePointMove(GalriNor.App.CAD.Entities.ScPoint worldPoint)
    {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform view, bool drawPoints)
    {
    }

    /// <summary>
    /// Completes silently, unlike blank input, which also logs a cancellation message.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }
}
