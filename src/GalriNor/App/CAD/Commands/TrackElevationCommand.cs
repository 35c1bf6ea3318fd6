/*
 * Reports the surface elevation under a single click and then ends, whether or not a surface or an
 * elevation was found.
 */
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TrackElevationCommand : TinCommandBase
{
    public TrackElevationCommand(CadDrawing engine, CommandHistory commandLine) : base(engine, commandLine, StringTable.enLTracking, CadToolKind.Float)
    {
    }

    public override void Start()
    {
        CommandLine.Record(StringTable.enLSelectCoordinate);
        CommandLine.Record(StringTable.enLTrackingCommand);
    }

    public override void HandlePointInput(ScPoint point)
    {
        // A null surface ends the command at once, without any elevation lookup.
        var surface = CreateSurface();
        if (surface == null)
        {
            CommandLine.Record(StringTable.enNoActiveSurface);
            IsComplete = true;
            return;
        }

        var service = new ElevationTrackingService();
        // X, Y and elevation are shown to two decimals in the current culture, so 12.346 prints as
        // 12.35; any false result gets the outside-boundary message.
        if (service.TryGetElevation(surface, point, out var elevation))
            CommandLine.Record($"Tracked elevation at ({point.X:F2}, {point.Y:F2}) = {elevation:F2}");
        else
            CommandLine.Record(StringTable.enPointOutsideBoundary);

        IsComplete = true;
    }
}
