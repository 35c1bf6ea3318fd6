using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Imports one parcel text file and creates a closed parcel polyline.
/// </summary>
public sealed class ImportParcelTextCommand : ICadCommand
{
    private readonly CadDrawing _canvas;
    private readonly CommandHistory _output;
    private readonly BoundaryFileReader _importer = new();
    private readonly ParcelEntityConverter _polylineFactory = new();
    private bool _isComplete;

    /// <summary>
    /// Creates the command.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    public ImportParcelTextCommand(CadDrawing canvas, CommandHistory output)
    {
        _canvas = canvas;
        _output = output;
    }

    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Name => StringTable.ImportParcelTextCommandName();

    /// <summary>
    /// Gets the tool represented by this command.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Parcel2;

    /// <summary>
    /// Gets a value indicating whether the import has completed.
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Gets a value indicating that this command needs a file path.
    /// </summary>
    public bool AcceptsRawTextInput => true;

    /// <summary>
    /// Writes the command prompt to the operator.
    /// </summary>
    public void Start()
    {
        _output.Record(StringTable.ImportParcelTextPathPrompt());
        _output.Record(StringTable.ImportParcelTextCancelHint());
    }

    /// <summary>
    /// Imports the parcel text at the submitted path.
    /// </summary>
    /// <param name="value">Parcel text path submitted by the operator.</param>
    /// <returns>True when the command handled the input.</returns>
    public bool HandleTextInput(string value)
    {
        // Surrounding whitespace and one layer of double quotes are stripped, so a path pasted
        // with quotes such as "C:\a b.txt" still resolves.
        string path = value.Trim().Trim('"');
        // An empty or blank submission ends the command without importing, which acts as a cancel.
        if (string.IsNullOrWhiteSpace(path))
        {
            IsComplete = true;
            return true;
        }

        // A missing file leaves the command running so the operator can type another path.
        if (!File.Exists(path))
        {
            _output.Record(StringTable.ImportParcelTextFileNotFound());
            return true;
        }

        BoundaryBuildResult result = _importer.LoadBoundary(path);
        // Fewer than three points cannot enclose an area, so the command reports this and ends
        // without adding anything.
        if (result.Points.Count < 3)
        {
            _output.Record(StringTable.ImportParcelTextNoUsablePoints());
            IsComplete = true;
            return true;
        }

        // Layers are created before the polyline is built so that its layer exists when the entity
        // is added.
        _polylineFactory.CreateLayers(_canvas);
        ScPolyline polyline = _polylineFactory.CreatePolyline(result.Points, StringTable.BoundaryClosedPolylineLayer(), true);
        // The file name without extension becomes the parcel name, and the remaining descriptive
        // fields stay empty.
        ParcelRecord parcel = _polylineFactory.CreateRecord(
            polyline,
            Path.GetFileNameWithoutExtension(path),
            string.Empty,
            string.Empty,
            string.Empty,
            null);
        // Only the polyline goes through the undo stack; the parcel annotations are drawn
        // afterward by DrawParcel.
        _canvas.AddEntityWithUndo(polyline);
        _polylineFactory.DrawParcel(_canvas, parcel);
        _output.Record(
            $"{StringTable.ImportParcelTextCreatedPrefix()}{parcel.Courses.Count}{StringTable.ImportParcelTextAreaLabel()}{parcel.Area.ToString()}{StringTable.ImportParcelTextCreatedSuffix()}");
        IsComplete = true;
        return true;
    }

    /// <summary>
    /// Accepts a picked point, but this command does not use it.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointInput(ScPoint point)
    {
    }

    /// <summary>
    /// Accepts a hover point, but this command does not use it.
    /// </summary>
    /// <param name="point">Hover point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Draws nothing because this command has no preview state.
    /// </summary>
    /// <param name="canvas">Skia drawing surface.</param>
    /// <param name="viewport">CAD viewport transform.</param>
    /// <param name="dark">True when dark palette colors should be used.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dark)
    {
    }

    /// <summary>
    /// Completes the command when Escape is pressed.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }
}
