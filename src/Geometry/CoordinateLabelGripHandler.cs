/*
 * Snapshots the starting geometry of every editable entity that shares the grabbed grip's group id
 * when a grip drag begins, then on each move repositions those entities from the snapshots by the
 * drag delta. Group membership is read from entity XData through TryGetGroupId. TryBeginGripEdit
 * must succeed first, because its state is what ApplyGripMove reads. Every move starts again from
 * the snapshots, so repeated move calls during one drag do not add up.
 */
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry;

/// <summary>
/// ラベルグループのグリップ編集の開始と、移動量の関連図形への反映。
/// </summary>
public sealed class CoordinateLabelGripHandler
{
    /// <summary>
    /// The XData string after this prefix is the group id, so "GroupId=A7" yields "A7".
    /// </summary>
    private const string GroupIdPrefix = "GroupId=";

    public bool TryBeginGripEdit(
        CadDrawing drawing,
        CadGripPoint grip,
        Func<ScEntity, bool> isEditable,
        out CoordinateLabelGripState? state)
    {
        // State stays null on every false return.
        state = null;
        if (!TryGetGroupId(grip.Entity, out var groupId))
        {
            return false;
        }

        // Snapshots are keyed by entity id, so an entity that is re-created under a new id during
        // the drag is no longer found.
        var textStarts = new Dictionary<Guid, ScPoint>();
        var leaderStarts = new Dictionary<Guid, (ScPoint Start, ScPoint End)>();
        var boxStarts = new Dictionary<Guid, IReadOnlyList<ScPoint>>();

        foreach (var entity in drawing.Entities)
        {
            // The group id comparison is ordinal and case-sensitive. The grip's own entity must
            // also pass isEditable to be included.
            if (!isEditable(entity) || !TryGetGroupId(entity, out var entityGroupId) || !entityGroupId.Equals(groupId, StringComparison.Ordinal))
            {
                continue;
            }

            if (entity is ScText text)
            {
                textStarts[text.Id] = text.InsertionPoint;
            }
            else if (entity is ScLeader leader)
            {
                leaderStarts[leader.Id] = (leader.Start, leader.End);
            }
            else if (entity is ScPolyline polyline)
            {
                // The vertices are copied into a new array so that later SetVertex calls do not
                // change the snapshot.
                boxStarts[polyline.Id] = new ArrayReadOnlyList<ScPoint>(polyline.Vertices.ToArray());
            }
            else if (entity is ScHatch hatch)
            {
                boxStarts[hatch.Id] = new ArrayReadOnlyList<ScPoint>(hatch.BoundaryVertices.ToArray());
            }
        }

        // With no editable group members found, no edit begins.
        if (textStarts.Count == 0 && leaderStarts.Count == 0 && boxStarts.Count == 0)
        {
            return false;
        }

        state = new CoordinateLabelGripState
        {
            SelectedEntityId = grip.EntityId,
            SelectedGripStartPoint = grip.WorldPoint,
            TextStartPositions = textStarts,
            LeaderStartPositions = leaderStarts,
            BoxStartVertices = boxStarts
        };
        return true;
    }

    public void ApplyGripMove(
        CadDrawing drawing,
        CadGripPoint grip,
        CoordinateLabelGripState state,
        ScPoint currentWorldPoint,
        Func<ScEntity, bool> isEditable,
        out CadGripPoint updatedGrip)
    {
        // For example, a grip started at (10,5) and now at (13,9) gives a delta of (3,4), and each
        // member adds (3,4) to its own snapshot.
        var deltaX = currentWorldPoint.PreciseX - state.SelectedGripStartPoint.PreciseX;
        var deltaY = currentWorldPoint.PreciseY - state.SelectedGripStartPoint.PreciseY;
        // An Open grip on a leader reshapes only that leader, so texts and boxes are left alone.
        var editingBoxGrip = grip.Entity is ScLeader && grip.GripType == CadGripKind.Open;

        foreach (var (entityId, startPoint) in state.TextStartPositions)
        {
            // A member that was removed or is no longer editable is skipped.
            if (!editingBoxGrip && drawing.Entities.FirstOrDefault(entity => entity.Id == entityId) is ScText text && isEditable(text))
            {
                text.SetInsertionPoint(startPoint.Translate(deltaX, deltaY));
            }
        }

        foreach (var (entityId, leaderPoints) in state.LeaderStartPositions)
        {
            if (drawing.Entities.FirstOrDefault(entity => entity.Id == entityId) is ScLeader leader && isEditable(leader))
            {
                // On a leader Open grip drag only the dragged leader gets its start moved, and
                // every other leader stays. Otherwise each leader keeps its start and moves its
                // end by the same delta, so they follow the label.
                if (editingBoxGrip && entityId == grip.EntityId)
                {
                    leader.SetStart(leaderPoints.FirstLeader.Translate(deltaX, deltaY));
                }
                else if (!editingBoxGrip)
                {
                    leader.SetEnd(leaderPoints.SecondLeader.Translate(deltaX, deltaY));
                }
            }
        }

        if (!editingBoxGrip)
        {
            foreach (var (entityId, vertices) in state.BoxStartVertices)
            {
                var linkedEntity = drawing.Entities.FirstOrDefault(entity => entity.Id == entityId);
                if (linkedEntity is null || !isEditable(linkedEntity) || vertices.Count == 0)
                {
                    continue;
                }

                switch (linkedEntity)
                {
                    case ScPolyline polyline:
                        // The loop is bounded by both counts, so if the polyline's vertex count
                        // changed, only the indices present in both are moved.
                        for (var index = 0; index < vertices.Count && index < polyline.Vertices.Count; index++)
                        {
                            polyline.SetVertex(index, vertices[index].Translate(deltaX, deltaY));
                        }
                        break;

                    // The hatch moves as a whole, by the gap between its snapshot first vertex
                    // plus the delta and its current first vertex. With a snapshot of (0,0), a
                    // delta of (3,4) and a current vertex of (1,1), it moves by (2,3). A hatch
                    // with no boundary vertices is left untouched.
                    case ScHatch hatch when hatch.BoundaryVertices.Count > 0:
                        var offsetVertex = vertices[0].Translate(deltaX, deltaY);
                        var currentVertex = hatch.BoundaryVertices[0];
                        hatch.Translate(offsetVertex.PreciseX - currentVertex.PreciseX, offsetVertex.PreciseY - currentVertex.PreciseY);
                        break;
                }
            }
        }

        // The returned grip is looked up again on the updated entity. If that entity is gone, the
        // caller gets the old grip placed at the cursor.
        var updatedEntity = drawing.Entities.FirstOrDefault(entity => entity.Id == grip.EntityId);
        updatedGrip = updatedEntity is null
            ? grip with { WorldPoint = currentWorldPoint }
            : FindMatchingGrip(updatedEntity, grip, currentWorldPoint);
    }

    public static bool TryGetGroupId(ScEntity? entity, out string groupId)
    {
        groupId = string.Empty;
        // Membership requires a matching application name, compared case-insensitively, and an
        // exact match on the first XData item.
        if (entity is null
            || !entity.XData.ApplicationName.Equals(StringTable.dGG(), StringComparison.OrdinalIgnoreCase)
            || entity.XData.Items.FirstOrDefault()?.StringValue != StringTable.dgT())
        {
            return false;
        }

        var groupEntry = entity.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(value => value?.StartsWith(GroupIdPrefix, StringComparison.Ordinal) == true);
        // A missing entry, or one made only of whitespace, means the entity is not grouped.
        if (string.IsNullOrWhiteSpace(groupEntry))
        {
            return false;
        }

        groupId = groupEntry[GroupIdPrefix.Length..];
        // A bare "GroupId=" leaves an empty id and returns false.
        return !string.IsNullOrWhiteSpace(groupId);
    }

    private static CadGripPoint FindMatchingGrip(ScEntity entity, CadGripPoint originalGrip, ScPoint worldPoint)
    {
        // The match uses both grip type and index. If nothing matches, the original grip is kept
        // but bound to the updated entity and the current point.
        return entity.GetGripPoints().FirstOrDefault(candidate => candidate.GripType == originalGrip.GripType && candidate.Index == originalGrip.Index)
            is CadGripPoint match && match.Entity is not null
            ? match
            : originalGrip with { Entity = entity, WorldPoint = worldPoint };
    }
}
