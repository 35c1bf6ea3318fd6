/*
 * Remembers a filtered set of closed polylines and later returns those still in a drawing, falling
 * back to the drawing's current selection when none remain. Both paths apply the same filter: the
 * polyline must be closed and have at least three vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;

namespace Subdivision
{
    public sealed class ClosedPolylineCache
    {
        private readonly List<ScPolyline> _lastDetectedPolylines = new();

        public void SetClosedPolylines(IReadOnlyList<ScPolyline> polylines)
        {
            _lastDetectedPolylines.Clear();
            _lastDetectedPolylines.AddRange(polylines.Where(IsDeletablePolyline));
        }

        public void Clear()
        {
            _lastDetectedPolylines.Clear();
        }

        /// <summary>
        /// Stored entries are rechecked against the drawing's entities and against the filter; the
        /// selection is used only when no stored entry survives.
        /// </summary>
        public IReadOnlyList<ScPolyline> GetClosedPolylines(CadDrawing project)
        {
            List<ScPolyline> selectedDetected = _lastDetectedPolylines
                .Where(polyline => project.Entities.Contains(polyline) && IsDeletablePolyline(polyline))
                .ToList();

            if (selectedDetected.Count > 0)
            {
                return selectedDetected;
            }

            List<ScPolyline> selected = new();
            selected.AddRange(
                project.Selection.SelectedEntities
                    .OfType<ScPolyline>()
                    .Where(IsDeletablePolyline));

            return new ListReadOnlyWrapper<ScPolyline>(selected);
        }

        /// <summary>
        /// Fewer than three vertices cannot enclose an area, so such shapes are skipped.
        /// </summary>
        private static bool IsDeletablePolyline(ScPolyline polyline)
        {
            return polyline.IsClosed && polyline.Vertices.Count >= 3;
        }
    }
}
