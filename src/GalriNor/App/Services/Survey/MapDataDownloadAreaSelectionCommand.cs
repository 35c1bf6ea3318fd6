using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
namespace GalriNor.App.Services.Survey;

/// <summary>
/// Selects one rectangular drawing-space download area through two command-mode clicks.
/// </summary>
public sealed class MapDataDownloadAreaSelectionCommand : ICadCommand, IUsesPointInputSnapCommand, ISnapPointProvider, ICoordinateReader
{
	/// <summary>
	/// Owning command history.
	/// </summary>
	private readonly CommandHistory _commandHistory;

	/// <summary>
	/// Completion source used by the async download command.
	/// </summary>
	private readonly TaskCompletionSource<MapDataDownloadArea?> _selectionCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>
	/// First accepted corner.
	/// </summary>
	private ScPoint? _firstCorner;

	/// <summary>
	/// Current command-mode cursor corner.
	/// </summary>
	private ScPoint? _cursorCorner;

	/// <summary>
	/// Whether selection is complete.
	/// </summary>
	private bool _isComplete;

	/// <summary>
	/// Initializes a new instance of the <see cref="MapDataDownloadAreaSelectionCommand"/> class.
	/// </summary>
	/// <param name="interpreter">Owning command history.</param>
	public MapDataDownloadAreaSelectionCommand(CommandHistory interpreter)
	{
		_commandHistory = interpreter;
	}

	/// <summary>
	/// Command name.
	/// </summary>
	public string Name => "MapDataDownloadArea";

	/// <summary>
	/// Command tool type.
	/// </summary>
	public CadToolKind Tool => CadToolKind.Number;

	/// <summary>
	/// Whether selection has completed or been cancelled.
	/// </summary>
	public bool IsComplete
	{
		get => _isComplete;
		private set => _isComplete = value;
	}

	/// <summary>
	/// Command-mode point input mode.
	/// </summary>
	public CadToolMode InputMode => CadToolMode.Draw;

	/// <summary>
	/// First selected corner, supplied to the drawing view for point-relative ortho preview.
	/// </summary>
	public ScPoint? SnapReferencePoint => _firstCorner;

	/// <summary>
	/// Task that completes after a selection or cancellation.
	/// </summary>
	public Task<MapDataDownloadArea?> SelectionTask => _selectionCompletionSource.Task;

	/// <summary>
	/// Writes initial command-line guidance.
	/// </summary>
	public void Start()
	{
		_commandHistory.Record("Select the first corner of the map data download area.");
		_commandHistory.Record("Hold Ctrl or use Shift+X/Y/I/K/J/M/L/U/O/H for inference, Shift+S for station, Shift+E for elevation.");
	}

	/// <summary>
	/// Handles typed command text; blank input repeats the current guidance.
	/// </summary>
	/// <param name="text">Command text typed by the user.</param>
	/// <returns>True when the text was consumed.</returns>
	public bool HandleTextInput(string text)
	{
		if (!string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		// With no first corner yet, blank input repeats only the inference hint, not the
		// first-corner prompt.
		_commandHistory.Record(_firstCorner == null
			? "Hold Ctrl or use Shift+X/Y/I/K/J/M/L/U/O/H for inference, Shift+S for station, Shift+E for elevation."
			: "Select the opposite corner of the map data download area.");

		return true;
	}

	/// <summary>
	/// Handles the first or second selection corner.
	/// </summary>
	/// <param name="point">Resolved point in drawing coordinates.</param>
	public void HandlePointInput(ScPoint point)
	{
		// The first click only fixes the anchor; the cursor corner starts there so the preview and
		// span readout have both corners at once.
		if (_firstCorner == null)
		{
			_firstCorner = point;
			_cursorCorner = point;
			_commandHistory.Record("Select the opposite corner of the map data download area.");
			return;
		}

		ScPoint first = _firstCorner.Value;
		// The corners are normalised to min/max so the area is the same whichever diagonal order
		// the two clicks came in.
		double northSouthMin = Math.Min(first.X, point.X);
		double westEastMin = Math.Min(first.Y, point.Y);
		double northSouthMax = Math.Max(first.X, point.X);
		double westEastMax = Math.Max(first.Y, point.Y);
		MapDataDownloadArea area = new(
			northSouthMin,
			westEastMin,
			northSouthMax,
			westEastMax);
		// A zero-width or zero-height box is rejected but the first corner is kept, so the user
		// only has to pick the opposite corner again.
		if (!area.IsValid)
		{
			_commandHistory.Record("Download area must have non-zero width and height. Select the opposite corner of the map data download area.");
			_commandHistory.Record("Select the opposite corner of the map data download area.");
			return;
		}

		// The result is set before the corners are cleared and the command is marked complete.
		// TrySetResult keeps a later Cancel from throwing once a result exists.
		_selectionCompletionSource.TrySetResult(area);
		_commandHistory.Record($"Map data download area selected: {area.Width:0.###} ft by {area.Height:0.###}");
		_firstCorner = null;
		_cursorCorner = null;
		IsComplete = true;
	}

	/// <summary>
	/// Updates the preview corner under the cursor.
	/// </summary>
	/// <param name="point">Cursor point in drawing coordinates.</param>
	public void HandlePointMove(ScPoint point)
	{
		if (_firstCorner != null)
		{
			_cursorCorner = point;
		}
	}

	/// <summary>
	/// Attempts to read the precise span between the first corner and the cursor corner.
	/// </summary>
	/// <param name="preciseSelectedWidthFeet">Precise cursor East/West span in feet.</param>
	/// <param name="preciseSelectedHeightFeet">Precise cursor North/South span in feet.</param>
	/// <returns>True when both corners are set and the span is not zero.</returns>
	public bool TryReadPoint(out double preciseSelectedWidthFeet, out double preciseSelectedHeightFeet)
	{
		preciseSelectedWidthFeet = 0d;
		preciseSelectedHeightFeet = 0d;

		if (_firstCorner == null || _cursorCorner == null)
		{
			return false;
		}

		ScPoint first = _firstCorner.Value;
		ScPoint cursor = _cursorCorner.Value;
		// These spans are signed, not absolute, so they keep the direction from the first corner
		// to the cursor.
		preciseSelectedWidthFeet = cursor.PreciseX - first.PreciseX;
		preciseSelectedHeightFeet = cursor.PreciseY - first.PreciseY;
		// The span is reported whenever either axis moves by more than 0.0001, so a span of zero
		// on one axis still reads as true; only both near zero gives false.
		return Math.Abs(preciseSelectedWidthFeet) > 0.0001 || Math.Abs(preciseSelectedHeightFeet) > 0.0001;
	}

	/// <summary>
	/// Draws the current rectangle preview.
	/// </summary>
	/// <param name="canvas">Canvas being drawn to.</param>
	/// <param name="viewport">Current view transform.</param>
	/// <param name="isGhostPass">Whether the ghost layer is drawing independently.</param>
	public void Draw(SKCanvas canvas, ViewTransform viewport, bool isGhostPass)
	{
		if (_firstCorner == null || _cursorCorner == null)
		{
			return;
		}

		ScPoint first = _firstCorner.Value;
		ScPoint second = _cursorCorner.Value;
		// Corners are mapped to screen space first and then normalised, because the view transform
		// can flip an axis and a rectangle needs left below right and top below bottom.
		SKPoint firstScreen = viewport.WorldToScreen(first);
		SKPoint secondScreen = viewport.WorldToScreen(second);
		SKRect bounds = new(
			MathF.Min(firstScreen.X, secondScreen.X),
			MathF.Min(firstScreen.Y, secondScreen.Y),
			MathF.Max(firstScreen.X, secondScreen.X),
			MathF.Max(firstScreen.Y, secondScreen.Y));

		using SKPaint fillPaint = new()
		{
			Color = isGhostPass
				? new SKColor(0, 174, 160, 34)
				: new SKColor(0, 115, 105, 28),
			IsAntialias = false,
			Style = SKPaintStyle.Fill
		};
		using SKPaint borderPaint = new()
		{
			Color = isGhostPass
				? new SKColor(78, 232, 214, 220)
				: new SKColor(0, 115, 105, 220),
			IsAntialias = false,
			StrokeWidth = 1f,
			Style = SKPaintStyle.Stroke
		};
		canvas.DrawRect(bounds, fillPaint);
		canvas.DrawRect(bounds, borderPaint);
	}

	/// <summary>
	/// Cancels the active download selection.
	/// </summary>
	public void Cancel()
	{
		_firstCorner = null;
		_cursorCorner = null;
		// A null result marks cancellation for the awaiting download command. Because
		// continuations run asynchronously, that code does not resume inside this call.
		_selectionCompletionSource.TrySetResult(default);
		_commandHistory.Record("Map data download cancelled.");
		IsComplete = true;
	}
}
