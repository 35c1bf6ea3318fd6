/*
 * A command takes a selection as a two-corner box or a corner-point polygon, each with window-mode
 * and wholly-inside flags, and returns a bool reporting handling.
 */
using System.Collections.Generic;

using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public interface IObjectSelectionGeometryCommand
{
    bool TryHandleSelectionBox(
        GalriNor.App.CAD.Entities.ScPoint firstCorner,
        GalriNor.App.CAD.Entities.ScPoint secondCorner,
        bool selectWindowMode,
        bool selectWhollyInside);

    bool TryHandleSelectionPolygon(
        System.Collections.Generic.IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> windowCornerPoints,
        bool selectWindowMode,
        bool selectWhollyInside);
}
