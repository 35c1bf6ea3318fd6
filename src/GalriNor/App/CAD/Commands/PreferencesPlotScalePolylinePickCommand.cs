/*
 * Lets the user pick one visible closed polyline with at least three vertices and delivers its
 * vertices to a completion callback. Start clears the selection and turns on object picking.
 * Clicks go through SelectAt and OnSelectionPicked, and window or crossing boxes through
 * SelectWindow; both end in OnSelectionResult, which accepts the first valid polyline, selects it
 * and completes at once. Empty text completes with the accepted polyline, or fails if there is
 * none, and Cancel takes the fail path. The _finished flag lets only one callback run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// Selects a closed polyline whose vertices are delivered to Preferences > Plot &amp; Scale as bounds.
    /// </summary>
    public sealed class PreferencesPlotScalePolylinePickCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
    {
        private readonly CadDrawing _drawing;
        private readonly CommandHistory _history;
        private readonly Action<IReadOnlyList<ScPoint>, string> _complete;
        private readonly Action<string> _cancel;
        /// <summary>
        /// The accepted polyline; set in OnSelectionResult and cleared when it is removed from the
        /// selection.
        /// </summary>
        private ScPolyline? _source;
        private bool _finished;
        private bool _isComplete;
        private bool _isSelectingObjects;

        public PreferencesPlotScalePolylinePickCommand(
            CadDrawing drawing,
            CommandHistory history,
            Action<IReadOnlyList<ScPoint>, string> complete,
            Action<string> cancel)
        {
            _drawing = drawing;
            _history = history;
            _complete = complete;
            _cancel = cancel;
        }

        public string Name => StringTable.CommandPreferencesPlotScale();

        public CadToolKind Tool => CadToolKind.Parcel2;

        public bool IsComplete
        {
            get => _isComplete;
            private set => _isComplete = value;
        }

        public bool IsSelectingObjects
        {
            get => _isSelectingObjects;
            private set => _isSelectingObjects = value;
        }

        /// <summary>
        /// Object picking is active exactly while selection is.
        /// </summary>
        public bool IsPickingObject => IsSelectingObjects;

        public void Start()
        {
            _source = null;
            // Clears any earlier selection, so only the accepted polyline ends up selected.
            _drawing.Selection.ResetSelection(_drawing.Entities);
            IsSelectingObjects = true;
            _history.Record(StringTable.CmdPlotScaleSelectPolyline());
        }

        public bool HandleTextInput(string input)
        {
            if (!string.IsNullOrWhiteSpace(input))
            {
                _history.Record(StringTable.CmdPlotScaleSelectPolyline());
                return true;
            }

            if (_source is null)
            {
                FailAndComplete(StringTable.CmdPlotScaleNoValidPolyline());
                return true;
            }

            CompleteWithVertices();
            return true;
        }

        public void HandlePointInput(ScPoint p)
        {
            SelectAt(p);
        }

        public void SelectAt(ScPoint worldPoint)
        {
            OnSelectionPicked(_drawing.HitTestEntities(worldPoint, _drawing.PickToleranceScreenPixels), worldPoint, false);
        }

        public void OnSelectionPicked(IReadOnlyList<ScEntity> hits, ScPoint worldPoint, bool removeFromSelection)
        {
            // The first visible valid polyline in hit order wins.
            var collectedEntity = hits
                .Where(_drawing.IsEntityVisible)
                .FirstOrDefault(IsValidSourcePolyline);
            if (collectedEntity is not null)
            {
                OnSelectionResult(new[] { collectedEntity }, CadSelectionResultKind.Picked, removeFromSelection);
                return;
            }

            // A second hit test around worldPoint with the pick tolerance, used when the given
            // hits hold no valid polyline; its count also chooses the message.
            var nearbyHits = _drawing.HitTestEntities(worldPoint, _drawing.PickToleranceScreenPixels);
            var nearbyEntity = nearbyHits
                .Where(_drawing.IsEntityVisible)
                .FirstOrDefault(IsValidSourcePolyline);
            if (nearbyEntity is not null)
            {
                OnSelectionResult(new[] { nearbyEntity }, CadSelectionResultKind.Picked, removeFromSelection);
                return;
            }

            // Distinguishes nothing under the cursor from entities that are not closed polylines.
            _history.Record(nearbyHits.Count == 0
                ? StringTable.CmdControlNothingFound()
                : StringTable.CmdPlotScaleInvalidPolyline());
            _history.Record(StringTable.CmdPlotScaleSelectPolyline());
        }

        public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool isCrossing)
        {
            OnSelectionResult(
                _drawing.QueryEntitiesInBox(firstCorner, secondCorner, isCrossing),
                isCrossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
                removeFromSelection: false);
        }

        public void OnSelectionResult(
            IReadOnlyList<ScEntity> entities,
            CadSelectionResultKind resultKind,
            bool removeFromSelection)
        {
            var invalidCount = 0;
            // Distinct handles an entity listed twice only once; invisible entities are skipped
            // and not counted as invalid.
            foreach (var entity in entities
                .Where(_drawing.IsEntityVisible)
                .Distinct())
            {
                // The pattern also binds the polyline for the steps below.
                if (!IsValidSourcePolyline(entity) || entity is not ScPolyline polyline)
                {
                    invalidCount++;
                    continue;
                }

                if (removeFromSelection)
                {
                    // Removal clears the source only if it is the accepted polyline; other valid
                    // polylines are ignored.
                    if (ReferenceEquals(_source, polyline))
                    {
                        _source = null;
                        _drawing.Selection.RemoveFromSelection(_drawing.Entities, new[] { polyline });
                    }

                    continue;
                }

                // Returns before the invalid-count messages, so entities after this one are never
                // checked.
                _source = polyline;
                _drawing.Selection.AddToSelection(_drawing.Entities, new[] { polyline });
                _history.Record(StringTable.CmdPlotScalePolylineAccepted());
                CompleteWithVertices();
                return;
            }

            // One message per rejected entity: 3 rejected gives 3 lines, then the prompt.
            for (var i = 0; i < invalidCount; i++)
            {
                _history.Record(StringTable.CmdPlotScaleInvalidPolyline());
            }

            _history.Record(StringTable.CmdPlotScaleSelectPolyline());
        }

        public void HandlePointMove(ScPoint p)
        {
            // No command-local visual preview.
        }

        public void Draw(SKCanvas canvas, ViewTransform viewport, bool dimmed)
        {
            // No command-local visual object.
        }

        public void Cancel()
        {
            FailAndComplete(StringTable.CmdPlotScaleNoValidPolyline());
        }

        private void CompleteWithVertices()
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            IsSelectingObjects = false;
            // ToArray hands over a separate array of the vertices; with no source the callback
            // gets an empty array.
            _complete(_source?.Vertices.ToArray() ?? Array.Empty<ScPoint>(), StringTable.CmdPlotScalePolyBoundsAcquired());
            IsComplete = true;
        }

        private void FailAndComplete(string resultMessage)
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            IsSelectingObjects = false;
            _history.Record(resultMessage);
            _cancel(resultMessage);
            IsComplete = true;
        }

        /// <summary>
        /// Only a closed polyline with at least three vertices counts; null and all other entity
        /// types fail the pattern.
        /// </summary>
        private static bool IsValidSourcePolyline(ScEntity entity)
            => entity is ScPolyline { IsClosed: true, Vertices.Count: >= 3 };
    }
}
