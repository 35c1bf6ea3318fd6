/*
 * Implements an interactive chamfer command that cuts the corner between two picked lines or
 * polyline segments with a straight line. Text input goes first through HandleInput, which takes
 * every answer while a prompt step is pending. Only in the picking step does it fall through to
 * option keywords, and each of those switches to one of the prompt steps. Point input builds a
 * FilletSegment for each pick and hands both working lines, the pick points and the distances to
 * ChamferCalculator. It then optionally trims, joins or writes back the segments and adds the
 * chamfer line. Distances and angle are kept in static fields, so the next chamfer command starts
 * from the last values entered.
 */
using System;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands;

public sealed class ChamferCommand : ICadCommand, IObjectPickCommand
{
    /// <summary>
    /// Distances uses the two entered distances. DistanceAndAngle derives the second distance from
    /// the first distance and the angle with ChamferCalculator.TangentOffset.
    /// </summary>
    private enum ChamferMode
    {
        Distances,
        DistanceAndAngle,
    }

    /// <summary>
    /// Picking is the only step in which points are accepted and option keywords are recognised;
    /// every other step is answered by HandleInput.
    /// </summary>
    private enum ChamferStep
    {
        Picking,
        AwaitingDistance,
        AwaitingSecondDistance,
        AwaitingFirstDistance,
        AwaitingAngle,
        AwaitingTrimChoice,
        AwaitingModeChoice,
    }

    /// <summary>
    /// Shared by all instances and updated whenever a valid value is entered, so later chamfer
    /// commands are seeded with it through the instance field initializers below.
    /// </summary>
    private static float rememberedDistanceOne = 0.0f;
    private static float rememberedDistanceTwo = 0.0f;
    private static float rememberedAngle = 45.0f;

    private readonly CadDrawing _canvas;
    private readonly CommandHistory _status;
    /// <summary>
    /// Working values for this command, copied from the remembered static values when the command
    /// is constructed.
    /// </summary>
    private float distanceOne = rememberedDistanceOne;
    private float distanceTwo = rememberedDistanceTwo;
    private float angle = rememberedAngle;
    private bool trimMode = true;
    /// <summary>
    /// Only ever set to true, by the multiple option; when true, ResetForNextTarget prompts again
    /// instead of completing the command.
    /// </summary>
    private bool editMultiple;
    private ChamferMode state = ChamferMode.Distances;
    private ChamferStep inputState = ChamferStep.Picking;
    /// <summary>
    /// First picked segment and its pick point. Both are set together on a successful first pick
    /// and cleared together by ResetForNextTarget, so firstPickPoint has a value whenever
    /// firstSegment is not null.
    /// </summary>
    private FilletSegment? firstSegment;
    private ScPoint? firstPickPoint;

    public ChamferCommand(CadDrawing canvas, CommandHistory status)
    {
        _canvas = canvas;
        _status = status;
    }

    public string Name => StringTable.ChamferCommandName();
    public CadToolKind Tool => CadToolKind.Right;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => inputState == ChamferStep.Picking;

    public void Start()
    {
        _status.Record(StringTable.ChamferStarted());
        _status.Record($"{StringTable.ChamferSettingsPrefix()}{distanceOne.ToString()}{StringTable.ChamferSettingsDistanceTwo()}{distanceTwo.ToString()}{StringTable.ChamferSettingsTrim()}{(trimMode ? StringTable.TrimLabel() : StringTable.NoTrimLabel())}");
        PromptState();
    }

    public bool HandleTextInput(string rawText)
    {
        string input = rawText.Trim();

        // A pending prompt step takes every input, including empty or invalid text, so the option
        // keywords below are matched only while picking.
        if (HandleInput(input))
        {
            return true;
        }

        // An empty answer in the picking step ends the command, whether or not a chamfer has been
        // made.
        if (string.IsNullOrWhiteSpace(input))
        {
            IsComplete = true;
            return true;
        }

        if (input.Equals(StringTable.DistanceOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.DistanceOptionShort(), StringComparison.OrdinalIgnoreCase))
        {
            inputState = ChamferStep.AwaitingDistance;
            // Starts the two-distance sequence; the default shown is the remembered value, which
            // an empty answer restores in HandleInput.
            _status.Record($"{StringTable.FirstDistancePrompt()}{rememberedDistanceOne.ToString()}{StringTable.PromptSuffix()}");
            return true;
        }

        if (input.Equals(StringTable.AngleOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.AngleOptionShort(), StringComparison.OrdinalIgnoreCase))
        {
            // Starts the distance-and-angle sequence: first distance, then angle.
            inputState = ChamferStep.AwaitingFirstDistance;
            _status.Record($"{StringTable.AngleFirstDistancePrompt()}{distanceOne.ToString()}{StringTable.PromptSuffix()}");
            return true;
        }

        if (input.Equals(StringTable.TrimOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.TrimOptionShort(), StringComparison.OrdinalIgnoreCase))
        {
            inputState = ChamferStep.AwaitingTrimChoice;
            _status.Record(StringTable.TrimChoicePrompt() + (trimMode ? StringTable.TrimLabel() : StringTable.NoTrimLabel()) + StringTable.PromptSuffix());
            return true;
        }

        if (input.Equals(StringTable.MethodOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.MethodOptionShort(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.MethodOptionAlias(), StringComparison.OrdinalIgnoreCase))
        {
            inputState = ChamferStep.AwaitingModeChoice;
            _status.Record($"{StringTable.MethodChoicePrompt()}{state}{StringTable.PromptSuffix()}");
            return true;
        }

        // This option and the pick option only report a message and prompt again, without changing
        // any setting.
        if (input.Equals(StringTable.ExtraOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.GetString17083(), StringComparison.OrdinalIgnoreCase))
        {
            _status.Record(StringTable.ExtraOptionMessage());
            PromptState();
            return true;
        }

        if (input.Equals(StringTable.MultipleOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.MultipleOptionShort(), StringComparison.OrdinalIgnoreCase))
        {
            editMultiple = true;
            _status.Record(StringTable.MultipleEnabled());
            PromptState();
            return true;
        }

        if (input.Equals(StringTable.PickOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.PickOptionShort(), StringComparison.OrdinalIgnoreCase))
        {
            _status.Record(StringTable.PickPrompt());
            PromptState();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Points arriving while a text answer is pending are rejected and the step stays
        // unchanged.
        if (inputState != ChamferStep.Picking)
        {
            _status.Record(StringTable.NotPickingMessage());
            return;
        }

        if (firstSegment == null)
        {
            // 1本目
            firstSegment = FilletSegment.Create(_canvas, point);
            // The pick point is kept only when a segment was found, so a miss leaves the command
            // waiting for the first object again.
            firstPickPoint = firstSegment != null ? point : null;
            _status.Record(firstSegment == null ? StringTable.FirstObjectNotFound() : StringTable.SelectSecondObject());
            return;
        }

        // 2本目
        FilletSegment? secondSegment = FilletSegment.Create(_canvas, point);

        // 同じ Polyline
        if (secondSegment == null || secondSegment.IsSameSegment(firstSegment))
        {
            // The first segment is kept, so the user can pick a different second object without
            // starting over.
            _status.Record(StringTable.SecondObjectInvalid());
            return;
        }

        if (state == ChamferMode.DistanceAndAngle)
        {
            // Recomputed on every pick from the current first distance and angle, so the derived
            // second distance follows those values.
            distanceTwo = ChamferCalculator.TangentOffset(distanceOne, angle);
        }

        // A segment with no source polyline counts as a standalone line; both flags are passed to
        // TryChamfer.
        bool firstIsLine = firstSegment.SourcePolyline == null;
        bool secondIsLine = secondSegment.SourcePolyline == null;

        if (!ChamferCalculator.TryChamfer(firstSegment.WorkingLine, secondSegment.WorkingLine, firstPickPoint.Value, point, distanceOne, distanceTwo, firstIsLine, secondIsLine, out ChamferGeometryResult geometryResult, out string errorMessage))
        {
            // Nothing has been changed yet. The pick is cleared and, unless multiple mode is on,
            // the command completes.
            _status.Record(errorMessage);
            ResetForNextTarget();
            return;
        }

        // Taken after the geometry succeeds and before any entity is changed, so the trim, join
        // and added chamfer line below all follow one checkpoint.
        _canvas.RecordUndoCheckpoint();

        if (trimMode)
        {
            // Each working line is cut back toward the corner to its chamfer point, using the
            // FirstUx/FirstUy and SecondUx/SecondUy values from the result.
            ChamferCalculator.TrimLineToPoint(firstSegment.WorkingLine, geometryResult.Corner, geometryResult.FirstUx, geometryResult.FirstUy, geometryResult.FirstPoint);
            ChamferCalculator.TrimLineToPoint(secondSegment.WorkingLine, geometryResult.Corner, geometryResult.SecondUx, geometryResult.SecondUy, geometryResult.SecondPoint);
        }

        // Joining is tried only after trimming, so it sees the trimmed working lines. On success
        // the method returns early, skipping ApplyToSource and the separate chamfer line entity,
        // and the message depends only on whether a chamfer line was computed.
        if (trimMode && firstSegment.TryJoin(secondSegment))
        {
            _status.Record(geometryResult.ChamferLine == null ? StringTable.ChamferNotJoined() : StringTable.ChamferJoined());
            ResetForNextTarget();
            return;
        }

        if (trimMode)
        {
            // Without trimming, the source entities are left untouched and only the chamfer line
            // is added.
            firstSegment.ApplyToSource();
            secondSegment.ApplyToSource();
        }

        if (geometryResult.ChamferLine != null)
        {
            _canvas.AddEntityInternal(geometryResult.ChamferLine);
            _status.Record(StringTable.ChamferLineAdded());
        }
        else
        {
            _status.Record(StringTable.ChamferNotJoined());
        }

        ResetForNextTarget();
    }

    public void HandlePointMove(ScPoint point)
    {
    }
    public void Draw(SKCanvas canvas, ViewTransform view, bool darkMode)
    {
    }

    /// <summary>
    /// Cancelling only marks the command complete; a half-finished first pick is dropped with it.
    /// </summary>
    public void Cancel() => IsComplete = true;

    private bool HandleInput(string input)
    {
        if (inputState == ChamferStep.AwaitingDistance)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // An empty answer reuses the remembered first distance. Zero is accepted, while
                // negative values and non-numbers keep this step and report an error.
                distanceOne = rememberedDistanceOne;
                inputState = ChamferStep.AwaitingSecondDistance;
                _status.Record($"{StringTable.SecondDistancePrompt()}{rememberedDistanceTwo.ToString()}{StringTable.PromptSuffix()}");
                return true;
            }

            // Parsed with the current culture. Both the working and the remembered value are
            // updated, so the next command starts with it.
            if (float.TryParse(input, out float value) && value >= 0.0f)
            {
                distanceOne = value;
                rememberedDistanceOne = value;
                inputState = ChamferStep.AwaitingSecondDistance;
                _status.Record($"{StringTable.SecondDistancePrompt()}{rememberedDistanceTwo.ToString()}{StringTable.PromptSuffix()}");
                return true;
            }

            _status.Record(StringTable.InvalidNumber());
            return true;
        }

        if (inputState == ChamferStep.AwaitingSecondDistance)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // An empty answer keeps the remembered second distance.
                distanceTwo = rememberedDistanceTwo;
            }
            else if (float.TryParse(input, out float value) && value >= 0.0f)
            {
                distanceTwo = value;
                rememberedDistanceTwo = value;
            }
            else
            {
                _status.Record(StringTable.InvalidNumber());
                return true;
            }

            // Finishing the second distance always switches back to two-distance mode and returns
            // to picking.
            state = ChamferMode.Distances;
            inputState = ChamferStep.Picking;
            _status.Record($"{StringTable.DistancesSetPrefix()}{distanceOne.ToString()}{StringTable.DistanceSeparator()}{distanceTwo.ToString()}{StringTable.MessageSuffix()}");
            PromptState();
            return true;
        }

        if (inputState == ChamferStep.AwaitingFirstDistance)
        {
            // Unlike the two-distance sequence, an empty answer here keeps this command's current
            // first distance rather than reloading the remembered one.
            if (!string.IsNullOrWhiteSpace(input))
            {
                if (!float.TryParse(input, out float value) || value < 0.0f)
                {
                    _status.Record(StringTable.InvalidDistance());
                    return true;
                }

                distanceOne = value;
                rememberedDistanceOne = value;
            }

            inputState = ChamferStep.AwaitingAngle;
            _status.Record($"{StringTable.AnglePrompt()}{angle.ToString()}{StringTable.PromptSuffix()}");
            return true;
        }

        if (inputState == ChamferStep.AwaitingAngle)
        {
            if (!string.IsNullOrWhiteSpace(input))
            {
                // The angle must lie strictly between 0 and 90: 45 is accepted, while 0 and 90 are
                // rejected and asked again.
                if (!float.TryParse(input, out float value) || value <= 0.0f || value >= 90.0f)
                {
                    _status.Record(StringTable.InvalidAngle());
                    return true;
                }

                angle = value;
                rememberedAngle = value;
            }

            // The derived second distance is also remembered, so a later two-distance sequence
            // offers it as its default.
            distanceTwo = ChamferCalculator.TangentOffset(distanceOne, angle);
            rememberedDistanceTwo = distanceTwo;

            state = ChamferMode.DistanceAndAngle;
            inputState = ChamferStep.Picking;
            _status.Record($"{StringTable.DistanceAngleSetPrefix()}{distanceOne.ToString()}{StringTable.AngleSeparator()}{angle.ToString()}{StringTable.MessageSuffix()}");
            PromptState();
            return true;
        }

        if (inputState == ChamferStep.AwaitingTrimChoice)
        {
            // An empty answer keeps the current setting.
            if ((string.IsNullOrWhiteSpace(input) && trimMode) || input.Equals(StringTable.TrimOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.TrimOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                trimMode = true;
                inputState = ChamferStep.Picking;
                _status.Record(StringTable.TrimEnabled());
                PromptState();
                return true;
            }
            // Reached only when the first test failed, so an empty answer here means trimming was
            // already off and it stays off.
            if (string.IsNullOrWhiteSpace(input) || input.Equals(StringTable.NoTrimOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.NoTrimOptionShort(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.NoTrimMode(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.NoTrimModeLower(), StringComparison.OrdinalIgnoreCase))
            {
                trimMode = false;
                inputState = ChamferStep.Picking;
                _status.Record(StringTable.NoTrimEnabled());
                PromptState();
                return true;
            }

            _status.Record(StringTable.InvalidTrimChoice());
            return true;
        }

        if (inputState == ChamferStep.AwaitingModeChoice)
        {
            // An empty answer selects two-distance mode whatever the current mode is.
            if (string.IsNullOrWhiteSpace(input) || input.Equals(StringTable.DistanceOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.DistanceOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                state = ChamferMode.Distances;
                inputState = ChamferStep.Picking;
                _status.Record(StringTable.DistanceModeEnabled());
                PromptState();
                return true;
            }

            if (input.Equals(StringTable.AngleOption(), StringComparison.OrdinalIgnoreCase) || input.Equals(StringTable.AngleOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                state = ChamferMode.DistanceAndAngle;
                // Switching to angle mode recomputes the second distance from the current first
                // distance and angle without asking for them.
                distanceTwo = ChamferCalculator.TangentOffset(distanceOne, angle);
                rememberedDistanceTwo = distanceTwo;
                inputState = ChamferStep.Picking;
                _status.Record(StringTable.AngleModeEnabled());
                PromptState();
                return true;
            }

            _status.Record(StringTable.InvalidMethodChoice());
            return true;
        }

        // False only in the picking step, which lets HandleTextInput match option keywords.
        return false;
    }

    private void PromptState()
    {
        _status.Record(StringTable.ChamferPickPrompt());
    }

    private void ResetForNextTarget()
    {
        // Clearing both pick fields returns HandlePointInput to first-object selection.
        firstSegment = null;
        firstPickPoint = null;

        if (editMultiple)
        {
            PromptState();
        }
        else
        {
            IsComplete = true;
        }
    }
}
