/*
 * Rotates the selected entities about the base point held by the shared modify-transform base
 * class. The angle can be typed, repeated from the last one, taken from a picked direction, or
 * found as the difference between a reference angle and a new angle. Typed input goes through
 * HandleTextInput and picked points through ApplyTransform. Both drive the same three-state
 * reference machine and end in ApplyDelta, which performs the rotation and finishes the command.
 * Draw previews the rotation toward the cursor that HandlePointMove tracks.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// AutoCAD-style ROTATE: pick base point, enter angle or a reference angle and a new angle.
/// Input: angle in degrees | Enter = repeat last | reference option
/// </summary>
public sealed class RotateCommand : ModifyTransformCommand
{
    #region Fields

    /// <summary>
    /// Tracks progress through the reference option: Default takes the angle directly,
    /// AwaitingReference wants the angle to measure from, and ReferenceSet wants the target angle
    /// from which that reference is subtracted.
    /// </summary>
    private enum RotateReferenceState
    {
        Default,
        AwaitingReference,
        ReferenceSet
    }

    private ScPoint? _mouseWorld;
    private RotateReferenceState _referenceState;
    private float _referenceAngleDegrees;

    /// <summary>Last angle entered (repeated with Enter).</summary>
    private static float? _lastAngleDegrees;

    #endregion

    #region Constructors

    public RotateCommand(CadDrawing canvas, CommandHistory cmd)
        : base(canvas, cmd) { }

    #endregion

    #region ICadCommand

    public override string Name => StringTable.Cmd_Rotate;
    public override CadToolKind Tool => CadToolKind.Font;

    public override bool HandleTextInput(string rawInput)
    {
        // The base class sees the input first, and only what it leaves unhandled reaches the
        // rotate options; without a base point none of them apply.
        if (base.HandleTextInput(rawInput)) return true;

        if (basePoint is not { } pivot) return false;

        var input = rawInput.Trim();

        if (_referenceState == RotateReferenceState.AwaitingReference)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // Enter at the reference prompt measures from 0 degrees, so the next angle rotates
                // by its full value.
                _referenceAngleDegrees = 0f;
                _referenceState = RotateReferenceState.ReferenceSet;
                output.Record(StringTable.Rotate_ReferenceNewPrompt);
                return true;
            }

            if (TryParseFloat(input, out var refAngle))
            {
                _referenceAngleDegrees = refAngle;
                _referenceState = RotateReferenceState.ReferenceSet;
                output.Record(StringTable.Rotate_ReferenceNewPrompt);
                return true;
            }

            output.Record(StringTable.Rotate_ReferenceAngleInvalid);
            return true;
        }

        if (_referenceState == RotateReferenceState.ReferenceSet)
        {
            if (TryParseFloat(input, out var newAngle))
            {
                // The rotation is the difference: a reference of 30 and a new angle of 90 rotate
                // by 60 degrees.
                ApplyDelta(newAngle - _referenceAngleDegrees);
                return true;
            }

            output.Record(StringTable.Rotate_NewAngleInvalid);
            return true;
        }

        // Reference mode toggle
        if (input.Equals(StringTable.Opt_Reference, StringComparison.OrdinalIgnoreCase) ||
            input.Equals(StringTable.Opt_ReferenceShort, StringComparison.OrdinalIgnoreCase))
        {
            _referenceState = RotateReferenceState.AwaitingReference;
            output.Record(StringTable.Rotate_ReferenceAnglePrompt);
            return true;
        }

        // Enter repeats the last angle only when one exists; with no history it falls through to
        // the parse below.
        if (string.IsNullOrWhiteSpace(input) && _lastAngleDegrees.HasValue)
        {
            ApplyDelta(_lastAngleDegrees.Value);
            return true;
        }

        if (TryParseFloat(input, out var direct))
        {
            ApplyDelta(direct);
            return true;
        }

        // Returning false leaves unrecognised input to the caller.
        return false;
    }

    protected override void PromptForBasePoint()
    {
        output.Record(StringTable.Modify_SpecifyBasePoint);
    }

    protected override void PromptForDestination()
    {
        var lastHint = _lastAngleDegrees.HasValue
            ? StringTable.Rotate_LastAnglePrefix + FormatFloat(_lastAngleDegrees.Value) + StringTable.Prompt_DefaultSuffix
            : StringTable.Rotate_AngleNoLastSuffix;
        output.Record(lastHint);
    }

    protected override void ApplyTransform(ScPoint worldPt)
    {
        var pivot = basePoint!.Value;
        // Gives the direction from the pivot to the picked point in degrees, in the range -180 to
        // 180; a point straight above the pivot gives 90.
        var dangle = MathF.Atan2(worldPt.Y - pivot.Y, worldPt.X - pivot.X) * 180f / MathF.PI;

        if (_referenceState == RotateReferenceState.AwaitingReference)
        {
            // While a reference is awaited, a click sets the reference direction instead of
            // rotating.
            _referenceAngleDegrees = dangle;
            _referenceState = RotateReferenceState.ReferenceSet;
            output.Record(StringTable.Rotate_ReferenceNewPrompt);
        }
        else if (_referenceState == RotateReferenceState.ReferenceSet)
        {
            ApplyDelta(dangle - _referenceAngleDegrees);
        }
        else
        {
            ApplyDelta(dangle);
        }
    }

    public override void HandlePointMove(ScPoint pt) => _mouseWorld = pt;

    public override void Draw(SKCanvas c, ViewTransform vp, bool dark)
    {
        if (basePoint is not { } pivot) return;
        if (_mouseWorld is not { } mx) return;

        EntityDrawing.DrawDashedLine(c, vp, pivot, mx, dark);

        var previewAngle = MathF.Atan2(mx.Y - pivot.Y, mx.X - pivot.X) * 180f / MathF.PI;
        // Only ReferenceSet offsets the preview; while a reference is awaited the preview still
        // shows the raw cursor angle.
        if (_referenceState == RotateReferenceState.ReferenceSet)
            previewAngle = previewAngle - _referenceAngleDegrees;

        EntityDrawing.DrawEntities(c, vp, selectedEntities,
            e => e.RotateAbout(pivot, previewAngle), dark);
    }

    #endregion

    #region Private methods

    private void ApplyDelta(float deltaDegrees)
    {
        // Stored before rotating, so Enter in a later command repeats this exact delta, including
        // one derived from reference angles.
        _lastAngleDegrees = deltaDegrees;

        drawing.RotateEntities(selectedEntities, basePoint!.Value, deltaDegrees);

        output.Record(selectedEntities.Count + StringTable.Rotate_DoneAfter + FormatFloat(deltaDegrees) +
                      StringTable.Modify_DoneSuffix);
        FinishSelection();
    }

    #endregion
}
