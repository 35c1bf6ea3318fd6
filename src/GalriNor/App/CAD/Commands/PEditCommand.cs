/*
 * Runs an interactive polyline editor as a state machine keyed on the stage field. Typed text and
 * clicked points go to the handler for the current stage, which changes the stage, writes a prompt
 * to the command history, or edits the document. A polyline is obtained either by picking it or by
 * collecting a selection of lines and polylines; a picked line, or a lone selected line, is
 * replaced by a polyline built from it. The main menu joins, closes, opens, widens and reverses
 * polylines, and a vertex submenu moves, inserts and deletes the active vertex. Every edit first
 * pushes a local stage/vertex/polyline record together with a document undo checkpoint, and a
 * failed or no-op edit pops that pair again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// The picking, selecting and snapping flags the host reads are all derived from the current stage,
/// so changing the stage also changes how the next click is interpreted.
/// </summary>
public sealed class PEditCommand : ICadCommand, IObjectPickCommand, IObjectSelectionCommand, IUsesPointInputSnapCommand
{
    /// <summary>
    /// Entities the command acts on. Selection mode fills it with lines and polylines; picking,
    /// converting, joining and undoing reduce it to just the current polyline.
    /// </summary>
    private readonly List<ScEntity> _selectedEntities = new();
    /// <summary>
    /// Holds one entry per PushUndoState. It stores only command-local state, since the geometry is
    /// restored by the document's own Undo, and entries are popped by UndoLastStep and
    /// RevertLastChange.
    /// </summary>
    private readonly Stack<LocalUndoState> _undoStack = new();
    private readonly CommandHistory _history;
    private readonly CadDrawing _document;
    /// <summary>
    /// Starts at PickPolyline because that is the enum's first member and therefore its default
    /// value.
    /// </summary>
    private EditStage _stage;
    /// <summary>
    /// The polyline that vertex editing uses, and the fallback target for single-polyline
    /// operations. After a join or an undo it is looked up again by Id.
    /// </summary>
    private ScPolyline? _currentPolyline;
    /// <summary>
    /// Zero-based index into the current polyline's vertices. It is clamped at several points
    /// because edits change the vertex count, and it is shown one-based by ReportActiveVertex.
    /// </summary>
    private int _activeVertexIndex;
    private bool _isComplete;

    public PEditCommand(CadDrawing document, CommandHistory history)
    {
        _document = document;
        _history = history;
    }

    public string Name => StringTable.aVm();

    public CadToolKind Tool => CadToolKind.Large;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// True only while waiting for the first pick, so the host routes that click as an object pick.
    /// </summary>
    public bool IsPickingObject => _stage == EditStage.PickPolyline;

    public bool IsSelectingObjects => _stage == EditStage.ConvertSelection;

    /// <summary>
    /// Snapping applies only while a world location is expected for a vertex.
    /// </summary>
    public bool UsesPointInputSnap => _stage is EditStage.MoveVertex or EditStage.AddVertex;

    public bool AllowObjectSnap => true;

    /// <summary>
    /// Draw mode is used only while waiting for a vertex location; every other stage reports
    /// Rotate.
    /// </summary>
    public CadToolMode InputMode
    {
        get
        {
            if (_stage != EditStage.MoveVertex && _stage != EditStage.AddVertex)
            {
                return CadToolMode.Rotate;
            }
            return CadToolMode.Draw;
        }
    }

    /// <summary>
    /// Prints the two opening prompts. The stage is already PickPolyline.
    /// </summary>
    public void Start()
    {
        _history.Record(StringTable.eJo());
        _history.Record(StringTable.eJP());
    }

    /// <summary>
    /// Returns false only for unrecognised text in the pick stage, which leaves that text to the
    /// caller; every other input is consumed and returns true.
    /// </summary>
    public bool HandleTextInput(string text)
    {
        string input = text.Trim();
        // Empty input steps back one level. In selection mode it finishes the selection, or
        // re-prompts if nothing is selected. Move and add stages return to the vertex menu, and
        // the vertex menu returns to the main menu. Any other stage, including MainMenu,
        // PickPolyline and Width, completes the command.
        if (string.IsNullOrWhiteSpace(input))
        {
            if (_stage == EditStage.ConvertSelection)
            {
                if (_selectedEntities.Count == 0)
                {
                    _history.Record(StringTable.eDy());
                    _history.Record(StringTable.EUR());
                    return true;
                }
                FinishConvertSelection();
                return true;
            }
            if (_stage is EditStage.MoveVertex or EditStage.AddVertex)
            {
                _stage = EditStage.VertexMenu;
                PromptVertexMenu();
                return true;
            }
            if (_stage == EditStage.VertexMenu)
            {
                ExitVertexEditing();
                return true;
            }
            IsComplete = true;
            return true;
        }
        // In the pick stage only one keyword pair is recognised: it switches to selection mode and
        // clears both the local list and the document's selection.
        if (_stage == EditStage.PickPolyline)
        {
            if (input.Equals(StringTable.BBx(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJp(), StringComparison.OrdinalIgnoreCase))
            {
                _stage = EditStage.ConvertSelection;
                _selectedEntities.Clear();
                _document.Selection.ResetSelection(_document.Entities);
                _history.Record(StringTable.EUR());
                return true;
            }
            return false;
        }
        // Typed text is not parsed in selection mode; entities are added only by clicks or
        // windows, and empty input finishes.
        if (_stage == EditStage.ConvertSelection)
        {
            _history.Record(StringTable.eJQ());
            return true;
        }
        // On a parse failure the command stays in the Width stage and repeats the width prompt, so
        // the user can retry.
        if (_stage == EditStage.Width)
        {
            if (!TryParseWidth(input, out float width))
            {
                _history.Record(StringTable.eJq());
                _history.Record(StringTable.eJR());
                return true;
            }
            ApplyWidth(width);
            return true;
        }
        // A vertex location must come from a point; typed text here just repeats the prompt that
        // matches the stage.
        if (_stage is EditStage.MoveVertex or EditStage.AddVertex)
        {
            _history.Record((_stage == EditStage.MoveVertex) ? StringTable.eJS() : StringTable.eJr());
            return true;
        }
        if (_stage == EditStage.VertexMenu)
        {
            return HandleVertexMenuInput(input);
        }
        // Every other stage has been handled above, so the stage is MainMenu from here on. Each
        // keyword pair is matched ordinally, ignoring case.
        if (input.Equals(StringTable.aZm(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aVd(), StringComparison.OrdinalIgnoreCase))
        {
            JoinPolylines();
            return true;
        }
        if (input.Equals(StringTable.aZk(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aTB(), StringComparison.OrdinalIgnoreCase))
        {
            SetPolylinesClosed(closeAllPolylines: true);
            return true;
        }
        if (input.Equals(StringTable.aRh(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aTa(), StringComparison.OrdinalIgnoreCase))
        {
            SetPolylinesClosed(closeAllPolylines: false);
            return true;
        }
        if (input.Equals(StringTable.BBp(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJs(), StringComparison.OrdinalIgnoreCase))
        {
            _stage = EditStage.Width;
            _history.Record(StringTable.eJR());
            return true;
        }
        // Any of four keywords enters vertex editing.
        if (input.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJT(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJt(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJU(), StringComparison.OrdinalIgnoreCase))
        {
            BeginVertexEditing();
            return true;
        }
        if (input.Equals(StringTable.aZl(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJu(), StringComparison.OrdinalIgnoreCase))
        {
            ReversePolylines();
            return true;
        }
        if (input.Equals(StringTable.BBR(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aQT(), StringComparison.OrdinalIgnoreCase))
        {
            UndoLastStep();
            return true;
        }
        // This group of ten keywords gets its own message and the main prompt again, with no edit
        // performed.
        if (input.Equals(StringTable.aZn(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJV(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aud(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.BBt(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJv(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aZj(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.dDF(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJW(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eJw(), StringComparison.OrdinalIgnoreCase))
        {
            _history.Record(StringTable.eJX());
            PromptMainMenu();
            return true;
        }
        // Unknown text still counts as consumed; a message is recorded and the menu is shown
        // again.
        _history.Record(StringTable.eJx());
        PromptMainMenu();
        return true;
    }

    /// <summary>
    /// Points that arrive in the MainMenu, VertexMenu or Width stages are ignored.
    /// </summary>
    public void HandlePointInput(ScPoint worldPoint)
    {
        if (_stage == EditStage.PickPolyline)
        {
            PickPolylineAt(worldPoint);
        }
        else if (_stage == EditStage.ConvertSelection)
        {
            SelectAt(worldPoint);
        }
        else if (_stage == EditStage.MoveVertex)
        {
            MoveActiveVertex(worldPoint);
        }
        else if (_stage == EditStage.AddVertex)
        {
            InsertVertexAt(worldPoint);
        }
    }

    /// <summary>
    /// A click never replaces the existing selection, so repeated clicks accumulate entities.
    /// </summary>
    public void SelectAt(ScPoint worldPoint)
    {
        ScEntity entity = _document.HitTestEntity(worldPoint);
        // A miss becomes an empty list, so OnSelectionResult still runs and reports a count of
        // zero.
        IReadOnlyList<ScEntity> picked = (entity != null) ? new SingleItemList<ScEntity>(entity) : Array.Empty<ScEntity>();
        OnSelectionResult(picked, CadSelectionResultKind.Picked, replaceExisting: false);
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint secondPoint, bool allowCrossing)
    {
        OnSelectionResult(_document.QueryEntitiesInBox(firstPoint, secondPoint, allowCrossing), allowCrossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, replaceExisting: false);
    }

    /// <summary>
    /// _selectedEntities is passed in and its count is read afterwards as the running total. The
    /// predicate keeps only lines and polylines, so other picked entities never enter the list.
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> selectedEntities, CadSelectionResultKind selectionKind, bool replaceExisting)
    {
        IReadOnlyList<ScEntity> selectableEntities = SelectionHelpers.SelectEntities(_document, _selectedEntities, selectedEntities, replaceExisting, entity => entity is ScLine || entity is ScPolyline);
        _history.Record(SelectionHelpers.BuildSelectionMessage(selectionKind, selectableEntities.Count, _selectedEntities.Count, replaceExisting));
        // An empty selection repeats the request for objects; otherwise a different message
        // follows.
        _history.Record((_selectedEntities.Count == 0) ? StringTable.EUR() : StringTable.eJY());
    }

    public void OnSelectionPicked(IReadOnlyList<ScEntity> selectedEntities, ScPoint selectionReferencePoint, bool replaceExisting)
    {
        OnSelectionResult(selectedEntities, CadSelectionResultKind.Picked, replaceExisting);
    }

    /// <summary>
    /// Pointer movement has no effect, so no live preview is drawn while a vertex is being moved or
    /// added.
    /// </summary>
    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    /// <summary>
    /// Draws vertex markers in screen pixels, and only during the three vertex stages on a
    /// non-empty polyline. Inactive vertices get 7-pixel hollow squares (3.5 each side of the
    /// point); the active vertex gets a 6-pixel-radius filled disc with an outline. Each colour has
    /// a separate high-contrast variant.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool useHighContrastColors)
    {
        if (_stage is not (EditStage.VertexMenu or EditStage.MoveVertex or EditStage.AddVertex) || _currentPolyline == null || _currentPolyline.Vertices.Count == 0)
        {
            return;
        }
        using SKPaint paint = new SKPaint
        {
            Color = (useHighContrastColors ? new SKColor(40, 210, 200, 190) : new SKColor(0, 120, 130, 190)),
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f
        };
        using SKPaint skPaint = new SKPaint
        {
            Color = (useHighContrastColors ? new SKColor(byte.MaxValue, 210, 55, 235) : new SKColor(214, 128, 0, 235)),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        using SKPaint skPaint2 = new SKPaint
        {
            Color = (useHighContrastColors ? SKColors.Black : SKColors.White),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f
        };
        for (int i = 0; i < _currentPolyline.Vertices.Count; i++)
        {
            SKPoint sKPoint = viewport.WorldToScreen(_currentPolyline.Vertices[i]);
            // The active vertex is drawn twice, fill first and then stroke, so the contrasting
            // outline sits on top of the disc.
            if (i == _activeVertexIndex)
            {
                canvas.DrawCircle(sKPoint, 6f, skPaint);
                canvas.DrawCircle(sKPoint, 6f, skPaint2);
            }
            else
            {
                canvas.DrawRect(new SKRect(sKPoint.X - 3.5f, sKPoint.Y - 3.5f, sKPoint.X + 3.5f, sKPoint.Y + 3.5f), paint);
            }
        }
    }

    /// <summary>
    /// Inside vertex editing, Cancel returns to the main menu and keeps the command running; in any
    /// other stage it ends the command. Edits already made are not undone.
    /// </summary>
    public void Cancel()
    {
        if (_stage is EditStage.VertexMenu or EditStage.MoveVertex or EditStage.AddVertex)
        {
            _stage = EditStage.MainMenu;
            _history.Record(StringTable.eJy());
            PromptMainMenu();
        }
        else
        {
            IsComplete = true;
        }
    }

    /// <summary>
    /// A polyline is adopted as-is and a line is converted. An arc or any other entity ends the
    /// command with its own message, and a miss repeats the pick prompt.
    /// </summary>
    private void PickPolylineAt(ScPoint worldPoint)
    {
        ScEntity scEntity = _document.HitTestEntity(worldPoint);
        if (scEntity == null)
        {
            _history.Record(StringTable.dAp());
            _history.Record(StringTable.eJP());
        }
        else if (scEntity is ScPolyline item)
        {
            _currentPolyline = item;
            _selectedEntities.Clear();
            _selectedEntities.Add(item);
            _stage = EditStage.MainMenu;
            PromptMainMenu();
        }
        else if (scEntity is ScLine scLine)
        {
            // The checkpoint is taken before the line is removed, so a document undo restores the
            // line and drops the new polyline.
            PushUndoState();
            ScPolyline scPolyline = PolylineJoiner.ConvertLineToPolyline(scLine);
            // The line is removed and the polyline added, so only one of the two exists in the
            // document afterwards.
            _document.RemoveEntity(scLine);
            _document.AddEntityInternal(scPolyline);
            _currentPolyline = scPolyline;
            _selectedEntities.Clear();
            _selectedEntities.Add(scPolyline);
            _stage = EditStage.MainMenu;
            _history.Record(StringTable.eJZ());
            PromptMainMenu();
        }
        else if (scEntity is ScArc)
        {
            _history.Record(StringTable.eJz());
            IsComplete = true;
        }
        else
        {
            _history.Record(StringTable.ejA());
            IsComplete = true;
        }
    }

    /// <summary>
    /// The first selected polyline becomes current. A line is converted only when there is no
    /// polyline and exactly one line is selected. Several lines without a polyline leave the
    /// current polyline null, although joining can still work on the selection.
    /// </summary>
    private void FinishConvertSelection()
    {
        _currentPolyline = _selectedEntities.OfType<ScPolyline>().FirstOrDefault();
        if (_currentPolyline == null && _selectedEntities.Count == 1 && _selectedEntities[0] is ScLine scLine)
        {
            PushUndoState();
            ScPolyline scPolyline = PolylineJoiner.ConvertLineToPolyline(scLine);
            _document.RemoveEntity(scLine);
            _document.AddEntityInternal(scPolyline);
            _selectedEntities.Clear();
            _selectedEntities.Add(scPolyline);
            _currentPolyline = scPolyline;
            _history.Record(StringTable.eJZ());
        }
        _stage = EditStage.MainMenu;
        PromptMainMenu();
    }

    private bool HandleVertexMenuInput(string input)
    {
        // Vertex commands need a non-empty polyline; without one the command drops back to the
        // main menu.
        if (_currentPolyline == null || _currentPolyline.Vertices.Count == 0)
        {
            ExitVertexEditing();
            return true;
        }
        if (input.Equals(StringTable.aHG(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.eja(), StringComparison.OrdinalIgnoreCase))
        {
            // Steps forward with wrap-around: with 5 vertices, index 4 becomes (4+1)%5 = 0.
            _activeVertexIndex = (_activeVertexIndex + 1) % _currentPolyline.Vertices.Count;
            ReportActiveVertex();
            PromptVertexMenu();
            return true;
        }
        if (input.Equals(StringTable.BBS(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.dAG(), StringComparison.OrdinalIgnoreCase))
        {
            // Count is added before the modulo because C# % keeps the sign: from index 0 with 5
            // vertices, (0-1+5)%5 gives 4, not -1.
            _activeVertexIndex = (_activeVertexIndex - 1 + _currentPolyline.Vertices.Count) % _currentPolyline.Vertices.Count;
            ReportActiveVertex();
            PromptVertexMenu();
            return true;
        }
        // The keyword that opens selection mode in the pick stage starts a move here. The prompt
        // is printed and the new position arrives through HandlePointInput.
        if (input.Equals(StringTable.BBx(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.auv(), StringComparison.OrdinalIgnoreCase))
        {
            _stage = EditStage.MoveVertex;
            ReportActiveVertex();
            _history.Record(StringTable.eJS());
            return true;
        }
        if (input.Equals(StringTable.BBr(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.auT(), StringComparison.OrdinalIgnoreCase))
        {
            _stage = EditStage.AddVertex;
            _history.Record(StringTable.eJr());
            return true;
        }
        // This keyword reverses polylines in the main menu but deletes the active vertex here.
        if (input.Equals(StringTable.aZl(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.ejB(), StringComparison.OrdinalIgnoreCase))
        {
            DeleteActiveVertex();
            return true;
        }
        if (input.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.ejb(), StringComparison.OrdinalIgnoreCase))
        {
            _history.Record(StringTable.ejC());
            PromptVertexMenu();
            return true;
        }
        // This keyword list includes the one that entered vertex editing from the main menu, so
        // the same entry also leaves it.
        if (input.Equals(StringTable.BAe(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.asx(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase))
        {
            ExitVertexEditing();
            return true;
        }
        if (input.Equals(StringTable.BBR(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.aQT(), StringComparison.OrdinalIgnoreCase))
        {
            UndoLastStep();
            return true;
        }
        _history.Record(StringTable.ejc());
        PromptVertexMenu();
        return true;
    }

    /// <summary>
    /// Closing applies only to open polylines with at least 3 vertices; opening applies to any
    /// closed one. The counter tracks how many polylines actually changed.
    /// </summary>
    private void SetPolylinesClosed(bool closeAllPolylines)
    {
        List<ScPolyline> list = GetTargetPolylines();
        if (list.Count == 0)
        {
            _history.Record(StringTable.ejD());
            PromptMainMenu();
            return;
        }
        PushUndoState();
        int num = 0;
        foreach (ScPolyline item in list)
        {
            if (closeAllPolylines)
            {
                if (item.Vertices.Count >= 3 && !item.IsClosed)
                {
                    item.SetClosed(true);
                    // Only closed polylines that pass IsOnAllowedLayer are forced to clockwise
                    // order.
                    if (PolylineJoiner.IsOnAllowedLayer(item))
                    {
                        PolylineJoiner.EnsureClockwiseOrientation(item);
                    }
                    num++;
                }
            }
            else if (item.IsClosed)
            {
                item.SetClosed(false);
                num++;
            }
        }
        // Nothing changed, for example when one target is already closed and the other has only 2
        // vertices. The checkpoint just pushed is undone and the document is not marked dirty.
        if (num == 0)
        {
            RevertLastChange();
            _history.Record(closeAllPolylines ? StringTable.ejE() : StringTable.ejd());
            PromptMainMenu();
        }
        else
        {
            _document.MarkDirty();
            _history.Record(closeAllPolylines ? $"{num}{StringTable.ejF()}" : $"{num}{StringTable.eje()}");
            PromptMainMenu();
        }
    }

    private void JoinPolylines()
    {
        // The candidates are the whole selection when several entities are selected in the main
        // menu. Otherwise they are the entities connected to the current polyline, or the
        // selection when there is no current polyline. The start polyline is the current one or
        // the first polyline among the candidates.
        List<ScEntity> list = ((_stage == EditStage.MainMenu && _selectedEntities.Count > 1) ? _selectedEntities.ToList() : ((_currentPolyline != null) ? PolylineJoiner.CollectConnectedEntities(_document, _currentPolyline) : _selectedEntities.ToList()));
        ScPolyline scPolyline = _currentPolyline ?? list.OfType<ScPolyline>().FirstOrDefault();
        // The checkpoint comes before the join attempt. Both failure paths call RevertLastChange,
        // so a failed join leaves neither an undo entry nor a change.
        PushUndoState();
        if (!PolylineJoiner.TryJoinEntities(_document, list, scPolyline, out var scPolyline2, out var joinedSegmentCount, out var errorMessage))
        {
            RevertLastChange();
            _history.Record(errorMessage);
            PromptMainMenu();
            return;
        }
        if (scPolyline2 == null)
        {
            RevertLastChange();
            _history.Record(StringTable.ejf());
            PromptMainMenu();
            return;
        }
        _currentPolyline = scPolyline2;
        _selectedEntities.Clear();
        _selectedEntities.Add(scPolyline2);
        // On success the joined polyline becomes the only selected entity, both locally and in the
        // document's selection.
        _document.Selection.SetSelection(_document.Entities, scPolyline2);
        _document.MarkDirty();
        _history.Record($"{StringTable.ejG()}{joinedSegmentCount}{StringTable.ejg()}");
        PromptMainMenu();
    }

    /// <summary>
    /// Sets the same constant width on every target polyline. The stage returns to MainMenu even
    /// when there are no targets, so Width is never left waiting.
    /// </summary>
    private void ApplyWidth(float width)
    {
        List<ScPolyline> list = GetTargetPolylines();
        if (list.Count == 0)
        {
            _history.Record(StringTable.ejD());
            _stage = EditStage.MainMenu;
            PromptMainMenu();
            return;
        }
        PushUndoState();
        foreach (ScPolyline item in list)
        {
            item.SetConstantWidth(width);
        }
        _document.MarkDirty();
        _stage = EditStage.MainMenu;
        _history.Record($"{list.Count}{StringTable.ejH()}");
        PromptMainMenu();
    }

    private void ReversePolylines()
    {
        List<ScPolyline> list = GetTargetPolylines();
        if (list.Count == 0)
        {
            _history.Record(StringTable.ejD());
            PromptMainMenu();
            return;
        }
        // An extra message is recorded first when any target passes IsOnAllowedLayer, but every
        // target is still reversed.
        if (list.Any(PolylineJoiner.IsOnAllowedLayer))
        {
            _history.Record(StringTable.ejh());
        }
        PushUndoState();
        foreach (ScPolyline item in list)
        {
            PolylineJoiner.ReverseDirection(item);
        }
        _document.MarkDirty();
        _history.Record($"{list.Count}{StringTable.ejI()}");
        PromptMainMenu();
    }

    private void BeginVertexEditing()
    {
        if (_currentPolyline == null)
        {
            _history.Record(StringTable.eji());
            PromptMainMenu();
        }
        else if (_currentPolyline.Vertices.Count == 0)
        {
            _history.Record(StringTable.ejJ());
            PromptMainMenu();
        }
        else
        {
            _stage = EditStage.VertexMenu;
            // The clamp keeps an index left over from an earlier session valid: index 7 on a
            // 4-vertex polyline becomes 3.
            _activeVertexIndex = Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
            ReportActiveVertex();
            PromptVertexMenu();
        }
    }

    private void MoveActiveVertex(ScPoint worldPoint)
    {
        // A stale index or a missing polyline exits vertex editing instead of editing.
        if (_currentPolyline == null || _activeVertexIndex < 0 || _activeVertexIndex >= _currentPolyline.Vertices.Count)
        {
            ExitVertexEditing();
            return;
        }
        PushUndoState();
        _currentPolyline.SetVertex(_activeVertexIndex, worldPoint);
        // After a move, a closed polyline that passes IsOnAllowedLayer may be reoriented, and the
        // index is then clamped to the resulting vertex count.
        if (_currentPolyline.IsClosed && PolylineJoiner.IsOnAllowedLayer(_currentPolyline))
        {
            PolylineJoiner.EnsureClockwiseOrientation(_currentPolyline);
            _activeVertexIndex = Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
        }
        _document.MarkDirty();
        // Each move finishes the move stage, so moving again means choosing move from the vertex
        // menu again.
        _stage = EditStage.VertexMenu;
        _history.Record(StringTable.ejj());
        ReportActiveVertex();
        PromptVertexMenu();
    }

    private void InsertVertexAt(ScPoint worldPoint)
    {
        if (_currentPolyline == null)
        {
            ExitVertexEditing();
            return;
        }
        PushUndoState();
        int insertIndex;
        int segmentIndex;
        ScPoint projectedPoint;
        // The pick tolerance in screen pixels is converted to world units by dividing by the zoom,
        // with the zoom floored at 1e-7 and the result floored at 0.01. For example, 5 px at zoom
        // 2 gives 2.5 units, while 5 px at zoom 1000 gives 0.005, raised to 0.01.
        bool foundSegment = PolylineJoiner.TryFindNearestSegment(_currentPolyline, worldPoint, Math.Max(_document.PickToleranceScreenPixels / Math.Max(_document.Viewport.PreciseZoomScale, 1E-07f), 0.01f), out segmentIndex, out projectedPoint);
        // A found segment i lies between vertices i and i+1, so inserting at i+1 splits it. When
        // no segment is found, the new vertex goes after the active vertex. In both cases the
        // point inserted is the projectedPoint out value.
        insertIndex = (foundSegment ? (segmentIndex + 1) : (_activeVertexIndex + 1));
        // On an open polyline the index is clamped to at least 1, so the new vertex never becomes
        // the first vertex, and to at most Count, which appends. On a closed polyline, index 0 is
        // also allowed.
        insertIndex = ((!_currentPolyline.IsClosed) ? Math.Clamp(insertIndex, 1, _currentPolyline.Vertices.Count) : Math.Clamp(insertIndex, 0, _currentPolyline.Vertices.Count));
        _currentPolyline.InsertVertex(insertIndex, projectedPoint);
        // The newly inserted vertex becomes the active one.
        _activeVertexIndex = ((insertIndex >= _currentPolyline.Vertices.Count) ? 0 : insertIndex);
        if (_currentPolyline.IsClosed && PolylineJoiner.IsOnAllowedLayer(_currentPolyline))
        {
            PolylineJoiner.EnsureClockwiseOrientation(_currentPolyline);
            _activeVertexIndex = Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
        }
        _document.MarkDirty();
        _stage = EditStage.VertexMenu;
        _history.Record(StringTable.ejK());
        ReportActiveVertex();
        PromptVertexMenu();
    }

    private void DeleteActiveVertex()
    {
        if (_currentPolyline == null)
        {
            ExitVertexEditing();
            return;
        }
        // The minimum kept is 3 vertices for a closed polyline and 2 for an open one. A closed
        // triangle therefore refuses deletion, while an open 3-vertex polyline can drop to 2.
        int num = (_currentPolyline.IsClosed ? 3 : 2);
        if (_currentPolyline.Vertices.Count <= num)
        {
            _history.Record(_currentPolyline.IsClosed ? StringTable.ejL() : StringTable.ejk());
            PromptVertexMenu();
            return;
        }
        PushUndoState();
        _currentPolyline.RemoveVertex(_activeVertexIndex);
        // Deleting the last vertex moves the index to the new last one (index 4 of 5 becomes 3 of
        // 4). Otherwise the index stays put and now points at the vertex that followed the deleted
        // one.
        _activeVertexIndex = ((_currentPolyline.Vertices.Count == 0) ? 0 : Math.Min(_activeVertexIndex, _currentPolyline.Vertices.Count - 1));
        if (_currentPolyline.IsClosed && PolylineJoiner.IsOnAllowedLayer(_currentPolyline))
        {
            PolylineJoiner.EnsureClockwiseOrientation(_currentPolyline);
            _activeVertexIndex = Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
        }
        _document.MarkDirty();
        _history.Record(StringTable.ejl());
        ReportActiveVertex();
        PromptVertexMenu();
    }

    private void ExitVertexEditing()
    {
        _stage = EditStage.MainMenu;
        _history.Record(StringTable.eJy());
        PromptMainMenu();
    }

    /// <summary>
    /// Must be called before the mutation so that the checkpoint captures the document before the
    /// edit. The local record stores the stage in effect when the edit began.
    /// </summary>
    private void PushUndoState()
    {
        _undoStack.Push(new LocalUndoState(_currentPolyline?.Id, _activeVertexIndex, _stage));
        _document.RecordUndoCheckpoint();
    }

    /// <summary>
    /// Used right after PushUndoState when an edit fails or changes nothing, so it pops both the
    /// local entry and the document step.
    /// </summary>
    private void RevertLastChange()
    {
        if (_undoStack.Count > 0)
        {
            _undoStack.Pop();
        }
        _document.Undo();
        ResyncCurrentPolyline();
    }

    /// <summary>
    /// User-facing undo. Each call pops one local entry and one document step, then restores the
    /// stage, polyline and vertex index from the popped entry.
    /// </summary>
    private void UndoLastStep()
    {
        if (_undoStack.Count == 0)
        {
            _history.Record(StringTable.ejM());
            if (_stage == EditStage.VertexMenu)
            {
                PromptVertexMenu();
                return;
            }
            PromptMainMenu();
            return;
        }
        LocalUndoState state = _undoStack.Pop();
        // If the document undo fails, the local entry is already popped, and the method returns
        // after a message without restoring stage or index.
        if (!_document.Undo())
        {
            _history.Record(StringTable.bmk());
            return;
        }
        _activeVertexIndex = state.ActiveVertexIndex;
        // Move and add stages are restored as VertexMenu; a MoveVertex record, pushed during a
        // move, would otherwise leave the command waiting for a point.
        _stage = (state.Stage is EditStage.MoveVertex or EditStage.AddVertex) ? EditStage.VertexMenu : state.Stage;
        // The saved id is preferred. A record pushed while no polyline was current, as in the
        // first line conversion, falls back to the current polyline's id. That converted polyline
        // is then gone after the undo, so the lookup yields null.
        Guid? polylineId = state.CurrentPolylineId ?? _currentPolyline?.Id;
        _currentPolyline = polylineId.HasValue ? _document.Entities.OfType<ScPolyline>().FirstOrDefault(polyline => polyline.Id == polylineId.Value) : null;
        _selectedEntities.Clear();
        if (_currentPolyline != null)
        {
            _selectedEntities.Add(_currentPolyline);
            _activeVertexIndex = (_currentPolyline.Vertices.Count == 0) ? 0 : Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
        }
        _history.Record(StringTable.ejm());
        if (_stage == EditStage.VertexMenu)
        {
            ReportActiveVertex();
            PromptVertexMenu();
            return;
        }
        // Any restored stage other than VertexMenu, such as PickPolyline or Width, continues as
        // MainMenu.
        _stage = EditStage.MainMenu;
        PromptMainMenu();
    }

    private void PromptMainMenu()
    {
        _history.Record(StringTable.ejN());
    }

    private void PromptVertexMenu()
    {
        _history.Record(StringTable.ejn());
    }

    private void ReportActiveVertex()
    {
        if (_currentPolyline != null && _currentPolyline.Vertices.Count != 0)
        {
            // Clamps before printing, then shows the position one-based: index 0 of 4 vertices
            // appears as 1 of 4.
            _activeVertexIndex = Math.Clamp(_activeVertexIndex, 0, _currentPolyline.Vertices.Count - 1);
            _history.Record($"{StringTable.ejO()}{_activeVertexIndex + 1}{StringTable.Dwm()}{_currentPolyline.Vertices.Count}");
        }
    }

    /// <summary>
    /// A non-empty selection takes precedence: its lines are skipped and duplicates are removed by
    /// Distinct. A selection holding only lines therefore yields an empty list. With no selection,
    /// the result is the current polyline alone, or empty.
    /// </summary>
    private List<ScPolyline> GetTargetPolylines()
    {
        if (_selectedEntities.Count <= 0)
        {
            if (_currentPolyline == null)
            {
                return new List<ScPolyline>();
            }
            return new List<ScPolyline> { _currentPolyline };
        }
        return _selectedEntities.OfType<ScPolyline>().Distinct().ToList();
    }

    /// <summary>
    /// Looks up the current polyline by Id in the document's entities after an undo and resets the
    /// selection to it. If the Id is no longer found, the current polyline becomes null and the
    /// selection empty.
    /// </summary>
    private void ResyncCurrentPolyline()
    {
        if (_currentPolyline == null)
        {
            return;
        }
        Guid polylineId = _currentPolyline.Id;
        _currentPolyline = _document.Entities.OfType<ScPolyline>().FirstOrDefault(polyline => polyline.Id == polylineId);
        _selectedEntities.Clear();
        if (_currentPolyline != null)
        {
            _selectedEntities.Add(_currentPolyline);
        }
    }

    /// <summary>
    /// Invariant culture means a period is always the decimal separator. NumberStyles.Float also
    /// accepts a sign, surrounding whitespace and an exponent, so "1.5e1" parses as 15.
    /// </summary>
    private static bool TryParseWidth(string text, out float width)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out width);
    }

    /// <summary>
    /// Snapshot of command-local state taken before an edit. Equality, hashing, deconstruction and
    /// the text form all use its three fields.
    /// </summary>
    private readonly struct LocalUndoState : IEquatable<LocalUndoState>
    {
        public Guid? CurrentPolylineId { get; init; }

        public int ActiveVertexIndex { get; init; }

        public EditStage Stage { get; init; }

        public LocalUndoState(Guid? current_polyline_id, int active_vertex_index, EditStage stage)
        {
            CurrentPolylineId = current_polyline_id;
            ActiveVertexIndex = active_vertex_index;
            Stage = stage;
        }

        /// <summary>
        /// Builds the text form from two fixed leading strings, then the member list, a space and a
        /// closing brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.FRx());
            stringBuilder.Append(StringTable.BYi());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder stringBuilder)
        {
            stringBuilder.Append(StringTable.FRY());
            stringBuilder.Append(CurrentPolylineId.ToString());
            stringBuilder.Append(StringTable.FRy());
            stringBuilder.Append(ActiveVertexIndex.ToString());
            stringBuilder.Append(StringTable.FRZ());
            stringBuilder.Append(Stage.ToString());
            return true;
        }

        public static bool operator ==(LocalUndoState left, LocalUndoState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LocalUndoState left, LocalUndoState right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // Combines the three field hashes by repeated multiply-and-add with a fixed constant,
            // so field order affects the result.
            return ((EqualityComparer<Guid?>.Default.GetHashCode(CurrentPolylineId) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ActiveVertexIndex)) * -1521134295) + EqualityComparer<EditStage>.Default.GetHashCode(Stage);
        }

        public override bool Equals(object obj)
        {
            if (obj is LocalUndoState other)
            {
                return Equals(other);
            }
            return false;
        }

        /// <summary>
        /// Equal only when the polyline id, vertex index and stage all match.
        /// </summary>
        public bool Equals(LocalUndoState other)
        {
            if (EqualityComparer<Guid?>.Default.Equals(CurrentPolylineId, other.CurrentPolylineId) && EqualityComparer<int>.Default.Equals(ActiveVertexIndex, other.ActiveVertexIndex))
            {
                return EqualityComparer<EditStage>.Default.Equals(Stage, other.Stage);
            }
            return false;
        }

        public void Deconstruct(out Guid? current_polyline_id, out int active_vertex_index, out EditStage stage)
        {
            current_polyline_id = CurrentPolylineId;
            active_vertex_index = ActiveVertexIndex;
            stage = Stage;
        }
    }

    /// <summary>
    /// The order of the members matters for the default value: PickPolyline is first, so a new
    /// command starts there.
    /// </summary>
    private enum EditStage
    {
        PickPolyline,
        ConvertSelection,
        MainMenu,
        Width,
        VertexMenu,
        MoveVertex,
        AddVertex
    }
}
