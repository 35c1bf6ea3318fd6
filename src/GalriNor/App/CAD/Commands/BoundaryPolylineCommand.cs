using CadImport;
using CloudSync2;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Geometry;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command workflow for tracing a boundary around a picked point, or for running the multi-B-POLY mode
/// over all eligible geometry.
/// </summary>
public sealed class BoundaryPolylineCommand : ICadCommand
{
    private readonly CadDrawing _canvas;
    private readonly CommandHistory _output;
    private readonly bool _useMultiBPoly;
    private readonly string _commandName;
    private readonly string _outputLayerName;
    private readonly BoundaryPolylineService _traceService = new();
    private bool _isComplete;

    /// <summary>
    /// Creates a boundary polyline command.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    /// <param name="useMultiBPoly">True to run the multi-B-POLY mode.</param>
    public BoundaryPolylineCommand(CadDrawing canvas, CommandHistory output, bool useMultiBPoly)
        : this(canvas, output, useMultiBPoly,
            useMultiBPoly ? StringTable.MultiBPolyCommandName() : StringTable.GetString16780(),
            useMultiBPoly ? StringTable.MultiBPolyLayerName() : StringTable.BoundaryPolylineLayerName())
    {
    }

    /// <summary>
    /// Creates a boundary polyline command with an explicit command name and output layer.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    /// <param name="commandName">Command display name.</param>
    /// <param name="outputLayerName">Layer that receives the traced polyline.</param>
    public BoundaryPolylineCommand(CadDrawing canvas, CommandHistory output, string commandName, string outputLayerName)
        : this(canvas, output, false, commandName, outputLayerName)
    {
    }

    private BoundaryPolylineCommand(
        CadDrawing canvas,
        CommandHistory output,
        bool useMultiBPoly,
        string commandName,
        string outputLayerName)
    {
        _canvas = canvas;
        _output = output;
        _useMultiBPoly = useMultiBPoly;
        _commandName = commandName;
        _outputLayerName = outputLayerName;
    }

    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Name => _commandName;

    /// <summary>
    /// Gets the tool represented by this command.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Parcel2;

    /// <summary>
    /// Gets a value indicating whether the command has completed.
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Writes the command prompt.
    /// </summary>
    public void Start()
    {
        _output.Record(StringTable.CommandPrefix() + Name);
        // Multi mode runs once over every entity as soon as the command starts, with a tolerance
        // of 0.01, and then completes without waiting for any pick.
        if (_useMultiBPoly)
        {
            BoundaryPolylineBuilder command = new();
            ScMultiBPolyExecutionResult result = command.Execute(
                _canvas,
                new ScMultiBPolyOptions(SelectionMode.All, null, StringTable.MultiBPolyLayerName(), 0.01),
                null,
                CancellationToken.None);
            _output.Record(result.Message);
            IsComplete = true;
            return;
        }

        _output.Record(StringTable.PickBoundaryOrClosedLoop());
    }

    /// <summary>
    /// Accepts no typed text.
    /// </summary>
    /// <param name="value">Submitted raw text.</param>
    /// <returns>False because the command does not accept raw text.</returns>
    public bool HandleTextInput(string value)
    {
        // Returning false lets typed text fall through to the host's default handling.
        return false;
    }

    /// <summary>
    /// Traces a boundary from a picked point.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // A single pick traces one boundary and ends the command, whether or not the trace
        // succeeded; the result message reports the outcome.
        BoundaryPolylineResult result = _traceService.CreateBoundaryPolyline(
            _canvas,
            point,
            new BoundaryPolylineOptions(
                _outputLayerName,
                StringTable.BoundaryPolylineColorName(),
                StringTable.BoundaryPolylineLineTypeName(),
                -1f,
                true),
            CancellationToken.None);
        _output.Record(result.Message);
        IsComplete = true;
    }

    /// <summary>
    /// Accepts a hover point, but this command does not draw a preview.
    /// </summary>
    /// <param name="point">Hover point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Draws nothing because the command has no preview state.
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
