using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command workflow for picking or entering a start point and then defining polyline courses by
/// direction and distance.
/// </summary>
public sealed class PolylineByDirectionCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _canvas;
    private readonly CommandHistory _output;
    private readonly PolylineByDirectionOptions _options;
    private readonly List<ScPoint> _points = [];
    private readonly List<string> _messages = [];
    private readonly CourseProjector _parser = new();
    private ScPoint? _preview;
    private string? _pendingDistanceText;
    private bool _isComplete;

    /// <summary>
    /// Initializes a command using default options.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    public PolylineByDirectionCommand(CadDrawing canvas, CommandHistory output)
        : this(canvas, output, CreateDefaultOptions())
    {
    }

    /// <summary>
    /// Initializes a command with manually provided options.
    /// </summary>
    /// <param name="canvas">CAD drawing.</param>
    /// <param name="output">Command output sink.</param>
    /// <param name="options">Start-point and layer options.</param>
    public PolylineByDirectionCommand(CadDrawing canvas, CommandHistory output, PolylineByDirectionOptions options)
    {
        _canvas = canvas;
        _output = output;
        _options = options;
    }

    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Name => StringTable.PolylineByDirectionCommandName();

    /// <summary>
    /// Gets the tool represented by this command.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Polyline2;

    /// <summary>
    /// Gets a value indicating whether the polyline has been committed.
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Gets a value indicating whether the command should receive typed direction text.
    /// </summary>
    public bool AcceptsRawTextInput => _points.Count > 0;

    /// <summary>
    /// Gets the active primitive input mode.
    /// </summary>
    public CadToolMode InputMode => _points.Count == 0 ? CadToolMode.Point2 : CadToolMode.Relative;

    /// <summary>
    /// Gets the latest picked vertex used as a point-entry reference.
    /// </summary>
    public ScPoint? SnapReferencePoint => _points.Count == 0 ? null : _points[^1];

    /// <summary>
    /// Writes the initial prompt and accepts a manually configured start point when the mode requires it.
    /// </summary>
    public void Start()
    {
        _output.Record(StringTable.PickPolylineStart());

        // Typed or state-derived start coordinates are used only when both northing and easting
        // are present; otherwise the command waits for a picked point.
        if (_options.StartMethod is PolylineByDirectionStartMethod.KeyIn or PolylineByDirectionStartMethod.State &&
            _options.StartNorthing is not null &&
            _options.StartEasting is not null)
        {
            // Easting maps to X and northing maps to Y.
            ScPoint start = new(_options.StartEasting.Value, _options.StartNorthing.Value, 0d);
            _points.Add(start);
            _preview = start;

            string startSource = _options.StartMethod == PolylineByDirectionStartMethod.State &&
                                  !string.IsNullOrWhiteSpace(_options.TiePointName)
                ? string.Concat(StringTable.PolylineStartSourceStatePrefix(), _options.TiePointName, StringTable.PolylineStartSourceStateSuffix())
                : StringTable.PolylineStartSourceManual();
            _output.Record($"{startSource}{StringTable.PolylineStartXLabel()}{start.X.ToString()}{StringTable.CoordinateYLabel()}{start.Y.ToString()}");
            AdvanceWithInitialCourses();
            return;
        }

        _output.Record(StringTable.PolylineStartFinishedIncomplete());
    }

    /// <summary>
    /// Parses a direction/distance pair and adds a course when valid.
    /// </summary>
    /// <param name="value">Submitted raw text.</param>
    /// <returns>True when the command handled the input.</returns>
    public bool HandleTextInput(string value)
    {
        string text = value.Trim();
        // After a direction has been accepted on its own, the next entry must be a bare distance.
        if (_pendingDistanceText is not null)
        {
            // An unparsable distance keeps the pending direction, so the operator can retype only
            // the number.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double bareDistance))
            {
                _output.Record(StringTable.PolylineEnterDistancePrompt());
                return true;
            }

            if (!ApplyCourse(_pendingDistanceText, bareDistance))
            {
                _output.Record(StringTable.PolylineCourseInvalidKeepWaiting());
            }

            // The pending direction is cleared even when the course fails, so a bad pair does not
            // trap input in distance mode.
            _pendingDistanceText = null;
            PromptForCourse();
            return true;
        }

        // Blank input or the finish keyword ends the polyline open; the close keyword below ends
        // it closed.
        if (string.IsNullOrWhiteSpace(text) ||
            text.Equals(StringTable.PolylineFinishKeyword(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals(StringTable.PolylineFinishCommandAlias(), StringComparison.OrdinalIgnoreCase))
        {
            FinalizePolyline(false);
            return true;
        }

        if (text.Equals(StringTable.CloseKeyword(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals(StringTable.CloseCommandAlias(), StringComparison.OrdinalIgnoreCase))
        {
            FinalizePolyline(true);
            return true;
        }

        if (text.Equals(StringTable.UndoLastKeyword(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals(StringTable.UndoCommandAlias(), StringComparison.OrdinalIgnoreCase))
        {
            UndoLast();
            return true;
        }

        // The last token is the distance, and all earlier tokens are rejoined as the direction.
        // For example, "N 45 30 E 120.5" gives the direction "N 45 30 E" and the distance 120.5.
        string[] parts = text.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDistance))
        {
            string directionText = string.Join(StringTable.PolylineDirectionDistanceSeparator(), parts.Take(parts.Length - 1));
            if (!ApplyCourse(directionText, parsedDistance))
            {
                _output.Record(StringTable.PolylineCourseInvalidKeepWaiting());
                return true;
            }

            PromptForCourse();
            return true;
        }

        // This is a trial projection with distance 1, used only to check that the text is a valid
        // direction before asking for a distance. It requires a start vertex, which
        // AcceptsRawTextInput guarantees.
        if (!_parser.TryProject(_points[^1], text, 1.0, out _, out _))
        {
            _output.Record(StringTable.PolylinePointOrDirectionUnknown());
            return true;
        }

        _pendingDistanceText = text;
        _output.Record(StringTable.PolylineEnterDistancePrompt());
        return true;
    }

    /// <summary>
    /// Uses a picked point as the start vertex.
    /// </summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // Only the first pick is used. Once a start vertex exists, further courses come only from
        // typed text.
        if (_points.Count == 0)
        {
            _points.Add(point);
            _preview = point;
            _output.Record($"{StringTable.PolylineStartPrefix()}{point.X.ToString()}{StringTable.CoordinateYLabel()}{point.Y.ToString()}");
            AdvanceWithInitialCourses();
        }
    }

    /// <summary>
    /// Stores the hover point for preview drawing.
    /// </summary>
    /// <param name="point">Hover point.</param>
    public void HandlePointMove(ScPoint point)
    {
        _preview = point;
    }

    /// <summary>
    /// Draws the entered courses and a segment from the last vertex to the preview point.
    /// </summary>
    /// <param name="canvas">Skia drawing surface.</param>
    /// <param name="viewport">CAD viewport transform.</param>
    /// <param name="dark">True when dark palette colors should be used.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dark)
    {
        if (_points.Count == 0)
        {
            return;
        }

        using SKPaint paint = _canvas.CreateCurrentPaint(dark);
        // Committed courses are drawn as segments between consecutive vertices.
        for (int i = 0; i < _points.Count - 1; i++)
        {
            canvas.DrawLine(viewport.WorldToScreen(_points[i]), viewport.WorldToScreen(_points[i + 1]), paint);
        }

        if (_preview is ScPoint preview)
        {
            canvas.DrawLine(viewport.WorldToScreen(_points[^1]), viewport.WorldToScreen(preview), paint);
        }
    }

    /// <summary>
    /// Completes the command.
    /// </summary>
    public void Cancel()
    {
        _points.Clear();
        IsComplete = true;
    }

    private void FinalizePolyline(bool closed)
    {
        // A start point plus at least one course is required.
        if (_points.Count < 2)
        {
            _output.Record(StringTable.PolylineNeedStartAndOneCourse());
            return;
        }

        string layerName = string.IsNullOrWhiteSpace(_options.LayerName) ? _canvas.CurrentLayerName : _options.LayerName;
        string colorName = string.IsNullOrWhiteSpace(_options.ColorName) ? _canvas.CurrentColorName : _options.ColorName;
        string lineTypeName = string.IsNullOrWhiteSpace(_options.LineTypeName) ? _canvas.CurrentLineTypeName : _options.LineTypeName;
        // The layer is added on every finish. Empty option values fall back to the drawing's
        // current layer, color and line type.
        _canvas.Layers.Add(new CadLayer(layerName, colorName, lineTypeName, -1f));

        // A closed flag is honoured only with three or more vertices, because a two-point polyline
        // cannot form a closed outline.
        _canvas.AddEntityWithUndo(new ScPolyline(
            _points,
            layerName,
            colorName,
            lineTypeName,
            _canvas.CurrentLineWeight,
            closed && _points.Count > 2,
            0f,
            null,
            null));

        _output.Record(closed ? StringTable.PolylineCreatedClosed() : StringTable.PolylineCreated());
        IsComplete = true;
    }

    private void UndoLast()
    {
        // The start vertex is never removed by undo.
        if (_points.Count <= 1)
        {
            _output.Record(StringTable.PolylineNothingToUndo());
            return;
        }

        _points.RemoveAt(_points.Count - 1);
        // The message list is trimmed alongside the points, so each course keeps its matching
        // message.
        if (_messages.Count > 0)
        {
            _messages.RemoveAt(_messages.Count - 1);
        }

        _output.Record(StringTable.PolylineRemovedPreviousCourse());
        PromptForCourse();
    }

    /// <summary>
    /// Preset courses are applied in order and invalid ones are skipped with a notice. If at least
    /// one is applied, the polyline is finished immediately; if none are, the operator is prompted
    /// for courses.
    /// </summary>
    private void AdvanceWithInitialCourses()
    {
        if (_options.Courses.Count == 0)
        {
            PromptForCourse();
            return;
        }

        int appliedCourseCount = 0;
        foreach (PolylineByDirectionCourseInput course in _options.Courses)
        {
            if (!double.TryParse(
                    course.DistanceText.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double distance) ||
                !ApplyCourse(course.BearingOrAzimuth, distance))
            {
                _output.Record(StringTable.PolylineIgnoredCourseFormat() + course.BearingOrAzimuth + StringTable.PolylineNumberConnector() + course.DistanceText);
                continue;
            }

            appliedCourseCount++;
        }

        if (appliedCourseCount > 0)
        {
            FinalizePolyline(_options.ClosePolyline);
            return;
        }

        PromptForCourse();
    }

    private bool ApplyCourse(string bearingText, double distance)
    {
        if (!_parser.TryProject(_points[^1], bearingText, distance, out ScPoint next, out string description))
        {
            return false;
        }

        _points.Add(next);
        _messages.Add($"{description}{StringTable.PolylineNumberConnector()}{distance.ToString()}");
        _preview = next;
        _output.Record($"{StringTable.PolylinePointPrefix()}{_points.Count}{StringTable.PolylinePointXLabel()}{next.X.ToString()}{StringTable.CoordinateYLabel()}{next.Y.ToString()}");
        return true;
    }

    private void PromptForCourse()
    {
        _output.Record(StringTable.PolylineCoursePrompt());
    }

    /// <summary>
    /// By default the start point is picked, there are no preset courses, the polyline is left
    /// open, and layer, color and line type are empty so the drawing's current values are used.
    /// </summary>
    private static PolylineByDirectionOptions CreateDefaultOptions()
    {
        return new PolylineByDirectionOptions(
            PolylineByDirectionStartMethod.PickPoint,
            null,
            null,
            string.Empty,
            Array.Empty<PolylineByDirectionCourseInput>(),
            false,
            string.Empty,
            string.Empty,
            string.Empty);
    }
}
