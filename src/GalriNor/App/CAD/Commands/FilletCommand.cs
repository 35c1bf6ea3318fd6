/*
 * Runs the interactive fillet command. Typed text switches between three stages: picking, radius
 * entry and trim-mode entry. Clicks collect two segments and apply the fillet. The first pick is
 * held in _picked together with its click point. The second pick runs
 * FilletGeometry.TryComputeFillet on the two working line copies. The result is then written back
 * in one of three ways: trimming the sources, splicing sampled arc points into a shared polyline,
 * or adding a separate arc entity. ResetAfterOperation then either ends the command or, in
 * multiple mode, starts picking again.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class FilletCommand : ICadCommand, IObjectPickCommand
{
    /// <summary>
    /// Static, so the last accepted radius is shared by every FilletCommand instance and becomes
    /// the starting radius of the next one.
    /// </summary>
    private static float pickedEntityRadius;

    private readonly CadDrawing _controller;
    private readonly CommandHistory _prompts;
    private FilletSegment? _picked;
    private ScPoint? _firstPickPoint;
    private FilletPromptState _stage = FilletPromptState.Picking;
    private bool _continueLoop;
    private float _filletRadius = pickedEntityRadius;
    /// <summary>
    /// When true, the picked segments are shortened and written back. When false, the source
    /// entities are left as they are and only an arc entity, if one is produced, is added.
    /// </summary>
    private bool _trimMode = true;

    public FilletCommand(CadDrawing controller, CommandHistory prompts)
    {
        _controller = controller;
        _prompts = prompts;
    }

    public string Name => StringTable.FilletCommandName();
    public CadToolKind Tool => CadToolKind.Left;
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Also true while waiting for the second pick, because the stage stays Picking until a radius
    /// or trim option is typed.
    /// </summary>
    public bool IsPickingObject => _stage == FilletPromptState.Picking;

    public void Start()
    {
        _prompts.Record(StringTable.FilletStarted());
        // Reports the current trim mode and radius before the first pick prompt.
        _prompts.Record($"{StringTable.FilletSettingsPrefix()}{(_trimMode ? StringTable.TrimKeyword() : StringTable.NoTrimKeyword())}{StringTable.RadiusSettingLabel()}{_filletRadius.ToString()}");
        WritePickPrompt();
    }

    /// <summary>
    /// Returns true whenever the text was consumed, including rejected values that re-prompt.
    /// Returns false only for text that matches nothing in the Picking stage.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        string value = input.Trim();
        // In radius entry, empty input keeps the shared radius. A parsed value of 0 or more is
        // stored both here and in the shared static field. Anything else re-prompts and stays in
        // this stage.
        if (_stage == FilletPromptState.RadiusInput)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _filletRadius = pickedEntityRadius;
                _stage = FilletPromptState.Picking;
                _prompts.Record($"{StringTable.RadiusSetPrefix()}{_filletRadius.ToString()}{StringTable.PickPromptSuffix()}");
                WritePickPrompt();
                return true;
            }

            // Parsing uses the current culture, so the decimal separator follows system settings;
            // "2.5" gives 2.5 where '.' is the separator. NaN fails the >= 0 test and is rejected.
            if (float.TryParse(value, out float radius) && radius >= 0)
            {
                _filletRadius = radius;
                pickedEntityRadius = radius;
                _stage = FilletPromptState.Picking;
                _prompts.Record($"{StringTable.RadiusSetPrefix()}{_filletRadius.ToString()}{StringTable.PickPromptSuffix()}");
                WritePickPrompt();
                return true;
            }

            _prompts.Record(StringTable.NonNegativeNumberRequired());
            return true;
        }

        if (_stage == FilletPromptState.OptionInput)
        {
            // Empty input or either trim word selects trimming; all matches are case-insensitive.
            if (string.IsNullOrWhiteSpace(value) || value.Equals(StringTable.TrimOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.TrimKeyword(), StringComparison.OrdinalIgnoreCase))
            {
                _trimMode = true;
                _stage = FilletPromptState.Picking;
                _prompts.Record(StringTable.TrimModeSelected());
                WritePickPrompt();
                return true;
            }

            // Any of four words selects no-trim, again compared case-insensitively.
            if (value.Equals(StringTable.NoTrimOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.NoKeyword(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.NoTrimKeyword(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.KeepKeyword(), StringComparison.OrdinalIgnoreCase))
            {
                _trimMode = false;
                _stage = FilletPromptState.Picking;
                _prompts.Record(StringTable.NoTrimModeSelected());
                WritePickPrompt();
                return true;
            }

            _prompts.Record(StringTable.TrimOrNoTrimRequired());
            return true;
        }

        // In the Picking stage, empty input ends the command, even when a first object has already
        // been picked.
        if (string.IsNullOrWhiteSpace(value))
        {
            IsComplete = true;
            return true;
        }

        // Option words only change the stage or a flag; none of them clears a pending first pick.
        if (value.Equals(StringTable.RadiusOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.RadiusKeyword(), StringComparison.OrdinalIgnoreCase))
        {
            _stage = FilletPromptState.RadiusInput;
            _prompts.Record($"{StringTable.RadiusPromptPrefix()}{pickedEntityRadius.ToString()}{StringTable.PromptSuffix()}");
            return true;
        }

        if (value.Equals(StringTable.TrimOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.TrimKeyword(), StringComparison.OrdinalIgnoreCase))
        {
            _stage = FilletPromptState.OptionInput;
            _prompts.Record(StringTable.TrimModePromptPrefix() + (_trimMode ? StringTable.TrimLabel() : StringTable.NoTrimLabel()) + StringTable.PromptSuffix());
            return true;
        }

        // Recognised but not carried out: the command only reports it and re-prompts.
        if (value.Equals(StringTable.UnsupportedOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.GetString17083(), StringComparison.OrdinalIgnoreCase))
        {
            _prompts.Record(StringTable.OptionNotSupportedYet());
            WritePickPrompt();
            return true;
        }

        if (value.Equals(StringTable.MultipleOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.MultipleKeyword(), StringComparison.OrdinalIgnoreCase))
        {
            // There is no way to switch this off here; once set, ResetAfterOperation keeps looping
            // until the command is cancelled or ended with empty input.
            _continueLoop = true;
            _prompts.Record(StringTable.MultipleModeEnabled());
            WritePickPrompt();
            return true;
        }

        if (value.Equals(StringTable.UndoOption(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.UndoKeyword(), StringComparison.OrdinalIgnoreCase))
        {
            _prompts.Record(StringTable.UseToolbarUndo());
            WritePickPrompt();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (_picked is null)
        {
            _picked = FilletSegment.Create(_controller, worldPoint);
            // The click point is stored only when the pick succeeded, so it is non-null whenever
            // _picked is, which the ! further down relies on.
            _firstPickPoint = _picked is null ? null : worldPoint;
            _prompts.Record(_picked is null ? StringTable.NoObjectFound() : StringTable.PickSecondObject());
            return;
        }

        FilletSegment? second = FilletSegment.Create(_controller, worldPoint);
        // Rejects a miss or the same segment picked again, while keeping the first pick. Two
        // clicks on one ScLine always count as the same, since plain lines all use SegmentIndex
        // -1.
        if (second is null || second.IsSameSegment(_picked))
        {
            _prompts.Record(StringTable.PickDifferentObject());
            return;
        }

        // Tells the geometry step which picks are plain lines, meaning they have no source
        // polyline.
        bool firstIsLine = _picked.SourcePolyline is null;
        bool secondIsLine = second.SourcePolyline is null;
        // On failure the error text is shown and both picks are dropped; without multiple mode
        // this also ends the command.
        if (!FilletGeometry.TryComputeFillet(_picked.WorkingLine, second.WorkingLine, _firstPickPoint!.Value, worldPoint, _filletRadius, firstIsLine, secondIsLine, out FilletGeometryResult geometry, out string error))
        {
            _prompts.Record(error);
            ResetAfterOperation();
            return;
        }

        // Taken before any source entity is modified, so the state before the fillet can be
        // restored.
        _controller.RecordUndoCheckpoint();
        if (_trimMode)
        {
            // Only the working copies are trimmed here; the source entities change later through
            // AssignBoundaryFromWorking or TryReplaceArcPath.
            FilletGeometry.TrimLineToSide(_picked.WorkingLine, geometry.Corner, geometry.FirstUx, geometry.FirstUy, geometry.FirstTangent);
            FilletGeometry.TrimLineToSide(second.WorkingLine, geometry.Corner, geometry.SecondUx, geometry.SecondUy, geometry.SecondTangent);
        }

        // When no arc is produced, trimming writes the shortened segments back. Without trimming
        // the drawing stays unchanged and only the message is shown.
        if (geometry.Arc is null)
        {
            if (_trimMode)
            {
                AssignBoundaryFromWorking(_picked, second);
            }

            _prompts.Record(StringTable.ZeroRadiusSharpCorner());
        }
        else
        {
            // If both picks are adjacent segments of one polyline, the arc is spliced into its
            // vertices instead of being added as its own entity. Otherwise the trimmed segments
            // are written back and the arc is added separately.
            if (_trimMode && TryReplaceArcPath(_picked, second, geometry.Arc))
            {
                _prompts.Record(StringTable.FilletReplacedCorner());
            }
            else
            {
                if (_trimMode)
                {
                    AssignBoundaryFromWorking(_picked, second);
                }

                _controller.AddEntityWithUndo(geometry.Arc);
                _prompts.Record(StringTable.FilletArcCreated());
            }
        }

        ResetAfterOperation();
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool isDarkTheme)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private void WritePickPrompt()
    {
        _prompts.Record(StringTable.PickObjectPrompt());
    }

    private void ResetAfterOperation()
    {
        _picked = null;
        _firstPickPoint = null;

        if (_continueLoop)
        {
            WritePickPrompt();
            return;
        }

        IsComplete = true;
    }

    /// <summary>
    /// Adjacent segments of one polyline are joined by swapping their shared vertex for the two
    /// trimmed endpoints. Any other pair copies each working line back to its own entity.
    /// </summary>
    private static void AssignBoundaryFromWorking(FilletSegment first, FilletSegment second)
    {
        if (first.TryJoin(second))
        {
            return;
        }

        first.ApplyToSource();
        second.ApplyToSource();
    }

    /// <summary>
    /// Returns false unless the picks are adjacent segments of one polyline. The arc is sampled
    /// from the earlier segment's trimmed end to the later segment's trimmed start, and those
    /// points replace the shared vertex.
    /// </summary>
    private static bool TryReplaceArcPath(FilletSegment first, FilletSegment second, ScArc arc)
    {
        if (!first.TryFindAdjacency(second, out FilletSegment first0, out FilletSegment second0, out int boundaryVertexIndex))
        {
            return false;
        }

        IReadOnlyList<ScPoint> replacementPoints = FilletGeometry.SampleArcPoints(arc, first0.WorkingLine.End, second0.WorkingLine.Start);
        return first.ReplaceJoinVertices(second, replacementPoints);
    }

    private enum FilletPromptState
    {
        Picking,
        RadiusInput,
        OptionInput
    }
}
