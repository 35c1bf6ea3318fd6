/*
 * Gathers every entity on the four survey layers, measures their combined bounding box, and copies
 * each entity shifted so that the box's minimum corner becomes the origin. It then builds a block
 * definition from the copies and a reference inserted back at that corner, and asks the drawing to
 * swap the originals for the block. Progress messages are collected for the result and can also be
 * streamed to an optional log callback. Any exception after the null check becomes a failed result
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Alignment;

public sealed class BlockTraverseService
{
    public const string BlockTraverseKey = "BlockTravSideShot";
    public const string TransientCommandName = "TravSideShot";

    /// <summary>
    /// Ordinal comparison, so a layer name must match exactly, including case; entities on any
    /// other layer are not touched.
    /// </summary>
    private static readonly HashSet<string> SurveyLayerNames = new(StringComparer.Ordinal)
    {
        SurveyLayout.BaselineLayerName,
        SurveyLayout.ControlPointLayerName,
        SurveyLayout.SideshotLayerName,
        SurveyLayout.PreviewLayerName
    };

    public BlockTraverseSideshotResult Build(CadDrawing document, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var messages = new List<string>();
        // Each message goes to both the returned list and the callback, in the same order.
        void Add(string message)
        {
            messages.Add(message);
            log?.Invoke(message);
        }

        Add(Labels.BlockTraverseSideshot);

        try
        {
            Add(Labels.BlockTraverseSelectEntities);

            // The build refuses to run when a definition with the sideshot block name already
            // exists; the catch below reports the thrown exception as a failure.
            if (document.FindBlockDefinition(SurveyLayout.SideshotBlockName) is not null)
            {
                throw new InvalidOperationException(Labels.BlockTraverseExists);
            }

            Add(Labels.BlockTraverseClassifyEntities);
            var selectedEntities = document.Entities
                .Where(entity => SurveyLayerNames.Contains(entity.LayerName))
                .ToList();

            Add(FormattableString.Invariant($"Survey entities excluded: {selectedEntities.Count}"));

            if (selectedEntities.Count == 0)
            {
                Add(Labels.BlockTraverseNoEntities);
                return new BlockTraverseSideshotResult(false, 0, null, null, messages);
            }

            // Example: a line from (100,50) to (110,60) and a circle centred at (105,40) with
            // radius 5 give a minimum point of (100,35). Each copy is shifted by (-100,-35), and
            // the reference is inserted at (100,35), which puts the geometry back in its original
            // place.
            var bounds = BoundingBox.From(selectedEntities);
            var minimumPoint = bounds.MinPoint;
            Add(FormattableString.Invariant($"Minimum point: {F4(minimumPoint.PreciseX)},{F4(minimumPoint.PreciseY)}"));

            var translatedEntities = new List<ScEntity>();
            foreach (var entity in selectedEntities)
            {
                // The originals are left unchanged and are passed to ReplaceEntitiesWithBlock
                // below; only the copies, with their identity reset, are moved into block-local
                // coordinates.
                var translatedEntity = entity.Clone();
                translatedEntity.ResetIdentity();
                translatedEntity.Translate(-minimumPoint.PreciseX, -minimumPoint.PreciseY);
                translatedEntities.Add(translatedEntity);

                Add(Labels.BlockTraverseNormalizeEntities + Label(translatedEntity) + Labels.BlockTraverseNormalizeEntitiesDone);
            }

            var definition = new ScBlockDefinition(
                SurveyLayout.SideshotBlockName,
                minimumPoint,
                translatedEntities,
                Labels.BlockTraverseDescription,
                Labels.BlockTraverseDefinitionOption,
                true,
                null);
            var reference = new ScBlockReference(
                definition,
                minimumPoint,
                1f,
                0f,
                Labels.BlockTraverseReferenceLayer,
                Labels.BlockTraverseBasePoint,
                Labels.BlockTraverseArbitraryPoint,
                -1f);

            // The swap happens in a single call, and the success messages after it are added only
            // if that call does not throw.
            document.ReplaceEntitiesWithBlock(definition, selectedEntities, reference, Labels.BlockTraverseCommit);
            Add(Labels.BlockTraverseCreateDefinition);
            Add(FormattableString.Invariant($"Insert point: {F4(minimumPoint.PreciseX)},{F4(minimumPoint.PreciseY)}"));

            return new BlockTraverseSideshotResult(true, selectedEntities.Count, minimumPoint, SurveyLayout.SideshotBlockName, messages);
        }
        catch (Exception ex)
        {
            Add(Labels.BlockTraverseFailed + ex.Message);
            return new BlockTraverseSideshotResult(false, 0, null, null, messages);
        }
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal separator does not change with the machine's
    /// locale.
    /// </summary>
    private static string F4(double value)
    {
        return value.ToString(Labels.CoordinateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gives a readable kind for each progress message; unlisted types fall back to their runtime
    /// type name.
    /// </summary>
    private static string Label(ScEntity entity)
    {
        return entity switch
        {
            ScLine => Labels.LineLabel,
            ScPolyline => Labels.PolylineLabel,
            ScCircle => Labels.CircleLabel,
            ScArc => Labels.ArcLabel,
            ScDText or ScMText => Labels.TextLabel,
            ScBlockReference => Labels.BlockTraverseBlockReference,
            _ => entity.GetType().Name
        };
    }
}
