/*
 * Reorients closed polylines so their vertices run clockwise, and records one undo step that
 * covers every polyline it changes. Start either commits at once with the visible pre-selected
 * entities or enters a selection phase. In that phase, picks and window selections add to or
 * remove from a pending buffer until blank text input commits it. Commit runs ClockwiseAnalysis
 * over the buffer and snapshots the polylines to reverse into a PolylineStateChange before
 * changing them. It then writes the counts to the transcript, and both commit paths and Cancel set
 * IsComplete.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using EntityPolyline = GalriNor.App.CAD.Entities.ScPolyline;

namespace GalriNor.App.CAD.Commands;

public sealed class MakeClockwiseCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
  private readonly CadDrawing context;
  private readonly CommandHistory transcript;

  /// <summary>
  /// 対象オブジェクトとして選択されたエンティティのバッファ。
  /// </summary>
  private readonly List<ScEntity> pendingSelectionObjects = new();

  /// <summary>
  /// Backs IsSelectingObjects. It is true only between Start's prompt and Commit, so point and text
  /// input are ignored before and after that window.
  /// </summary>
  private bool isSelectingObjects;

  public bool IsComplete { get; private set; } = false;

  public bool IsSelectingObjects
  {
    get => isSelectingObjects;
    private set => isSelectingObjects = value;
  }

  public bool IsPickingObject => IsSelectingObjects;

  public MakeClockwiseCommand(CadDrawing context, CommandHistory transcript)
  {
    this.context = context;
    this.transcript = transcript;
  }

  public string Name => StringTable.DKf();

  public CadToolKind Tool => CadToolKind.Light;

  public void Start()
  {
    this.transcript.Record(StringTable.eoP());

    // 事前に選択済みのオブジェクトが残っている場合、その選択でそのまま確定する。
    if (this.context.Selection.SelectedEntities.Count > 0)
    {
      // Hidden entities are dropped and duplicates collapsed, the same filtering OnSelectionResult
      // applies to interactive picks.
      this.pendingSelectionObjects.AddRange(
          this.context.Selection.SelectedEntities.Where(this.context.IsEntityVisible).Distinct());
      this.Commit();
      return;
    }

    this.IsSelectingObjects = true;
    this.transcript.Record(StringTable.eop());
  }

  public bool HandleTextInput(string input)
  {
    // Blank input ends selection, while any other text returns false so the caller can handle it.
    // Commit still runs on an empty buffer and reports the empty result.
    if (this.IsSelectingObjects && string.IsNullOrWhiteSpace(input))
    {
      this.Commit();
      return true;
    }

    return false;
  }

  public void HandlePointInput(ScPoint point)
  {
    if (!this.IsSelectingObjects)
    {
      return;
    }

    this.SelectAt(point);
  }

  public void SelectAt(ScPoint point)
  {
    // A miss becomes an empty list rather than an early return, so the transcript still records a
    // selection message with zero picked.
    var entity = context.HitTestEntity(point);
    var picked = entity != null
        ? new[] { entity }
        : Array.Empty<ScEntity>();
    this.OnSelectionResult(picked, CadSelectionResultKind.Picked, false);
  }

  public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
  {
    this.OnSelectionResult(
        this.context.QueryEntitiesInBox(first, second, crossing),
        crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
        false);
  }

  public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool removing)
  {
    // Filtering happens before the message counts, so filtered.Count covers only visible, distinct
    // entities. For example, picking two hidden entities and one visible one reports one.
    var filtered = entities
        .Where(this.context.IsEntityVisible)
        .Distinct()
        .ToList();

    if (removing)
    {
      // A set makes RemoveAll's membership checks cheap, and entities that are not in the buffer
      // are simply ignored.
      var removed = new HashSet<ScEntity>(filtered);
      this.pendingSelectionObjects.RemoveAll(removed.Contains);
    }
    else
    {
      foreach (var entity in filtered)
      {
        // The Contains check keeps the buffer free of duplicates across repeated picks, so
        // selecting the same polyline twice leaves one entry.
        if (!this.pendingSelectionObjects.Contains(entity))
        {
          this.pendingSelectionObjects.Add(entity);
        }
      }
    }

    transcript.Record(
        SelectionHelpers.BuildSelectionMessage(kind, filtered.Count, this.pendingSelectionObjects.Count, removing));

    transcript.Record(StringTable.eoQ());
  }

  public void HandlePointMove(ScPoint point)
  {
  }

  public void Draw(SKCanvas canvas, ViewTransform view, bool highlight)
  {
  }

  public void Cancel()
  {
    this.IsComplete = true;
  }

  private void Commit()
  {
    var analysis = MakeClockwiseCommand.ClockwiseAnalysis.Analyze(this.context, this.pendingSelectionObjects);

    // With nothing selected, only the empty-selection message is written and no undo entry is
    // pushed.
    if (analysis.SelectedObjectCount == 0)
    {
      transcript.Record(StringTable.eDy());
      this.IsSelectingObjects = false;
      this.IsComplete = true;
      return;
    }

    if (analysis.CounterclockwisePolylines.Count > 0)
    {
      // The undo action is built before EnsureClockwiseOrientation runs, so its constructor
      // snapshots the original vertex order. Only counterclockwise polylines are included, so undo
      // leaves the already clockwise ones alone.
      this.context.PushUndo(new PolylineStateChange(analysis.CounterclockwisePolylines));
      foreach (var polyline in analysis.CounterclockwisePolylines)
      {
        PolylineJoiner.EnsureClockwiseOrientation(polyline);
      }

      this.context.MarkDirty();
    }

    // ConvertedCount plus AlreadyClockwiseCount equals ClosedPolylineCount, because Analyze puts
    // every closed polyline into exactly one of the two.
    transcript.Record($"{analysis.ClosedPolylineCount}{StringTable.eoq()}");
    transcript.Record($"{analysis.ConvertedCount}{StringTable.eoR()}");
    transcript.Record($"{analysis.AlreadyClockwiseCount}{StringTable.eor()}");
    this.AppendSkippedSummary(analysis.OpenPolylineSkippedCount, StringTable.eoS());
    this.AppendSkippedSummary(analysis.NonPolylineSkippedCount, StringTable.eos());
    this.AppendSkippedSummary(analysis.LockedSkippedCount, StringTable.eoT());

    this.IsSelectingObjects = false;
    this.IsComplete = true;
  }

  /// <summary>
  /// Zero counts are omitted, so the summary lists only categories that actually skipped something.
  /// </summary>
  private void AppendSkippedSummary(int count, string label)
  {
    if (count > 0)
    {
      transcript.Record($"{count}{StringTable.eot()}{label}{StringTable.aRH()}");
    }
  }

  /// <summary>
  /// Puts each distinct entity into exactly one bucket, checked in order: locked layer, not a
  /// polyline, open or under three vertices, then signed area. For example, a locked line, another
  /// non-polyline entity, an open polyline and two closed polylines give locked 1, non-polyline 1,
  /// open 1 and closed 2.
  /// </summary>
  private sealed class ClockwiseAnalysis
  {
    public int SelectedObjectCount { get; private set; }

    public int ClosedPolylineCount { get; private set; }

    public int AlreadyClockwiseCount { get; private set; }

    public int OpenPolylineSkippedCount { get; private set; }

    public int NonPolylineSkippedCount { get; private set; }

    public int LockedSkippedCount { get; private set; }

    public List<EntityPolyline> CounterclockwisePolylines { get; } = new();

    public int ConvertedCount => this.CounterclockwisePolylines.Count;

    public static ClockwiseAnalysis Analyze(CadDrawing context, IEnumerable<ScEntity> selection)
    {
      var entities = selection.Distinct().ToList();
      var result = new ClockwiseAnalysis { SelectedObjectCount = entities.Count };

      foreach (var entity in entities)
      {
        // Locking is checked first, so a polyline on a locked layer counts as locked rather than
        // as open or closed.
        if (IsOnLockedLayer(context, entity))
        {
          result.LockedSkippedCount++;
          continue;
        }

        if (entity is not EntityPolyline polyline)
        {
          result.NonPolylineSkippedCount++;
          continue;
        }

        // Fewer than three vertices cannot enclose an area, so such polylines are counted with the
        // open ones even when flagged closed.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
          result.OpenPolylineSkippedCount++;
          continue;
        }

        result.ClosedPolylineCount++;
        // Only a positive signed area is queued for reversal. A zero area and a negative area both
        // count as already clockwise and are left unchanged.
        if (PolylineJoiner.ComputeSignedArea(polyline.Vertices) > 0)
        {
          result.CounterclockwisePolylines.Add(polyline);
        }
        else
        {
          result.AlreadyClockwiseCount++;
        }
      }

      return result;
    }

    private static bool IsOnLockedLayer(CadDrawing context, ScEntity entity)
    {
      // A layer name that Find does not resolve counts as unlocked.
      return context.Layers.Find(entity.LayerName)?.IsLocked ?? false;
    }
  }

  /// <summary>
  /// Holds full snapshots of each changed polyline. beforeStates are taken at construction, and
  /// afterStates only on the first Capture call, which later calls keep. Redo does nothing until
  /// Capture has run.
  /// </summary>
  private sealed class PolylineStateChange : IUndoAction
  {
    private readonly List<PolylineState> beforeStates;
    private List<PolylineState>? afterStates;

    public PolylineStateChange(IReadOnlyList<EntityPolyline> polylines)
    {
      this.beforeStates = polylines.Select(PolylineState.FromPolyline).ToList();
    }

    public string Name => StringTable.DKf();

    public void Capture(CadDrawing drawing)
    {
      if (this.afterStates == null)
      {
        // Polylines are looked up again by Id, and any no longer in the drawing are dropped, so
        // the after list can be shorter than the before list.
        this.afterStates = this.beforeStates
            .Select(state => drawing.Entities.OfType<EntityPolyline>().FirstOrDefault(polyline => polyline.Id == state.EntityId))
            .OfType<EntityPolyline>()
            .Select(PolylineState.FromPolyline)
            .ToList();
      }
    }

    public void Undo(CadDrawing drawing)
    {
      Apply(drawing, this.beforeStates);
    }

    public void Redo(CadDrawing drawing)
    {
      if (this.afterStates != null)
      {
        Apply(drawing, this.afterStates);
      }
    }

    private static void Apply(CadDrawing drawing, IReadOnlyList<PolylineState> states)
    {
      // States are matched to entities by Id at apply time rather than by reference, and a state
      // whose Id is not found is skipped.
      var polylines = drawing.Entities.OfType<EntityPolyline>().ToDictionary(polyline => polyline.Id);
      foreach (var state in states)
      {
        if (polylines.TryGetValue(state.EntityId, out var polyline))
        {
          state.ApplyTo(polyline);
        }
      }
    }
  }

  private sealed record PolylineState(
      Guid EntityId,
      IReadOnlyList<ScPoint> Vertices,
      IReadOnlyList<float> SegmentWidths,
      IReadOnlyList<float> Bulges,
      bool IsClosed)
  {
    /// <summary>
    /// ToArray copies the vertex, width and bulge lists, so later edits to the polyline do not
    /// change the snapshot.
    /// </summary>
    public static PolylineState FromPolyline(EntityPolyline polyline)
    {
      return new PolylineState(
          polyline.Id,
          new ArrayReadOnlyList<ScPoint>(polyline.Vertices.ToArray()),
          new ArrayReadOnlyList<float>(polyline.SegmentWidths.ToArray()),
          new ArrayReadOnlyList<float>(polyline.Bulges.ToArray()),
          polyline.IsClosed);
    }

    public void ApplyTo(EntityPolyline polyline)
    {
      polyline.SetVertices(this.Vertices);
      polyline.SetSegmentWidths(this.SegmentWidths);
      polyline.SetBulges(this.Bulges);
      polyline.ApplyClosedState(this.IsClosed);
    }
  }
}
