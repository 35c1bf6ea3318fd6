/*
 * Sums the lengths of the user's chosen polylines and writes the count and the totals in metres
 * and US feet to the command history. Start takes any polylines already in the drawing's selection
 * and finishes at once. Otherwise it enters selection mode, where point picks, window picks and
 * the All option all pass through OnSelectionResult, which keeps only polylines in _lines. An
 * empty text entry then confirms. If nothing was gathered it completes with a message; otherwise
 * Finish asks PolylineLengthCalculator for the sums and formats them.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services;

namespace GalriNor.App.CAD.Commands;

public sealed class SumPolylineLengthsCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _out;
    private readonly PolylineLengthCalculator _svc;
    /// <summary>
    /// Polylines gathered for the sum. Add skips entries already present, and OnSelectionResult
    /// rebuilds the list from the selection helper's result.
    /// </summary>
    private readonly List<ScPolyline> _lines = new();

    public SumPolylineLengthsCommand(CadDrawing h, CommandHistory o, PolylineLengthCalculator? service = null)
    {
        _drawing = h;
        _out = o;
        // Without an injected calculator a default one is built here, so _svc is never null.
        _svc = service ?? new PolylineLengthCalculator();
    }

    public string Name => "SUMPL";
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsSelectingObjects { get; private set; }
    /// <summary>
    /// Picking is active exactly while selection mode is, so both flags switch together in
    /// BeginSelection and Finish.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        _out.Record("SUMPL 選択済みポリラインの長さ合計を算出します。ポリラインを選択してください。");
        var selected = _drawing.Selection.SelectedEntities
            .OfType<ScPolyline>()
            .ToList();

        // With a preselection the command never prompts: Add deduplicates the list and Finish
        // reports and completes in the same call.
        if (selected.Count > 0)
        {
            Add(selected);
            Finish();
            return;
        }

        BeginSelection();
    }

    public bool HandleTextInput(string i)
    {
        // Text is only consumed during selection mode, so after the preselection path finishes,
        // every entry returns false.
        if (!IsSelectingObjects) return false;

        var input = i.Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            // Confirming with nothing gathered completes the command without calling the
            // calculator.
            if (_lines.Count == 0)
            {
                _out.Record("対象のポリラインが選択されていません。");
                IsComplete = true;
                return true;
            }

            Finish();
            return true;
        }

        // The All option is compared ignoring case. Every visible entity is passed in, and the
        // polyline filter in OnSelectionResult drops the rest.
        if (input.Equals(StringTable.CommandOption_All, StringComparison.OrdinalIgnoreCase))
        {
            OnSelectionResult(_drawing.VisibleEntities.ToList(), CadSelectionResultKind.All, false);
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point) => SelectAt(point);

    public void SelectAt(ScPoint p)
    {
        var entity = _drawing.HitTestEntity(p);
        // A miss still goes through OnSelectionResult with an empty list, so a selection message
        // is recorded either way.
        OnSelectionResult(entity is not null ? new[] { entity } : Array.Empty<ScEntity>(), CadSelectionResultKind.Picked, false);
    }

    /// <summary>
    /// w true reports the result as Crossing and false as Window; the same flag goes to
    /// QueryEntitiesInBox.
    /// </summary>
    public void SelectWindow(ScPoint a, ScPoint b, bool w) => OnSelectionResult(_drawing.QueryEntitiesInBox(a, b, w), w ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> b, CadSelectionResultKind k, bool n)
    {
        // The helper edits a list of ScEntity, so it works on a copy. _lines is then replaced with
        // the polylines of the edited copy, and the filter stops anything else from entering it.
        var nextLines = _lines.Cast<ScEntity>().ToList();
        var entities = SelectionHelpers.SelectEntities(_drawing, nextLines, b, n, entity => entity is ScPolyline);
        _lines.Clear();
        _lines.AddRange(nextLines.OfType<ScPolyline>());
        _out.Record(SelectionHelpers.BuildSelectionMessage(k, entities.Count, _lines.Count, n));
        _out.Record(StringTable.Status_Ready);
    }

    public void HandlePointMove(ScPoint p)
    {
    }

    public void Draw(SKCanvas c, ViewTransform v, bool dark)
    {
    }

    public void Cancel() => IsComplete = true;

    private void BeginSelection()
    {
        IsSelectingObjects = true;
        _out.Record("集計対象のポリラインを選択してください。選択後に Enter で確定します。");
    }

    private void Finish()
    {
        IsSelectingObjects = false;
        var polylines = _lines;
        // The count in the result, not _lines.Count, decides whether anything is reported.
        var result = _svc.SumPolylineLengths(polylines);

        if (result.PolylineCount == 0)
        {
            _out.Record("対象のポリラインがありません。");
            IsComplete = true;
            return;
        }

        _out.Record($"選択ポリライン本数 : {result.PolylineCount}");
        _out.Record("合計長さは小数2桁で表示しています。単位は m / ft のみです。");
        _out.Record(_svc.FormatLength(result.TotalLengthMeters) + " m");
        _out.Record(_svc.FormatLength(result.TotalLengthFeet) + " ft (US feet)");
        IsComplete = true;
    }

    private void Add(IEnumerable<ScPolyline> polys)
    {
        foreach (var poly in polys)
        {
            // The Contains check prevents a polyline from being counted twice when the
            // preselection repeats an entity.
            if (!_lines.Contains(poly))
                _lines.Add(poly);
        }
    }
}
