/*
 * Carries a world point and the candidate polylines found there to event handlers that choose
 * among them.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace CadImport;

public sealed class PickCandidatesEventArgs : EventArgs {
    public PickCandidatesEventArgs(ScPoint worldPoint, IReadOnlyList<ScPolyline> candidates) {
        WorldPoint = worldPoint;
        Candidates = candidates;
    }

    public ScPoint WorldPoint { get; }
    public IReadOnlyList<ScPolyline> Candidates { get; }
}
