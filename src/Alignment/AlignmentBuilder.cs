/*
 * Aligns parcel outlines in a CAD drawing to surveyed points. BuildParcels turns closed polylines,
 * including those inside block references, into numbered parcel vertices. CollectAlignmentPoints
 * turns blocks, circles, point entities and text into survey points, merging entries that share a
 * stored point number. The caller pairs the two sets in VertexPairing rows. The Align* methods
 * then solve a rotation and translation: from one pair, from two fixed point pairs, by least
 * squares over a point set, or from grid convergence. Each attaches residuals to an
 * ApmAlignmentResult, which FindNearestPairs, ComputeErrorStats, CreateErrorLabels and ApplyResult
 * consume, while RemoveMatchingEntities puts entity geometry back from snapshots.
 */
using System.Globalization;
using App.LotAdjustment;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace Alignment;

/// <summary>
/// Holds no instance fields; each method reads and changes only what it is passed, so one builder
/// can serve any number of alignment runs.
/// </summary>
internal sealed class AlignmentBuilder
{
    public const string FeatureName = "AlignParcelToMonuments";
    public const string GridConvergenceSettingsKey = "SeltaNo.AlignParcel.GridConvergenceSettings";
    public const string ErrorLabelsLayerKey = "APM_ErrorLabels";
    public const string SetoutPointKey = "SetoutPoint";

    /// <summary>
    /// Walks the entities once and builds the parcel list: each closed polyline is a parcel, and
    /// each block reference contributes one parcel per closed polyline found among its flattened
    /// entities.
    /// </summary>
    public ParcelSurveyData BuildParcels(IEnumerable<ScEntity> entities)
    {
        ParcelSurveyData result = new ParcelSurveyData();
        // pointNumber runs across all parcels, so every vertex in the result gets a distinct
        // number; parcelCounter only names the parcels.
        int pointNumber = 1;
        int parcelCounter = 1;

        // Distinct drops repeated references to the same entity so a parcel is not read twice.
        foreach (ScEntity entity in entities.Distinct())
        {
            // Open polylines and other entity types fall through to the block-reference check;
            // only closed polylines become parcels here.
            if (entity is ScPolyline { IsClosed: true } parcelPolyline)
            {
                AddParcelPolyline(result, parcelPolyline, entity, $"{StringTable.AlignParcelParcel()}{parcelCounter}", ref pointNumber);
                parcelCounter++;
                continue;
            }

            if (entity is ScBlockReference blockReference)
            {
                // The sub counter restarts in each block. Example: a closed polyline with 4
                // vertices, then a block with two closed polylines of 3 vertices, gives parcel
                // counter 1 for vertices 1 to 4, then counter 2 with subs 1 and 2 for vertices 5
                // to 7 and 8 to 10.
                int parcelSubCounter = 1;
                bool foundAny = false;
                foreach (ScPolyline lwpolyline in blockReference.GetFlattenedEntities().OfType<ScPolyline>().Where(static v => v.IsClosed))
                {
                    AddParcelPolyline(
                        result,
                        lwpolyline,
                        entity,
                        $"{StringTable.AlignParcelBlockParcel()}{parcelCounter}{StringTable.AlignParcelSub()}{parcelSubCounter}",
                        ref pointNumber);
                    parcelSubCounter++;
                    foundAny = true;
                }

                // A block with no closed polyline does not use up a parcel number, so the next
                // parcel keeps the same counter.
                if (foundAny)
                {
                    parcelCounter++;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one survey point per usable entity. ecApmErrorLabels is the pool searched by
    /// position: nearby label texts are attached to a point, and a label without a stored number is
    /// resolved to the nearest reference object in that pool.
    /// </summary>
    public IReadOnlyList<SurveyPointItem> CollectAlignmentPoints(
        IEnumerable<ScEntity> entities,
        IReadOnlyList<ScEntity> ecApmErrorLabels)
    {
        List<SurveyPointItem> result = [];
        // addedEntities rejects repeats of an input entity; addedObjects rejects a second point
        // for the same resolved object, which happens when a label resolves to an object that is
        // also in the input.
        HashSet<ScEntity> addedEntities = [];
        HashSet<ScEntity> addedObjects = [];
        // Maps a trimmed point number to its index in result, ignoring case, so "A1" and "a1"
        // count as the same number.
        Dictionary<string, int> indexByPointNumber = new(StringComparer.OrdinalIgnoreCase);
        int pointNumber = 1;

        foreach (ScEntity entity in entities.Distinct())
        {
            // A point is skipped when its entity was seen, when TryCreateSurveyPoint returns
            // false, or when its object already has a point. Because of the short-circuit, the
            // object is recorded only once the point has been built.
            if (!addedEntities.Add(entity)
                || !TryCreateSurveyPoint(entity, ecApmErrorLabels, pointNumber, out SurveyPointItem? point)
                || point == null
                || !addedObjects.Add(point.ObjectEntity))
            {
                continue;
            }

            result.Add(point);
            // A point numbered from the running index has no stored number, so it is not merged
            // with a point whose stored number happens to match that index.
            if (!IsFallbackPointNumber(entity, ecApmErrorLabels, point, pointNumber))
            {
                AddSurveyReferencePoint(result, indexByPointNumber, point);
            }
            // The running index advances for every point that passed the checks, including one
            // that was merged away, so fallback numbers can skip values.
            pointNumber++;
        }

        return result;
    }

    /// <summary>
    /// Wraps one parcel vertex and one survey point in a single included pairing, the input
    /// AlignSinglePair needs.
    /// </summary>
    public List<VertexPairing> CreateSinglePairList(ParcelVertexItem parcelVertex, SurveyPointItem surveyPoint)
    {
        return [new VertexPairing(true, parcelVertex, surveyPoint)];
    }

    /// <summary>
    /// Solves a translation only, from the first included row; rotation is zero and any further
    /// rows only receive residuals.
    /// </summary>
    public ApmAlignmentResult AlignSinglePair(
        IReadOnlyList<VertexPairing> rows,
        ApmAlignmentTarget mode,
        bool preserveMisclosure,
        double scale)
    {
        List<VertexPairing> validRows = rows.Where(static v => v.Include).ToList();
        // With no included row there is nothing to measure, so an invalid result with a message is
        // returned instead of an exception.
        if (validRows.Count < 1)
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignParcelNeedOne());
        }

        VertexPairing first = validRows[0];
        // In First mode the parcel vertex moves onto the survey point, otherwise the survey point
        // moves onto the vertex. Example: vertex (100, 200), survey (103, 198), First mode gives
        // translation (3, −2).
        PrecisePoint2d movingPoint = mode == ApmAlignmentTarget.First ? first.ParcelVertex.Point2d : first.SurveyPoint.Point2d;
        PrecisePoint2d targetPoint = mode == ApmAlignmentTarget.First ? first.SurveyPoint.Point2d : first.ParcelVertex.Point2d;
        ApmAlignmentResult result = ApmAlignmentResult.Valid(
            ApmAlignmentMethod.First,
            mode,
            validRows,
            0d,
            targetPoint.X - movingPoint.X,
            targetPoint.Y - movingPoint.Y,
            preserveMisclosure,
            scale);
        result.Residuals.AddRange(BuildResiduals(result, validRows));
        result.RefreshRmsAndMaxError();
        return result;
    }

    /// <summary>
    /// Solves rotation and translation from two explicit moving and target point pairs; the rows
    /// are only filtered by Include and used for residuals.
    /// </summary>
    public ApmAlignmentResult AlignWithRotation(
        IReadOnlyList<VertexPairing> rows,
        PrecisePoint2d movingPointA,
        PrecisePoint2d movingPointB,
        PrecisePoint2d targetPointA,
        PrecisePoint2d targetPointB,
        ApmAlignmentTarget mode,
        bool preserveMisclosure,
        double scale)
    {
        List<VertexPairing> validRows = rows.Where(static v => v.Include).ToList();
        // At least one included row is still required, even though the rows do not enter the
        // solution.
        if (validRows.Count < 1)
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignParcelNeedOne());
        }

        // Fails when either pair's points lie within 1e-9 of each other, because no direction can
        // be taken from them.
        if (!TryComputeTwoPointAlignment(
                movingPointA,
                movingPointB,
                targetPointA,
                targetPointB,
                out double rotationRadians,
                out PrecisePoint2d translation))
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignParcelTwoPointConstraint());
        }

        ApmAlignmentResult result = ApmAlignmentResult.Valid(ApmAlignmentMethod.FirstAlt, mode, validRows, rotationRadians, translation.X, translation.Y, preserveMisclosure, scale);
        result.Residuals.AddRange(BuildResiduals(result, validRows));
        result.RefreshRmsAndMaxError();
        return result;
    }

    /// <summary>
    /// Solves a best-fit rotation and translation over every included row, either about the
    /// centroids or pinned to the first row.
    /// </summary>
    public ApmAlignmentResult AlignByPointSet(
        IReadOnlyList<VertexPairing> rows,
        ApmAlignmentTarget mode,
        bool preserveMisclosure,
        double scale,
        bool useFirstPointAnchor)
    {
        List<VertexPairing> validRows = rows.Where(static v => v.Include).ToList();
        // Two rows are the minimum from which a rotation can be fitted.
        if (validRows.Count < 2)
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignParcelNeedTwo());
        }

        List<PrecisePoint2d> sourcePoints = [];
        List<PrecisePoint2d> targetPoints = [];
        // The source and target lists stay index-aligned with validRows, which the solvers and the
        // anchored variant's use of index 0 depend on.
        foreach (VertexPairing validRow in validRows)
        {
            if (mode == ApmAlignmentTarget.First)
            {
                sourcePoints.Add(validRow.ParcelVertex.Point2d);
                targetPoints.Add(validRow.SurveyPoint.Point2d);
            }
            else
            {
                sourcePoints.Add(validRow.SurveyPoint.Point2d);
                targetPoints.Add(validRow.ParcelVertex.Point2d);
            }
        }

        // useFirstPointAnchor picks the anchored solver, which maps the first included row
        // exactly; the other spreads the error over all rows about the centroids.
        if (!(useFirstPointAnchor
                ? TryComputeAnchoredLeastSquaresAlignment(sourcePoints, targetPoints, out double rotationRadians, out PrecisePoint2d translation)
                : TryComputeLeastSquaresAlignment(sourcePoints, targetPoints, out rotationRadians, out translation)))
        {
            return ApmAlignmentResult.Invalid(
                useFirstPointAnchor
                    ? StringTable.AlignParcelAnchoredFail()
                    : StringTable.AlignParcelLeastSquaresFail());
        }

        ApmAlignmentResult result = ApmAlignmentResult.Valid(
            ApmAlignmentMethod.Second,
            mode,
            validRows,
            rotationRadians,
            translation.X,
            translation.Y,
            preserveMisclosure,
            scale);
        result.Residuals.AddRange(BuildResiduals(result, validRows));
        result.RefreshRmsAndMaxError();
        return result;
    }

    /// <summary>
    /// Rotates by the grid convergence worked out at the anchor vertex instead of fitting the
    /// survey points.
    /// </summary>
    public ApmAlignmentResult AlignWithGridConvergence(
        IReadOnlyList<VertexPairing> rows,
        ParcelVertexItem anchorPoint,
        ApmGridConvergenceSettings settings,
        bool preserveMisclosure,
        double scale)
    {
        // For the local drawing system, a tie-point latitude or longitude within 1e-12 of zero is
        // rejected before any calculation.
        if (settings.DrawingCoordinateSystem.Equals(StringTable.TargetLocal(), StringComparison.OrdinalIgnoreCase)
            && (Math.Abs(settings.TiePointLatitudeDeg) < 1e-12 || Math.Abs(settings.TiePointLongitudeDeg) < 1e-12))
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignGridNeedPositionOnDwg());
        }

        // For the GDA2020 drawing system the anchor must pass the calculator's UTM bounds check,
        // since its coordinates are read as grid values.
        if (settings.DrawingCoordinateSystem.Equals(StringTable.TargetGda2020(), StringComparison.OrdinalIgnoreCase)
            && !GridConvergenceCalculator.IsWithinUtmBounds(anchorPoint.Point))
        {
            return ApmAlignmentResult.Invalid(StringTable.AlignGridMetricAnchorRequired());
        }

        ApmGridConvergenceResult convergence;
        // InvalidOperationException from the calculator becomes an invalid result carrying its
        // message; other exception types are not caught.
        try
        {
            GridConvergenceCalculator calculator = new GridConvergenceCalculator();
            convergence = calculator.Calculate(settings, anchorPoint.Point);
        }
        catch (InvalidOperationException ex)
        {
            return ApmAlignmentResult.Invalid(ex.Message);
        }

        // Target is fixed to First and misclosure preservation to false whatever the caller asked.
        // This Valid overload takes the anchor point instead of separate translation components.
        ApmAlignmentResult result = ApmAlignmentResult.Valid(
            ApmAlignmentMethod.SecondAlt,
            ApmAlignmentTarget.First,
            rows,
            convergence.AppliedRotationRad,
            anchorPoint.Point,
            false,
            scale);
        result.GridConvergence = convergence;
        // Unlike the other Align methods, the rows are not filtered by Include here; [.. rows]
        // copies them into a list for BuildResiduals.
        result.Residuals.AddRange(BuildResiduals(result, [.. rows]));
        result.RefreshRmsAndMaxError();
        return result;
    }

    /// <summary>
    /// For each survey point, finds the nearest parcel vertex under the solved transform. The same
    /// vertex may be paired with several survey points.
    /// </summary>
    public IReadOnlyList<PairResult> FindNearestPairs(
        ApmAlignmentResult result,
        IReadOnlyList<ParcelVertexItem> parcelVertices,
        IReadOnlyList<SurveyPointItem> surveyPoints)
    {
        List<PairResult> pairs = [];
        // An invalid result yields an empty list, so callers need no separate validity check.
        if (!result.IsValid)
        {
            return pairs;
        }

        foreach (SurveyPointItem surveyPoint in surveyPoints)
        {
            // In First mode the parcel vertices are moved and compared with the fixed survey
            // point; otherwise the survey point is moved and compared with fixed vertices.
            PairResult? pair = result.Target == ApmAlignmentTarget.First
                ? FindClosestToSurveyPoint(result, parcelVertices, surveyPoint)
                : FindClosestToParcelVertex(result, parcelVertices, surveyPoint);
            if (pair != null)
            {
                pairs.Add(pair);
            }
        }

        // Sorted with the largest error first, so index 0 is the worst pair.
        return [.. pairs.OrderByDescending(static v => v.Error)];
    }

    /// <summary>
    /// Sums up the pair errors as count, root mean square, largest error and the pair holding it.
    /// Example: errors 3 and 4 give RMS sqrt((9 + 16) / 2) ≈ 3.536 and worst 4.
    /// </summary>
    public AlignmentErrorStats ComputeErrorStats(IReadOnlyList<PairResult> pairs)
    {
        if (pairs.Count == 0)
        {
            // An empty list gives zero count, zero values and a null worst pair instead of
            // dividing by zero.
            return new AlignmentErrorStats(0, 0d, 0d, null);
        }

        PairResult worst = pairs.OrderByDescending(static v => v.Error).First();
        double rms = Math.Sqrt(pairs.Sum(static v => v.Error * v.Error) / pairs.Count);
        return new AlignmentErrorStats(pairs.Count, rms, worst.Error, worst);
    }

    /// <summary>
    /// Moves the targets by the solved alignment: the rotation about the drawing origin, then the
    /// translation, the same transform ApmAlignmentResult.Transform applies to a point. With
    /// moveToSetupLayer the moved entities are also put on the setup layer.
    /// </summary>
    public void ApplyResult(CadDrawing drawing, IReadOnlyList<ScEntity> targets, ApmAlignmentResult result, string setupLayerName, bool moveToSetupLayer)
    {
        // An invalid result leaves the targets untouched and the drawing not marked changed.
        if (!result.IsValid)
        {
            return;
        }

        double degrees = result.RotationRadians * 180d / Math.PI;
        var origin = new ScPoint(0d, 0d);
        foreach (ScEntity entity in targets)
        {
            if (degrees != 0d)
            {
                entity.ScaleAbout(origin, degrees);
            }

            // The translation is applied to every target, even when the rotation is zero.
            entity.Translate(result.TranslationX, result.TranslationY);
            // The layer is changed only when asked to and when a non-blank layer name is given.
            if (moveToSetupLayer && !string.IsNullOrWhiteSpace(setupLayerName))
            {
                entity.SetLayerName(setupLayerName);
            }
        }

        // The drawing is marked changed once, after all targets are done.
        drawing.MarkDirty();
    }

    /// <summary>
    /// Puts entities back to their snapshot state, matching by entity Id, and returns how many were
    /// restored.
    /// </summary>
    public int RemoveMatchingEntities(CadDrawing drawing, IReadOnlyDictionary<Guid, ScEntity> snapshots)
    {
        if (snapshots.Count == 0)
        {
            return 0;
        }

        int restored = 0;
        // Entity Ids in the drawing must be unique, because ToDictionary throws on a duplicate
        // key.
        Dictionary<Guid, ScEntity> entitiesById = drawing.Entities.ToDictionary(static v => v.Id);
        foreach ((Guid id, ScEntity snapshot) in snapshots)
        {
            // Snapshots whose Id is not in the drawing are skipped, and an entity counts as
            // restored only when RollbackEntityGeometry reports a supported type pair.
            if (entitiesById.TryGetValue(id, out ScEntity? entity) && RollbackEntityGeometry(entity, snapshot))
            {
                restored++;
            }
        }

        // The spatial index is rebuilt and the drawing marked changed only when at least one
        // entity was restored.
        if (restored > 0)
        {
            drawing.RefreshSpatialIndex();
            drawing.MarkDirty();
        }

        return restored;
    }

    /// <summary>
    /// Picks the entities to move. In First mode these are the given entities themselves; otherwise
    /// they are the entities tied to survey points.
    /// </summary>
    public IReadOnlyList<ScEntity> SelectRelatedEntities(
        ApmAlignmentTarget target,
        IReadOnlyList<ScEntity> entities,
        IReadOnlyList<SurveyPointItem> surveyPoints,
        IReadOnlyList<VertexPairing> pairs,
        bool includeAllSurveyPoints)
    {
        if (target == ApmAlignmentTarget.First)
        {
            return [.. entities.Distinct()];
        }

        // With includeAllSurveyPoints every survey point's entities move; otherwise only those of
        // points that appear in the pairings.
        IEnumerable<SurveyPointItem> movableAnchors = includeAllSurveyPoints
            ? surveyPoints
            : pairs.Select(static v => v.SurveyPoint);

        return [.. movableAnchors.SelectMany(static v => v.RelatedEntities).Distinct()];
    }

    /// <summary>
    /// Places one text label per pair on the error labels layer, in one undoable step, and returns
    /// the entities added.
    /// </summary>
    public IReadOnlyList<ScEntity> CreateErrorLabels(
        CadDrawing drawing,
        IReadOnlyList<PairResult> pairs,
        ApmAlignmentTarget target,
        double errorThreshold,
        double displayScale,
        bool clearExisting = true)
    {
        // Clearing first removes earlier labels through undo, so repeated runs do not stack
        // labels.
        if (clearExisting)
        {
            this.DeleteAlignmentLayer(drawing);
        }

        // After clearing, an empty pair list adds nothing and creates no layer.
        if (pairs.Count == 0)
        {
            return [];
        }

        drawing.Layers.EnsureLayer(new CadLayer(StringTable.AlignParcelErrorLabelsLayer(), StringTable.AlignParcelErrorLabelColor(), StringTable.AlignParcelDefaultLineType(), 0f));

        // Label height is 0.75 of the display scale but at least 1, and the offset is 0.8 of the
        // height. Example: display scale 4 gives height 3 and offset 2.4; display scale 1 gives
        // height 1 and offset 0.8.
        float labelScale = (float)Math.Max(displayScale * 0.75, 1d);
        float labelOffset = labelScale * 0.8f;
        List<ScEntity> entities = [];
        foreach (PairResult pair in pairs)
        {
            // For the FirstAlt target the label sits at the moved point after the transform,
            // otherwise at the survey point.
            PrecisePoint2d anchor = target == ApmAlignmentTarget.FirstAlt ? pair.MovingPointAfterTransform : pair.SurveyPoint.Point2d;
            // Only an error strictly above the threshold gets the error color; an error equal to
            // it keeps the OK color.
            string color = pair.Error > errorThreshold ? StringTable.AlignParcelErrorLabelColor() : StringTable.AlignParcelOkLabelColor();
            // The invariant culture keeps the decimal point the same on any machine locale.
            string labelText = pair.Error.ToString(CultureInfo.InvariantCulture);

            ScDText label = new ScDText(
                new ScPoint(
                    anchor.X + labelOffset,
                    anchor.Y + labelOffset,
                    0d),
                StringTable.AlignParcelErrorLabelPrefix() + labelText,
                labelScale,
                StringTable.AlignParcelErrorLabelsLayer(),
                color,
                StringTable.AlignParcelDefaultLineType(),
                0f,
                null);
            entities.Add(label);
        }

        return drawing.AddEntitiesWithUndo(entities, StringTable.AlignParcelErrorLabelsCommand());
    }

    /// <summary>
    /// Removes, through undo, every entity whose layer name matches the error labels layer ignoring
    /// case, and returns the count removed.
    /// </summary>
    public int DeleteAlignmentLayer(CadDrawing drawing)
        => drawing.RemoveEntitiesWithUndo(
            drawing.Entities.Where(static v => v.LayerName.Equals(StringTable.AlignParcelErrorLabelsLayer(), StringComparison.OrdinalIgnoreCase)).ToList(),
            StringTable.AlignParcelClearErrorLabelsCommand());

    /// <summary>
    /// An empty Id set returns 0 without touching the drawing; Ids not found in the drawing are
    /// ignored.
    /// </summary>
    public int DeleteEntitiesById(CadDrawing drawing, IReadOnlyCollection<Guid> entityIds)
    {
        if (entityIds.Count == 0)
        {
            return 0;
        }

        // A hash set keeps the lookup for each drawing entity constant time.
        HashSet<Guid> ids = new HashSet<Guid>(entityIds);
        List<ScEntity> entities = drawing.Entities.Where(v => ids.Contains(v.Id)).ToList();
        return drawing.RemoveEntitiesWithUndo(entities, StringTable.AlignParcelClearErrorLabelsCommand());
    }

    /// <summary>
    /// Collects survey points again from the given entities, using the whole drawing as the label
    /// pool. It then removes each point's entity and the labels attached to it in one undoable
    /// step.
    /// </summary>
    public int DeleteRelatedEntities(CadDrawing drawing, IReadOnlyList<ScEntity> entities)
    {
        List<ScEntity> relatedEntities = this.CollectAlignmentPoints(entities, drawing.Entities)
            .SelectMany(static v => v.RelatedEntities)
            .Distinct()
            .ToList();
        return drawing.RemoveEntitiesWithUndo(relatedEntities, StringTable.AlignParcelDeleteSurveyPointsCommand());
    }

    /// <summary>
    /// Hands off to a new SetoutPointCreator per call; startNumber and markerSize are passed
    /// through unchanged, null included.
    /// </summary>
    public int WriteSetoutPoints(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        IEnumerable<ScEntity> entities,
        int? startNumber = null,
        SetoutMarkerSizeSettings? markerSize = null)
    {
        SetoutPointCreator creator = new SetoutPointCreator();
        return creator.CreateStakePoints(drawing, sidecar, entities, startNumber, StringTable.AlignParcelSetoutPointName(), markerSize);
    }

    /// <summary>
    /// Scale factor is gap times marker scale over 1000, with defaults 1000 and 2 when a value is
    /// missing or unparsable. Example: defaults give 2, and gap 500 with marker scale 2 gives 1.
    /// </summary>
    public static double ReadScaleFactor(CadNodSidecarData? sidecar)
    {
        Dictionary<string, string> values = SidecarStore.CollectStringValues(sidecar, StringTable.NodSidecarTypeAlignParcel());
        double gap = ParseDouble(GetValue(values, StringTable.AlignParcelNodKeyGap()), 1000d);
        double markerScale = ParseDouble(GetValue(values, StringTable.NodSurveyAlignMarkerScaleKey()), 2d);
        return gap * markerScale / 1000d;
    }

    public static ApmGridConvergenceSettings ReadGridConvergenceSettings(CadNodSidecarData? sidecar)
    {
        return ApmGridConvergenceSettings.FromDictionary(SidecarStore.CollectStringValues(sidecar, StringTable.AlignParcelGridSettingsType()));
    }

    /// <summary>
    /// Flattens grid convergence settings, and optionally a result, into case-insensitive string
    /// pairs. Numbers use the invariant culture so they read back the same on any locale.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildSettingsDictionary(
        ApmGridConvergenceSettings settings,
        ApmGridConvergenceResult? result = null)
    {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.AlignParcelGridDrawingCoordSystem()] = settings.DrawingCoordinateSystem,
            [StringTable.AlignParcelGridTargetCoordSystem()] = settings.TargetCoordinateSystem,
            [StringTable.AlignParcelGridWizardCoordinateSetup()] = settings.TargetCoordinateSystem.Equals(StringTable.AlignParcelGridSetupGda2020(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.AlignParcelGridSetupGda2020()
                : StringTable.AlignParcelGridSetupLocal(),
            [StringTable.AlignParcelGridWizardZone()] = settings.Zone,
            [StringTable.AlignParcelGridRotationDirection()] = settings.RotationDirection,
            [StringTable.AlignParcelGridWizardSpatialDescription()] = settings.TiePointDescription,
            [StringTable.AlignParcelGridWizardProjection()] = settings.TiePointProjection,
            [StringTable.AlignParcelGridWizardNorthing()] = settings.TiePointNorthing.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridWizardEasting()] = settings.TiePointEasting.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridTiePointLatitudeDeg()] = settings.TiePointLatitudeDeg.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridTiePointLongitudeDeg()] = settings.TiePointLongitudeDeg.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridMetersPerSecondLatitude()] = settings.MetersPerSecondLatitude.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridMetersPerSecondLongitude()] = settings.MetersPerSecondLongitude.ToString(CultureInfo.InvariantCulture),
            [StringTable.AlignParcelGridSource()] = StringTable.NodSourceAlignParcelGridConvergence(),
            [StringTable.AlignParcelGridUpdatedUtc()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture)
        };

        // The four calculated entries appear only when a result is passed.
        if (result != null)
        {
            values[StringTable.AlignParcelGridLatitudeUsed()] = result.LatitudeUsedDeg.ToString(CultureInfo.InvariantCulture);
            values[StringTable.AlignParcelGridLongitudeUsed()] = result.LongitudeUsedDeg.ToString(CultureInfo.InvariantCulture);
            values[StringTable.AlignParcelGridConvergence()] = result.ConvergenceDeg.ToString(CultureInfo.InvariantCulture);
            values[StringTable.AlignParcelGridAppliedRotation()] = result.AppliedRotationDeg.ToString(CultureInfo.InvariantCulture);
        }

        return values;
    }

    /// <summary>
    /// Records the parcel's source entity and adds one vertex item per polyline vertex, advancing
    /// the shared point number.
    /// </summary>
    private static void AddParcelPolyline(ParcelSurveyData result, ScPolyline parcelPolyline, ScEntity entity, string prefix, ref int pointNumber)
    {
        // The Contains check lists a block that supplies several polylines only once in
        // ParcelObjects.
        if (!result.ParcelObjects.Contains(entity))
        {
            result.ParcelObjects.Add(entity);
        }

        for (int index = 0; index < parcelPolyline.Vertices.Count; index++)
        {
            // index + 1 is the 1-based vertex position within this polyline, while pointNumber
            // numbers the vertex across the whole result.
            result.ParcelVertices.Add(new ParcelVertexItem(pointNumber, prefix, index + 1, parcelPolyline.Vertices[index]));
            pointNumber++;
        }
    }

    /// <summary>
    /// Builds a survey point from an entity's anchor, stored XData and nearby labels. The point can
    /// be set even when false is returned, so callers check the result first.
    /// </summary>
    private static bool TryCreateSurveyPoint(ScEntity entity, IReadOnlyList<ScEntity> ecApmErrorLabels, int index, out SurveyPointItem? point)
    {
        point = null;

        string pointNumber = string.Empty;
        string description = string.Empty;
        double error = 0d;

        // Entities other than blocks, circles, point entities and text have no anchor and yield no
        // point.
        ScPoint? anchor = entity switch
        {
            ScBlockReference anchorBlock => anchorBlock.InsertionPoint,
            ScCircle anchorCircle => anchorCircle.Center,
            ScPointEntity anchorPoint => anchorPoint.Position,
            ScText anchorText => anchorText.InsertionPoint,
            _ => null
        };
        if (anchor == null)
        {
            return false;
        }

        ScPoint entityAnchor = anchor.Value;
        // XData fills the number, error and description first; the label search below only fills
        // fields that are still empty.
        TryGetXDataValues(entity.XData, ref pointNumber, ref error, ref description);
        // A label text with no stored number stands for the reference object next to it, so the
        // point is built from that object instead.
        if (string.IsNullOrWhiteSpace(pointNumber) && entity is ScText labelText && IsApmErrorLabelLayer(labelText.LayerName))
        {
            return TryCreateSurveyPointFromLabel(labelText, ecApmErrorLabels, index, out point);
        }

        // The related list starts with the entity, and each label within range is added once;
        // DeleteRelatedEntities removes these together.
        List<ScEntity> relatedList = [entity];
        foreach (ScText text in ecApmErrorLabels.OfType<ScText>())
        {
            if (!IsApmErrorLabelLayer(text.LayerName))
            {
                continue;
            }

            double distance = DistanceBetween(entityAnchor, text.InsertionPoint);
            // Search radius is ten label heights but at least 20. Example: height 1.5 gives 20,
            // height 3 gives 30.
            double radius = Math.Max(20d, text.Height * 10d);
            if (distance > radius || relatedList.Contains(text))
            {
                continue;
            }

            relatedList.Add(text);
            // The first matching label fills each field. The error is taken only while it is still
            // exactly zero, so a stored non-zero error wins over a label.
            if (string.IsNullOrWhiteSpace(pointNumber) && text.LayerName.Equals(StringTable.AlignParcelPointNumberKey(), StringComparison.OrdinalIgnoreCase))
            {
                pointNumber = text.TextString.Trim();
            }
            else if (string.IsNullOrWhiteSpace(description) && text.LayerName.Equals(StringTable.AlignParcelDescLabelsLayer(), StringComparison.OrdinalIgnoreCase))
            {
                description = text.TextString.Trim();
            }
            else if (error == 0d && text.LayerName.Equals(StringTable.AlignParcelErrorValueLayer(), StringComparison.OrdinalIgnoreCase))
            {
                error = ParseDouble(text.TextString, 0d);
            }
        }

        // With no stored or labelled number, the running index becomes the number;
        // IsFallbackPointNumber detects this case.
        if (string.IsNullOrWhiteSpace(pointNumber))
        {
            pointNumber = index.ToString(CultureInfo.InvariantCulture);
        }

        point = new SurveyPointItem(
            entity,
            relatedList,
            pointNumber,
            description,
            new PrecisePoint2d(entityAnchor.PreciseX, entityAnchor.PreciseY),
            error,
            entity.GetType().Name);

        // Only blocks, circles, point entities, or an entity on the survey location layer count as
        // survey points; other text builds a point but returns false, so it is dropped.
        return entity is ScBlockReference || entity is ScCircle || entity is ScPointEntity || entity.LayerName.Equals(StringTable.SurveyLocationLayer(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Merges the just-appended point into an earlier point with the same number, keeping the
    /// higher-priority object. Example: a text numbered 7 at index 2, then a survey reference block
    /// numbered 7, puts the block at index 2 and drops the trailing entry.
    /// </summary>
    private static void AddSurveyReferencePoint(
        List<SurveyPointItem> result,
        Dictionary<string, int> indexByPointNumber,
        SurveyPointItem point)
    {
        string pointNumber = NormalizePointNumberKey(point.PointNumber);
        // Points without a number are never merged.
        if (string.IsNullOrWhiteSpace(pointNumber))
        {
            return;
        }

        // A new number records the index of the point just appended, which is the last item of
        // result.
        if (!indexByPointNumber.TryGetValue(pointNumber, out int existingIndex))
        {
            indexByPointNumber[pointNumber] = result.Count - 1;
            return;
        }

        SurveyPointItem current = result[existingIndex];
        // Replacement needs a strictly higher priority, so on a tie the earlier point stays.
        if (SurveyObjectPriority(point.ObjectEntity) > SurveyObjectPriority(current.ObjectEntity))
        {
            result[existingIndex] = point;
        }

        // The trailing entry is dropped either way: it is now a duplicate, or it was put into the
        // earlier slot.
        result.RemoveAt(result.Count - 1);
    }

    /// <summary>
    /// Ranks objects for merging: survey reference blocks 4, survey circles and point entities 3,
    /// other blocks and circles 2, text 1, anything else 0.
    /// </summary>
    private static int SurveyObjectPriority(ScEntity entity)
    {
        return entity switch
        {
            ScBlockReference blockReference when IsSurveyReferenceBlock(blockReference) => 4,
            ScBlockReference => 2,
            ScCircle circle when IsSurveybondCircle(circle) => 3,
            ScCircle => 2,
            ScPointEntity => 3,
            ScText => 1,
            _ => 0
        };
    }

    private static string NormalizePointNumberKey(string pointNumber)
        => string.IsNullOrWhiteSpace(pointNumber) ? string.Empty : pointNumber.Trim();

    /// <summary>
    /// Rebuilds the point with index + 1. Example: a stored number "5" met at index 5 stays "5" in
    /// the probe, so it is not a fallback and is merged by number.
    /// </summary>
    private static bool IsFallbackPointNumber(ScEntity entity, IReadOnlyList<ScEntity> ecApmErrorLabels, SurveyPointItem point, int index)
    {
        // Built again with another index: a stored number stays the same, a fallback one changes.
        return point.PointNumber == index.ToString(CultureInfo.InvariantCulture)
            && TryCreateSurveyPoint(entity, ecApmErrorLabels, index + 1, out SurveyPointItem? probe)
            && probe != null
            && probe.PointNumber != point.PointNumber;
    }

    /// <summary>
    /// Resolves a label to the single nearest reference candidate in the pool. The label itself and
    /// error-label texts are not candidates, so the recursive TryCreateSurveyPoint call cannot loop
    /// back here.
    /// </summary>
    private static bool TryCreateSurveyPointFromLabel(ScText text, IReadOnlyList<ScEntity> ecApmErrorLabels, int index, out SurveyPointItem? point)
    {
        point = null;

        ScEntity? nearest = null;
        double nearestDistance = double.MaxValue;
        foreach (ScEntity candidate in ecApmErrorLabels)
        {
            if (ReferenceEquals(candidate, text) || !IsSurveyReferenceCandidate(candidate))
            {
                continue;
            }

            // Candidates without an anchor, such as polylines, are skipped.
            ScPoint? anchor = GetAnchorPoint(candidate);
            if (anchor == null)
            {
                continue;
            }

            double distance = DistanceBetween(anchor.Value, text.InsertionPoint);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = candidate;
            }
        }

        // Only the nearest candidate is tried; if it lies beyond max(20, 10 × label height) the
        // label yields no point.
        double searchRadius = Math.Max(20d, text.Height * 10d);
        return nearest != null && nearestDistance <= searchRadius && TryCreateSurveyPoint(nearest, ecApmErrorLabels, index, out point);
    }

    /// <summary>
    /// Decides which entities may stand behind a label: any with a stored number, survey reference
    /// blocks, survey circles and every point entity; error-label texts are excluded.
    /// </summary>
    private static bool IsSurveyReferenceCandidate(ScEntity entity)
    {
        if (entity is ScText text && IsApmErrorLabelLayer(text.LayerName))
        {
            return false;
        }

        string pointNumber = string.Empty;
        string description = string.Empty;
        double error = 0d;

        TryGetXDataValues(entity.XData, ref pointNumber, ref error, ref description);

        if (!string.IsNullOrWhiteSpace(pointNumber))
        {
            return true;
        }

        if (entity is ScBlockReference blockReference && IsSurveyReferenceBlock(blockReference))
        {
            return true;
        }

        if (entity is ScCircle circle && IsSurveybondCircle(circle))
        {
            return true;
        }

        return entity is ScPointEntity;
    }

    /// <summary>
    /// Uses the same anchor per type as TryCreateSurveyPoint.
    /// </summary>
    private static ScPoint? GetAnchorPoint(ScEntity entity)
    {
        return entity switch
        {
            ScBlockReference blockReference => blockReference.InsertionPoint,
            ScCircle circle => circle.Center,
            ScPointEntity point => point.Position,
            ScText text => text.InsertionPoint,
            _ => null
        };
    }

    /// <summary>
    /// Reads point number, error and description from XData in the layout of its application name.
    /// Number and description are filled only when empty, while the error may be overwritten.
    /// </summary>
    private static void TryGetXDataValues(CadXData xData, ref string pointNumber, ref double error, ref string description)
    {
        // Empty XData returns at once, which also guards the Items[0] reads below.
        if (xData.Items.Count == 0)
        {
            return;
        }

        // These two applications store "key:value" strings, read by TryGetXDataValuesFromKeyValue.
        if (xData.ApplicationName.Equals(StringTable.XDataAppSetout(), StringComparison.OrdinalIgnoreCase)
            || xData.ApplicationName.Equals(StringTable.XDataAppNodSurveyReference(), StringComparison.OrdinalIgnoreCase))
        {
            TryGetXDataValuesFromKeyValue(xData, ref pointNumber, ref error, ref description);
            return;
        }

        // Null values are removed before indexing, so a null entry shifts later values one
        // position forward.
        List<object?> values = xData.Items.Select(static v => v.Value).Where(static v => v != null).ToList();

        if (xData.ApplicationName.Equals(StringTable.XDataAppAlignParcel(), StringComparison.OrdinalIgnoreCase)
            || xData.ApplicationName.Equals(StringTable.SurveyMarkName(), StringComparison.OrdinalIgnoreCase))
        {
            // Positional layout: value 0 is the number, value 1 the error, value 2 the
            // description.
            if (values.Count > 0 && string.IsNullOrWhiteSpace(pointNumber))
            {
                pointNumber = Convert.ToString(values[0], CultureInfo.InvariantCulture) ?? string.Empty;
            }

            // An unparsable second value leaves the error unchanged, because the current error is
            // the fallback.
            if (values.Count > 1)
            {
                error = ParseDouble(Convert.ToString(values[1], CultureInfo.InvariantCulture), error);
            }

            if (values.Count > 2 && string.IsNullOrWhiteSpace(description))
            {
                description = Convert.ToString(values[2], CultureInfo.InvariantCulture) ?? string.Empty;
            }

            return;
        }

        int lispPointNumber;
        string? lispPointNumberToken;

        // The integer form is tried first; when it sets the number the method returns.
        if (xData.ApplicationName.Equals(StringTable.XDataAppLispNumber(), StringComparison.OrdinalIgnoreCase))
        {
            int? lispNumberCandidate = xData.Items[0].IntegerValue;
            if (lispNumberCandidate.HasValue)
            {
                lispPointNumber = lispNumberCandidate.GetValueOrDefault();
                if (string.IsNullOrWhiteSpace(pointNumber))
                {
                    pointNumber = lispPointNumber.ToString(CultureInfo.InvariantCulture);
                    return;
                }
            }
        }

        // When there is no integer value, a string that starts with the prefix is parsed for an
        // inline number instead.
        if (xData.ApplicationName.Equals(StringTable.XDataAppLispNumber(), StringComparison.OrdinalIgnoreCase))
        {
            lispPointNumberToken = xData.Items[0].StringValue;
            if (lispPointNumberToken != null
                && lispPointNumberToken.StartsWith(StringTable.LispPointNumberPrefix(), StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(pointNumber))
            {
                pointNumber = GetInlinePointNumber(lispPointNumberToken);
            }
        }
    }

    /// <summary>
    /// Each item is split at its first colon into a trimmed key and text; items without a colon or
    /// with blank text are skipped.
    /// </summary>
    private static void TryGetXDataValuesFromKeyValue(CadXData xData, ref string pointNumber, ref double error, ref string description)
    {
        foreach (CadXDataItem item in xData.Items)
        {
            string? value = item.StringValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            int separatorIndex = value.IndexOf(':');
            if (separatorIndex < 0)
            {
                continue;
            }

            string key = value[..separatorIndex].Trim();
            string text = value[(separatorIndex + 1)..].Trim();
            // The first number and description found win; each parsable error item replaces the
            // error, so the last one counts.
            if (key.Equals(StringTable.AlignParcelPointNumberKey(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(pointNumber))
            {
                pointNumber = text;
            }
            else if (key.Equals(StringTable.XDataKeyError(), StringComparison.OrdinalIgnoreCase))
            {
                error = ParseDouble(text, error);
            }
            else if (key.Equals(StringTable.XDataKeyDescription(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(description))
            {
                description = text;
            }
        }
    }

    /// <summary>
    /// A token without a colon, or whose part before the first colon is not the point number key,
    /// is returned whole after trimming. With that key, only the trimmed text after the colon is
    /// returned.
    /// </summary>
    private static string GetInlinePointNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string token = value.Trim();
        int separatorIndex = token.IndexOf(':');
        if (separatorIndex < 0)
        {
            return token;
        }

        if (!token[..separatorIndex].Trim().Equals(StringTable.AlignParcelPointNumberKey(), StringComparison.OrdinalIgnoreCase))
        {
            return token;
        }

        return token[(separatorIndex + 1)..].Trim();
    }

    /// <summary>
    /// A block is a survey reference if it sits on the survey location layer or is named as the
    /// survey mark or monument block, all compared ignoring case.
    /// </summary>
    private static bool IsSurveyReferenceBlock(ScBlockReference blockReference)
    {
        return blockReference.LayerName.Equals(StringTable.SurveyLocationLayer(), StringComparison.OrdinalIgnoreCase)
            || blockReference.BlockName.Equals(StringTable.SurveyMarkName(), StringComparison.OrdinalIgnoreCase)
            || blockReference.BlockName.Equals(StringTable.BlockSurveyMonument(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A circle counts as a survey mark when it sits on the survey location or survey circle layer.
    /// </summary>
    private static bool IsSurveybondCircle(ScCircle circle)
    {
        return circle.LayerName.Equals(StringTable.SurveyLocationLayer(), StringComparison.OrdinalIgnoreCase)
            || circle.LayerName.Equals(StringTable.SurveyCircleLayer(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The three label layers compared here are also the layers whose texts TryCreateSurveyPoint
    /// attaches to a point.
    /// </summary>
    private static bool IsApmErrorLabelLayer(string layerName)
    {
        return layerName.Equals(StringTable.AlignParcelPointNumberKey(), StringComparison.OrdinalIgnoreCase)
            || layerName.Equals(StringTable.AlignParcelErrorValueLayer(), StringComparison.OrdinalIgnoreCase)
            || layerName.Equals(StringTable.AlignParcelDescLabelsLayer(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One arrow per row: end is the moving point before the transform, start the same point after
    /// it, and the delta runs from start to the fixed target.
    /// </summary>
    private static List<ApmResidualArrow> BuildResiduals(ApmAlignmentResult result, IReadOnlyList<VertexPairing> rows)
    {
        List<ApmResidualArrow> residuals = [];
        foreach (VertexPairing row in rows)
        {
            PrecisePoint2d end = result.Target == ApmAlignmentTarget.First ? row.ParcelVertex.Point2d : row.SurveyPoint.Point2d;
            PrecisePoint2d target = result.Target == ApmAlignmentTarget.First ? row.SurveyPoint.Point2d : row.ParcelVertex.Point2d;
            PrecisePoint2d start = result.Transform(end);
            // The angle is the turn between the vector from the original point to the target and
            // the vector from the moved point to the target.
            residuals.Add(new ApmResidualArrow(row, end, target, target.X - start.X, target.Y - start.Y, CalculateResidualAngleDeg(end, target, start)));
        }

        return residuals;
    }

    /// <summary>
    /// Rotation is the difference of the two segment bearings, and the translation then maps the
    /// rotated first moving point onto the first target. Example: moving (0,0)–(1,0) onto
    /// (10,10)–(10,11) gives π/2 and translation (10, 10).
    /// </summary>
    private static bool TryComputeTwoPointAlignment(PrecisePoint2d movingPointA, PrecisePoint2d movingPointB, PrecisePoint2d targetPointA, PrecisePoint2d targetPointB, out double rotationRadians, out PrecisePoint2d translation)
    {
        double movingDeltaX = movingPointB.X - movingPointA.X;
        double movingDeltaY = movingPointB.Y - movingPointA.Y;
        double targetDeltaX = targetPointB.X - targetPointA.X;
        double targetDeltaY = targetPointB.Y - targetPointA.Y;

        if (Math.Sqrt(movingDeltaX * movingDeltaX + movingDeltaY * movingDeltaY) < 1e-9
            || Math.Sqrt(targetDeltaX * targetDeltaX + targetDeltaY * targetDeltaY) < 1e-9)
        {
            rotationRadians = 0d;
            translation = new PrecisePoint2d(0d, 0d);
            return false;
        }

        // The result is not normalized; it can lie anywhere from −2π to 2π, which gives the same
        // rotation.
        rotationRadians = Math.Atan2(targetDeltaY, targetDeltaX) - Math.Atan2(movingDeltaY, movingDeltaX);
        PrecisePoint2d rotatedMovingPoint = RotatePoint(movingPointA, rotationRadians);
        translation = new PrecisePoint2d(targetPointA.X - rotatedMovingPoint.X, targetPointA.Y - rotatedMovingPoint.Y);
        return true;
    }

    /// <summary>
    /// Best-fit rotation without scale: atan2 of summed cross and dot products of centroid-relative
    /// pairs. Example: (0,0),(2,0) onto (5,5),(5,7) gives dot 0, cross 2, rotation π/2 and
    /// translation (5, 5).
    /// </summary>
    private static bool TryComputeLeastSquaresAlignment(List<PrecisePoint2d> sourcePoints, List<PrecisePoint2d> targetPoints, out double rotationRadians, out PrecisePoint2d translation)
    {
        rotationRadians = 0d;
        translation = new PrecisePoint2d(0d, 0d);
        if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count < 2)
        {
            return false;
        }

        PrecisePoint2d sourceCentroid = Centroid(sourcePoints);
        PrecisePoint2d targetCentroid = Centroid(targetPoints);
        double dotSum = 0d;
        double crossSum = 0d;
        PrecisePoint2d rotatedCentroid;
        for (int index = 0; index < sourcePoints.Count; index++)
        {
            double sourceX = sourcePoints[index].X - sourceCentroid.X;
            double sourceY = sourcePoints[index].Y - sourceCentroid.Y;
            double targetX = targetPoints[index].X - targetCentroid.X;
            double targetY = targetPoints[index].Y - targetCentroid.Y;
            dotSum += sourceX * targetX + sourceY * targetY;
            crossSum += sourceX * targetY - sourceY * targetX;
        }

        // Both sums near zero means all points coincide with their centroids, leaving no direction
        // to fit.
        if (Math.Abs(dotSum) < 1e-12 && Math.Abs(crossSum) < 1e-12)
        {
            return false;
        }

        rotationRadians = Math.Atan2(crossSum, dotSum);
        rotatedCentroid = RotatePoint(sourceCentroid, rotationRadians);
        // The translation is taken after rotating about the origin, matching how
        // ApmAlignmentResult applies rotation then translation.
        translation = new PrecisePoint2d(targetCentroid.X - rotatedCentroid.X, targetCentroid.Y - rotatedCentroid.Y);
        return true;
    }

    /// <summary>
    /// Same fit as TryComputeLeastSquaresAlignment but measured from the first pair, so that pair
    /// maps exactly and contributes nothing to the sums.
    /// </summary>
    private static bool TryComputeAnchoredLeastSquaresAlignment(List<PrecisePoint2d> sourcePoints, List<PrecisePoint2d> targetPoints, out double rotationRadians, out PrecisePoint2d translation)
    {
        rotationRadians = 0d;
        translation = new PrecisePoint2d(0d, 0d);
        if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count < 2)
        {
            return false;
        }

        PrecisePoint2d sourceAnchor = sourcePoints[0];
        PrecisePoint2d targetAnchor = targetPoints[0];
        double dotSum = 0d;
        double crossSum = 0d;
        PrecisePoint2d rotatedAnchor;
        for (int index = 0; index < sourcePoints.Count; index++)
        {
            double sourceX = sourcePoints[index].X - sourceAnchor.X;
            double sourceY = sourcePoints[index].Y - sourceAnchor.Y;
            double targetX = targetPoints[index].X - targetAnchor.X;
            double targetY = targetPoints[index].Y - targetAnchor.Y;
            dotSum += sourceX * targetX + sourceY * targetY;
            crossSum += sourceX * targetY - sourceY * targetX;
        }

        if (Math.Abs(dotSum) < 1e-12 && Math.Abs(crossSum) < 1e-12)
        {
            return false;
        }

        rotationRadians = Math.Atan2(crossSum, dotSum);
        rotatedAnchor = RotatePoint(sourceAnchor, rotationRadians);
        translation = new PrecisePoint2d(targetAnchor.X - rotatedAnchor.X, targetAnchor.Y - rotatedAnchor.Y);
        return true;
    }

    /// <summary>
    /// Moves every parcel vertex and keeps the one nearest the survey point. A strict comparison
    /// keeps the first vertex on ties, and an empty vertex list gives null.
    /// </summary>
    private static PairResult? FindClosestToSurveyPoint(ApmAlignmentResult result, IReadOnlyList<ParcelVertexItem> parcelVertices, SurveyPointItem surveyPoint)
    {
        ParcelVertexItem? closestTarget = null;
        PrecisePoint2d closestMovedPoint = new PrecisePoint2d(0d, 0d);
        double closestDistance = double.MaxValue;

        foreach (ParcelVertexItem parcelVertex in parcelVertices)
        {
            PrecisePoint2d movedPoint = result.Transform(parcelVertex.Point2d);
            // CalculateDistance gives the squared distance, which picks the same nearest vertex as
            // the true distance.
            double distance = CalculateDistance(movedPoint, surveyPoint.Point2d);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestTarget = parcelVertex;
                closestMovedPoint = movedPoint;
            }
        }

        return closestTarget == null
            ? null
            : new PairResult(closestTarget, surveyPoint, closestMovedPoint, surveyPoint.Point2d, surveyPoint.Point2d.X - closestMovedPoint.X, surveyPoint.Point2d.Y - closestMovedPoint.Y);
    }

    /// <summary>
    /// Moves the survey point once and keeps the nearest fixed vertex; ties and an empty list are
    /// handled as in FindClosestToSurveyPoint.
    /// </summary>
    private static PairResult? FindClosestToParcelVertex(ApmAlignmentResult result, IReadOnlyList<ParcelVertexItem> parcelVertices, SurveyPointItem surveyPoint)
    {
        PrecisePoint2d movedPoint = result.Transform(surveyPoint.Point2d);
        ParcelVertexItem? closestTarget = null;
        double closestDistance = double.MaxValue;

        foreach (ParcelVertexItem parcelVertex in parcelVertices)
        {
            double distance = CalculateDistance(parcelVertex.Point2d, movedPoint);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestTarget = parcelVertex;
            }
        }

        return closestTarget == null
            ? null
            : new PairResult(closestTarget, surveyPoint, movedPoint, closestTarget.Point2d, closestTarget.Point2d.X - movedPoint.X, closestTarget.Point2d.Y - movedPoint.Y);
    }

    private static void ApplyAlignmentResult(ScEntity entity, ApmAlignmentResult result)
    {
        double rotationDegrees = result.RotationRadians * 180d / Math.PI;
        switch (entity)
        {
            case ScLine line:
                line.SetStart(result.Transform(line.Start));
                line.SetEnd(result.Transform(line.End));
                break;
            case ScPolyline parcelPolyline:
                parcelPolyline.SetVertices(parcelPolyline.Vertices.Select<ScPoint, ScPoint>(result.Transform).ToList());
                break;
            case ScCircle circle:
                circle.SetCenter(result.Transform(circle.Center));
                break;
            case ScText text:
                text.SetInsertionPoint(result.Transform(text.InsertionPoint));
                text.SetRotationDegrees(text.RotationDegrees + (float)rotationDegrees);
                break;
            case ScBlockReference blockReference:
                blockReference.ScaleAbout(new ScPoint(0f, 0f, 0f), (float)rotationDegrees);
                blockReference.Translate(result.TranslationX, result.TranslationY);
                break;
            default:
                entity.ScaleAbout(new ScPoint(0f, 0f, 0f), (float)rotationDegrees);
                entity.Translate(result.TranslationX, result.TranslationY);
                break;
        }
    }

    /// <summary>
    /// Copies general properties, then the geometry for matching type pairs. It returns false when
    /// the types differ or are unsupported, though CopyPropertiesFrom has already run by then.
    /// </summary>
    private static bool RollbackEntityGeometry(ScEntity target, ScEntity snapshot)
    {
        target.CopyPropertiesFrom(snapshot);

        switch (target)
        {
            // The case order matters only if types overlap; each case requires the snapshot to be
            // the same kind as the target.
            case ScLine line when snapshot is ScLine lineSnap:
                line.SetEndpoints(lineSnap.Start, lineSnap.End);
                return true;
            case ScPolyline polyline when snapshot is ScPolyline polyLineSnap:
                polyline.SetVertices(polyLineSnap.Vertices);
                polyline.SetClosed(polyLineSnap.IsClosed);
                polyline.SetConstantWidth(polyLineSnap.ConstantWidth);
                polyline.SetSegmentWidths(polyLineSnap.SegmentWidths);
                polyline.SetBulges(polyLineSnap.Bulges);
                return true;
            case ScCircle circle when snapshot is ScCircle circleSnap:
                circle.SetCenter(circleSnap.Center);
                circle.SetRadius(circleSnap.Radius);
                return true;
            case ScPointEntity point when snapshot is ScPointEntity pointSnap:
                point.MoveTo(pointSnap.Position);
                point.ApplyDisplaySettings(pointSnap.DisplaySettings);
                return true;
            case ScText text when snapshot is ScText textSnap:
                RollbackTextEntity(text, textSnap);
                return true;
            case ScBlockReference blockReference when snapshot is ScBlockReference blockSnap:
                blockReference.ReplaceDefinition(blockSnap.Definition);
                blockReference.SetTransform(blockSnap.InsertionPoint, blockSnap.ScaleX, blockSnap.ScaleY, blockSnap.RotationDegrees);
                blockReference.SetAttributes(blockSnap.Attributes);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Restores text content, placement and styling from the snapshot; the width is restored only
    /// when both are multiline texts.
    /// </summary>
    private static void RollbackTextEntity(ScText text, ScText snapshot)
    {
        text.SetText(snapshot.TextString);
        text.SetInsertionPoint(snapshot.InsertionPoint);
        text.SetHeight(snapshot.Height);
        text.SetRotationDegrees(snapshot.RotationDegrees);
        text.SetWidthFactor(snapshot.WidthFactor);
        text.SetObliqueAngle(snapshot.ObliqueAngle);
        text.SetAttachmentPoint(snapshot.AttachmentPoint);
        if (text is ScMText mText && snapshot is ScMText msTextSnap)
        {
            mText.SetWidth(msTextSnap.Width);
        }
    }

    /// <summary>
    /// Returns the signed angle in degrees from the original residual direction to the moved one.
    /// Example: original (0,0), target (10,0), moved (10,−1) gives 90.
    /// </summary>
    private static double CalculateResidualAngleDeg(PrecisePoint2d movingPoint, PrecisePoint2d targetPoint, PrecisePoint2d movedPoint)
    {
        double movingDx = targetPoint.X - movingPoint.X;
        double movingDy = targetPoint.Y - movingPoint.Y;
        double movedDx = targetPoint.X - movedPoint.X;
        double movedDy = targetPoint.Y - movedPoint.Y;
        // A residual shorter than 1e-9 has no direction, so 0 is returned.
        if (Math.Sqrt(movingDx * movingDx + movingDy * movingDy) < 1e-9 || Math.Sqrt(movedDx * movedDx + movedDy * movedDy) < 1e-9)
        {
            return 0d;
        }

        return NormalizeAngleDegrees((Math.Atan2(movedDy, movedDx) - Math.Atan2(movingDy, movingDx)) * 180d / Math.PI);
    }

    /// <summary>
    /// Brings an angle into −180 to 180 by whole turns. Example: 270 becomes −90 and −190 becomes
    /// 170; exactly 180 and −180 stay as they are.
    /// </summary>
    private static double NormalizeAngleDegrees(double value)
    {
        while (value > 180d)
        {
            value -= 360d;
        }
        while (value < -180d)
        {
            value += 360d;
        }
        return value;
    }

    /// <summary>
    /// Average throws on an empty list; the solvers call this only after checking for at least two
    /// points.
    /// </summary>
    private static PrecisePoint2d Centroid(IReadOnlyList<PrecisePoint2d> points)
    {
        return new PrecisePoint2d(points.Average(static v => v.X), points.Average(static v => v.Y));
    }

    /// <summary>
    /// Rotates about the origin, counterclockwise for a positive angle.
    /// </summary>
    private static PrecisePoint2d RotatePoint(PrecisePoint2d point, double rotationRadians)
    {
        double cos = Math.Cos(rotationRadians);
        double sin = Math.Sin(rotationRadians);
        return new PrecisePoint2d(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
    }

    /// <summary>
    /// Returns the squared distance without a square root; it is used only to compare candidates.
    /// </summary>
    private static double CalculateDistance(PrecisePoint2d first, PrecisePoint2d second)
    {
        double deltaX = first.X - second.X;
        double deltaY = first.Y - second.Y;
        return deltaX * deltaX + deltaY * deltaY;
    }

    /// <summary>
    /// Unlike CalculateDistance, this is the true distance, because it is compared against a search
    /// radius.
    /// </summary>
    private static double DistanceBetween(ScPoint first, ScPoint second)
    {
        double deltaX = first.PreciseX - second.PreciseX;
        double deltaY = first.PreciseY - second.PreciseY;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// A missing key gives an empty string, which ParseDouble then replaces with its fallback.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) ? value : string.Empty;
    }

    /// <summary>
    /// Parses with the invariant culture and float style; null, empty or malformed text returns the
    /// fallback.
    /// </summary>
    private static double ParseDouble(string? value, double fallback)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : fallback;
    }
}
