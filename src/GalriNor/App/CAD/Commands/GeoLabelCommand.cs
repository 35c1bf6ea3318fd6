/*
 * Places a latitude/longitude label at a clicked point through the label builder. It uses either
 * the options passed in or defaults built here. The command opts into point-input snapping and
 * object snap, and offers no snap reference point. A click creates one label, reports its
 * formatted latitude and longitude, and ends the command. Blank text input or Cancel ends it
 * without placing anything.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class GeoLabelCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _session;
    private readonly CommandHistory _context;
    private readonly GeoLabelOptions _options;
    private readonly GeoLabelBuilder _service = new();

    public GeoLabelCommand(CadDrawing session, CommandHistory context)
        : this(session, context, CreateDefaultOptions())
    {
    }

    public GeoLabelCommand(CadDrawing session, CommandHistory context, GeoLabelOptions options)
    {
        _session = session;
        _context = context;
        _options = options;
    }

    public string Name => "Place Lat Long label";
    public CadToolKind Tool => CadToolKind.Clear2;
    public bool IsComplete { get; private set; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public ScPoint? SnapReferencePoint => null;
    public bool UsesPointInputSnap => true;
    public bool AllowObjectSnap => true;

    public void Start()
    {
        _context.Record("Click label location.");
        _context.Record("Right-click or Enter to finish.");
    }

    public bool HandleTextInput(string text)
    {
        // Non-blank text is declined with false. Only an empty entry finishes the command.
        if (!string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        _context.Record("Finished.");
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The builder gets the whole drawing, the clicked point and the options, and returns the
        // formatted coordinates shown in the message.
        var result = _service.CreateGeoLabel(_session, point, _options);
        _context.Record("Placed Lat Long label." + "  " + result.FormattedLatitude + "   " + result.FormattedLongitude);
        // The command completes after the first placement, so each further label needs a new run.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform renderer, bool editedDrawingMode)
    {
    }

    public void Cancel()
    {
        _context.Record("Finished.");
        IsComplete = true;
    }

    /// <summary>
    /// Defaults use MGA94 grid as both drawing and target system, a multiline label and the
    /// dialog's default tie-point northing and easting.
    /// </summary>
    private static GeoLabelOptions CreateDefaultOptions()
    {
        return new GeoLabelOptions(
            GeoLabelDrawingCoordinateSystem.Mga94Grid,
            GeoLabelTargetCoordinateSystem.Mga94Grid,
            "MGA94 55",
            GeoLabelContentMode.MultilineLabel,
            GeoLabelCoordinateFormat.Mga,
            string.Empty,
            string.Empty,
            GeoLabelDefaults.GdaEpoch,
            GeoLabelDefaults.GdaEpoch,
            string.Empty,
            string.Empty,
            ".3",
            string.Empty);
    }
}
