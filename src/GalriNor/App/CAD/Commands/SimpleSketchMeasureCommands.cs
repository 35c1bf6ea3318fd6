/*
 * Lets the user pick closed polylines (closed, with at least three vertices) in a drawing and
 * hands the result to callbacks supplied by the caller. The first command gathers any number of
 * polylines from point picks and windows, merging them through SelectionHelpers. When the user
 * enters empty text, it passes all their vertices, a status string and the polyline count to its
 * completion callback. The second command holds one pick at a time: point and window picks replace
 * what it holds and are mirrored into the drawing's selection, and empty text reports the absolute
 * area of the single polyline. In both commands a single guard flag makes the success and failure
 * callbacks fire at most once, and IsComplete becomes true only after the callback returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands
{
    public sealed class SimpleSketchPlotScalePolylinePickCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IPolylineTraySelectionCommand
    {
        /// <summary>
        /// Picks are kept in the order they were made. Complete concatenates vertices in this
        /// order, and the last element is the one whose handle LastPickedPolylineEntityId reads.
        /// </summary>
        private readonly List<ScPolyline> _selectedPolylines = new();
        private readonly CadDrawing _drawing;
        private readonly CommandHistory _commandHistory;
        private readonly Action<IReadOnlyList<ScPoint>, string, int> _complete;
        private readonly Action<string> _fail;
        /// <summary>
        /// Shared guard for Complete and Fail, so whichever runs first wins. _isComplete is set
        /// separately and only after the callback, so IsComplete is still false while a callback
        /// runs.
        /// </summary>
        private bool _hasCompleted;
        private bool _isComplete;
        private bool _isSelecting;

        public SimpleSketchPlotScalePolylinePickCommand(
            CadDrawing page,
            CommandHistory shell,
            Action<IReadOnlyList<ScPoint>, string, int> complete,
            Action<string> fail)
        {
            _drawing = page;
            _commandHistory = shell;
            _complete = complete;
            _fail = fail;
        }

        public string Name => StringTable.axp();

        public CadToolKind Tool => CadToolKind.Text;

        public bool IsComplete
        {
            get => _isComplete;
            private set => _isComplete = value;
        }

        public bool IsSelectingObjects
        {
            get => _isSelecting;
            private set => _isSelecting = value;
        }

        /// <summary>
        /// Object picking is active exactly while selection is, from Start until Complete or Fail
        /// clears it.
        /// </summary>
        public bool IsPickingObject => IsSelectingObjects;

        public IReadOnlyList<ScPolyline> SelectedPolylines => _selectedPolylines;

        /// <summary>
        /// The drawing handle of the last polyline picked, read as the hexadecimal number it is;
        /// 0 when nothing is picked or the polyline has no handle yet.
        /// </summary>
        public int LastPickedPolylineEntityId =>
            _selectedPolylines.Count > 0
            && int.TryParse(_selectedPolylines[^1].Handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int handle)
                ? handle
                : 0;

        public bool DeferCompletion => true;

        public bool PreservesSelectionAfterEnd => true;

        /// <summary>
        /// Clears both this command's list and the drawing's selection, so nothing selected before
        /// the command carries over, then records the two prompt lines.
        /// </summary>
        public void Start()
        {
            _selectedPolylines.Clear();
            _drawing.Selection.ResetSelection(_drawing.Entities);
            IsSelectingObjects = true;
            _commandHistory.Record(StringTable.Fsi());
            _commandHistory.Record(StringTable.FsJ());
        }

        /// <summary>
        /// Non-blank text is answered with a message and consumed without ending the command. Empty
        /// or whitespace input acts as confirmation: it fails when nothing is picked and completes
        /// otherwise.
        /// </summary>
        public bool HandleTextInput(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _commandHistory.Record(StringTable.Fsj());
                return true;
            }

            if (_selectedPolylines.Count == 0)
            {
                Fail(StringTable.FsK());
                return true;
            }

            Complete();
            return true;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            SelectAt(worldPoint);
        }

        public void SelectAt(ScPoint worldPoint)
        {
            // A miss (null) and a non-polyline hit get the same message and re-prompt. Whether the
            // polyline is closed is not checked here; the filter in OnSelectionResult decides
            // that.
            ScEntity? entity = _drawing.HitTestEntity(worldPoint);
            if (entity is not ScPolyline polyline)
            {
                _commandHistory.Record(StringTable.cib());
                _commandHistory.Record(StringTable.Fsk());
                return;
            }

            // Passing false means the drawing's current selection is not folded in; only the held
            // picks and this one polyline are combined.
            OnSelectionResult(new SingleItemList<ScEntity>(polyline), CadSelectionResultKind.Picked, includeCurrentSelection: false);
        }

        public void SelectWindow(
            ScPoint firstWorldPoint,
            ScPoint secondWorldPoint,
            bool crossing)
        {
            OnSelectionResult(
                _drawing.QueryEntitiesInBox(firstWorldPoint, secondWorldPoint, crossing),
                crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
                includeCurrentSelection: false);
        }

        public void OnSelectionResult(
            IReadOnlyList<ScEntity> candidates,
            CadSelectionResultKind resultKind,
            bool includeCurrentSelection)
        {
            // combined starts as a copy of the held picks. After SelectEntities runs with the
            // candidates and the closed-polyline filter, the list is rebuilt from whatever
            // combined then contains, and added.Count feeds only the message.
            List<ScEntity> combined = _selectedPolylines.Cast<ScEntity>().ToList();
            IReadOnlyList<ScEntity> added = SelectionHelpers.SelectEntities(
                _drawing,
                combined,
                candidates,
                includeCurrentSelection,
                entity => entity is ScPolyline polyline && polyline.IsClosed && polyline.Vertices?.Count >= 3);

            _selectedPolylines.Clear();
            _selectedPolylines.AddRange(combined.OfType<ScPolyline>());

            _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(
                resultKind,
                added.Count,
                _selectedPolylines.Count,
                includeCurrentSelection));
            // Re-prompts after every result, including one that added nothing, so the user can
            // keep picking or press Enter.
            _commandHistory.Record(StringTable.Fsk());
        }

        public void HandlePointMove(ScPoint worldPoint)
        {
            // No rubber-band or preview is drawn, so cursor movement is ignored.
            _ = worldPoint;
        }

        public void Cancel()
        {
            // Cancelling uses the same message as confirming with an empty selection, and does
            // nothing if the command has already ended.
            Fail(StringTable.FsK());
        }

        public void Draw(SKCanvas canvas, ViewTransform viewport, bool themeDark)
        {
            _ = canvas;
            _ = viewport;
            _ = themeDark;
        }

        public bool IsSelected(ScPolyline polyline)
            => _selectedPolylines.Contains(polyline);

        /// <summary>
        /// Same rule as the filter in OnSelectionResult: null, open polylines and those with fewer
        /// than three vertices (or no vertex list) are refused.
        /// </summary>
        public bool CanSelectPolyline(ScPolyline polyline)
            => polyline != null && polyline.IsClosed && polyline.Vertices?.Count >= 3;

        private void Complete()
        {
            if (_hasCompleted)
            {
                return;
            }

            _hasCompleted = true;
            IsSelectingObjects = false;

            // Example: two picked triangles give six points and a count of 2. Vertices are
            // concatenated with no separator, so a receiver can tell the polylines apart only
            // through the count.
            List<ScPoint> points = new List<ScPoint>();
            points.AddRange(_selectedPolylines.SelectMany(polyline => polyline.Vertices));
            IReadOnlyList<ScPoint> targetPoints = new ListReadOnlyWrapper<ScPoint>(points);
            // The single-polyline status is chosen only when exactly one polyline is picked; any
            // larger count gets the other string.
            string finalStatus = _selectedPolylines.Count == 1
                ? StringTable.eTH()
                : StringTable.FsL();
            // The callback runs before IsComplete is set, so code that polls IsComplete sees the
            // end only after the receiver has the points.
            _complete(targetPoints, finalStatus, _selectedPolylines.Count);
            IsComplete = true;
        }

        private void Fail(string message)
        {
            if (_hasCompleted)
            {
                return;
            }

            _hasCompleted = true;
            IsSelectingObjects = false;
            // The message goes to the history before the failure callback, so it is visible even
            // if the callback does nothing with it.
            _commandHistory.Record(message);
            _fail(message);
            IsComplete = true;
        }
    }

    /// <summary>
    /// Measures the area of one closed polyline chosen by a click or a window, ending on empty text
    /// input.
    /// </summary>
    public sealed class SimpleSketchClosedPolylineAreaPickCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IWindowPickCommand, IPolylineTraySelectionCommand, ICursorModeProvider
    {
        private readonly List<ScPolyline> _selectedPolylines = new();
        private readonly CadDrawing _drawing;
        private readonly CommandHistory _commandHistory;
        private readonly Action<double> _complete;
        private readonly Action<string> _fail;
        private bool _hasCompleted;
        private bool _isComplete;

        public SimpleSketchClosedPolylineAreaPickCommand(
            CadDrawing page,
            CommandHistory shell,
            Action<double> complete,
            Action<string> fail)
        {
            _drawing = page;
            _commandHistory = shell;
            _complete = complete;
            _fail = fail;
        }

        public string Name => StringTable.axp();

        public CadToolKind Tool => CadToolKind.Text;

        public bool IsComplete
        {
            get => _isComplete;
            private set => _isComplete = value;
        }

        /// <summary>
        /// Picking by point and by window stays enabled until the command ends. IsSelectingObjects
        /// stays false, so the general selection path is not announced as active.
        /// </summary>
        public bool IsPickingObject => !IsComplete;

        public bool IsSelectingObjects => false;

        public bool IsPickingWindow => !IsComplete;

        public CadCursorMode CursorMode => CadCursorMode.Textbox;

        public IReadOnlyList<ScPolyline> SelectedPolylines => _selectedPolylines;

        public bool DeferCompletion => true;

        public bool PreservesSelectionAfterEnd => false;

        public bool CanSelectPolyline(ScPolyline polyline)
            => polyline != null && polyline.IsClosed && polyline.Vertices?.Count >= 3;

        /// <summary>
        /// Unlike the plot-scale command, this one leaves the drawing's existing selection
        /// untouched at start.
        /// </summary>
        public void Start()
        {
            _selectedPolylines.Clear();
            _commandHistory.Record(StringTable.Fsi());
            _commandHistory.Record(StringTable.eqc());
        }

        /// <summary>
        /// More than one held polyline (possible after a window pick) keeps the command open with a
        /// message instead of choosing one. With exactly one, the absolute value makes winding
        /// direction irrelevant: a signed area of -12 is reported as 12.
        /// </summary>
        public bool HandleTextInput(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _commandHistory.Record(StringTable.Fsl());
                return true;
            }

            if (_selectedPolylines.Count == 0)
            {
                Fail(StringTable.FsM());
                return true;
            }

            if (_selectedPolylines.Count > 1)
            {
                _commandHistory.Record(StringTable.Fsm());
                return true;
            }

            double area = Math.Abs(
                GeometryOps.SignedArea(_selectedPolylines[0].Vertices));

            CompleteWithArea(area);
            return true;
        }

        public void HandlePointInput(ScPoint worldPoint)
        {
            // A click on empty space and a click on an unsuitable entity get different messages,
            // and both re-prompt.
            ScEntity? entity = _drawing.HitTestEntity(worldPoint);
            if (entity is null)
            {
                _commandHistory.Record(StringTable.ciB());
                _commandHistory.Record(StringTable.eqc());
                return;
            }

            if (entity is not ScPolyline polyline || !CanSelectPolyline(polyline))
            {
                _commandHistory.Record(StringTable.erf());
                _commandHistory.Record(StringTable.eqc());
                return;
            }

            // SetCount makes a one-slot list whose element is null until the span write fills it,
            // so the assignment must happen before CommitSelection reads the list.
            List<ScPolyline> selection = new List<ScPolyline>(1);
            CollectionsMarshal.SetCount(selection, 1);
            Span<ScPolyline> selectionSpan = CollectionsMarshal.AsSpan(selection);
            selectionSpan[0] = polyline;

            // A point pick replaces any previously held polylines rather than adding to them.
            CommitSelection(selection);
            _commandHistory.Record(StringTable.FsN());
        }

        public void SelectAt(ScPoint worldPoint)
        {
            HandlePointInput(worldPoint);
        }

        public void SelectWindow(
            ScPoint firstWorldPoint,
            ScPoint secondWorldPoint,
            bool crossing)
        {
            PickWindow(firstWorldPoint, secondWorldPoint, crossing);
        }

        /// <summary>
        /// Unlike point and window picks, this path merges into the held list and does not touch
        /// the drawing's selection set or mark the drawing dirty, nor does it re-prompt.
        /// </summary>
        public void OnSelectionResult(
            IReadOnlyList<ScEntity> candidates,
            CadSelectionResultKind resultKind,
            bool includeCurrentSelection)
        {
            List<ScEntity> combined = _selectedPolylines.Cast<ScEntity>().ToList();
            IReadOnlyList<ScEntity> added = SelectionHelpers.SelectEntities(
                _drawing,
                combined,
                candidates,
                includeCurrentSelection,
                IsClosedPolyline);

            _selectedPolylines.Clear();
            _selectedPolylines.AddRange(combined.OfType<ScPolyline>());

            _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(
                resultKind,
                added.Count,
                _selectedPolylines.Count,
                includeCurrentSelection));
        }

        public void PickWindow(
            ScPoint firstWorldPoint,
            ScPoint secondWorldPoint,
            bool crossing)
        {
            // Keeps only visible, selectable polylines and removes duplicates, so the count shown
            // and committed matches distinct shapes.
            List<ScPolyline> polylines = _drawing.QueryEntitiesInBox(firstWorldPoint, secondWorldPoint, crossing)
                .Where(_drawing.IsEntityVisible)
                .OfType<ScPolyline>()
                .Where(CanSelectPolyline)
                .Distinct()
                .ToList();

            CadSelectionResultKind resultKind = crossing
                ? CadSelectionResultKind.Crossing
                : CadSelectionResultKind.Window;

            // An empty window keeps the previous pick and reports zero added against the current
            // count.
            if (polylines.Count == 0)
            {
                _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(
                    resultKind,
                    0,
                    _selectedPolylines.Count,
                    false));
                _commandHistory.Record(StringTable.Fsn());
                return;
            }

            // A window holding several polylines replaces the pick with all of them. Confirming is
            // then refused until a single point pick narrows it to one, which the differing
            // prompts below reflect.
            CommitSelection(polylines);
            _commandHistory.Record(SelectionHelpers.BuildSelectionMessage(
                resultKind,
                polylines.Count,
                _selectedPolylines.Count,
                false));
            if (_selectedPolylines.Count == 1)
            {
                _commandHistory.Record(StringTable.FsO());
            }
            else
            {
                _commandHistory.Record(StringTable.Fso());
            }
        }

        public void HandlePointMove(ScPoint worldPoint)
        {
            _ = worldPoint;
        }

        public void Cancel()
        {
            Fail(StringTable.FsM());
        }

        public void Draw(SKCanvas canvas, ViewTransform viewport, bool themeDark)
        {
            _ = canvas;
            _ = viewport;
            _ = themeDark;
        }

        /// <summary>
        /// The previously held polylines are passed to AddToSelection before the list is cleared,
        /// the new list goes to SetSelectionRange, and MarkDirty flags the drawing once the
        /// selection has changed.
        /// </summary>
        private void CommitSelection(List<ScPolyline> polylines)
        {
            _drawing.Selection.AddToSelection(_drawing.Entities, _selectedPolylines.Cast<ScEntity>().ToList());
            _selectedPolylines.Clear();
            _selectedPolylines.AddRange(polylines);
            _drawing.Selection.SetSelectionRange(_drawing.Entities, polylines.Cast<ScEntity>().ToList());
            _drawing.MarkDirty();
        }

        /// <summary>
        /// Does not clear any selecting flag, since IsSelectingObjects is always false here; only
        /// the guard and IsComplete change.
        /// </summary>
        private void CompleteWithArea(double area)
        {
            if (_hasCompleted)
            {
                return;
            }

            _hasCompleted = true;
            _complete(area);
            IsComplete = true;
        }

        private void Fail(string message)
        {
            if (_hasCompleted)
            {
                return;
            }

            _hasCompleted = true;
            _commandHistory.Record(message);
            _fail(message);
            IsComplete = true;
        }

        /// <summary>
        /// Adapts CanSelectPolyline to the ScEntity filter that SelectionHelpers.SelectEntities
        /// takes, rejecting anything that is not a polyline.
        /// </summary>
        private bool IsClosedPolyline(ScEntity? entity)
            => entity is ScPolyline polyline && CanSelectPolyline(polyline);
    }
}
