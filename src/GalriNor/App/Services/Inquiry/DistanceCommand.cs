/*
 * Runs a two-pick distance inquiry. Start writes two prompts to the command history, and the first
 * HandlePointInput stores the base point and writes another prompt. The second pick writes the
 * distance, the X and Y deltas, a quadrant bearing and an angle, then marks the command complete.
 * Text input is refused, nothing is drawn, and Cancel only marks completion. The stored first
 * point is also exposed as the snap reference point.
 */
using System;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Inquiry;

/// <summary>
/// Measures the distance between two points.
/// </summary>
public sealed class DistanceCommand : ICadCommand, ISnapPointProvider
{
    private readonly CommandHistory _commandHistory;
    private readonly UnitFormatters _formatter;

    /// <summary>
    /// Null until the first pick; whether it is set decides if a pick is taken as the base point or
    /// the end point.
    /// </summary>
    private ScPoint? _firstPoint;
    private bool _isComplete;

    public DistanceCommand(
        CommandHistory host,
        GalriNor.App.CAD.Models.CadDrawingUnitsSettings unitsSettings = null)
    {
        _commandHistory = host;
        _formatter = UnitFormatters.Create(
            unitsSettings ?? new GalriNor.App.CAD.Models.CadDrawingUnitsSettings());
    }

    public string Name => StringTable.avc();

    public CadToolKind Tool => CadToolKind.List2;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public CadToolMode InputMode => CadToolMode.Draw;

    public ScPoint? SnapReferencePoint => _firstPoint;

    public void Start()
    {
        _commandHistory.Record(StringTable.eDz());
        _commandHistory.Record(StringTable.edA());
    }

    public bool HandleTextInput(string commandLine) => false;

    public void HandlePointInput(ScPoint point)
    {
        if (_firstPoint == null)
        {
            _firstPoint = point;
            _commandHistory.Record(StringTable.eda());
            return;
        }

        var dx = point.PreciseX - _firstPoint.Value.PreciseX;
        var dy = point.PreciseY - _firstPoint.Value.PreciseY;
        // dz holds ScPoint.Distance between the two picks, which is the value on the first result
        // line.
        var dz = ScPoint.Distance(_firstPoint.Value, point);

        _commandHistory.Record(StringTable.CbN() + _formatter.Length.FormatLength(dz));
        _commandHistory.Record(StringTable.cRR() + _formatter.Length.FormatLength(dx));
        _commandHistory.Record(StringTable.edB() + _formatter.Length.FormatLength(dy));
        _commandHistory.Record(StringTable.CEg() + _formatter.Angle.FormatQuadrantBearing(dx, dy));
        // Atan2 takes dx first here, so the angle is measured clockwise from +Y. A pick due east
        // (dx 1, dy 0) gives 90, due south gives 180, and due west gives -90, normalized to 270.
        _commandHistory.Record(StringTable.LoadString18554() + _formatter.Angle.FormatAngle(NormalizeAngle(Math.Atan2(dx, dy) * 180.0 / Math.PI)));

        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
        // No additional on-canvas preview graphics are needed.
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool isPreview)
    {
        // Distance inquiry renders no overlay graphics.
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    /// <summary>
    /// Builds a bearing from a letter for the sign of deltaY, a letter for the sign of deltaX, and
    /// the angle off the north-south axis split into degrees, minutes and rounded seconds. When
    /// both deltas are within 0.01, a fixed label is returned instead.
    /// </summary>
    internal static string FormatBearing(double deltaX, double deltaY)
    {
        if (Math.Abs(deltaX) <= 0.01f && Math.Abs(deltaY) <= 0.01f)
        {
            return StringTable.edb();
        }

        // Zero counts as positive, so a due-east delta (deltaY 0) is reported with N and E and 90
        // degrees.
        var northSouth = deltaY >= 0 ? 'N' : 'S';
        var eastWest = deltaX >= 0 ? 'E' : 'W';
        var angle = Math.Atan2(Math.Abs(deltaX), Math.Abs(deltaY)) * 180.0 / Math.PI;
        var degrees = (int)Math.Floor(angle);
        var minutesRaw = (angle - degrees) * 60.0;
        var minutes = (int)Math.Floor(minutesRaw);
        var secondsRaw = Math.Round((minutesRaw - minutes) * 60.0);

        // Rounding can produce 60 seconds, and these carries push it into minutes and then
        // degrees. For example, 29.9999999 degrees first splits into 29, 59 and 60, and ends as
        // 30, 0 and 0.
        if (secondsRaw >= 60.0)
        {
            secondsRaw = 0.0;
            minutes++;
        }

        if (minutes >= 60)
        {
            minutes = 0;
            degrees++;
        }

        return northSouth + StringTable.bDQ() + degrees.ToString() + StringTable.BBk() + minutes.ToString() + StringTable.BBk() + secondsRaw.ToString() + StringTable.bDQ() + eastWest;
    }

    private static double NormalizeAngle(double degrees)
    {
        var value = degrees % 360.0;
        return value < 0 ? value + 360.0 : value;
    }
}
