using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Parcel;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command workflow for field-style boundary courses entered as direction and distance pairs.
/// </summary>
public sealed class BoundaryEncoderCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _canvas;
    private readonly CommandHistory _output;
    private readonly BoundaryBuildService _builder = new();
    private readonly ParcelEntityConverter _polylineFactory = new();
    private readonly List<BoundaryCourseInput> _courses = [];
    private ScPoint? _startPoint;
    private readonly string _commandName;
    private bool _isComplete;

    /// <summary>
    /// Creates a boundary-encoder command.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    /// <param name="commandName">Command display name.</param>
    public BoundaryEncoderCommand(CadDrawing canvas, CommandHistory output, string commandName)
    {
        _canvas = canvas;
        _output = output;
        _commandName = commandName;
    }

    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Name => _commandName;

    /// <summary>
    /// Gets the tool represented by this command.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Polyline2;

    /// <summary>
    /// Gets a value indicating whether the boundary has been committed.
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Gets the active primitive input mode.
    /// </summary>
    public CadToolMode InputMode => _startPoint is null ? CadToolMode.Point2 : CadToolMode.Relative;

    /// <summary>
    /// Gets the committed boundary start point for point-entry reference.
    /// </summary>
    public ScPoint? SnapReferencePoint => _startPoint;

    /// <summary>
    /// Writes the initial prompt.
    /// </summary>
    public void Start()
    {
        _output.Record(StringTable.CommandPrefix() + Name);
        _output.Record(StringTable.BoundaryEncoderStartPointPrompt());
    }

    /// <summary>
    /// Parses a course segment in the form "bearing distance" or finishes the loop.
    /// </summary>
    /// <param name="value">Submitted raw text.</param>
    /// <returns>True when the command handled the input.</returns>
    public bool HandleTextInput(string value)
    {
        string text = value.Trim();
        // Blank input and the close keyword both finish the boundary, because this command always
        // builds a closed loop.
        if (string.IsNullOrWhiteSpace(text) ||
            text.Equals(StringTable.CloseKeyword(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals(StringTable.CloseCommandAlias(), StringComparison.OrdinalIgnoreCase))
        {
            FinishBoundary();
            return true;
        }

        if (text.Equals(StringTable.UndoLastKeyword(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals(StringTable.UndoCommandAlias(), StringComparison.OrdinalIgnoreCase))
        {
            // Undo on an empty course list does nothing but re-prompt.
            if (_courses.Count > 0)
            {
                _courses.RemoveAt(_courses.Count - 1);
                _output.Record(StringTable.BoundaryEncoderUndoneLastSegment());
            }

            PromptForSegment();
            return true;
        }

        string[] parts = text.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Zero and negative distances are rejected along with unparsable ones. Only the last token
        // is read as the distance.
        if (parts.Length < 2 || !double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double distance) || distance <= 0)
        {
            _output.Record(StringTable.BoundaryEncoderExampleCoursePrompt());
            return true;
        }

        string bearingText = string.Join(StringTable.PolylineDirectionDistanceSeparator(), parts.Take(parts.Length - 1));
        // The bearing text is stored without being validated; invalid bearings only show up when
        // the boundary is built.
        _courses.Add(new BoundaryCourseInput(bearingText, distance));
        _output.Record($"{StringTable.BoundaryEncoderSegmentAcceptedPrefix()}{_courses.Count}{StringTable.BoundaryEncoderSegmentAcceptedSuffix()}");
        PromptForSegment();
        return true;
    }

    /// <summary>
    /// Stores the boundary start point.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // Only the first pick sets the start; later picks are ignored.
        if (_startPoint is null)
        {
            _startPoint = point;
            _output.Record($"{StringTable.BoundaryEncoderStartPrefix()}{point.X.ToString()}{StringTable.CoordinateYLabel()}{point.Y.ToString()}");
            PromptForSegment();
        }
    }

    /// <summary>
    /// Accepts a hover point, but this command does not draw a preview.
    /// </summary>
    /// <param name="point">Hover point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Draws nothing because the command does not keep a vertex preview.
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

    private void FinishBoundary()
    {
        // At least two courses are required before building; the builder is asked to close the
        // loop back to the start.
        if (_startPoint is null || _courses.Count < 2)
        {
            _output.Record(StringTable.BoundaryEncoderNeedStartAndTwoCourses());
            return;
        }

        BoundaryBuildResult result = _builder.Build(_startPoint.Value, _courses, true);
        // Fewer than three resulting points means no polygon can be formed. The command then ends
        // rather than letting the operator retry.
        if (result.Points.Count < 3)
        {
            _output.Record(StringTable.BoundaryEncoderCouldNotBuildClosedPolygon());
            IsComplete = true;
            return;
        }

        _polylineFactory.CreateLayers(_canvas);
        ScPolyline polyline = _polylineFactory.CreatePolyline(result.Points, StringTable.BoundaryClosedPolylineLayer(), true);
        ParcelRecord parcel = _polylineFactory.CreateRecord(polyline, string.Empty, string.Empty, string.Empty, string.Empty, null);
        _canvas.AddEntityWithUndo(polyline);
        _polylineFactory.DrawParcel(_canvas, parcel);

        // The closure error reported here comes from the builder result, and the area comes from
        // the parcel record.
        _output.Record(
            $"{StringTable.BoundaryEncoderCreatedPolygonPrefix()}{parcel.Area.ToString()}{StringTable.BoundaryEncoderClosureErrorLabel()}{result.ClosureError.ToString()}");
        IsComplete = true;
    }

    private void PromptForSegment()
    {
        _output.Record(StringTable.BoundaryEncoderNextCoursePrompt());
    }
}
