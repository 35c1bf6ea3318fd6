/*
 * Tracks which vertex of a single selected polyline is current, keyed by the polyline's Id and an
 * index that persist between calls. Building property sections and looking up the selected vertex
 * both first bring that state in line with the current selection. The index getter and setter
 * handed to ObjectPropertyBuilder read and write the same two fields and clamp to the vertex
 * range. It also makes short text labels for a selection.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Properties;
using System;
using System.Collections.Generic;

namespace Workflows;

public sealed class PolylineVertexSelector
{
    /// <summary>
    /// Cleared whenever the selection is not exactly one polyline; a different Id resets the index
    /// to 0.
    /// </summary>
    private Guid? selectedPolylineId;
    private int selectedVertexIndex;
    public IReadOnlyList<ObjectPropertySection> CreatePropertySections(CadDrawing drawing, IReadOnlyList<ScEntity> entities, Action onChanged, Action onRefresh)
    {
        // Syncing before the builder runs means its index callbacks see state that matches this
        // selection.
        SyncSelection(entities);
        ObjectPropertyBuilder builder = new ObjectPropertyBuilder(drawing, onChanged, onRefresh, GetVertexIndex, SetVertexIndex);
        return builder.BuildSections(entities);
    }

    public string DescribeEntities(IReadOnlyList<ScEntity> entities)
    {
        // Several entities give the count followed by a suffix string, such as "3" and then the
        // text.
        return entities.Count switch
        {
            0 => StringTable.cfG(),
            1 => DescribeEntity(entities[0]),
            _ => $"{entities.Count}" + StringTable.cfg()
        };
    }

    private static string DescribeEntity(ScEntity entity)
    {
        return entity switch
        {
            ScLine => StringTable.aUy(),
            ScPolyline => StringTable.aKa(),
            ScCircle => StringTable.Vx(),
            ScArc => StringTable.ni(),
            ScWipeout => StringTable.cfH(),
            ScMText => StringTable.Kz(),
            ScText => StringTable.Ky(),
            ScBlockReference => StringTable.bJB(),
            _ => entity.GetType().Name
        };
    }

    public ScPoint? GetSelectedVertex(IReadOnlyList<ScEntity> entities)
    {
        // An empty polyline returns null, because no index can be valid for it.
        if (entities.Count != 1 || entities[0] is not ScPolyline polyline || polyline.Vertices.Count == 0)
        {
            return null;
        }

        SyncSelection(entities);
        int index = Math.Clamp(selectedVertexIndex, 0, polyline.Vertices.Count - 1);
        return polyline.Vertices[index];
    }

    private void SyncSelection(IReadOnlyList<ScEntity> entities)
    {
        if (entities.Count != 1 || entities[0] is not ScPolyline polyline)
        {
            selectedPolylineId = null;
            selectedVertexIndex = 0;
            return;
        }

        if (selectedPolylineId != polyline.Id)
        {
            selectedPolylineId = polyline.Id;
            selectedVertexIndex = 0;
        }

        // Max(..., 0) keeps the upper bound from becoming -1 on an empty polyline; for example,
        // index 5 with 3 vertices becomes 2.
        selectedVertexIndex = Math.Clamp(selectedVertexIndex, 0, Math.Max(polyline.Vertices.Count - 1, 0));
    }

    private int GetVertexIndex(ScPolyline polyline)
    {
        if (selectedPolylineId != polyline.Id)
        {
            selectedPolylineId = polyline.Id;
            selectedVertexIndex = 0;
        }

        selectedVertexIndex = Math.Clamp(selectedVertexIndex, 0, Math.Max(polyline.Vertices.Count - 1, 0));
        return selectedVertexIndex;
    }

    private void SetVertexIndex(ScPolyline polyline, int index)
    {
        // Adopting the Id here lets a later GetVertexIndex on the same polyline keep this index
        // instead of resetting it.
        selectedPolylineId = polyline.Id;
        selectedVertexIndex = Math.Clamp(index, 0, Math.Max(polyline.Vertices.Count - 1, 0));
    }
}
