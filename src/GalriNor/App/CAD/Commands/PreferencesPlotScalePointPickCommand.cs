/*
 * Collects an ordered list of picked points and hands it to the completion callback when the user
 * presses Enter with no text. Each pick is appended and logged, and any non-empty text only
 * repeats a hint. Enter with no points, or Cancel, reports through the cancel callback instead.
 * The _finished flag lets only one callback run, and only once.
 */
using System;
using System.Collections.Generic;
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands
{
    /// <summary>
    /// Collects picked points and delivers them to Preferences.
    /// </summary>
    public sealed class PreferencesPlotScalePointPickCommand : ICadCommand, IUsesPointInputSnapCommand
    {
        private readonly CommandHistory _history;
        private readonly Action<IReadOnlyList<ScPoint>, string> _complete;
        private readonly Action<string> _cancel;
        private readonly List<ScPoint> _points = new();
        /// <summary>
        /// Set before either callback runs, so any later Complete or FailAndComplete returns at
        /// once, even one started during that callback.
        /// </summary>
        private bool _finished;
        private bool _isComplete;

        public PreferencesPlotScalePointPickCommand(
            CommandHistory history,
            Action<IReadOnlyList<ScPoint>, string> complete,
            Action<string> cancel)
        {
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

        public void Start()
        {
            _history.Record(StringTable.CmdPlotScaleSelectContentBounds());
            _history.Record(StringTable.CmdPlotScaleFirstPoint());
        }

        public bool HandleTextInput(string input)
        {
            // Non-empty text never ends the pick; only an empty line does.
            if (!string.IsNullOrWhiteSpace(input))
            {
                _history.Record(StringTable.CmdPlotScalePickPointsHint());
                return true;
            }

            if (_points.Count == 0)
            {
                FailAndComplete(StringTable.CmdPlotScaleNoUsableBounds());
                return true;
            }

            // Hands over the command's own point list, not a copy.
            Complete(_points, StringTable.CmdPlotScaleBoundsAcquired());
            return true;
        }

        public void HandlePointInput(ScPoint p)
        {
            _points.Add(p);
            // Logs the running count and the point's default string form.
            _history.Record(StringTable.CmdPlotScalePointPrefix() + _points.Count + StringTable.CmdRecPolylinePointSuffix() + p);
            // The first-point prompt is repeated after every pick.
            _history.Record(StringTable.CmdPlotScaleFirstPoint());
        }

        public void HandlePointMove(ScPoint p)
        {
            // No visual preview.
        }

        public void Draw(SKCanvas canvas, ViewTransform viewport, bool dimmed)
        {
            // No command-local visual object.
        }

        public void Cancel()
        {
            // Cancel takes the fail path; once the command has finished it does nothing.
            FailAndComplete(StringTable.CmdControlCommandCancelled());
        }

        private void Complete(IReadOnlyList<ScPoint> points, string resultMessage)
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            _complete(points, resultMessage);
            IsComplete = true;
        }

        /// <summary>
        /// Unlike Complete, it records the message in the history before calling back.
        /// </summary>
        private void FailAndComplete(string resultMessage)
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            _history.Record(resultMessage);
            _cancel(resultMessage);
            IsComplete = true;
        }
    }
}
