/*
 * Labels picked point entities with numbered text through a fixed sequence of steps: selection,
 * then a prefix, a start number and a size, each entered as text after the previous one. Picks,
 * windows and selection lists add point entities without duplicates and mirror them into the
 * drawing's selection. A blank line ends selection. The final size entry creates one text per
 * point, numbered upward from the start number, and adds them as a single undoable operation.
 */
using System.Linq;
using System.Collections.Generic;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;

namespace GalriNor.App.Services.Inquiry
{
    /// <summary>選択した点に文字列を付与するコマンド。</summary>
    public sealed class PointLabelCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
    {
        /// <summary>
        /// Order of the steps HandleTextInput walks through; only Selecting accepts picks.
        /// </summary>
        private enum PointLabelStep { Selecting, EnteringPrefix, EnteringStartNumber, EnteringHeight }
        private readonly CadDrawing _host;
        private readonly CommandHistory _out;
        private PointLabelStep _mode = PointLabelStep.Selecting;
        private readonly List<ScPointEntity> _points = new();
        /// <summary>
        /// The prefix and start number keep these defaults only until their steps run, since each
        /// step overwrites them.
        /// </summary>
        private string _baseText = StringTable.DefaultLabelPrefix();
        private int _baseNumber = 1;
        private bool _complete;

        public PointLabelCommand(CadDrawing h, CommandHistory o) { _host = h; _out = o; }
        public string Name => StringTable.Cmd_PointLabel();
        public CadToolKind Tool => CadToolKind.Scroll;
        public bool IsComplete { get => _complete; private set => _complete = value; }
        public bool IsSelectingObjects => _mode == PointLabelStep.Selecting;
        public bool IsPickingObject => IsSelectingObjects;
        public CadToolMode InputMode => _mode switch
        {
            PointLabelStep.EnteringPrefix => CadToolMode.Trim,
            PointLabelStep.EnteringStartNumber => CadToolMode.Move,
            PointLabelStep.EnteringHeight => CadToolMode.Move,
            _ => CadToolMode.Select,
        };

        public void Start()
        {
            _out.Record(StringTable.Prompt_PointsPickOrClickWindow());
            _out.Record(StringTable.Prompt_PointLabelOptions());
        }

        public bool HandleTextInput(string input)
        {
            // A blank line ends selection only when at least one point is held. With none, the
            // command reprompts and stays in Selecting.
            if (_mode == PointLabelStep.Selecting && string.IsNullOrWhiteSpace(input))
            {
                if (_points.Count == 0) { _out.Record(StringTable.Info_PointNotEntered()); _out.Record(StringTable.Prompt_PointLabelOptions()); return true; }
                _mode = PointLabelStep.EnteringPrefix; _out.Record(StringTable.Prompt_Text()); return true;
            }
            if (_mode == PointLabelStep.EnteringPrefix)
            {
                // Any text, including an empty line, becomes the prefix after trimming; no check
                // is made.
                _baseText = input.Trim(); _mode = PointLabelStep.EnteringStartNumber; _out.Record(StringTable.Prompt_StartingNumber()); return true;
            }
            if (_mode == PointLabelStep.EnteringStartNumber)
            {
                // On a parse failure TryParse writes 0 into _baseNumber, but the step repeats, so
                // a later valid number replaces it.
                if (!int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _baseNumber))
                { _out.Record(StringTable.Error_StartingNumberInvalid()); _out.Record(StringTable.Prompt_StartingNumber()); return true; }
                _mode = PointLabelStep.EnteringHeight; _out.Record(StringTable.Prompt_TextSize()); return true;
            }
            if (_mode == PointLabelStep.EnteringHeight)
            {
                // A blank entry keeps 2.5. A negative or unparsable value reprompts, while zero is
                // accepted.
                float size = 2.5f;
                if (!string.IsNullOrWhiteSpace(input) && (!float.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out size) || size < 0f))
                { _out.Record(StringTable.Error_SizeInvalid()); _out.Record(StringTable.Prompt_TextSize()); return true; }
                AddLabels(size);
                return true;
            }
            return false;
        }

        public void SelectAt(ScPoint point)
        {
            // Only point entities are taken, and a point already held is not added twice. A miss
            // still refreshes the selection and the count.
            if (_host.HitTestEntity(point) is ScPointEntity p && !_points.Contains(p)) _points.Add(p);
            _host.Selection.SetSelectionRange(_host.Entities, _points);
            _out.Record($"{_points.Count}{StringTable.Info_PointsSelectedSuffix()}");
            _out.Record(StringTable.Prompt_PointsSelected());
        }

        public void SelectWindow(ScPoint start, ScPoint end, bool crossing)
        {
            foreach (var p in _host.SelectEntitiesInBox(start, end, crossing).OfType<ScPointEntity>())
                if (!_points.Contains(p)) _points.Add(p);
            _host.Selection.SetSelectionRange(_host.Entities, _points);
            _out.Record($"{_points.Count}{StringTable.Info_PointsSelectedSuffix()}");
            _out.Record(StringTable.Prompt_PointsSelected());
        }

        public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind selectionKind, bool select)
        {
            // The helper is given a fresh list typed as ScEntity, with a filter for point
            // entities. _points is then rebuilt from that list, keeping only point entities.
            var currentPoints = _points.Cast<ScEntity>().ToList();
            var selectedEntities = SelectionHelpers.SelectEntities(_host, currentPoints, entities, select, item => item is ScPointEntity);
            _points.Clear();
            _points.AddRange(currentPoints.OfType<ScPointEntity>());
            _out.Record(SelectionHelpers.BuildSelectionMessage(selectionKind, selectedEntities.Count, _points.Count, select));
            _out.Record(StringTable.Prompt_PointsSelected());
        }

        /// <summary>
        /// Clicks after selection has ended are ignored.
        /// </summary>
        public void HandlePointInput(ScPoint point) { if (_mode == PointLabelStep.Selecting) SelectAt(point); }
        public void HandlePointMove(ScPoint point) { }
        public void Draw(SKCanvas canvas, ViewTransform view, bool antialias) { }
        public void Cancel() => IsComplete = true;

        private void AddLabels(float size)
        {
            // The style is cloned so the labels carry their own copy. Text height comes from the
            // style, falling back to 2.5 when the style height is not positive.
            var style = _host.TextStyles.CurrentStyle.Clone();
            float height = style.Height > 0f ? style.Height : 2.5f;
            var labels = new List<ScEntity>();
            int number = _baseNumber;
            // Points are numbered in order of X, then Y. For example, (5,1),(2,9),(2,3) with start
            // 1 give 1 to (2,3), 2 to (2,9) and 3 to (5,1).
            foreach (var p in _points.OrderBy(p => p.Position.X).ThenBy(p => p.Position.Y))
            {
                // The entered size is used as an offset, shifting each label by that amount along
                // both X and Y from its point.
                labels.Add(new ScDText(p.Position.Translate(size, size), _baseText + number, height, _host.CurrentLayerName, _host.CurrentColorName, _host.CurrentLineTypeName, _host.CurrentLineWeight, style));
                number++;
            }
            // All labels go in as one undo step.
            _host.AddEntitiesWithUndo(labels, StringTable.Operation_PointLabel());
            _out.Record($"{labels.Count}{StringTable.Info_LabelsAddedSuffix()}");
            IsComplete = true;
        }
    }
}
