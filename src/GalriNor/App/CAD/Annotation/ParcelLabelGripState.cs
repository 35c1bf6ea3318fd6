using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Annotation
{
    /// <summary>
    /// Immutable snapshot of persisted geometry affected by one clicked-parcel-label grip edit.
    /// </summary>
    public sealed class ParcelLabelGripState {
        /// <summary>
        /// Captured when the drag starts, so the edit can be reverted or compared against the
        /// positions the gesture began from.
        /// </summary>
        public required Guid SelectedTextId { get; init; }

        public required Guid ParcelLabelId { get; init; }

        public required string PolylineHandle { get; init; }

        public required ScPoint SelectedGripStartPoint { get; init; }

        public required ScPoint ParcelLabelStartPoint { get; init; }

        /// <summary>
        /// Starting points for every registered clicked-parcel label/callout in the linked parcel.
        /// </summary>
        public required IReadOnlyDictionary<Guid, ScPoint> LabelStartPositions { get; init; }
    }
}
