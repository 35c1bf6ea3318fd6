/*
 * Scales the selected entities about the base point. The factor can be a typed positive number,
 * the repeated last factor, a picked distance, or the ratio of a new length to a reference length.
 * Typed input flows through HandleTextInput and picked points through ApplyTransform. Both share a
 * three-state reference machine and end in ApplyScale, which scales the drawing and finishes the
 * command. The last factor and the last reference length are static, so they carry over between
 * instances.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// AutoCAD-style SCALE: pick base point, enter scale factor or a reference and a new length.
/// Input: scale factor (positive) | Enter = repeat last | reference option
/// </summary>
public sealed class ScaleCommand : ModifyTransformCommand
{
    #region Fields

    private enum ScaleReferenceState
    {
        Default,
        AwaitingReference,
        ReferenceSet
    }

    private ScPoint? _mouseWorld;
    private ScaleReferenceState _referenceState;
    /// <summary>
    /// Seeded from the shared last reference length when the instance is created, so it is 1.0
    /// until a reference has been entered.
    /// </summary>
    private double _referenceDistance = _lastReferenceDistance;

    /// <summary>
    /// The default of 1.0 means Enter before any scaling leaves sizes unchanged.
    /// </summary>
    private static double _lastScale = 1.0;
    private static double _lastReferenceDistance = 1.0;

    #endregion

    #region Constructors

    public ScaleCommand(CadDrawing canvas, CommandHistory cmd)
        : base(canvas, cmd) { }

    #endregion

    #region ICadCommand

    public override string Name => StringTable.Cmd_Scale;
    public override CadToolKind Tool => CadToolKind.Range;

    public override bool HandleTextInput(string rawInput)
    {
        if (base.HandleTextInput(rawInput)) return true;

        if (basePoint is not { } pivot) return false;

        var input = rawInput.Trim();

        if (_referenceState == ScaleReferenceState.AwaitingReference)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // Enter at the reference prompt reuses the last reference length, which the prompt
                // shows as its default.
                _referenceDistance = _lastReferenceDistance;
                _referenceState = ScaleReferenceState.ReferenceSet;
                output.Record(StringTable.Scale_NewPrompt);
                return true;
            }

            // Zero and negative lengths are refused, so the ratio computed below never divides by
            // zero.
            if (!TryParseDouble(input, out var refDist) || refDist <= 0)
            {
                output.Record(StringTable.Scale_ReferenceMustBePositive);
                return true;
            }

            _referenceDistance = refDist;
            _lastReferenceDistance = refDist;
            _referenceState = ScaleReferenceState.ReferenceSet;
            output.Record(StringTable.Scale_NewPrompt);
            return true;
        }

        if (_referenceState == ScaleReferenceState.ReferenceSet)
        {
            if (TryParseDouble(input, out var newDist) && newDist > 0)
            {
                // The factor is new over reference: a reference of 2 and a new length of 5 scale
                // by 2.5.
                ApplyScale(newDist / _referenceDistance);
                return true;
            }

            output.Record(StringTable.Scale_NewMustBePositive);
            return true;
        }

        // Reference mode toggle
        if (input.Equals(StringTable.Opt_Reference, StringComparison.OrdinalIgnoreCase) ||
            input.Equals(StringTable.Opt_ReferenceShort, StringComparison.OrdinalIgnoreCase))
        {
            _referenceState = ScaleReferenceState.AwaitingReference;
            output.Record(StringTable.Scale_ReferencePrompt + FormatDouble(_lastReferenceDistance) + StringTable.Prompt_DefaultSuffix);
            return true;
        }

        if (string.IsNullOrWhiteSpace(input))
        {
            ApplyScale(_lastScale);
            return true;
        }

        if (TryParseDouble(input, out var scale) && scale > 0)
        {
            ApplyScale(scale);
            return true;
        }

        // Non-positive or unparsable factors fall through to false, leaving the input to the
        // caller.
        return false;
    }

    protected override void PromptForBasePoint()
    {
        output.Record(StringTable.Modify_SpecifyBasePoint);
    }

    protected override void PromptForDestination()
    {
        output.Record(StringTable.Modify_EnterScale + _lastScale.ToString() + StringTable.Prompt_DefaultSuffix);
    }

    protected override void ApplyTransform(ScPoint worldPt)
    {
        var pivot = basePoint!.Value;

        if (_referenceState == ScaleReferenceState.AwaitingReference)
        {
            var dist = ScPoint.PreciseDistance(pivot, worldPt);
            // A distance of zero means the picked point is the base point itself, which cannot
            // define a length.
            if (dist <= 0)
            {
                output.Record(StringTable.Scale_RefCannotBeBase);
                return;
            }
            _referenceDistance = dist;
            _lastReferenceDistance = dist;
            _referenceState = ScaleReferenceState.ReferenceSet;
            output.Record(StringTable.Scale_NewPrompt);
        }
        else if (_referenceState == ScaleReferenceState.ReferenceSet)
        {
            var dist = ScPoint.PreciseDistance(pivot, worldPt);
            if (dist <= 0)
            {
                output.Record(StringTable.Scale_NewCannotBeBase);
                return;
            }
            ApplyScale(dist / _referenceDistance);
        }
        else
        {
            // Without a reference, each 100 units of distance from the pivot adds a factor of 1. A
            // point 250 units away scales by 2.5, and one 0.5 units away gives 0.005, which is
            // raised to the 0.01 floor.
            var scale = Math.Max(ScPoint.PreciseDistance(pivot, worldPt) / 100.0, 0.01);
            ApplyScale(scale);
        }
    }

    public override void HandlePointMove(ScPoint pt) => _mouseWorld = pt;

    public override void Draw(SKCanvas c, ViewTransform vp, bool dark)
    {
        if (basePoint is not { } pivot) return;
        if (_mouseWorld is not { } mx) return;

        EntityDrawing.DrawDashedLine(c, vp, pivot, mx, dark);

        var scale = Math.Max(ScPoint.PreciseDistance(pivot, mx) / 100.0, 0.01);
        // With a reference set, the preview uses distance over reference length, also floored at
        // 0.01, while the pick itself rejects a zero distance. While a reference is awaited, the
        // preview still uses the per-100 rule.
        if (_referenceState == ScaleReferenceState.ReferenceSet)
            scale = Math.Max(ScPoint.PreciseDistance(pivot, mx) / _referenceDistance, 0.01);

        EntityDrawing.DrawEntities(c, vp, selectedEntities,
            e => e.ScaleAbout(pivot, scale), dark);
    }

    #endregion

    #region Private methods

    private void ApplyScale(double scale)
    {
        // Stored before scaling, so the next Enter repeats this factor even when it came from a
        // reference ratio.
        _lastScale = scale;

        drawing.ScaleEntities(selectedEntities, basePoint!.Value, scale);

        output.Record(selectedEntities.Count + StringTable.Scale_DoneObjectsByScale + scale.ToString() + StringTable.Modify_DoneSuffix);
        FinishSelection();
    }

    #endregion
}
