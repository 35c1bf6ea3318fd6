/*
 * Builds a polyline one picked point at a time, with typed options, and adds it to the drawing as
 * one undoable entity. A picked point goes to HandlePointInput, which appends a vertex; from the
 * second vertex on it also stores the current width for the span that ends there. Typed text goes
 * to HandleTextInput. Some keywords act at once (undo, done, close), while the others set _mode so
 * the next text is read by TryHandleSegmentValue as a width, a half width or a length. A typed
 * length places the next vertex along the direction given by TryReadPoint. Draw paints the placed
 * spans at their stored widths plus a rubber-band span to the cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// Interactive LWPOLYLINE command. Supports a global width (or half width) for spans drawn
    /// afterward and a typed length along the current direction.
    /// </summary>
    public sealed class PolylineCommand : ICadCommand, ISnapPointProvider, ICoordinateReader
    {
        /// <summary>
        /// Decides how the next typed text is read; only None lets it be matched as a keyword.
        /// </summary>
        private enum InputMode
        {
            None,
            Width,
            HalfWidth,
            Length
        }

        private readonly CadDrawing _drawing;
        private readonly CommandHistory _history;
        private readonly List<ScPoint> _points = new List<ScPoint>();
        /// <summary>
        /// Entry i is the width of the span from _points[i] to _points[i + 1]; it is captured when
        /// that span's end point is added.
        /// </summary>
        private readonly List<float> _segmentWidths = new List<float>();
        /// <summary>
        /// Cursor position for the rubber-band span, and the end point TryReadPoint measures the
        /// direction to.
        /// </summary>
        private ScPoint? _preview;
        private InputMode _mode;
        /// <summary>
        /// Full width given to spans added from now on; half-width input is stored here doubled. It
        /// starts at 0.
        /// </summary>
        private float _width;
        private bool _isComplete;

        public PolylineCommand(CadDrawing drawing, CommandHistory history)
        {
            _drawing = drawing;
            _history = history;
        }

        public string Name => StringTable.CommandPolyline();

        public CadToolKind Tool => CadToolKind.Polyline2;

        public bool IsComplete
        {
            get => _isComplete;
            private set => _isComplete = value;
        }

        public bool CanFinish => _points.Count >= 2;

        /// <summary>
        /// Gives the last placed vertex, or null before the first point.
        /// </summary>
        public ScPoint? SnapReferencePoint => _points.Count == 0 ? null : _points[^1];

        public void Start()
        {
            _history.Record(StringTable.CmdPolylineLine1());
            _history.Record(StringTable.CmdPolylineLine2());
            _history.Record(StringTable.Prompt_WaitingFirstPoint());
        }

        public bool HandleTextInput(string input)
        {
            // This trimmed, upper-cased form is used only for keyword matching; value input is
            // passed on raw and trimmed by TryHandleSegmentValue.
            var option = input.Trim().ToUpperInvariant();
            // While a value prompt is pending, all text is treated as a value, even empty text, so
            // keywords are not recognised until _mode is back at None.
            if (_mode != InputMode.None)
            {
                return TryHandleSegmentValue(input);
            }

            // Pressing Enter with no text finishes an open polyline; with fewer than two points
            // FinishPolyline only reports and the command keeps running.
            if (string.IsNullOrWhiteSpace(option))
            {
                FinishPolyline(true);
                return true;
            }

            if (option == StringTable.AliasPolylineUndo() || option == StringTable.CmdPolylineUndoWord())
            {
                RemoveLastVertex();
                return true;
            }

            if (option == StringTable.AliasPolylineDone() || option == StringTable.CmdPolylineDoneWord())
            {
                FinishPolyline(true);
                return true;
            }

            if (option == StringTable.AliasPolylineClose() || option == StringTable.CmdPolylineCloseWord())
            {
                CloseAndFinish();
                return true;
            }

            if (option == StringTable.AliasPolylineWidth() || option == StringTable.CmdPolylineWidthWord())
            {
                _mode = InputMode.Width;
                // The prompt shows the current width as the default; empty input in Width mode
                // keeps it.
                _history.Record(StringTable.CmdPolylineSpecifyGlobalWidth() + FormatDistance(_width) + StringTable.Word__LeftParenCurrent_RightParenColon());
                return true;
            }

            if (option == StringTable.AliasPolylineHalfWidth() || option == StringTable.CmdPolylineHalfWidthWord())
            {
                _mode = InputMode.HalfWidth;
                // The default is shown as half of the stored full width, e.g. a width of 4 shows
                // 2.
                _history.Record(StringTable.CmdPolylineSpecifyHalfWidth() + FormatDistance(_width / 2f) + StringTable.Word__LeftParenCurrent_RightParenColon());
                return true;
            }

            if (option == StringTable.AliasPolylineLength() || option == StringTable.CmdPolylineLengthWord())
            {
                _mode = InputMode.Length;
                _history.Record(StringTable.CmdPolylineEnterLength());
                return true;
            }

            // Only prints a hint and repeats the prompt; no state changes.
            if (option == StringTable.CmdOptionWindow() || option == StringTable.CmdOptionWindowUpper())
            {
                _history.Record(StringTable.CmdPickPointsHintPipe());
                PromptCurrentState();
                return true;
            }

            // Unknown text is not consumed, so the caller can handle it.
            return false;
        }

        public void HandlePointInput(ScPoint p)
        {
            // The first point ends no span, so no width is stored for it.
            if (_points.Count > 0)
            {
                _segmentWidths.Add(_width);
            }

            _points.Add(p);
            // The preview resets to the new vertex, so the rubber band has zero length until the
            // cursor moves; TryReadPoint then falls back to the last span.
            _preview = p;
            _history.Record(_points.Count != 1
                ? StringTable.CmdRecPolylinePointHashPrefix() + _points.Count.ToString() + StringTable.CmdRecPolylinePointSuffix() + FormatPoint(p)
                : StringTable.CmdRecPolylineFirstPoint() + FormatPoint(p));
            // The prompt with the current width is printed only after the first vertex.
            if (_points.Count == 1)
            {
                _history.Record(StringTable.CmdPolylineSpecifyNextPointPrefix() + FormatDistance(_width) + StringTable.CmdPolylineSpecifyNextPointSuffix());
            }

            PromptCurrentState();
        }

        public void HandlePointMove(ScPoint p)
        {
            _preview = p;
        }

        public void Draw(SKCanvas canvas, ViewTransform viewport, bool dimmed)
        {
            using var paint = _drawing.CreateCurrentPaint(dimmed);
            var originalWidth = paint.StrokeWidth;
            // A positive world width is scaled by zoom but never drawn thinner than the paint's
            // own stroke, e.g. width 2 at ZoomScale 3 gives 6 px over a 1 px paint; a zero width
            // uses the paint width.
            for (var i = 0; i < _points.Count - 1; i++)
            {
                // Falls back to the current width if no stored width exists for this span.
                var segmentWidth = i < _segmentWidths.Count ? _segmentWidths[i] : _width;
                paint.StrokeWidth = segmentWidth > 0f ? MathF.Max(originalWidth, segmentWidth * viewport.ZoomScale) : originalWidth;
                canvas.DrawLine(viewport.WorldToScreen(_points[i]), viewport.WorldToScreen(_points[i + 1]), paint);
            }

            // The rubber band uses _width because that is the width the next span would get.
            if (_points.Count > 0 && _preview is { } preview)
            {
                paint.StrokeWidth = _width > 0f ? MathF.Max(originalWidth, _width * viewport.ZoomScale) : originalWidth;
                canvas.DrawLine(viewport.WorldToScreen(_points[^1]), viewport.WorldToScreen(preview), paint);
            }
        }

        public void Cancel()
        {
            _points.Clear();
            _segmentWidths.Clear();
            _preview = null;
            // Drops all vertices and ends the command without adding an entity.
            IsComplete = true;
        }

        /// <summary>
        /// Returns a direction as an unnormalised (dx, dy): from the last vertex to the preview, or
        /// else along the last span. Example: vertices (0,0), (10,0) with the preview still on
        /// (10,0) gives (10, 0). Returns false when no vector exceeds 0.0001 on either axis.
        /// </summary>
        public bool TryReadPoint(out double dx, out double dy)
        {
            dx = 0;
            dy = 0;
            if (_points.Count == 0)
            {
                return false;
            }

            var last = _points[^1];
            if (_preview is { } preview)
            {
                dx = preview.PreciseX - last.PreciseX;
                dy = preview.PreciseY - last.PreciseY;
            }

            // The preview sits on the last vertex, so the last placed span gives the direction if
            // there is one.
            if (Math.Abs(dx) <= 0.0001 && Math.Abs(dy) <= 0.0001 && _points.Count >= 2)
            {
                var previous = _points[^2];
                dx = last.PreciseX - previous.PreciseX;
                dy = last.PreciseY - previous.PreciseY;
            }

            return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
        }

        private void RemoveLastVertex()
        {
            if (_points.Count == 0)
            {
                _history.Record(StringTable.CmdNothingToUndo());
                _history.Record(StringTable.Prompt_WaitingFirstPoint());
                return;
            }

            _points.RemoveAt(_points.Count - 1);
            // Removes the width of the span that ended at the removed vertex; with one vertex left
            // there is none to remove.
            if (_segmentWidths.Count > 0)
            {
                _segmentWidths.RemoveAt(_segmentWidths.Count - 1);
            }

            // The rubber band restarts at the new last vertex.
            _preview = _points.Count > 0 ? _points[^1] : null;
            _history.Record(StringTable.CmdRemovedLastVertex());
            if (_points.Count == 0)
            {
                _history.Record(StringTable.Prompt_WaitingFirstPoint());
            }
            else
            {
                PromptCurrentState();
            }
        }

        private void FinishPolyline(bool open)
        {
            if (_points.Count < 2)
            {
                _history.Record(StringTable.CmdPolylineNeedAtLeast2());
                _history.Record(_points.Count == 0 ? StringTable.Prompt_WaitingFirstPoint() : StringTable.Prompt_WaitingNextPoint());
                return;
            }

            // Callers here pass true, so the closed flag !open is false. n vertices go with their
            // n - 1 span widths.
            _drawing.AddEntityWithUndo(new ScPolyline(_points, _drawing.CurrentLayerName, _drawing.CurrentColorName, _drawing.CurrentLineTypeName, _drawing.CurrentLineWeight, !open, 0f, _segmentWidths, null));
            _history.Record(StringTable.CmdPolylineCreated());
            _history.Record(open ? StringTable.CmdGirdiMesaj222() : StringTable.CmdGirdiMesaj223());
            IsComplete = true;
        }

        private void CloseAndFinish()
        {
            // A closed shape needs at least three vertices.
            if (_points.Count < 3)
            {
                _history.Record(StringTable.CmdGirdiMesaj225());
                _history.Record(_points.Count == 0 ? StringTable.Prompt_WaitingFirstPoint() : StringTable.Prompt_WaitingNextPoint());
                return;
            }

            // Appends the current width for the closing span from the last vertex back to the
            // first, so there is one width per vertex: 3 vertices with [w1, w2] become [w1, w2,
            // _width].
            _drawing.AddEntityWithUndo(new ScPolyline(_points, _drawing.CurrentLayerName, _drawing.CurrentColorName, _drawing.CurrentLineTypeName, _drawing.CurrentLineWeight, true, 0f, [.. _segmentWidths, _width], null));
            _preview = null;
            _history.Record(StringTable.CmdCreatedClosedForm());
            IsComplete = true;
        }

        private bool TryHandleSegmentValue(string input)
        {
            var text = input.Trim();
            // Empty text in a width mode keeps the width and leaves the mode. In Length mode empty
            // text fails to parse, so it is reported as invalid and the length prompt is repeated.
            if ((_mode == InputMode.Width || _mode == InputMode.HalfWidth) && string.IsNullOrWhiteSpace(text))
            {
                _mode = InputMode.None;
                PromptCurrentState();
                return true;
            }

            // Parsing uses the invariant culture, so '.' is the decimal separator. A rejected
            // value keeps _mode, so the same prompt is asked again.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0f)
            {
                _history.Record(StringTable.CmdPolylineValueInvalid());
                PromptSegmentOption();
                return true;
            }

            switch (_mode)
            {
                case InputMode.Width:
                    _width = value;
                    _history.Record(StringTable.CmdPolylineWidthSetPrefix() + FormatDistance(_width) + StringTable.CmdPolylineWidthSetSuffix());
                    break;
                case InputMode.HalfWidth:
                    // A half width of 1.5 gives a stored width of 3.
                    _width = value * 2f;
                    _history.Record(StringTable.CmdPolylineWidthSetPrefix() + FormatDistance(_width) + StringTable.CmdPolylineWidthSetSuffix());
                    break;
                case InputMode.Length:
                    // A length needs a positive value and a direction. On failure the message is
                    // recorded and the break falls through to reset the mode.
                    if (value <= 0 || _points.Count == 0 || !TryReadPoint(out var dx, out var dy))
                    {
                        _history.Record(StringTable.CmdPolylineLengthDirectionNeeded());
                        break;
                    }

                    // The direction is normalised and then scaled: from (0,0) with direction
                    // (3,4), length 5 and a value of 10, the new vertex is (6,8). Z is set to 0.
                    var length = Math.Sqrt(dx * dx + dy * dy);
                    var last = _points[^1];
                    // HandlePointInput records the point and prompts by itself, so this path
                    // returns early rather than prompting twice.
                    HandlePointInput(new ScPoint(last.PreciseX + dx / length * value, last.PreciseY + dy / length * value, 0d));
                    _mode = InputMode.None;
                    return true;
            }

            _mode = InputMode.None;
            PromptCurrentState();
            return true;
        }

        private void PromptSegmentOption()
        {
            // None has no pending value, so it falls to the default global-width text.
            _history.Record(_mode switch
            {
                InputMode.Width => StringTable.CmdPolylineSpecifyGlobalWidth() + FormatDistance(_width) + StringTable.Word__LeftParenCurrent_RightParenColon(),
                InputMode.HalfWidth => StringTable.CmdPolylineSpecifyHalfWidth() + FormatDistance(_width / 2f) + StringTable.Word__LeftParenCurrent_RightParenColon(),
                InputMode.Length => StringTable.CmdPolylineEnterLength(),
                _ => StringTable.CmdPolylineEnterGlobalWidth()
            });
        }

        private void PromptCurrentState()
        {
            if (_points.Count == 0)
            {
                _history.Record(StringTable.Prompt_WaitingFirstPoint());
                return;
            }

            // With three or more vertices the prompt also offers the keywords.
            _history.Record(_points.Count >= 3 ? StringTable.CmdPolylineSpecifyNextOrKeywords() : StringTable.CmdPolylineSpecifyNextPoint());
        }

        /// <summary>
        /// Builds a new formatter on each call from the drawing's current units.
        /// </summary>
        private string FormatDistance(float value)
            => new LengthFormatter(_drawing.DrawingUnits).FormatLength(value);

        private string FormatPoint(ScPoint point)
            => new CoordinateFormatter(_drawing.DrawingUnits).FormatPoint(point);
    }
}
