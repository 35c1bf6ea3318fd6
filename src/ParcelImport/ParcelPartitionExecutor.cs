/*
 * Splits a source parcel polyline into lots and adds the results to a drawing as one undoable
 * step. The partitioner does the geometry; on failure its message is returned and the drawing is
 * left untouched. On success, each lot gets a parcel record that carries the shared partition
 * metadata plus its own part number. The lots and an optional dividing line are then added
 * together, and area labels are drawn afterwards when requested.
 */
using System.Text.Json.Nodes;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

public sealed class ParcelPartitionExecutor
{
    private readonly ParcelPartitioner _subdivisionService = new();
    private readonly ParcelEntityConverter _identificationService = new();
    private readonly BearingMath _bearingComputationService = new();

    public ParcelPartitionExecutionResult Partition(CadDrawing project, ScPolyline sourceParcel, ParcelPartitionOptions options)
    {
        var result = _subdivisionService.PartitionPolygon(sourceParcel, options);
        if (!result.Success)
        {
            return new ParcelPartitionExecutionResult(false, result.Message, 0);
        }

        _identificationService.CreateLayers(project);
        var entitiesToAdd = result.ResultantLots.Cast<ScEntity>().ToList();
        // The dividing line is added only when the temporary line is kept and the first two lots
        // share at least two vertices.
        if (!options.EraseTemporaryLine && TryBuildPartitioningLine(result.ResultantLots, out var partitioningLine))
        {
            entitiesToAdd.Add(partitioningLine!);
        }

        var xdata = BuildPartitionXData(sourceParcel, options);
        for (var index = 0; index < result.ResultantLots.Count; index++)
        {
            var lot = result.ResultantLots[index];
            // The metadata object is built once and deep-cloned for each lot, so setting one lot's
            // part number does not change the others; parts are numbered from 1.
            var partXData = xdata.DeepClone().AsObject();
            partXData[ParcelEntityConverter.PartNumberKey] = index + 1;
            _identificationService.CreateRecord(
                lot,
                $"PART {index + 1}",
                string.Empty,
                string.Empty,
                string.Empty,
                partXData);
        }

        project.AddEntitiesWithUndo(entitiesToAdd, "Partition parcel");
        // Labels are drawn after the entities are in the drawing, and only for lots whose record
        // can be read back.
        if (options.AddAreaLabels)
        {
            foreach (var lot in result.ResultantLots)
            {
                if (_identificationService.TryGetRecord(lot, out var record))
                {
                    _identificationService.DrawParcel(project, record!);
                }
            }
        }

        return new ParcelPartitionExecutionResult(true, result.Message, result.ResultantLots.Count);
    }

    /// <summary>
    /// The timestamp is in UTC in round-trip ISO 8601 form, and because the object is built once,
    /// every lot of one partition carries the same time.
    /// </summary>
    private JsonObject BuildPartitionXData(ScPolyline sourceParcel, ParcelPartitionOptions options)
    {
        return new JsonObject
        {
            [ParcelXDataSchema.FieldSchemaVersion] = ParcelXDataSchema.CurrentVersion,
            [ParcelXDataSchema.FieldSourceParcelId] = sourceParcel.Id.ToString("N"),
            [ParcelXDataSchema.FieldSourceParcelHandle] = sourceParcel.Handle,
            [ParcelXDataSchema.FieldPartitionMode] = options.Mode.ToString(),
            [ParcelXDataSchema.FieldPartitionOperation] = options.SimpleOperation.ToString(),
            [ParcelXDataSchema.FieldPartitionDirection] = options.CutMethod.ToString(),
            [ParcelXDataSchema.FieldPartitionComplexDirection] = options.ComplexDirection.ToString(),
            [ParcelXDataSchema.FieldPartitionComplexMethod] = options.ComplexMethod.ToString(),
            [ParcelXDataSchema.FieldSourceTargetArea] = options.TargetArea,
            [ParcelXDataSchema.FieldSourceAdjustmentArea] = options.AdjustArea,
            [ParcelXDataSchema.FieldAdjustmentArea] = options.AdjustmentArea,
            [ParcelXDataSchema.FieldAdjustmentAddsArea] = options.AdjustmentAddsArea,
            [ParcelXDataSchema.FieldAreaPerPortion] = options.AreaPerPortion,
            [ParcelXDataSchema.FieldNumberOfPortions] = options.NumberOfPortions,
            [ParcelXDataSchema.FieldPartitionTimestampUtc] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Only the first two lots are compared. Each vertex of lot 0 that lies within 0.001 of a
    /// vertex of lot 1 is collected once, and the line joins the first two such points in lot 0's
    /// vertex order.
    /// </summary>
    private static bool TryBuildPartitioningLine(IReadOnlyList<ScPolyline> lots, out ScLine? line)
    {
        line = null;
        if (lots.Count < 2)
        {
            return false;
        }

        var shared = new List<ScPoint>();
        foreach (var pointA in lots[0].Vertices)
        {
            foreach (var pointB in lots[1].Vertices)
            {
                if (ScPoint.Distance(pointA, pointB) <= 0.001f && shared.All(existing => ScPoint.Distance(existing, pointA) > 0.001f))
                {
                    shared.Add(pointA);
                }
            }
        }

        if (shared.Count < 2)
        {
            return false;
        }

        line = new ScLine(shared[0], shared[1], DrawingLayerNames.LotLine, DrawingColorNames.LotLine, DrawingLinetypeNames.Continuous, -1f);
        return true;
    }
}
