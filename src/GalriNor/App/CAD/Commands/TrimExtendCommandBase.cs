/*
 * Runs an interactive trim or extend command as a state machine: text options, point clicks,
 * two-corner windows and multi-point fences are routed by `_state` to handlers. Each operation
 * resolves cutting edges, records an undo checkpoint, calls `TrimExtendService`, and rolls the
 * checkpoint back when nothing changed. Entities inside editable block references are handled
 * separately. They are copied into world space, trimmed in a scratch drawing, mapped back, and
 * stored in a newly named block definition that only the picked reference switches to.
 * `_finishedOperations` counts successful operations, so the in-command undo option never reaches
 * edits made before the command started.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// CAD 裁剪和延伸命令的公共交互与执行骨架。
/// </summary>
public abstract class TrimExtendCommandBase : ICadCommand, IModifierAwareObjectPickCommand, IObjectPickCommand, IWindowPickCommand, IObjectSelectionCommand, IFenceSelectionCommand, ICursorModeProvider
{
    /// <summary>
    /// Drawing being edited; it supplies hit tests, layers, the viewport zoom and the undo stack
    /// that every operation checkpoints into.
    /// </summary>
    private readonly CadDrawing _document;
    private readonly CommandHistory _output;
    /// <summary>
    /// True for the extend variant. It changes prompts, which letter options are accepted, whether
    /// edge picking stops after one boundary, and the default meaning of a plain click.
    /// </summary>
    private readonly bool _extend;
    /// <summary>
    /// Shared by every service call and changed by the S, P, E and D options. Edge starts as Left,
    /// which EdgeText shows as the no-extend choice.
    /// </summary>
    private readonly TrimExtendSettings _settings = new() { Edge = TrimEdgeExtendMode.Left };
    private readonly TrimExtendService _service = new();
    /// <summary>
    /// Explicitly chosen cutting edges or boundaries. When empty, ResolveTrimExtendEdges falls back
    /// to every visible entity plus world copies of nested block entities.
    /// </summary>
    private readonly List<ScEntity> _edgeSelection = [];
    /// <summary>
    /// Collects fence points while in FencePicking, and provides the rubber-band preview drawn by
    /// Draw.
    /// </summary>
    private readonly PolylineBuilder _cuttingEdgePicker = new();
    private CommandState _state = CommandState.SelectingObjects;
    /// <summary>
    /// Incremented once per successful operation, each matched by one undo checkpoint. Undo
    /// decrements it only when the drawing's undo succeeds.
    /// </summary>
    private int _finishedOperations;
    /// <summary>
    /// First window corner, stored in PickingWindow and consumed by the second click in
    /// WindowCornerPicking.
    /// </summary>
    private ScPoint _fenceProjection;

    protected TrimExtendCommandBase(CadDrawing document, CommandHistory output, bool extend)
    {
        _document = document;
        _output = output;
        _extend = extend;
    }

    public abstract string Name { get; }

    public abstract CadToolKind Tool { get; }

    public bool IsComplete { get; private set; }

    public bool IsSelectingObjects => _state == CommandState.SelectingObjects;

    /// <summary>
    /// True while idle as well as while collecting edges, so plain clicks in both states reach
    /// PickWithModifiers.
    /// </summary>
    public bool IsPickingObject => _state is CommandState.SelectingObjects or CommandState.PickingObject;

    public bool IsPickingWindow => _state == CommandState.PickingWindow;

    /// <summary>
    /// Fence drawing and the two window states get their own cursors; every other state uses the
    /// text cursor.
    /// </summary>
    public CadCursorMode CursorMode => _state switch
    {
        CommandState.FencePicking => CadCursorMode.Combo,
        CommandState.PickingWindow or CommandState.WindowCornerPicking => CadCursorMode.Slider,
        _ => CadCursorMode.Textbox
    };

    /// <summary>
    /// The extend variant skips the settings line and waits for a pick. The trim variant prints the
    /// settings first, and in the Below mode (set by the E answer to the mode prompt) it starts
    /// collecting cutting edges immediately.
    /// </summary>
    public void Start()
    {
        _output.Record(CadTextLocalizer.Text("命令：") + Name);
        if (_extend)
        {
            _state = CommandState.SelectingObjects;
            PromptSelection();
            return;
        }

        if (_settings.Mode == TrimExtendMode.Below)
        {
            PromptSettings();
            BeginEdgeSelection();
            return;
        }

        PromptSettings();
        _state = CommandState.SelectingObjects;
        PromptSelection();
    }

    /// <summary>
    /// Input is trimmed, then dispatched on the current state. A pending option prompt consumes any
    /// answer. False is returned only when TryStartProjectedAction does not recognise the value as
    /// an option.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        var value = input.Trim();
        if (_state == CommandState.AwaitingMode)
        {
            HandleModeInput(value);
            return true;
        }

        if (_state == CommandState.AwaitingProjection)
        {
            HandleProjectionInput(value);
            return true;
        }

        if (_state == CommandState.AwaitingEdge)
        {
            HandleEdgeInput(value);
            return true;
        }

        if (_state == CommandState.PickingObject)
        {
            // Enter normally ends edge collection and keeps the chosen edges. A trim with no edges
            // chosen refuses Enter and repeats the edge prompt.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (_edgeSelection.Count == 0 && !_extend)
                {
                    _output.Record(CadTextLocalizer.Text("选择对象作为修剪边不能通过 Enter 取消"));
                    PromptEdgeSelection();
                    return true;
                }

                _state = CommandState.SelectingObjects;
                PromptSelection();
                return true;
            }

            return TryStartProjectedAction(value);
        }

        if (_state == CommandState.FencePicking)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                FinishBoundaryTwoPointSelection();
                return true;
            }

            // Undo first removes the last fence point. Only when no point is left does it undo the
            // previous completed operation.
            if (IsUndoOption(value))
            {
                if (!_cuttingEdgePicker.RemoveLastPoint())
                {
                    Undo();
                }

                PromptFencePoints();
                return true;
            }

            return TryStartProjectedAction(value);
        }

        if (_state is CommandState.PickingWindow or CommandState.WindowCornerPicking)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _state = CommandState.SelectingObjects;
                PromptSelection();
                return true;
            }

            return TryStartProjectedAction(value);
        }

        // Enter while idle ends the command; completed operations stay in the drawing.
        if (string.IsNullOrWhiteSpace(value))
        {
            IsComplete = true;
            return true;
        }

        return TryStartProjectedAction(value);
    }

    public void HandlePointInput(ScPoint point)
    {
        PickWithModifiers(point, PickModifierKeys.None);
    }

    /// <summary>
    /// The state decides the meaning of a click. It can add a cutting edge, add a fence point, set
    /// a window corner, finish a window, or trim or extend the entity under the cursor.
    /// </summary>
    public void PickWithModifiers(ScPoint point, PickModifierKeys modifier)
    {
        switch (_state)
        {
            case CommandState.PickingObject:
                PickEdge(point);
                break;
            case CommandState.FencePicking:
                _cuttingEdgePicker.AddPoint(point);
                _output.Record($"{_cuttingEdgePicker.Count}{CadTextLocalizer.Text(" 个栏选点已添加。")}");
                break;
            case CommandState.PickingWindow:
                _fenceProjection = point;
                _state = CommandState.WindowCornerPicking;
                _output.Record(CadTextLocalizer.Text("指定栏选第二点："));
                break;
            case CommandState.WindowCornerPicking:
                PickFence(_fenceProjection, point);
                break;
            default:
                // The IncludeLabels modifier flips the operation by XOR. In the trim command,
                // false ^ true = true, so a modified click extends; in the extend command, true ^
                // true = false, so it trims.
                var isNestedPick = modifier.HasFlag(PickModifierKeys.IncludeLabels);
                PickTarget(point, _extend ^ isNestedPick);
                break;
        }
    }

    /// <summary>
    /// Acts only in PickingWindow. Because both corners arrive together, it goes straight to
    /// PickFence and skips the second-click state.
    /// </summary>
    public void PickWindow(ScPoint first, ScPoint second, bool crossing)
    {
        if (_state != CommandState.PickingWindow)
        {
            return;
        }

        PickFence(first, second);
    }

    public void HandlePointMove(ScPoint point)
    {
        if (_state == CommandState.FencePicking)
        {
            _cuttingEdgePicker.SetRubberPoint(point);
        }
    }

    /// <summary>
    /// Only the in-progress fence is previewed; other states draw nothing.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showMeasurementLabels)
    {
        if (_state == CommandState.FencePicking)
        {
            _cuttingEdgePicker.Draw(canvas, viewport, showMeasurementLabels);
        }
    }

    /// <summary>
    /// Clears fence points and ends the command without undoing completed operations.
    /// </summary>
    public void Cancel()
    {
        _cuttingEdgePicker.ClearPoints();
        IsComplete = true;
    }

    /// <summary>
    /// Uses the command's own mode directly, with no modifier flip.
    /// </summary>
    public void SelectAt(ScPoint point)
    {
        PickTarget(point, _extend);
    }

    /// <summary>
    /// Unlike PickWindow, this runs in any state.
    /// </summary>
    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        PickFence(first, second);
    }

    /// <summary>
    /// An empty result just re-prompts. Otherwise, each entity is processed inside one undo
    /// checkpoint, and the change count fills both count slots of the selection message. A generic
    /// message is used when the helper returns null.
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind resultKind, bool replaceSelection)
    {
        if (entities.Count == 0)
        {
            _output.Record(CadTextLocalizer.Text("未选取任何新对象。"));
            PromptSelection();
            return;
        }

        var point = ComputeEntitiesCenter(entities);
        var count = ExecuteOnEntities(entities, point);
        _output.Record(SelectionHelpers.BuildSelectionMessage(resultKind, count, count, false) ?? CadTextLocalizer.Text("已选取对象。"));
        PromptSelection();
    }

    /// <summary>
    /// The first selected entity is forced as the target, which skips hit testing and nested-block
    /// lookup in PickTarget.
    /// </summary>
    public void OnSelectionPicked(IReadOnlyList<ScEntity> entities, ScPoint point, bool addToSelection)
    {
        var entity = entities.FirstOrDefault();
        PickTarget(point, _extend, entity);
    }

    /// <summary>
    /// The polygon's vertices are treated as fence points, and the fence is reported as handled
    /// even when nothing changes.
    /// </summary>
    public bool TryHandleFence(IReadOnlyList<ScPoint> polygon, bool addToSelection)
    {
        PickCuttingEdges(polygon);
        return true;
    }

    /// <summary>
    /// A nested block child is looked up only when no entity is forced. The hit list is built only
    /// for an unforced extend, and in that case the service chooses the nearest entity from the
    /// whole list. The target is the forced entity, else the first hit, else
    /// FindEditablePickTarget.
    /// </summary>
    private void PickTarget(ScPoint point, bool extend, ScEntity? forcedEntity = null)
    {
        var nestedHit = forcedEntity == null ? FindNestedPickedObject(point) : null;
        var entities = extend && forcedEntity == null
            ? _document.HitTestEntities(point, _document.PickToleranceScreenPixels)
            : null;
        var target = forcedEntity ?? entities?.FirstOrDefault() ?? FindEditablePickTarget(point);
        // `is` binds tighter than &&, so nested editing is used when a block child was hit and the
        // top-level target is null or the block reference itself.
        if (nestedHit != null && target is null or ScBlockReference)
        {
            TrimNestedEntity(nestedHit, point, extend);
            return;
        }

        if (target == null)
        {
            _output.Record(CadTextLocalizer.Text("未选取任何新对象。"));
            PromptSelection();
            return;
        }

        // The lock check applies to the single chosen target. The unforced extend path passes the
        // whole hit list on to the service instead.
        if (entities == null || forcedEntity != null)
        {
            if (!TrimExtendService.IsUnlockedInDrawing(_document, target))
            {
                _output.Record(CadTextLocalizer.Text("点取到的对象所在图层已锁定，不能修改。"));
                PromptSelection();
                return;
            }
        }

        var edges = ResolveTrimExtendEdges(null);
        if (edges.Count == 0)
        {
            _output.Record(extend ? CadTextLocalizer.Text("未选取任何修剪边界对象。") : CadTextLocalizer.Text("未修剪任何对象。"));
            PromptSelection();
            return;
        }

        // The checkpoint is taken before the service mutates the drawing, so a no-change result
        // can be popped with Undo and leaves no empty undo step.
        _document.RecordUndoCheckpoint();
        TrimExtendResult result;
        if (extend && forcedEntity == null)
        {
            result = _service.TrimOrExtendNearest(_document, entities ?? Array.Empty<ScEntity>(), point, edges, _settings);
        }
        else
        {
            result = extend
                ? _service.ApplyTrimExtendPlan(_document, target, point, edges, _settings)
                : _service.TrimOrExtendEntity(_document, target, point, edges, _settings);
        }

        if (!result.Changed)
        {
            _document.Undo();
        }
        else
        {
            _finishedOperations += 1;
        }
        _output.Record(result.Message);
        PromptSelection();
    }

    /// <summary>
    /// Returns supported, editable direct children of visible editable block references that lie
    /// within pick tolerance of the point, each as a world-space copy. Results are ordered by
    /// distance, and ties go to the reference drawn on top.
    /// </summary>
    private IReadOnlyList<NestedTrimHit> CollectNestedHits(ScPoint point)
    {
        if (!TryCreateWorldPickTolerance(point, out var tolerance, out var searchRegion))
        {
            return Array.Empty<NestedTrimHit>();
        }

        List<NestedTrimHit> hits = [];
        foreach (var reference in _document.VisibleEntities.OfType<ScBlockReference>())
        {
            if (!IsEditableBlockReference(reference))
            {
                continue;
            }

            var blockToWorld = reference.CreateTransform();
            // A non-invertible block transform is skipped, because edited results could not be
            // mapped back into block space.
            if (!blockToWorld.TryInvert(out var worldToBlock))
            {
                continue;
            }

            foreach (var child in reference.Definition.Entities)
            {
                if (!SupportsTrimExtendEntity(child) || !IsEditableNestedEntity(reference, child))
                {
                    continue;
                }
                // The cheap bounding-rectangle overlap test runs before the exact hit distance.
                if (!TryTransformEntity(child, blockToWorld, reference, out var transformed) ||
                    transformed is null ||
                    !transformed.OverlapsRect(searchRegion))
                {
                    continue;
                }

                var distance = transformed.GetHitDistance(point, tolerance);
                // NaN or infinite distances are rejected together with those beyond tolerance.
                if (!float.IsFinite(distance) || distance > tolerance)
                {
                    continue;
                }

                hits.Add(new NestedTrimHit(
                    reference,
                    reference.Definition,
                    child,
                    transformed,
                    blockToWorld,
                    worldToBlock,
                    distance));
            }
        }

        return hits
            .OrderBy(hit => hit.Distance)
            .ThenByDescending(hit => hit.ParentBlockReference.SpatialDrawOrder)
            .ToList();
    }

    /// <summary>
    /// Gathers every editable nested child as a world-space cutting edge, with no distance filter
    /// and distance 0. The entity being trimmed is excluded by reference and child Id, so it never
    /// cuts itself.
    /// </summary>
    private IReadOnlyList<NestedTrimHit> CollectNestedCuttingEdges(NestedTrimHit? excludeNestedHit)
    {
        List<NestedTrimHit> hits = [];
        foreach (var reference in _document.VisibleEntities.OfType<ScBlockReference>())
        {
            if (!IsEditableBlockReference(reference))
            {
                continue;
            }

            var blockToWorld = reference.CreateTransform();
            if (!blockToWorld.TryInvert(out var worldToBlock))
            {
                continue;
            }

            foreach (var child in reference.Definition.Entities)
            {
                if (excludeNestedHit != null &&
                    reference.Id == excludeNestedHit.ParentBlockReference.Id &&
                    child.Id == excludeNestedHit.BlockLocalEntity.Id)
                {
                    continue;
                }

                if (!SupportsTrimExtendEntity(child) || !IsEditableNestedEntity(reference, child))
                {
                    continue;
                }
                if (!TryTransformEntity(child, blockToWorld, reference, out var transformed) || transformed is null)
                {
                    continue;
                }

                hits.Add(new NestedTrimHit(
                    reference,
                    reference.Definition,
                    child,
                    transformed,
                    blockToWorld,
                    worldToBlock,
                    0f));
            }
        }

        return hits;
    }

    /// <summary>
    /// Maps the edited world-space pieces back through WorldToBlock and replaces the original child
    /// with them. The changes go into a clone of the whole definition under a new name. Only the
    /// picked reference is repointed, so other references to the old definition keep their
    /// geometry.
    /// </summary>
    private bool TryUpdateNestedEntities(
        NestedTrimHit hit,
        IReadOnlyList<ScEntity> updatedEntities,
        out string message)
    {
        var sourceEntities = new List<ScEntity>();
        foreach (var entity in updatedEntities)
        {
            if (!TryTransformEntity(entity, hit.WorldToBlock, hit.ParentBlockReference, out var transformed) ||
                transformed is null)
            {
                // Failure returns before any checkpoint or change, so the drawing is untouched.
                message = CadTextLocalizer.Text("修剪或延伸后的嵌套块定义要素超出 SeltaNo 当前支持范围。");
                return false;
            }

            // The inverse mapping resolves layer and colour against the reference. Copying the
            // original block-local properties keeps values such as layer "0" unchanged inside the
            // block.
            ApplyEntityProperties(transformed, hit.BlockLocalEntity);
            sourceEntities.Add(transformed);
        }

        var updatedDefinitionEntities = hit.BlockDefinition.Entities.Select(entity => entity.Clone()).ToList();
        var index = updatedDefinitionEntities.FindIndex(entity => entity.Id == hit.BlockLocalEntity.Id);
        if (index < 0)
        {
            message = CadTextLocalizer.Text("无法定位需要修改的嵌套块定义要素。");
            return false;
        }

        // Inserting at the old index keeps draw order. A trim that splits one line into two puts
        // both pieces where the original stood.
        updatedDefinitionEntities.RemoveAt(index);
        updatedDefinitionEntities.InsertRange(index, sourceEntities);
        var updatedDefinition = new ScBlockDefinition(
            BuildNestedBlockDefinitionName(hit.BlockDefinition.Name),
            hit.BlockDefinition.BasePoint,
            updatedDefinitionEntities,
            hit.BlockDefinition.Description,
            hit.BlockDefinition.Unit,
            hit.BlockDefinition.AllowExplode,
            hit.BlockDefinition.AttributeDefinitions);
        // The new definition gets a fresh Guid, the current time and the old XData, so it is
        // distinct from the definition it was copied from.
        updatedDefinition.RestoreState(Guid.NewGuid(), DateTimeOffset.Now, hit.BlockDefinition.XData);

        // This named checkpoint is the undo step for a nested edit; TrimNestedEntity records none
        // of its own.
        _document.RecordNamedUndoCheckpoint(CadTextLocalizer.Text("修剪或延伸嵌套块对象"));
        _document.AddBlockDefinition(updatedDefinition);
        hit.ParentBlockReference.ReplaceDefinition(updatedDefinition);
        _document.Selection.ResetSelection(_document.Entities);
        _document.MarkDirty();
        message = CadTextLocalizer.Text("Trim/Extend finished.");
        return true;
    }

    /// <summary>
    /// Tries the trimmed base name plus the localized suffix and an index formatted "D3", such as 1
    /// → "001" and 1000 → "1000", from 1 to 9999. It falls back to CreateUniqueBlockName when every
    /// candidate is taken. A blank name uses a localized default base.
    /// </summary>
    private string BuildNestedBlockDefinitionName(string? existingName)
    {
        var baseName = string.IsNullOrWhiteSpace(existingName)
            ? CadTextLocalizer.Text("TrimExtend")
            : existingName.Trim();
        for (var index = 1; index < 10000; index++)
        {
            var candidate = $"{baseName}{CadTextLocalizer.Text("_修剪")}{index.ToString("D3")}";
            if (_document.FindBlockDefinition(candidate) is null)
            {
                return candidate;
            }
        }

        return _document.CreateUniqueBlockName(baseName + CadTextLocalizer.Text("_修剪"));
    }

    /// <summary>
    /// Converts the screen-pixel pick tolerance to world units by dividing by zoom, with the pixel
    /// value raised to at least 1. Example: 5 px at zoom 2 gives 2.5, a square of ±2.5 around the
    /// point. A non-finite or non-positive zoom is replaced by a tiny value, and any non-finite
    /// result makes the method return false.
    /// </summary>
    private bool TryCreateWorldPickTolerance(ScPoint point, out float tolerance, out SKRect searchRegion)
    {
        var zoomScale = float.IsFinite(_document.Viewport.ZoomScale) && _document.Viewport.ZoomScale > 0
            ? _document.Viewport.ZoomScale
            : 0.0000001f;
        tolerance = MathF.Max(1f, _document.PickToleranceScreenPixels) / zoomScale;
        searchRegion = new SKRect(point.X - tolerance, point.Y - tolerance, point.X + tolerance, point.Y + tolerance);
        return float.IsFinite(tolerance) &&
            float.IsFinite(searchRegion.Left) &&
            float.IsFinite(searchRegion.Top) &&
            float.IsFinite(searchRegion.Right) &&
            float.IsFinite(searchRegion.Bottom);
    }

    /// <summary>
    /// The reference must be a top-level entity of the drawing and visible. A layer missing from
    /// the layer table counts as unlocked.
    /// </summary>
    private bool IsEditableBlockReference(ScBlockReference reference)
    {
        var layer = _document.Layers.TryGet(reference.LayerName);
        return _document.Entities.Contains(reference) &&
            _document.IsEntityVisible(reference) &&
            layer?.IsLocked != true;
    }

    /// <summary>
    /// Children on layer "0" are judged by the reference's layer. Locked, frozen or off layers and
    /// render-suppressed entities are excluded; a missing layer allows the entity.
    /// </summary>
    private bool IsEditableNestedEntity(ScBlockReference reference, ScEntity entity)
    {
        var layerName = entity.LayerName.Equals("0", StringComparison.OrdinalIgnoreCase)
            ? reference.LayerName
            : entity.LayerName;
        var layer = _document.Layers.TryGet(layerName);
        return layer?.IsLocked != true &&
            layer?.IsFrozen != true &&
            (layer?.IsOn ?? true) &&
            !entity.IsRenderSuppressed;
    }

    private static bool SupportsTrimExtendEntity(ScEntity entity) =>
        entity is ScLine or ScPolyline or ScCircle or ScArc;

    /// <summary>
    /// Builds a transformed copy of an entity. Lines and polylines map their points; polyline
    /// widths scale by the average axis scale, and bulge signs flip under mirroring. Circles and
    /// arcs are produced only under uniform scale, since a skewed circle is no longer a circle;
    /// otherwise the result is null and the method returns false.
    /// </summary>
    private static bool TryTransformEntity(
        ScEntity entity,
        AffineTransform transform,
        ScBlockReference reference,
        out ScEntity? transformed)
    {
        transformed = entity switch
        {
            ScLine line => new ScLine(
                transform.TransformPoint(line.Start),
                transform.TransformPoint(line.End),
                ResolveTransformedLayer(reference, line),
                ResolveTransformedColor(reference, line),
                line.LineTypeName,
                line.LineWeight),
            ScPolyline polyline => new ScPolyline(
                polyline.Vertices.Select(transform.TransformPoint),
                ResolveTransformedLayer(reference, polyline),
                ResolveTransformedColor(reference, polyline),
                polyline.LineTypeName,
                polyline.LineWeight,
                polyline.IsClosed,
                (float)(polyline.ConstantWidth * GetTransformScale(transform)),
                polyline.SegmentWidths.Select(width => (float)(width * GetTransformScale(transform))),
                TransformBulges(polyline.Bulges, transform)),
            ScCircle circle when HasSimilarityTransform(transform) => new ScCircle(
                transform.TransformPoint(circle.Center),
                (float)Math.Max(circle.Radius * GetTransformScale(transform), 0.001),
                ResolveTransformedLayer(reference, circle),
                ResolveTransformedColor(reference, circle),
                circle.LineTypeName,
                circle.LineWeight),
            ScArc arc when HasSimilarityTransform(transform) => new ScArc(
                transform.TransformPoint(arc.Center),
                (float)Math.Max(arc.Radius * GetTransformScale(transform), 0.001),
                (float)transform.TransformAngle(arc.StartAngleDegrees),
                (float)(arc.SweepAngleDegrees * (GetTransformDeterminant(transform) < 0 ? -1 : 1)),
                ResolveTransformedLayer(reference, arc),
                ResolveTransformedColor(reference, arc),
                arc.LineTypeName,
                arc.LineWeight),
            _ => null
        };
        if (transformed is null)
        {
            return false;
        }

        // Line type scale and XData are not constructor arguments, so they are copied afterwards.
        transformed.SetLineTypeScale(entity.LineTypeScale);
        transformed.SetXData(entity.XData);
        return true;
    }

    /// <summary>
    /// Layer "0" children take the reference's layer, matching the check in IsEditableNestedEntity.
    /// </summary>
    private static string ResolveTransformedLayer(ScBlockReference reference, ScEntity entity) =>
        entity.LayerName.Equals("0", StringComparison.OrdinalIgnoreCase)
            ? reference.LayerName
            : entity.LayerName;

    /// <summary>
    /// ByLayer and ByBlock colours are both replaced by the reference's colour name.
    /// </summary>
    private static string ResolveTransformedColor(ScBlockReference reference, ScEntity entity) =>
        entity.ColorName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
        entity.ColorName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
            ? reference.ColorName
            : entity.ColorName;

    private static void ApplyEntityProperties(ScEntity target, ScEntity source)
    {
        target.SetProperties(source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight);
        target.SetLineTypeScale(source.LineTypeScale);
        target.SetXData(source.XData);
    }

    /// <summary>
    /// Lazily flips every bulge sign when the transform mirrors; otherwise the values pass through
    /// unchanged.
    /// </summary>
    private static IEnumerable<float> TransformBulges(IEnumerable<float> bulges, AffineTransform transform)
    {
        var direction = GetTransformDeterminant(transform) < 0 ? -1 : 1;
        foreach (var bulge in bulges)
        {
            yield return (float)(bulge * direction);
        }
    }

    /// <summary>
    /// Uniform when the scale reported at 0° and 90° agrees within 1e-6. For example, scales (2, 2)
    /// pass and (2, 3) fail.
    /// </summary>
    private static bool HasSimilarityTransform(AffineTransform transform) =>
        Math.Abs(transform.TransformScale(0) - transform.TransformScale(90)) <= 0.000001;

    private static double GetTransformScale(AffineTransform transform) =>
        (transform.TransformScale(0) + transform.TransformScale(90)) / 2;

    /// <summary>
    /// Determinant of the linear part; a negative value means the transform mirrors.
    /// </summary>
    private static double GetTransformDeterminant(AffineTransform transform) =>
        (transform.M11 * transform.M22) - (transform.M12 * transform.M21);

    /// <summary>
    /// Recognises command-line options after normalisation: U undoes, S/P/E open setting prompts, D
    /// toggles erase-when-no-edge for trim only, F starts a fence, W starts a window, and R/T
    /// (trim) or B (extend) restart edge collection. Any other value returns false.
    /// </summary>
    private bool TryStartProjectedAction(string value)
    {
        var option = Normalize(value);
        if (IsUndoOption(option))
        {
            Undo();
            PromptSelection();
            return true;
        }

        // These options move to a waiting state, and the next text input is read as the answer.
        if (option is "S" or "设置")
        {
            _state = CommandState.AwaitingMode;
            _output.Record(CadTextLocalizer.Text("输入修剪延伸模式 [修剪(T)/延伸(E)] <") + _settings.Mode + CadTextLocalizer.Text(">:"));
            return true;
        }

        if (option is "P" or "投影")
        {
            _state = CommandState.AwaitingProjection;
            _output.Record(CadTextLocalizer.Text("输入投影方式（无(N)/UCS(U)/视图(V)）<") + _settings.Projection + CadTextLocalizer.Text(">:"));
            return true;
        }

        if (option is "E" or "边")
        {
            _state = CommandState.AwaitingEdge;
            _output.Record(CadTextLocalizer.Text("输入隐含边延伸模式 [延伸(E)/不延伸(N)] <") + EdgeText(_settings.Edge) + CadTextLocalizer.Text(">:"));
            return true;
        }

        // The `or` pattern belongs to `is`, so this reads as trim mode and (D or 删除).
        if (!_extend && option is "D" or "删除")
        {
            _settings.EraseWhenNoCuttingEdge = !_settings.EraseWhenNoCuttingEdge;
            _output.Record(CadTextLocalizer.Text("#t无切割工具时删除切割对象: ") + (_settings.EraseWhenNoCuttingEdge ? CadTextLocalizer.Text("开") : CadTextLocalizer.Text("关")) + CadTextLocalizer.Text("。"));
            PromptSelection();
            return true;
        }

        if (option is "F" or "栏选")
        {
            _state = CommandState.FencePicking;
            // Points left from an earlier fence are discarded before new ones are collected.
            _cuttingEdgePicker.ClearPoints();
            PromptFencePoints();
            return true;
        }

        if (option is "W" or "窗口")
        {
            _state = CommandState.PickingWindow;
            _output.Record(CadTextLocalizer.Text("指定栏选第一点："));
            return true;
        }

        if ((!_extend && option is "R" or "重复" or "T") ||
            (_extend && option is "B" or "边界" or "BOUNDARY" or "边界边"))
        {
            BeginEdgeSelection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empty input or T selects Above, clears chosen edges and returns to selection. E selects
    /// Below and restarts edge collection. Anything else re-prompts and returns to selection
    /// without changing the mode.
    /// </summary>
    private void HandleModeInput(string value)
    {
        var option = Normalize(value);
        if (string.IsNullOrWhiteSpace(option) || option is "T" or "修剪")
        {
            _settings.Mode = TrimExtendMode.Above;
            _edgeSelection.Clear();
            _state = CommandState.SelectingObjects;
            PromptSettings();
            PromptSelection();
        }
        else if (option is "E" or "延伸")
        {
            _settings.Mode = TrimExtendMode.Below;
            BeginEdgeSelection();
        }
        else
        {
            _output.Record(CadTextLocalizer.Text("输入修剪延伸模式 [修剪(T)/延伸(E)]"));
            _state = CommandState.SelectingObjects;
            _cuttingEdgePicker.ClearPoints();
            PromptSelection();
        }
    }

    /// <summary>
    /// Empty input or U maps to KeepLocal, N to Cancel and V to KeepRemote. An unrecognised answer
    /// only prints the prompt text, and the state always returns to SelectingObjects.
    /// </summary>
    private void HandleProjectionInput(string value)
    {
        var option = Normalize(value);
        if (string.IsNullOrWhiteSpace(option) || option is "U" or "UCS")
        {
            _settings.Projection = TrimExtendProjection.KeepLocal;
        }
        else if (option is "N" or "无")
        {
            _settings.Projection = TrimExtendProjection.Cancel;
        }
        else if (option is "V" or "视图")
        {
            _settings.Projection = TrimExtendProjection.KeepRemote;
        }
        else
        {
            _output.Record(CadTextLocalizer.Text("输入投影方式（无(N)/UCS(U)/视图(V)）"));
        }

        _state = CommandState.SelectingObjects;
        PromptSelection();
    }

    /// <summary>
    /// Empty input or E sets Right, which EdgeText shows as extend. The N spellings set Left; any
    /// other answer leaves the setting unchanged.
    /// </summary>
    private void HandleEdgeInput(string value)
    {
        var option = Normalize(value);
        if (string.IsNullOrWhiteSpace(option) || option is "E" or "延伸")
        {
            _settings.Edge = TrimEdgeExtendMode.Right;
        }
        else if (option is "N" or "不延伸" or "NOEXTEND" or "NO")
        {
            _settings.Edge = TrimEdgeExtendMode.Left;
        }
        else
        {
            _output.Record(CadTextLocalizer.Text("输入隐含边延伸模式 [延伸(E)/不延伸(N)]"));
        }

        _state = CommandState.SelectingObjects;
        PromptSelection();
    }

    /// <summary>
    /// Takes the first hit that is a supported type and passes CanTrimEntity. A duplicate pick is
    /// reported but not added. In the extend command one boundary pick ends edge collection; a trim
    /// keeps collecting until Enter.
    /// </summary>
    private void PickEdge(ScPoint point)
    {
        var picked = _document.HitTestEntities(point, _document.PickToleranceScreenPixels)
            .FirstOrDefault(IsPickableCrossingEntity);
        if (picked is null || (picked is not (ScLine or ScPolyline or ScCircle or ScArc) || !TrimExtendService.CanTrimEntity(_document, picked)))
        {
            _output.Record(_extend ? CadTextLocalizer.Text("只能使用已有线、多段线、圆或圆弧选取边界。") : CadTextLocalizer.Text("只能选取线、多段线、圆或圆弧。"));
            return;
        }

        if (!_edgeSelection.Contains(picked))
        {
            _edgeSelection.Add(picked);
            if (_extend)
            {
                _state = CommandState.SelectingObjects;
                PromptSelection();
                return;
            }

            _output.Record($"{_edgeSelection.Count}{CadTextLocalizer.Text(" 个切割工具已选择。")}");
            return;
        }

        _output.Record(_extend ? CadTextLocalizer.Text("边界已选择。") : CadTextLocalizer.Text("切割工具已选择。"));
    }

    /// <summary>
    /// Every restart of edge collection forgets previously chosen edges.
    /// </summary>
    private void BeginEdgeSelection()
    {
        _state = CommandState.PickingObject;
        _edgeSelection.Clear();
        PromptEdgeSelection();
    }

    /// <summary>
    /// Explicit edges are re-checked with CanTrimEntity on each call. Without them, every visible
    /// entity plus nested world copies act as edges, apart from the nested entity being edited.
    /// </summary>
    private IReadOnlyList<ScEntity> ResolveTrimExtendEdges(NestedTrimHit? excludeNestedHit = null)
    {
        if (_edgeSelection.Count > 0)
        {
            return _edgeSelection.Where(IsAvailableCuttingEdge).ToList();
        }

        var resolved = _service.GetVisibleEntities(_document).ToList();
        resolved.AddRange(CollectNestedCuttingEdges(excludeNestedHit).Select(static hit => hit.WorldEntity));
        return resolved;
    }

    /// <summary>
    /// With edges chosen, a hit that is not itself an edge is preferred. Clicking where an edge
    /// overlaps another entity therefore targets the other entity, and the first hit is used as a
    /// fallback.
    /// </summary>
    private ScEntity? FindEditablePickTarget(ScPoint point)
    {
        var entities = _document.HitTestEntities(point, _document.PickToleranceScreenPixels);
        return _edgeSelection.Count == 0
            ? entities.FirstOrDefault()
            : entities.FirstOrDefault(IsNotAlreadyChosen) ?? entities.FirstOrDefault();
    }

    /// <summary>
    /// The world-space copy is trimmed inside a scratch drawing, so the service never touches the
    /// real drawing. Whatever entities the draft holds afterwards, one or several pieces, are
    /// written back into the block.
    /// </summary>
    private void TrimNestedEntity(
        NestedTrimHit nestedHit,
        ScPoint point,
        bool extend)
    {
        var edges = ResolveTrimExtendEdges(nestedHit);
        if (edges.Count == 0)
        {
            _output.Record(extend ? CadTextLocalizer.Text("未选取任何修剪边界对象。") : CadTextLocalizer.Text("未修剪任何对象。"));
            PromptSelection();
            return;
        }

        var draft = new CadDrawing();
        var target = nestedHit.WorldEntity.Clone();
        draft.AddEntityInternal(target);

        var result = extend
            ? _service.ApplyTrimExtendPlan(draft, target, point, edges, _settings)
            : _service.TrimOrExtendEntity(draft, target, point, edges, _settings);
        // A no-change result needs no rollback here, because nothing in the real drawing was
        // modified.
        if (!result.Changed)
        {
            _output.Record(result.Message);
            PromptSelection();
            return;
        }

        var worldEntities = draft.Entities.ToList();
        if (!TryUpdateNestedEntities(nestedHit, worldEntities, out var errorMessage))
        {
            _output.Record(errorMessage);
            PromptSelection();
            return;
        }

        _finishedOperations += 1;
        _output.Record(result.Message);
        PromptSelection();
    }

    /// <summary>
    /// The closest nested hit whose world copy is a line, polyline, circle or arc.
    /// </summary>
    private NestedTrimHit? FindNestedPickedObject(ScPoint point)
    {
        return CollectNestedHits(point)
            .FirstOrDefault(hit => hit.WorldEntity is ScLine or ScPolyline or ScCircle or ScArc);
    }

    /// <summary>
    /// The counter guard stops this undo from reaching edits made before the command began.
    /// </summary>
    private void Undo()
    {
        if (_finishedOperations <= 0)
        {
            _output.Record(CadTextLocalizer.Text("没有可撤消的边界操作。"));
            return;
        }

        if (_document.Undo())
        {
            _finishedOperations -= 1;
            _output.Record(CadTextLocalizer.Text("上一次操作已撤消。"));
        }
        else
        {
            _output.Record(CadTextLocalizer.Text("没有可撤消的边界操作。"));
        }
    }

    private void PromptSelection()
    {
        _output.Record(_extend ? CadTextLocalizer.Text("选择边界 ") : CadTextLocalizer.Text("选择切割工具 "));
    }

    private void PromptSettings()
    {
        _output.Record(string.Format(
            CadTextLocalizer.Text("投影={0} 边={1} 模式={2}"),
            _settings.Projection,
            EdgeText(_settings.Edge),
            _settings.Mode));
    }

    private void PromptEdgeSelection()
    {
        _output.Record(_extend ? CadTextLocalizer.Text("选择边界边或按 Enter：") : CadTextLocalizer.Text("选择剪切边或按 Enter："));
    }

    private void PromptFencePoints()
    {
        _output.Record(CadTextLocalizer.Text("指定栏选点或按 Enter 结束："));
    }

    /// <summary>
    /// Applies the collected fence, then clears its points for the next fence.
    /// </summary>
    private void FinishBoundaryTwoPointSelection()
    {
        PickCuttingEdges(_cuttingEdgePicker.Points);
        _cuttingEdgePicker.ClearPoints();
    }

    /// <summary>
    /// Needs at least two points. One checkpoint covers every change the service makes along the
    /// fence, and it is popped again when the service reports zero changes.
    /// </summary>
    private void PickCuttingEdges(IReadOnlyList<ScPoint> points)
    {
        if (points.Count < 2)
        {
            _output.Record(CadTextLocalizer.Text("至少需要两点定义边界。"));
            _state = CommandState.SelectingObjects;
            PromptSelection();
            return;
        }

        _document.RecordUndoCheckpoint();
        var changes = _service.TrimOrExtendPicks(
            _document,
            points,
            _extend,
            ResolveTrimExtendEdges(null),
            _settings);
        if (changes > 0)
        {
            _finishedOperations += 1;
            _output.Record($"{changes}{CadTextLocalizer.Text(" 个对象已")}{(_extend ? CadTextLocalizer.Text("延伸") : CadTextLocalizer.Text("修剪"))}{CadTextLocalizer.Text("（栏选）。")}");
        }
        else
        {
            _document.Undo();
            _output.Record(_extend ? CadTextLocalizer.Text("未延伸任何对象。") : CadTextLocalizer.Text("未修剪任何对象。"));
        }

        _state = CommandState.SelectingObjects;
        PromptSelection();
    }

    /// <summary>
    /// Only unlocked entities are kept. Zero is returned without any checkpoint when there are no
    /// candidates or edges. Otherwise, one checkpoint wraps the whole batch so a single undo
    /// reverts it, and each entity is picked at its own bounding-box centre.
    /// </summary>
    private int ExecuteOnEntities(
        IReadOnlyList<ScEntity> entities,
        ScPoint point)
    {
        var candidates = entities.Where(IsEditableEntity).ToList();
        if (candidates.Count == 0)
        {
            return 0;
        }

        var edges = ResolveTrimExtendEdges(null);
        if (edges.Count == 0)
        {
            return 0;
        }

        _document.RecordUndoCheckpoint();
        var changes = 0;
        foreach (var entity in candidates)
        {
            var entityPoint = ComputeEntityCenter(entity);
            var result = _extend
                ? _service.ApplyTrimExtendPlan(_document, entity, entityPoint, edges, _settings)
                : _service.TrimOrExtendEntity(_document, entity, entityPoint, edges, _settings);
            if (result.Changed)
            {
                changes += 1;
            }
        }

        if (changes > 0)
        {
            _finishedOperations += 1;
        }
        else
        {
            _document.Undo();
        }

        return changes;
    }

    /// <summary>
    /// Averages the bounding-box centres; an empty list gives the origin. Example: centres (0,0)
    /// and (4,2) give (2,1). Z is always 0.
    /// </summary>
    private static ScPoint ComputeEntitiesCenter(IReadOnlyList<ScEntity> entities)
    {
        if (entities.Count == 0)
        {
            return new ScPoint(0d, 0d, 0d);
        }

        double x = 0, y = 0;

        foreach (var entity in entities)
        {
            var center = ComputeEntityCenter(entity);
            x += center.PreciseX;
            y += center.PreciseY;
        }

        return new ScPoint(x / entities.Count, y / entities.Count, 0d);
    }

    /// <summary>
    /// Midpoint of the cached bounds, computed in double. Example: Left 0, Right 10, Top 2, Bottom
    /// 6 gives (5,4).
    /// </summary>
    private static ScPoint ComputeEntityCenter(ScEntity entity)
    {
        var bounds = entity.GetCachedBounds();
        return new ScPoint(((double)bounds.Left + bounds.Right) / 2d, ((double)bounds.Top + bounds.Bottom) / 2d, 0d);
    }

    /// <summary>
    /// Two-point counterpart of PickCuttingEdges, with the same checkpoint, rollback on zero
    /// changes, and return to selection.
    /// </summary>
    private void PickFence(ScPoint first, ScPoint second)
    {
        _document.RecordUndoCheckpoint();
        var changes = _service.TrimOrExtendBetween(
            _document,
            first,
            second,
            _extend,
            ResolveTrimExtendEdges(null),
            _settings);
        if (changes > 0)
        {
            _finishedOperations += 1;
            _output.Record($"{changes}{CadTextLocalizer.Text(" 个对象已")}{(_extend ? CadTextLocalizer.Text("延伸") : CadTextLocalizer.Text("修剪"))}{CadTextLocalizer.Text("（窗口）。")}");
        }
        else
        {
            _document.Undo();
            _output.Record(_extend ? CadTextLocalizer.Text("未延伸任何对象。") : CadTextLocalizer.Text("未修剪任何对象。"));
        }

        _state = CommandState.SelectingObjects;
        PromptSelection();
    }

    private bool IsPickableCrossingEntity(ScEntity entity)
    {
        return entity is ScLine or ScPolyline or ScCircle or ScArc &&
               TrimExtendService.CanTrimEntity(_document, entity);
    }

    private bool IsEditableEntity(ScEntity entity)
    {
        return TrimExtendService.IsUnlockedInDrawing(_document, entity);
    }

    private bool IsAvailableCuttingEdge(ScEntity entity)
    {
        return TrimExtendService.CanTrimEntity(_document, entity);
    }

    private bool IsNotAlreadyChosen(ScEntity entity)
    {
        return !_edgeSelection.Contains(entity);
    }

    /// <summary>
    /// Normalises its own input, so raw text such as " u" or "_U" is accepted.
    /// </summary>
    private static bool IsUndoOption(string value)
    {
        var option = Normalize(value);
        return option is "U" or "撤消";
    }

    /// <summary>
    /// Trims, removes underscores and upper-cases; for example "_f " becomes "F". Chinese option
    /// words are unchanged.
    /// </summary>
    private static string Normalize(string value) =>
        value.Trim().Replace("_", string.Empty).ToUpperInvariant();

    private static string EdgeText(TrimEdgeExtendMode edge) =>
        edge == TrimEdgeExtendMode.Right ? CadTextLocalizer.Text("延伸") : CadTextLocalizer.Text("不延伸");

    /// <summary>
    /// A nested child found inside a block reference: the definition it came from, the child in
    /// block coordinates, its world copy, both transforms, and its pick distance (0 for cutting
    /// edges).
    /// </summary>
    private sealed record NestedTrimHit(
        ScBlockReference ParentBlockReference,
        ScBlockDefinition BlockDefinition,
        ScEntity BlockLocalEntity,
        ScEntity WorldEntity,
        AffineTransform BlockToWorld,
        AffineTransform WorldToBlock,
        float Distance);

    private enum CommandState
    {
        SelectingObjects,
        /// <summary>
        /// Collecting cutting edges (trim) or boundaries (extend) one click at a time.
        /// </summary>
        PickingObject,
        AwaitingMode,
        AwaitingProjection,
        AwaitingEdge,
        /// <summary>
        /// Multi-point fence entry, which ends with Enter.
        /// </summary>
        FencePicking,
        PickingWindow,
        /// <summary>
        /// The first window corner is stored and the next click completes the window.
        /// </summary>
        WindowCornerPicking
    }
}
