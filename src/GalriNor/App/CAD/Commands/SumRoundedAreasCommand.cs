/*
 * Sums the areas of closed polylines, rounded to a precision the user chooses, in two stages held
 * in _state: gathering polylines, then entering the number of decimal places. Polylines come from
 * the drawing's preselection or from point, window or All selection, and OnSelectionResult filters
 * them to polylines. An empty entry in the selecting stage moves to the precision stage. There, an
 * empty entry means zero places and an integer entry sets the number of places. CalculateRounded
 * hands the list and the precision to RoundedAreaCalculator, reports the closed count, the
 * formatted total and any skipped open polylines, then completes.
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

public sealed class SumRoundedAreasCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _commandOutputPublisher;
    private readonly RoundedAreaCalculator _summaryService;
    /// <summary>
    /// Defaults to SelectingObjects, the first enum member, until Start or BeginDecimalInput sets
    /// it.
    /// </summary>
    private CommandStage _state;
    /// <summary>
    /// Polylines gathered for the area sum; open ones can be included here, and the calculator
    /// reports them separately.
    /// </summary>
    private readonly List<ScPolyline> _roundedPolys = new();

    public SumRoundedAreasCommand(
        CadDrawing snapController,
        CommandHistory commandOutputPublisher,
        RoundedAreaCalculator? summaryService = null)
    {
        _drawing = snapController;
        _commandOutputPublisher = commandOutputPublisher;
        _summaryService = summaryService ?? new RoundedAreaCalculator();
    }

    public string Name => "SUMRA";
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsSelectingObjects => _state == CommandStage.SelectingObjects;
    public bool IsPickingObject => IsSelectingObjects;
    /// <summary>
    /// The input mode is Move only while the precision is being entered; every other state uses
    /// Select.
    /// </summary>
    public CadToolMode InputMode => _state == CommandStage.EnteringPrecision
        ? CadToolMode.Move
        : CadToolMode.Select;

    public void Start()
    {
        _commandOutputPublisher.Record("SUMRA 選択済みポリラインの角処理済み面積を算出します。ポリラインを選択してください。");
        var selected = _drawing.Selection.SelectedEntities
            .OfType<ScPolyline>()
            .ToList();

        // With a preselection the command skips the selecting stage, reports the count and goes
        // straight to the precision prompt.
        if (selected.Count > 0)
        {
            Add(selected);
            _commandOutputPublisher.Record(
                "選択数: " + _roundedPolys.Count +
                "。さらにポリラインを選択できます。" + StringTable.Select_EnterOrRightClickToConfirm);
            BeginDecimalInput();
            return;
        }

        BeginSelection();
    }

    public bool HandleTextInput(string i)
    {
        var input = i.Trim();
        // In the selecting stage an empty entry confirms and All selects every visible entity. Any
        // other text returns false and is left unconsumed.
        if (_state == CommandStage.SelectingObjects)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // Confirming with nothing gathered completes the command without asking for a
                // precision.
                if (_roundedPolys.Count == 0)
                {
                    _commandOutputPublisher.Record(StringTable.Select_NoObjects);
                    IsComplete = true;
                    return true;
                }

                BeginDecimalInput();
                return true;
            }

            if (input.Equals(StringTable.CommandOption_All, StringComparison.OrdinalIgnoreCase))
            {
                OnSelectionResult(_drawing.VisibleEntities.ToList(), CadSelectionResultKind.All, false);
                return true;
            }

            return false;
        }

        // In the precision stage an empty entry means zero decimal places.
        if (string.IsNullOrWhiteSpace(input))
        {
            CalculateRounded(0);
            return true;
        }

        // The entry is parsed as an integer in the current culture. For example, "2" gives two
        // places, while "-1" or "1.5" records the error and the prompt again and keeps the stage
        // unchanged.
        if (!int.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var decimals) ||
            decimals < 0)
        {
            _commandOutputPublisher.Record("小数点以下桁数は 0 以上の整数で入力してください。");
            _commandOutputPublisher.Record(StringTable.Command_DecimalInputPrompt);
            return true;
        }

        CalculateRounded(decimals);
        return true;
    }

    public void HandlePointInput(ScPoint point) => SelectAt(point);

    public void SelectAt(ScPoint p)
    {
        var entity = _drawing.HitTestEntity(p);
        OnSelectionResult(entity is not null ? new[] { entity } : Array.Empty<ScEntity>(), CadSelectionResultKind.Picked, false);
    }

    /// <summary>
    /// The box query result is copied into a list because OnSelectionResult takes an IReadOnlyList.
    /// </summary>
    public void SelectWindow(ScPoint a, ScPoint b, bool w) => OnSelectionResult(_drawing.SelectEntitiesInBox(a, b, w).ToList(), w ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);

    public void OnSelectionResult(IReadOnlyList<ScEntity> b, CadSelectionResultKind k, bool n)
    {
        // The helper edits an ScEntity copy, and _roundedPolys is then rebuilt from the polylines
        // left in it.
        var nextPolys = _roundedPolys.Cast<ScEntity>().ToList();
        var entities = SelectionHelpers.SelectEntities(_drawing, nextPolys, b, n, entity => entity is ScPolyline);
        _roundedPolys.Clear();
        _roundedPolys.AddRange(nextPolys.OfType<ScPolyline>());
        _commandOutputPublisher.Record(SelectionHelpers.BuildSelectionMessage(k, entities.Count, _roundedPolys.Count, n));
        _commandOutputPublisher.Record(StringTable.Command_SelectedCountHint);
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
        _state = CommandStage.SelectingObjects;
        _commandOutputPublisher.Record("角処理済み面積を集計する対象のポリラインを選択してください。選択後に Enter で確定します。");
    }

    private void BeginDecimalInput()
    {
        _state = CommandStage.EnteringPrecision;
        _commandOutputPublisher.Record(StringTable.Command_DecimalInputPrompt);
    }

    private void CalculateRounded(int decimals)
    {
        var result = _summaryService.SumRoundedAreas(_roundedPolys, decimals);
        // If no closed polyline was summed, whether the list is empty or all open, the command
        // reports that nothing was selected and completes.
        if (result.ClosedPolylineCount == 0)
        {
            _commandOutputPublisher.Record(StringTable.Select_NoObjects);
            IsComplete = true;
            return;
        }

        // The same decimals value is used for rounding and formatting. With 2 places the line
        // reads like "選択ポリライン本数 : 3 [2]桁" followed by the area.
        var formattedArea = _summaryService.FormatRounded(result.TotalRoundedArea, decimals);
        _commandOutputPublisher.Record(
            $"選択ポリライン本数 : {result.ClosedPolylineCount} [{decimals}]桁 {formattedArea}");

        // Open polylines are left out of the total; their count is shown only when it is above
        // zero.
        if (result.OpenPolylineSkippedCount > 0)
            _commandOutputPublisher.Record($"合計対象外（開いているポリライン）: {result.OpenPolylineSkippedCount}");

        IsComplete = true;
    }

    /// <summary>
    /// The stages of the command; the order matters because SelectingObjects is the default value.
    /// </summary>
    private enum CommandStage
    {
        SelectingObjects,
        EnteringPrecision,
    }

    private void Add(IEnumerable<ScPolyline> polys)
    {
        foreach (var poly in polys)
        {
            // Deduplicates the preselection so a polyline is not summed twice.
            if (!_roundedPolys.Contains(poly))
                _roundedPolys.Add(poly);
        }
    }
}
