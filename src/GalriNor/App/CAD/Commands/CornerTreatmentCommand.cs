/*
 * Runs an interactive chamfer/fillet command as a state machine over a shared drawing. Start picks
 * the first state from the options, and each text entry or click is then routed by state to a
 * handler that calls CornerTreatmentTool. In the manual path, the first click stores an entity and
 * its click point, and the second click treats the corner between the two. Arc mode turns each
 * clicked arc into a polyline. Apply-all mode gathers either a selection set or one entity's
 * layer, processes that batch in a single call and then ends the command.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// CAD 里面的"倒角/圆角"命令。
/// 流程：
/// <list type="bullet">
/// <item>逐个点选两条线或多段线，按选项生成倒角或圆角。</item>
/// <item>圆弧模式下点选圆弧，将其转换为多段线。</item>
/// <item>全部应用模式下输入 AP（或回车）框选对象，或输入 OP 后点选一个对象，按其图层批量处理。</item>
/// </list>
/// </summary>
public sealed class CornerTreatmentCommand : ICadCommand, IObjectPickCommand, IObjectSelectionCommand
{
    /// <summary>
    /// The current state decides which handler receives text and point input, and what
    /// IsPickingObject and InputMode report.
    /// </summary>
    private enum State
    {
        Idle,              // 等待拾取第一条线
        FirstEntityPicked, // 等待拾取第二条线
        ArcPending,        // 圆弧模式：等待拾取圆弧
        AwaitingApplyAll,  // 全部应用模式：等待选择方式
        SelectingObjects,  // 全部应用模式：框选对象
        PickingObject      // 全部应用模式：点选对象以确定图层
    }

    private readonly CadDrawing _document;
    private readonly CommandHistory _prompt;
    private readonly CornerTreatmentOptions _options;
    private readonly CornerTreatmentTool _editService;
    /// <summary>
    /// Start always overwrites this initial value, so the first real state depends on the options.
    /// </summary>
    private State _state = State.Idle;
    /// <summary>
    /// Filled only through the selection callbacks, which filter with IsEligibleEntity; it is read
    /// by CommitBinding and emptied by Cancel.
    /// </summary>
    private readonly List<ScEntity> _selectedEntities = new();
    /// <summary>
    /// Set only while waiting for the second line; it is cleared after the second pick or when
    /// Enter restarts the round.
    /// </summary>
    private PickedEntity? _pickedEntity;
    /// <summary>
    /// Last cursor position from HandlePointMove, used only by the Draw preview.
    /// </summary>
    private ScPoint? _hoveredPoint;
    private bool _isComplete;

    /// <summary>
    /// 构造倒角 / 圆角命令。
    /// </summary>
    /// <param name="document">命令可访问的文档面。</param>
    /// <param name="prompt">命令输出上下文。</param>
    /// <param name="options">倒角或圆角参数与选择模式。</param>
    public CornerTreatmentCommand(
        CadDrawing document,
        CommandHistory prompt,
        CornerTreatmentOptions options)
    {
        _document = document;
        _prompt = prompt;
        _options = options;
        // The tool is built over the same drawing, so its edits land in this document.
        _editService = new CornerTreatmentTool(document);
    }

    /// <summary>
    /// 命令名称。
    /// </summary>
    public string Name => "倒角";
    /// <summary>
    /// 当前命令对应的草图绘制工具。
    /// </summary>
    public CadToolKind Tool => CadToolKind.Left;
    /// <summary>
    /// 当前命令是否已经完成。
    /// </summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }
    /// <summary>
    /// 当前是否处于等待拾取模式。
    /// </summary>
    public bool IsPickingObject => _state is State.Idle or State.FirstEntityPicked or State.ArcPending or State.PickingObject;

    /// <summary>
    /// 当前是否处于框选对象阶段。
    /// </summary>
    public bool IsSelectingObjects => _state == State.SelectingObjects;

    /// <summary>
    /// 命令需要的输入模式：等待全部应用的选择方式时为 Rotate，其余为 Select。
    /// </summary>
    public CadToolMode InputMode => _state != State.AwaitingApplyAll
        ? CadToolMode.Select
        : CadToolMode.Rotate;

    /// <summary>
    /// 启动命令并输出首个提示。
    /// </summary>
    public void Start()
    {
        _prompt.Record("Chamfer: by layer(LA/LF):");

        // ApplyToAll decides the first state ahead of arc mode, but IsArcMode still governs how
        // the batch is processed later.
        if (_options.ApplyToAll)
        {
            _state = State.AwaitingApplyAll;
            _prompt.Record("AP mode mark:");
            return;
        }

        BeginNextRound();
    }

    /// <summary>
    /// 处理命令行文字输入。
    /// </summary>
    public bool HandleTextInput(string value)
    {
        // Input is trimmed so that, for example, " ap " is treated like "AP".
        var text = value.Trim();

        if (_state is State.AwaitingApplyAll)
        {
            // Plain Enter defaults to AP, and because Matches tests prefixes, "a" or "A" also
            // chooses AP.
            if (string.IsNullOrWhiteSpace(text) || Matches(text, "AP"))
            {
                _state = State.SelectingObjects;
                _prompt.Record(_options.IsArcMode ? "溙X波R:N:" : "选择要应用倒角的第一条线:");
                return true;
            }

            if (Matches(text, "OP"))
            {
                _state = State.PickingObject;
                _prompt.Record("Are you agreed:");
                return true;
            }

            // Unrecognised text keeps the state unchanged and re-prompts; it still returns true
            // because the input was consumed.
            _prompt.Record("Cancle.");
            _prompt.Record("AP mode mark:");
            return true;
        }

        // Any text in this state, including an empty Enter, ends selection and runs the batch on
        // what has been gathered.
        if (_state is State.SelectingObjects)
        {
            CommitBinding();
            return true;
        }

        // Enter ends the command when no line is held, but when a first line is held it only drops
        // that line and starts a new round.
        if (string.IsNullOrWhiteSpace(text))
        {
            if (_state is State.Idle or State.ArcPending)
            {
                _prompt.Record("Finish.Search condition of angle");
                IsComplete = true;
                return true;
            }

            if (_state == State.FirstEntityPicked)
            {
                _pickedEntity = null;
                BeginNextRound();
                return true;
            }
        }

        // False tells the caller the input was not used, for example non-empty text in a manual
        // state or Enter in PickingObject.
        return false;
    }

    /// <summary>
    /// 处理鼠标点击的世界坐标。
    /// </summary>
    public void HandlePointInput(ScPoint worldPoint)
    {
        // Clicks in AwaitingApplyAll reach no branch and are ignored.
        if (_state == State.PickingObject)
        {
            TryPickTargetEntity(worldPoint);
            return;
        }

        if (_state == State.SelectingObjects)
        {
            SelectAt(worldPoint);
            return;
        }

        if (_state == State.ArcPending)
        {
            PickArcCandidate(worldPoint);
            return;
        }

        if (_state is State.Idle or State.FirstEntityPicked)
        {
            PickCornerCandidate(worldPoint);
        }
    }

    /// <summary>
    /// 在框选阶段点选一个对象加入选择集。
    /// </summary>
    public void SelectAt(ScPoint worldPoint)
    {
        var hits = _document.HitTestEntities(worldPoint, _document.PickToleranceScreenPixels);
        OnSelectionPicked(hits, worldPoint, false);
    }

    /// <summary>
    /// 在框选阶段按窗口或交叉方式选择对象。
    /// </summary>
    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        OnSelectionResult(
            _document.QueryEntitiesInBox(first, second, crossing),
            crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            false);
    }

    /// <summary>
    /// 将符合条件的对象合并到选择集并输出结果。
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> items, CadSelectionResultKind kind, bool replaceMode)
    {
        // Eligibility is applied here as the filter, so ineligible items never enter the set; the
        // message reports the number changed and the new total.
        var changed = SelectionHelpers.SelectEntities(_document, _selectedEntities, items, replaceMode, IsEligibleEntity);
        _prompt.Record(SelectionHelpers.BuildSelectionMessage(kind, changed.Count, _selectedEntities.Count, replaceMode));
    }

    /// <summary>
    /// 从点选结果中取第一个符合条件的对象加入选择集。
    /// </summary>
    public void OnSelectionPicked(IReadOnlyList<ScEntity> items, ScPoint worldPoint, bool replaceMode)
    {
        // Only the first eligible hit is kept, so an ineligible entity lying on top is skipped;
        // when nothing is hit, an empty list still produces a selection message.
        var entity = items.FirstOrDefault(IsEligibleEntity);
        IReadOnlyList<ScEntity> filtered = entity is null
            ? Array.Empty<ScEntity>()
            : new SingleItemList<ScEntity>(entity);
        OnSelectionResult(filtered, CadSelectionResultKind.Picked, replaceMode);
    }

    /// <summary>
    /// 取消命令并清空选择集。
    /// </summary>
    public void Cancel()
    {
        // Clears the gathered set and the document's selection state; the stored first pick is
        // left as it is, since the command is complete.
        IsComplete = true;
        _selectedEntities.Clear();
        _document.Selection.ResetSelection(_document.Entities);
    }

    /// <summary>
    /// 已选第一条线时，从拾取点到光标绘制虚线预览。
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform view, bool isDarkTheme)
    {
        // The preview exists only between the first and second picks, and only once the cursor has
        // moved.
        if (_state != State.FirstEntityPicked)
        {
            return;
        }

        if (_pickedEntity is { } binding && _hoveredPoint is { } point)
        {
            EntityDrawing.DrawDashedLine(canvas, view, binding.PickedPoint, point, isDarkTheme);
        }
    }

    /// <summary>
    /// 记录最近一次鼠标世界坐标供预览使用。
    /// </summary>
    public void HandlePointMove(ScPoint worldPoint)
    {
        _hoveredPoint = worldPoint;
    }

    // —— 内部 ——

    private void TryPickTargetEntity(ScPoint worldPoint)
    {
        // A miss while picking the layer ends the command without a message.
        var picked = _document.HitTestEntityWithTolerance(worldPoint, _document.PickToleranceScreenPixels);
        if (picked is null)
        {
            IsComplete = true;
            return;
        }

        // Candidates are collected from the whole layer of the clicked entity, by arc or line
        // mode.
        var candidates = _editService.FindCandidateEntities(picked.LayerName, _options.IsArcMode);
        if (candidates.Count == 0)
        {
            var kind = _options.IsArcMode ? "圆弧" : "线段";
            _prompt.Record($"未找到可处理的{kind}：图层 {picked.LayerName} 上没有符合条件的对象。");
            IsComplete = true;
            return;
        }

        _prompt.Record($"图层 {picked.LayerName} 上找到 {candidates.Count} 个候选对象，开始处理。");
        ApplyCornerBatch(candidates);
    }

    private void PickArcCandidate(ScPoint worldPoint)
    {
        var arc = _document.HitTestEntities(worldPoint, _document.PickToleranceScreenPixels)
            .FirstOrDefault(e => e is ScArc) as ScArc;
        if (arc is null)
        {
            _prompt.Record("Nod arcl line:");
            _prompt.Record("溙X波");
            return;
        }

        // The checkpoint comes before the add and remove, so undo brings back the arc. The state
        // stays ArcPending, which lets the user keep clicking arcs.
        _document.RecordUndoCheckpoint();
        var polyline = _editService.ArcToPolyline(arc, _options.ParameterValue, _options.UseSegments);
        _document.AddEntityInternal(polyline);
        _document.RemoveEntity(arc);
        _document.Selection.ResetSelection(_document.Entities);
        _document.MarkDirty();
        _prompt.Record("Done.");
        _prompt.Record("溙X波");
    }

    private void PickCornerCandidate(ScPoint worldPoint)
    {
        // Only lines and polylines are pickable here; hits of other kinds are skipped in favour of
        // the first matching one.
        var picked = _document.HitTestEntities(worldPoint, _document.PickToleranceScreenPixels)
            .FirstOrDefault(e => e is ScLine or ScPolyline);
        if (picked is null)
        {
            _prompt.Record("未选中线段");
            _prompt.Record(_state == State.FirstEntityPicked ? "请点击第二条线（Esc 取消）" : "请点击第一条线（Esc 结束）");
            return;
        }

        if (_state == State.Idle)
        {
            _pickedEntity = new PickedEntity(picked, worldPoint);
            _state = State.FirstEntityPicked;
            _prompt.Record("请点击第二条线（Esc 取消）");
            return;
        }

        // Covers reaching the second pick with no stored first entity: the click is dropped and a
        // new round starts.
        if (_pickedEntity is not { } current)
        {
            BeginNextRound();
            return;
        }

        _document.RecordUndoCheckpoint();

        string feedback;
        // A fillet takes a radius plus the arc parameter and segment options; a chamfer takes only
        // a distance.
        if (!_options.IsChamferMode)
        {
            _editService.ApplyFilletCorner(
                current.Entity, picked, current.PickedPoint, worldPoint,
                _options.FilletRadius, _options.ParameterValue, _options.UseSegments, false, false, out feedback);
        }
        else
        {
            _editService.ApplyChamferCorner(
                current.Entity, picked, current.PickedPoint, worldPoint,
                _options.ChamferDistance, false, out feedback);
        }

        if (!string.IsNullOrWhiteSpace(feedback))
        {
            _prompt.Record(feedback);
        }

        // Whatever the outcome, the round resets to Idle, so each corner needs two fresh clicks.
        _pickedEntity = null;
        _hoveredPoint = null;
        _state = State.Idle;
        _prompt.Record("请点击第一条线（Esc 结束）");
    }

    private void BeginNextRound()
    {
        // In arc mode the command waits for arcs instead of lines for every round.
        if (_options.IsArcMode)
        {
            _state = State.ArcPending;
            _prompt.Record("溙X波");
            return;
        }

        _state = State.Idle;
        _prompt.Record("请点击第一条线（Esc 结束）");
    }

    private void CommitBinding()
    {
        // An empty selection ends the command silently.
        if (_selectedEntities.Count == 0)
        {
            IsComplete = true;
            return;
        }

        if (_options.IsArcMode)
        {
            // The set is filtered again by arc eligibility, and the command ends if nothing
            // remains.
            var arcs = _selectedEntities.Where(IsEligibleEntity).ToList();
            if (arcs.Count == 0)
            {
                _prompt.Record("不符合选择集。命令已撤销。");
                IsComplete = true;
                return;
            }

            ApplyCornerBatch(arcs);
            return;
        }

        ApplyCornerBatch(_selectedEntities);
    }

    private void ApplyCornerBatch(IReadOnlyList<ScEntity> entities)
    {
        // One checkpoint covers the whole batch, so a single undo reverts every change it makes.
        _document.RecordUndoCheckpoint();

        if (_options.IsArcMode)
        {
            var count = _editService.ConvertArcsToSegments(entities, _options.ParameterValue, _options.UseSegments);
            _prompt.Record(count != 0
                ? $"已处理圆弧 {count}。"
                : "没有圆弧被处理。");
            IsComplete = true;
            return;
        }

        // Polylines are broken into lines first. Fewer than two resulting lines cannot form a
        // corner; for example, a selection of one lone line gives a count of 1, and the command
        // ends.
        var lines = _editService.ExplodePolylinesToLines(entities, _options.ParameterValue, _options.UseSegments);
        if (lines.Count < 2)
        {
            _prompt.Record("未找到相应圆角。命令已撤销。");
            IsComplete = true;
            return;
        }

        // The result carries how many candidate corner pairs were found and how many were actually
        // treated.
        var result = _editService.ApplyCornerTreatments(lines, _options);
        _prompt.Record("候选角点" +
            $"{result.CandidatePairs}" + "Chamfer applied to" +
            $"{result.AppliedCount}" + "。");
        IsComplete = true;
    }

    /// <summary>
    /// In arc mode, plain arcs and polylines with at least one curved segment qualify; otherwise,
    /// lines and polylines qualify.
    /// </summary>
    private bool IsEligibleEntity(ScEntity entity) => _options.IsArcMode
        ? entity is ScArc || entity is ScPolyline polyline && HasArc(polyline)
        : entity is ScLine or ScPolyline;

    private static bool HasArc(ScPolyline polyline)
    {
        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            // A bulge of 1e-6 or less in magnitude counts as a straight segment.
            if (Math.Abs(polyline.GetBulge(i)) > 1e-6f)
            {
                return true;
            }
        }
        return false;
    }

    private static bool Matches(string input, string keyword)
    {
        // Case-insensitive prefix test on the keyword: "o" or "op" matches "OP", but "OPX" does
        // not.
        return keyword.StartsWith(input, StringComparison.OrdinalIgnoreCase)
               || input.Equals(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs the first picked entity with its click point; both points are later passed to the tool
    /// along with the two entities.
    /// </summary>
    private readonly record struct PickedEntity(ScEntity Entity, ScPoint PickedPoint);
}
