/*
 * Measures area and perimeter in one of two ways: clicked points are collected as polygon vertices
 * and measured when a blank line is entered, or, after an option keyword, picked objects are
 * measured through EntityMeasurer. Text input chooses the mode, while point, pick, window and
 * selection-list input feed either the vertex list or the running totals. In add and subtract
 * modes each measured object changes shared totals by a sign of +1 or -1, and a blank line then
 * prints those totals and ends the command. Direct mode reports one object and ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services;
using CadImport;
using CloudSync2;
using Collections;
using Geometry;
using Localization;

namespace GalriNor.App.Services.Inquiry
{
    /// <summary>閉合多段線面積／周長計測コマンド。</summary>
    public sealed class AreaCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, ISnapPointProvider
    {
        private readonly CadDrawing _host;
        private readonly CommandHistory _out;
        private readonly LengthFormatter _formatter;
        /// <summary>
        /// Shared by every selection path: TryMeasure rejects objects it cannot measure, and
        /// ShoelaceSum supplies the vertex-mode perimeter.
        /// </summary>
        private readonly EntityMeasurer _calculator = new();
        private readonly List<ScPoint> _vertices = new();
        private AreaSelectionMode _osMode = AreaSelectionMode.None;
        /// <summary>
        /// Multiplier applied to each measured area and perimeter before it is added to the totals;
        /// only the subtract option sets it to -1.
        /// </summary>
        private int _sign = 1;
        /// <summary>
        /// Running totals across add and subtract picks. Nothing resets them when the mode changes,
        /// so adding 100 and then subtracting 30 leaves 70.
        /// </summary>
        private double _totalArea;
        private double _totalPerimeter;
        private bool _complete;

        public AreaCommand(CadDrawing h, CommandHistory o) { _host = h; _out = o; _formatter = new LengthFormatter(h.DrawingUnits); }

        public string Name => StringTable.Cmd_Area();
        public CadToolKind Tool => CadToolKind.Grid;
        public bool IsComplete { get => _complete; private set => _complete = value; }
        public bool IsSelectingObjects => _osMode != AreaSelectionMode.None;
        public bool IsPickingObject => IsSelectingObjects;
        public CadToolMode InputMode => IsSelectingObjects ? CadToolMode.Select : CadToolMode.Draw;
        /// <summary>
        /// The last clicked vertex, or null before any vertex exists, so snapping has no reference
        /// point at first.
        /// </summary>
        public ScPoint? SnapReferencePoint => _vertices.Count == 0 ? null : _vertices[^1];

        public void Start()
        {
            _out.Record(StringTable.Info_AreaStart());
            _out.Record(StringTable.Info_SelectClosedPolylineOrVertices());
        }

        public bool HandleTextInput(string i)
        {
            var t = i.Trim();
            // A blank line is the finish key. In vertex mode it measures the collected polygon;
            // otherwise it prints the running totals and completes.
            if (string.IsNullOrWhiteSpace(t))
            {
                if (_osMode == AreaSelectionMode.None) CalculatePrecision();
                else { EmitTotal(); IsComplete = true; }
                return true;
            }
            if (t.Equals(StringTable.CmdOption_Precision(), StringComparison.OrdinalIgnoreCase) || t.Equals(StringTable.CmdOption_PrecisionSlash(), StringComparison.OrdinalIgnoreCase))
            {
                // Direct mode makes the next pick report one object's values and finish the
                // command, without touching the totals.
                _osMode = AreaSelectionMode.Direct; _sign = 1; _out.Record(StringTable.Prompt_SelectObject());
                return true;
            }
            if (t.Equals(StringTable.CmdOption_Additional_(), StringComparison.OrdinalIgnoreCase) || t.Equals(StringTable.CmdOption_ObjectSelection(), StringComparison.OrdinalIgnoreCase))
            {
                _osMode = AreaSelectionMode.Add; _sign = 1; _out.Record(StringTable.Info_ObjectSelection());
                return true;
            }
            if (t.Equals(StringTable.CmdOption_Cancellation(), StringComparison.OrdinalIgnoreCase) || t.Equals(StringTable.CmdOption_Cancel(), StringComparison.OrdinalIgnoreCase))
            {
                // Subtract mode leaves the existing totals and vertices untouched; only later
                // picks count negatively.
                _osMode = AreaSelectionMode.Subtract; _sign = -1; _out.Record(StringTable.Info_SelectOrSpecify());
                return true;
            }
            // Returning false reports the text as not consumed by this command.
            return false;
        }

        public void HandlePointInput(ScPoint point)
        {
            // While a selection mode is active, a click is treated as an object pick and never
            // becomes a polygon vertex.
            if (IsSelectingObjects) { SelectAt(point); return; }
            _vertices.Add(point);
            _out.Record(_vertices.Count == 1 ? StringTable.Info_PolylineComplete() : $"{StringTable.Info_PointAddedPrefix()}{_vertices.Count}{StringTable.Info_PointAddedSeparator()}{point}");
            _out.Record(StringTable.Info_PolylineComplete());
        }

        public void SelectAt(ScPoint probe)
        {
            var entity = _host.HitTestEntity(probe);
            string error = string.Empty;
            // error starts empty so it is definitely assigned when a null hit skips TryMeasure. A
            // miss and an unmeasurable object give different messages, and the command keeps
            // waiting for another pick.
            if (entity == null || !_calculator.TryMeasure(entity, out var measurement, out error))
            {
                _out.Record(entity == null ? StringTable.Info_PickClosedPolylineOrLine() : error);
                _out.Record(StringTable.Prompt_SelectObject());
                return;
            }
            if (_osMode == AreaSelectionMode.Direct)
            {
                _out.Record(StringTable.AreaPrefix() + _formatter.FormatLength(measurement.Area));
                _out.Record(StringTable.PerimeterPrefix() + _formatter.FormatLength(measurement.Perimeter));
                IsComplete = true;
                return;
            }
            // Perimeters are signed too, so subtracting an object also lowers the total perimeter.
            _totalArea += _sign * measurement.Area;
            _totalPerimeter += _sign * measurement.Perimeter;
            _out.Record($"{(_sign > 0 ? StringTable.Info_ObjectAdded() : StringTable.Info_ObjectRemoved())}{StringTable.Info_ObjectAreaSeparator()}{_formatter.FormatLength(measurement.Area)}{StringTable.Info_ObjectTotalSeparator()}{_formatter.FormatLength(_totalArea)}");
            _out.Record(StringTable.Prompt_SelectNextObject());
        }

        public void SelectWindow(ScPoint start, ScPoint end, bool crossing)
        {
            // Unlike a single pick, window selection drops objects that fail to measure without
            // any message and reports only the updated area total.
            foreach (var item in _host.SelectEntitiesInBox(start, end, crossing))
            {
                if (_calculator.TryMeasure(item, out var m, out _))
                {
                    _totalArea += _sign * m.Area;
                    _totalPerimeter += _sign * m.Perimeter;
                }
            }
            _out.Record(StringTable.Info_CurrentAreaPrefix() + _formatter.FormatLength(_totalArea));
            _out.Record(StringTable.Prompt_SelectNextObject());
        }

        public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind selectionKind, bool select)
        {
            // Direct mode measures only the first entity in the list and ignores the rest.
            if (_osMode == AreaSelectionMode.Direct)
            {
                var first = entities.FirstOrDefault();
                string error = string.Empty;
                if (first == null || !_calculator.TryMeasure(first, out var m, out error))
                {
                    _out.Record(first == null ? StringTable.Info_PickClosedPolylineOrLine() : error);
                    _out.Record(StringTable.Prompt_SelectObject());
                    return;
                }
                _out.Record(StringTable.AreaPrefix() + _formatter.FormatLength(m.Area));
                _out.Record(StringTable.PerimeterPrefix() + _formatter.FormatLength(m.Perimeter));
                IsComplete = true;
                return;
            }
            int count = 0;
            foreach (var e in entities)
                if (_calculator.TryMeasure(e, out var m, out _)) { count++; _totalArea += _sign * m.Area; _totalPerimeter += _sign * m.Perimeter; }
            // count holds only the entities that measured successfully and is passed as both
            // counts to the message builder.
            _out.Record(SelectionHelpers.BuildSelectionMessage(selectionKind, count, count, select));
            _out.Record(StringTable.Info_CurrentAreaPrefix() + _formatter.FormatLength(_totalArea));
            _out.Record(StringTable.Prompt_SelectNextObject());
        }

        public void HandlePointMove(ScPoint point) { }
        public void Draw(SKCanvas canvas, ViewTransform view, bool antialias) { }
        public void Cancel() => IsComplete = true;

        private void CalculatePrecision()
        {
            // At least three vertices are needed for a polygon. With fewer, the command reprompts
            // and stays open, keeping the points already entered.
            if (_vertices.Count < 3) { _out.Record(StringTable.Info_VerticesNotEnough()); _out.Record(StringTable.Info_SelectClosedPolylineOrVertices()); return; }
            // Taking the absolute signed area makes the result independent of click direction:
            // vertices (0,0),(4,0),(4,3),(0,3) give 12 whether entered clockwise or
            // counterclockwise.
            var area = Math.Abs(GeometryOps.SignedArea(_vertices));
            var perimeter = _calculator.ShoelaceSum(_vertices, true);
            _out.Record(StringTable.AreaPrefix() + _formatter.FormatLength(area));
            _out.Record(StringTable.PerimeterPrefix() + _formatter.FormatLength(perimeter));
            IsComplete = true;
        }

        /// <summary>
        /// Prints the totals without clearing them; the caller sets completion.
        /// </summary>
        private void EmitTotal()
        {
            _out.Record(StringTable.Info_TotalAreaPrefix() + _formatter.FormatLength(_totalArea));
            _out.Record(StringTable.Info_TotalPerimeterPrefix() + _formatter.FormatLength(_totalPerimeter));
        }

        /// <summary>
        /// None means vertex entry; the other values decide how picks are reported and with which
        /// sign.
        /// </summary>
        private enum AreaSelectionMode { None, Direct, Add, Subtract }
    }
}
