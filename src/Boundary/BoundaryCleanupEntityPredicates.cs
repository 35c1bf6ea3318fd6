using System;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;

namespace Boundary;

/// <summary>
/// The entity tests the boundary cleanup steps filter by: each is a layer test against the layer
/// the rest of the cleanup writes or reads for that kind of entity.
/// </summary>
internal static class BoundaryCleanupEntityPredicates
{
    extension(ScPolyline polyline)
    {
        /// <summary>A closed outline on the title block layer: the sheet frame.</summary>
        public bool IsIpaFrame
            => polyline.IsClosed && polyline.LayerName.Equals(LayerStandards.TitleBlock, StringComparison.OrdinalIgnoreCase);

        /// <summary>A lot outline on the parcel layer.</summary>
        public bool IsLotRegionBoundary
            => polyline.LayerName.Equals(StringTable.ParcelLayer(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The closed outline of the whole area on the boundary layer, the same one the section
        /// guides are trimmed to.
        /// </summary>
        public bool IsFarmIrrigationArea
            => polyline.IsClosed && polyline.LayerName.Equals(StringTable.Cge(), StringComparison.OrdinalIgnoreCase);

        /// <summary>An empty polyline: fewer than two vertices left, so it outlines nothing.</summary>
        public bool IsTextBoundary => polyline.Vertices.Count < 2;
    }

    extension(ScLine line)
    {
        /// <summary>A line on the adjoining parcel line layer, as the overlay cleanup explodes them.</summary>
        public bool IsSurveyMeasurement
            => line.LayerName.Equals(BoundaryCleanup.ParcelLineAdjoin, StringComparison.OrdinalIgnoreCase);
    }

    extension(ScText text)
    {
        /// <summary>A text on the cluster label layer that AddClusterLabels writes to.</summary>
        public bool IsClusterLabel
            => text.LayerName.Equals(StringTable.CgM(), StringComparison.OrdinalIgnoreCase);
    }
}
