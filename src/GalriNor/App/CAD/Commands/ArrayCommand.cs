/*
 * Builds a rectangular array of copies of chosen drawing entities through a staged command-line
 * dialogue. Entities come from the drawing's existing selection at Start, from a point pick, a
 * window, a selection result, or the all token. The command then reads two positive integer counts
 * and two float spacings as text, one per call to HandleTextInput, with _step recording which
 * value is expected next. Once the last spacing parses, Execute clones the candidates into every
 * grid cell except the first and adds them to the drawing in one undoable step.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class ArrayCommand(CadDrawing canvasController, CommandHistory commandLine)
    : ICadCommand, IObjectSelectionCommand
{
    private readonly CadDrawing _drawing = canvasController;
    private readonly CommandHistory _commandLine = commandLine;
    /// <summary>
    /// Entities to be arrayed. Each selection path clears and refills this list, except Start,
    /// which appends the drawing's current selection to it.
    /// </summary>
    private readonly List<ScEntity> _candidateEntities = [];
    /// <summary>
    /// Starts at SelectingObjects, the enum's first member. Nothing in this class sets it back to
    /// SelectingObjects once a count is expected.
    /// </summary>
    private ArrayStage _step;
    /// <summary>
    /// _rows and _columns hold the counts from the two integer stages, and _rowDistance holds the
    /// first spacing. The second spacing is passed straight to Execute and never stored.
    /// </summary>
    private int _rows;
    private int _columns;
    private float _rowDistance;
    private bool _isComplete;

    public string Name => StringTable.ArrayCommandName();
    public CadToolKind Tool => CadToolKind.Bottom;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public bool IsSelectingObjects => _step == ArrayStage.SelectingObjects;

    /// <summary>
    /// Select input is used while entities are being chosen, and Move input is used for every later
    /// stage.
    /// </summary>
    public CadToolMode InputMode => _step == ArrayStage.SelectingObjects
        ? CadToolMode.Select
        : CadToolMode.Move;

    public void Start()
    {
        _commandLine.Record(StringTable.ArraySelectionHint());
        // A selection made before the command starts is adopted; when it is non-empty, the object
        // stage is skipped entirely.
        _candidateEntities.AddRange(_drawing.GetSelectedEntities());

        if (_candidateEntities.Count > 0)
        {
            _commandLine.Record($"{_candidateEntities.Count}{StringTable.ArraySelectionCountSuffix()}");
            _step = ArrayStage.AwaitingColumns;
            _commandLine.Record(StringTable.ArrayRowsPrompt());
        }
        else
        {
            _commandLine.Record(StringTable.ArrayNoSelectablePrompt());
        }
    }

    public bool HandleTextInput(string inputText)
    {
        var text = inputText.Trim();
        if (_step == ArrayStage.SelectingObjects)
        {
            // Pressing enter with nothing typed confirms the current candidates. With no
            // candidates, the prompt repeats and the stage stays as it is.
            if (string.IsNullOrWhiteSpace(text))
            {
                if (_candidateEntities.Count == 0)
                {
                    _commandLine.Record(StringTable.ArrayNoSelectablePrompt());
                    return true;
                }

                _step = ArrayStage.AwaitingColumns;
                _commandLine.Record(StringTable.ArrayRowsPrompt());
                return true;
            }

            // The all token replaces the candidates with the drawing's visible entities and
            // mirrors them into the drawing selection before moving on. Any other text in this
            // stage matches none of the later stage checks.
            if (text.Equals(StringTable.AllToken(), StringComparison.OrdinalIgnoreCase))
            {
                _candidateEntities.Clear();
                _candidateEntities.AddRange(_drawing.VisibleEntities);
                _drawing.Selection.SetSelectionRange(_drawing.Entities, _candidateEntities);
                _step = ArrayStage.AwaitingColumns;
                _commandLine.Record($"{_candidateEntities.Count}{StringTable.ArraySelectionCountSuffix()}");
                _commandLine.Record(StringTable.ArrayRowsPrompt());
                return true;
            }
        }

        if (_step == ArrayStage.AwaitingColumns)
        {
            // The first integer stage stores its value in _rows. Only whole numbers above zero in
            // invariant format are accepted, so "3" passes while "0", "-2" or "2.5" bring the
            // invalid-rows message and the stage stays.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows) &&
                rows > 0)
            {
                _rows = rows;
                _step = ArrayStage.AwaitingRows;
                _commandLine.Record(StringTable.ArrayColumnsPrompt());
                return true;
            }

            _commandLine.Record(StringTable.ArrayInvalidRows());
            return true;
        }

        if (_step == ArrayStage.AwaitingRows)
        {
            // The second integer stage stores its value in _columns under the same
            // positive-integer rule.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns) &&
                columns > 0)
            {
                _columns = columns;
                _step = ArrayStage.AwaitingRowSpacing;
                _commandLine.Record(StringTable.ArrayRowDistancePrompt());
                return true;
            }

            _commandLine.Record(StringTable.ArrayInvalidColumns());
            return true;
        }

        if (_step == ArrayStage.AwaitingRowSpacing)
        {
            // Spacings accept any float in invariant format, so zero and negative values pass,
            // while a comma decimal such as "2,5" fails to parse.
            if (TryParse(text, out var rowDistance))
            {
                _rowDistance = rowDistance;
                _step = ArrayStage.AwaitingColumnSpacing;
                _commandLine.Record(StringTable.ArrayColumnDistancePrompt());
                return true;
            }

            _commandLine.Record(StringTable.ArrayInvalidRowDistance());
            return true;
        }

        if (_step == ArrayStage.AwaitingColumnSpacing)
        {
            if (TryParse(text, out var columnDistance))
            {
                Execute(columnDistance);
                return true;
            }

            _commandLine.Record(StringTable.ArrayInvalidColumnDistance());
            return true;
        }

        // Reached only in the selecting stage, when the text was neither empty nor the all token.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Points are ignored once counts are being entered.
        if (_step == ArrayStage.SelectingObjects)
        {
            SelectAt(point);
        }
    }

    public void SelectAt(ScPoint point)
    {
        var entity = _drawing.HitTestEntity(point);
        if (entity is null)
        {
            _commandLine.Record(StringTable.NoCadObjectHit());
            _commandLine.Record(StringTable.ArrayNoSelectablePrompt());
            return;
        }

        // A hit replaces the whole candidate list with the single entity rather than adding to it,
        // and also sets the drawing selection to match.
        _candidateEntities.Clear();
        _candidateEntities.Add(entity);
        _drawing.Selection.SetSelectionRange(_drawing.Entities, _candidateEntities);
        _step = ArrayStage.AwaitingColumns;
        _commandLine.Record(StringTable.ArraySelectionReplacedPrompt());
        _commandLine.Record(StringTable.ArrayRowsPrompt());
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool crossing)
    {
        _candidateEntities.Clear();
        // The box result replaces the candidates and the stage advances whatever their count. The
        // crossing flag chooses which prompt text leads the message.
        _candidateEntities.AddRange(_drawing.SelectEntitiesInBox(firstCorner, secondCorner, crossing));
        _step = ArrayStage.AwaitingColumns;
        _commandLine.Record($"{(crossing ? StringTable.ArrayDoubleClickInvertPrompt() : StringTable.ArrayDoubleClickPrompt())}{StringTable.CurrentSelectionCountPrefix()}{_candidateEntities.Count}{StringTable.ArraySelectionCountSuffix()}");
        _commandLine.Record(StringTable.ArrayRowsPrompt());
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> selection,
        CadSelectionResultKind selectionKind,
        bool invert)
    {
        // The candidates list is handed to SelectionHelpers.SelectEntities together with the
        // incoming selection and invert flag. Its count afterward decides whether the command
        // advances.
        SelectionHelpers.SelectEntities(_drawing, _candidateEntities, selection, invert, null);
        if (_candidateEntities.Count == 0)
        {
            _commandLine.Record(StringTable.ArrayNoSelectionWarning());
            _commandLine.Record(StringTable.ArrayNoSelectablePrompt());
            return;
        }

        _step = ArrayStage.AwaitingColumns;
        _commandLine.Record(SelectionHelpers.BuildSelectionMessage(selectionKind, selection.Count, _candidateEntities.Count, invert));
        _commandLine.Record(StringTable.ArrayRowsPrompt());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform transform, bool highQuality)
    {
    }

    public void Cancel()
    {
        // Cancelling only ends the command; entities are added to the drawing only in Execute, so
        // nothing has been added yet.
        IsComplete = true;
    }

    private void Execute(float columnDistance)
    {
        // With no candidates, a warning is recorded and the command still ends.
        if (_candidateEntities.Count == 0)
        {
            _commandLine.Record(StringTable.ArrayNoSelectionWarning());
            IsComplete = true;
            return;
        }

        var copies = new List<ScEntity>();
        // Cell (0, 0) is skipped because the originals already occupy it, so copies = (rows ×
        // columns − 1) × candidates. With 3 rows, 2 columns and 4 entities, that is 5 × 4 = 20.
        // With 1 row and 1 column, no copies are made.
        for (var row = 0; row < _rows; row++)
        {
            for (var column = 0; column < _columns; column++)
            {
                if (row == 0 && column == 0)
                {
                    continue;
                }

                foreach (var original in _candidateEntities)
                {
                    // Each original is cloned and its identity reset before the clone is offset.
                    var clone = original.Clone();
                    clone.ResetIdentity();
                    // The column index scales the column spacing for the first offset, and the row
                    // index scales the row spacing for the second. In row 2, column 1, with row
                    // spacing 5 and column spacing 10, both offsets are 10.
                    clone.Translate(column * columnDistance, row * _rowDistance);
                    copies.Add(clone);
                }
            }
        }

        // All copies go in through a single call, so they form one undoable addition under the
        // rectangular array name.
        _drawing.AddEntitiesWithUndo(copies, StringTable.ArrayRectangularCommand());
        _commandLine.Record($"{copies.Count}{StringTable.ArrayResultSuffix()}");
        IsComplete = true;
    }

    private static bool TryParse(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// SelectingObjects comes first, so it is the default value the command starts in.
    /// </summary>
    private enum ArrayStage
    {
        SelectingObjects,
        AwaitingColumns,
        AwaitingRows,
        AwaitingRowSpacing,
        AwaitingColumnSpacing
    }
}
