/*
 * Inserts one block reference through a short prompt sequence: block name (skipped when a
 * definition is preset), base point click, optional scale, then optional rotation. Boolean flags
 * mark the current step, with at most one set at a time, and the final step adds the reference
 * with undo and completes the command.
 */
using System;
using System.Globalization;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class InsertCommand(CadDrawing drawing, CommandHistory history, ScBlockDefinition? presetDefinition = null) : ICadCommand
{
    private ScBlockDefinition? _definition = presetDefinition;
    private ScPoint? _basePoint;
    /// <summary>
    /// A preset definition starts the command at the base point step; without one it first waits
    /// for a typed block name.
    /// </summary>
    private bool _awaitingDefinition = presetDefinition is null;
    private bool _awaitingBasePoint = presetDefinition is not null;
    private bool _awaitingScale;
    private bool _awaitingRotation;
    /// <summary>
    /// Kept when the scale prompt is answered with blank input.
    /// </summary>
    private float _scale = 1.0f;
    private bool _isComplete;

    public string Name => StringTable.CadInsertBlockCommandName();
    public CadToolKind Tool => CadToolKind.Deprecated;
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public void Start()
    {
        history.Record(StringTable.Status_InsertingBlock());
        if (_definition is null)
        {
            history.Record(StringTable.Status_MissingOptionsOnCanvas());
            return;
        }

        history.Record(StringTable.Status_UsingLabel() + _definition.Name);
        history.Record(StringTable.Status_PickInsertionBasePoint());
    }

    /// <summary>
    /// Returns false while waiting for the base point, leaving the text to the caller.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        string text = input.Trim();
        if (_awaitingDefinition)
        {
            _definition = drawing.FindBlockDefinition(text);
            // An unknown name keeps the command on the name step so another name can be typed.
            if (_definition is null)
            {
                history.Record(StringTable.Status_BlockNotFound());
                history.Record(StringTable.Status_MissingOptionsOnCanvas());
                return true;
            }

            _awaitingDefinition = false;
            _awaitingBasePoint = true;
            history.Record(StringTable.Status_PickInsertionBasePoint());
            return true;
        }

        if (_awaitingScale)
        {
            // Blank input keeps the current scale of 1.0; a value rejected by TryParsePositive
            // re-prompts without advancing to rotation.
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (!CommandHistory.TryParsePositive(text, out float scale))
                {
                    history.Record(StringTable.Status_InvalidNumber());
                    history.Record(StringTable.Status_EnterScale());
                    return true;
                }
                _scale = scale;
            }
            _awaitingScale = false;
            _awaitingRotation = true;
            history.Record(StringTable.Status_EnterRotation());
            return true;
        }

        if (_awaitingRotation)
        {
            // Blank rotation means 0 degrees; text is parsed with invariant culture, so "45.5"
            // gives 45.5 degrees.
            float rotation = 0f;
            if (!string.IsNullOrWhiteSpace(text) && !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out rotation))
            {
                history.Record(StringTable.Status_InvalidRotation());
                history.Record(StringTable.Status_EnterRotation());
                return true;
            }
            InsertReference(rotation);
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        // Clicks outside the base point step are ignored.
        if (!_awaitingBasePoint)
        {
            return;
        }
        _basePoint = worldPoint;
        _awaitingBasePoint = false;
        _awaitingScale = true;
        history.Record(StringTable.Status_EnterScale());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform transform, bool showLabels)
    {
    }

    /// <summary>
    /// Ends immediately without recording a message.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }

    /// <summary>
    /// Uses the drawing's current layer, colour, line type and line weight, and adds the reference
    /// as one undoable step. If the definition or base point is missing it records a cancellation
    /// instead; either way the command completes.
    /// </summary>
    private void InsertReference(float rotationDegrees)
    {
        if (_definition is null || _basePoint is null)
        {
            history.Record(StringTable.Status_InsertCancelled());
            IsComplete = true;
            return;
        }
        var reference = new ScBlockReference(_definition, _basePoint.Value, _scale, rotationDegrees, drawing.CurrentLayerName, drawing.CurrentColorName, drawing.CurrentLineTypeName, drawing.CurrentLineWeight);
        drawing.AddEntitiesWithUndo(new SingleItemList<ScEntity>(reference), StringTable.Status_InsertBlockEntityState());
        history.Record(StringTable.Status_InsertedBlock());
        IsComplete = true;
    }
}
