/*
 * Combines ICadCommand and IObjectSelectionCommand with selected polylines, a per-polyline filter
 * and two completion flags.
 */
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public interface IPolylineTraySelectionCommand : ICadCommand, IObjectSelectionCommand
{
    IReadOnlyList<ScPolyline> SelectedPolylines { get; }

    bool CanSelectPolyline(ScPolyline polyline);

    bool DeferCompletion { get; }

    bool PreservesSelectionAfterEnd { get; }
}
