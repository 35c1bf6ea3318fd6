/*
 * Lengthens or extends a picked drawing entity by a value chosen through a short command-line
 * dialogue. The user first enters a delta or percent option, which sets _step and switches the
 * command into object picking. The next parsed number is held in _pendingResult. A point pick then
 * hits an entity and hands it, the pick point, the percent flag and the value to
 * EntityExtender.ExtendEntity inside an undo checkpoint, and the command ends after that one
 * attempt.
 */
using System;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class LengthenCommand(CadDrawing canvasController, CommandHistory commandLine) : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _drawing = canvasController;
    private readonly CommandHistory _commandLine = commandLine;
    private LengthenStage _step;
    /// <summary>
    /// Zero means no value yet: text is parsed only while this is zero, and a point pick with a
    /// value within float.Epsilon of zero re-prompts instead of extending.
    /// </summary>
    private float _pendingResult;
    private bool _isComplete;

    public string Name => StringTable.LengthenCommandName();
    public CadToolKind Tool => CadToolKind.Narrow;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Picking is on once either option has been chosen. In ChooseMode, picked points only describe
    /// what they hit.
    /// </summary>
    public bool IsPickingObject => _step != LengthenStage.ChooseMode;
    public CadToolMode InputMode => _step == LengthenStage.ChooseMode
        ? CadToolMode.Rotate
        : CadToolMode.Select;

    public void Start()
    {
        _commandLine.Record(StringTable.LengthenPromptHint());
        _commandLine.Record(StringTable.LengthenPromptBase());
    }

    public bool HandleTextInput(string inputText)
    {
        var text = inputText.Trim();
        // Blank input ends the command at any stage, even before a value is given.
        if (string.IsNullOrWhiteSpace(text))
        {
            IsComplete = true;
            return true;
        }

        if (_step == LengthenStage.ChooseMode)
        {
            // The delta option selects AbsoluteLength and the percent option selects
            // IncrementLength. Both the full and the short tokens match case-insensitively.
            if (text.Equals(StringTable.DeltaOption(), StringComparison.OrdinalIgnoreCase) ||
                text.Equals(StringTable.DeltaOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                _step = LengthenStage.AbsoluteLength;
                _commandLine.Record(StringTable.LengthenPromptDeltaValue());
                return true;
            }

            if (text.Equals(StringTable.PercentOption(), StringComparison.OrdinalIgnoreCase) ||
                text.Equals(StringTable.PercentOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                _step = LengthenStage.IncrementLength;
                _commandLine.Record(StringTable.LengthenPromptPercentValue());
                return true;
            }

            _commandLine.Record(StringTable.LengthenInvalidOption());
            _commandLine.Record(StringTable.LengthenPromptBase());
            return true;
        }

        // Only the first non-zero number is kept. Entering 0 leaves the sentinel unset, so another
        // number is still taken, while text after a value, or text that does not parse, returns
        // false.
        if (_pendingResult == 0f)
        {
            if (TryParse(text, out var value))
            {
                _pendingResult = value;
                _commandLine.Record(StringTable.LengthenPrompt());
                return true;
            }
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        var entity = _drawing.HitTestEntity(point);
        if (entity is null)
        {
            _commandLine.Record(StringTable.NoCadObjectHit());
            // On a miss, the prompt shown depends on whether an option has been chosen yet.
            _commandLine.Record(_step == LengthenStage.ChooseMode ? StringTable.LengthenPromptBase() : StringTable.LengthenPrompt());
            return;
        }

        if (_step == LengthenStage.ChooseMode)
        {
            _commandLine.Record(EntityExtender.DescribeEntity(entity));
            _commandLine.Record(StringTable.LengthenPromptBase());
            return;
        }

        if (MathF.Abs(_pendingResult) <= float.Epsilon)
        {
            _commandLine.Record(_step == LengthenStage.IncrementLength
                ? StringTable.LengthenPromptPercentValue()
                : StringTable.LengthenPromptDeltaValue());
            return;
        }

        // The checkpoint is taken before ExtendEntity so a failed attempt can be rolled back with
        // Undo. On success the drawing is only marked dirty, and the message is recorded either
        // way.
        _drawing.RecordUndoCheckpoint();
        if (!EntityExtender.ExtendEntity(
                entity,
                point,
                _step == LengthenStage.IncrementLength,
                _pendingResult,
                out var message))
        {
            _drawing.Undo();
            _commandLine.Record(message);
        }
        else
        {
            _drawing.MarkDirty();
            _commandLine.Record(message);
        }

        // One pick with a value ends the command whether or not the extension succeeded.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform transform, bool highQuality)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private static bool TryParse(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private enum LengthenStage
    {
        ChooseMode,
        AbsoluteLength,
        IncrementLength
    }
}
