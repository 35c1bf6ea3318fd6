/*
 * Routes viewport and command-line input to a single active ICadCommand, and swaps that command as
 * tools start, finish or are cancelled. Typed text passes through a fixed chain: Enter, view
 * commands, cancel words, selection-shape options, coordinates, the command's own text handler,
 * and finally the named-command tables. Clicks, window drags and cursor moves reach the command
 * through the pick and selection methods. Fence and polygon selection shapes are collected here
 * and turned into entity lists before delivery. When a command reports IsComplete,
 * CompleteIfFinished installs an idle SelectCommand. One Completed subscription tracks
 * asynchronously finishing commands and is dropped before the active command is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Collections;
using Core;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Input;
using GalriNor.App.Services.Inquiry;

namespace CadImport;

/// <summary>
/// Owns the active CAD command and interprets viewport input as either select-mode
/// gestures or static selection-tool gestures, while task commands receive routed
/// canvas/command-line input.
/// </summary>
public sealed class CadInputController
{
    /// <summary>
    /// The drawing whose entities, selection, viewport and undo stack the selection helpers act on;
    /// every command built here that takes a CadDrawing receives this same instance.
    /// </summary>
    private readonly CadDrawing engine;
    /// <summary>
    /// Transcript that every echo, prompt and error line is recorded to; Reset is called whenever a
    /// command finishes or is installed without Start.
    /// </summary>
    private readonly CommandHistory commandLine;
    private readonly ClipboardService clipboard;
    /// <summary>
    /// The one command receiving input. It is null only between teardown and replacement, after a
    /// tool kind with no case in SetTool, or after ResetCommand without restoreSelect; routing
    /// decisions pattern-match it against interfaces and concrete types.
    /// </summary>
    private ICadCommand? activeCommand;
    /// <summary>
    /// Set only while the active command implements IAsyncCompletingCadCommand; it keeps the
    /// subscribed instance so DetachAsyncCommand can unsubscribe even after activeCommand has been
    /// cleared.
    /// </summary>
    private IAsyncCompletingCadCommand? activeAsyncCommand;
    /// <summary>
    /// Falls back to CadToolKind.Text whenever a command completes or is reset into select mode,
    /// and feeds CurrentCommandName when no command name is available.
    /// </summary>
    private CadToolKind currentTool;
    /// <summary>
    /// Last announced tool that passed IsRepeatableTool, or a custom command's kind started with
    /// rememberAsLastTool; ResumeLastTool replays it on Enter, and it is only ever overwritten,
    /// never cleared.
    /// </summary>
    private CadToolKind? currentTask;
    /// <summary>
    /// Stored by SetClipboardText and read lazily by clipboard commands through the
    /// GetClipboardText delegate, so a command sees the values current at the moment it asks.
    /// </summary>
    private string? copiedText;
    private string? copiedMTextPlain;
    /// <summary>
    /// True while the resting SelectCommand from construction, reset or completion is active; false
    /// for any user command, including a SelectCommand started through the public SetTool. Many
    /// properties treat the idle state like having no command.
    /// </summary>
    private bool isIdleSelectMode = true;
    /// <summary>
    /// Last world position from UpdateCursorPoint. It sets the direction for distance-only input
    /// and the rubber-band end of shape previews, and is cleared on command switches so the next
    /// command does not reuse a stale position.
    /// </summary>
    private ScPoint? liveMouseHint;
    /// <summary>
    /// Fixed means no shape is open. Auto collects a freeform fence in freeformSelectionPoints;
    /// Stretch and Minimum collect polygon vertices in selectionShapePoints, and Minimum resolves
    /// them by crossing. Only ClearSelectionShapeState sets it back to Fixed.
    /// </summary>
    private SelectionShapeMode selectionInputMode = SelectionShapeMode.Fixed;
    private readonly List<ScPoint> selectionShapePoints = new();
    private readonly PolylineBuilder freeformSelectionPoints = new();
    /// <summary>
    /// Optional sidecar data passed to several commands when they are constructed and read for the
    /// length precision override; SetSidecarData only affects commands built afterwards.
    /// </summary>
    private CadNodSidecarData? nodSidecarData;

    /// <summary>
    /// Ends with SetTool for CadToolKind.Text without announce, which installs an idle
    /// SelectCommand without calling Start, so the controller accepts input at once.
    /// </summary>
    public CadInputController(
        CadDrawing engine,
        CommandHistory commandLine,
        ClipboardService clipboard,
        CadNodSidecarData? nodSidecarData = null)
    {
        this.engine = engine;
        this.commandLine = commandLine;
        this.clipboard = clipboard;
        this.nodSidecarData = nodSidecarData;
        SetTool(CadToolKind.Text, announce: false);
    }

    /// <summary>
    /// Raised after nearly every routed input, including ones that only added a transcript line, so
    /// the state properties should be re-read on each raise.
    /// </summary>
    public event Action? StateChanged;
    public event EventHandler<PickCandidatesEventArgs>? PolylineDisambiguationRequested;
    public event Action<string>? ViewCommandRequested;
    /// <summary>
    /// The returned Task is discarded by TryRaiseAppCommand; with no subscriber, app-only command
    /// names fall back to starting their local tool.
    /// </summary>
    public event Func<string, Task>? AppCommandRequested;
    public event Action<ScPoint, ScPoint>? ZoomWindowRequested;
    public event Action<ScText>? TextEditRequested;
    public event Action<ScPoint, ScPoint, float>? MTextEditRequested;

    public CadDrawing Engine => engine;
    public CommandHistory CommandLine => commandLine;
    public ClipboardService Clipboard => clipboard;
    public CadToolKind CurrentTool => currentTool;
    /// <summary>
    /// Prefers the command's own Name; with no command the tool enum name is upper-cased, so
    /// CadToolKind.Text yields TEXT.
    /// </summary>
    public string CurrentCommandName
        => (activeCommand?.Name ?? currentTool.ToString().ToUpperInvariant());
    public bool IsIdleSelectMode => isIdleSelectMode;
    /// <summary>
    /// True for any non-select command and for a SelectCommand started explicitly (not idle); false
    /// with no command or with the idle SelectCommand.
    /// </summary>
    public bool HasActiveCommandState
        => activeCommand is not null &&
           (!isIdleSelectMode || activeCommand is not SelectCommand);
    /// <summary>
    /// Stricter than HasActiveCommandState: any SelectCommand, idle or not, counts as no user
    /// command.
    /// </summary>
    public bool IsUserCommandActive
        => activeCommand is not null &&
           !isIdleSelectMode &&
           activeCommand is not SelectCommand;
    public bool CanFinishPolyline
        => activeCommand is PolylineCommand { CanFinish: true };
    public bool IsSelectingObjects
        => activeCommand is IObjectSelectionCommand { IsSelectingObjects: true };
    public bool IsPickingObject
        => activeCommand is IObjectPickCommand { IsPickingObject: true };
    public bool IsPickingWindow
        => activeCommand is IWindowPickCommand { IsPickingWindow: true };
    public bool IsSelectionShapeInputActive
        => selectionInputMode != SelectionShapeMode.Fixed;
    public SelectionShapeMode SelectionInputMode => selectionInputMode;
    /// <summary>
    /// True when a non-select command runs and is neither collecting objects nor picking one
    /// object, so a click would be used as a point; unlike IsUserCommandActive it ignores the idle
    /// flag.
    /// </summary>
    public bool IsAwaitingCommandPoint
        => activeCommand is not null &&
           activeCommand is not SelectCommand &&
           !IsSelectingObjects &&
           !IsPickingObject;
    public CadCursorMode CursorMode => ComputeCursorMode();
    /// <summary>
    /// Reports Select whenever the controller is idle or any SelectCommand is active, so the
    /// command's own InputMode only shows through for running user commands.
    /// </summary>
    public CadToolMode ActiveInputMode
        => activeCommand is null || isIdleSelectMode || activeCommand is SelectCommand
            ? CadToolMode.Select
            : activeCommand.InputMode;
    /// <summary>
    /// In Trim and Extend modes keystrokes are taken as data, so space does not submit there; these
    /// two properties are always opposites.
    /// </summary>
    public bool AcceptsRawTextInput
        => IsNumericStateInputMode(ActiveInputMode);
    public bool ShouldSubmitCommandLineOnSpace
        => !IsNumericStateInputMode(ActiveInputMode);
    /// <summary>
    /// A gesture counts as Enter only for a running non-select command outside Trim and Extend, not
    /// while an object-snap command suppresses it waiting for a snap point, and only when Enter has
    /// a meaning here: closing a shape, ending object selection, finishing a polyline that can
    /// finish, ending spline, line or pan, or a command in Select input mode.
    /// </summary>
    public bool CanHandleGestureEnter =>
        activeCommand is not null &&
        activeCommand is not SelectCommand &&
        !IsNumericStateInputMode(activeCommand.InputMode) &&
        (activeCommand is not IRequiresObjectSnapPointInputCommand objectSnapCommand ||
         !objectSnapCommand.RequiresObjectSnapPointInput ||
         !objectSnapCommand.SuppressGestureEnterWhileWaitingForSnapPoint) &&
        (selectionInputMode != SelectionShapeMode.Fixed ||
         IsSelectingObjects ||
         activeCommand is PolylineCommand { CanFinish: true } ||
         activeCommand is SplineCommand or LineCommand or PanCommand ||
         activeCommand.InputMode == CadToolMode.Select);

    /// <summary>
    /// Base point handed to CadPointParser for point input; null unless the command implements
    /// ISnapPointProvider, and TryCreateDirectionPoint fails without it.
    /// </summary>
    public ScPoint? SnapReferencePoint
        => activeCommand is ISnapPointProvider referenceCommand
            ? referenceCommand.SnapReferencePoint
            : null;

    /// <summary>
    /// Only Trim and Extend count; in these modes typed text skips trimming, Enter handling and
    /// every keyword check.
    /// </summary>
    public static bool IsNumericStateInputMode(CadToolMode mode)
        => mode is CadToolMode.Trim or CadToolMode.Extend;

    public void SetTool(CadToolKind tool)
        => SetTool(tool, announce: true);

    /// <summary>
    /// The announce argument is forwarded as rememberAsLastTool, so it decides Enter-repeat, not
    /// whether Start runs; Start always runs here.
    /// </summary>
    public void StartCommand(ICadCommand command, CadToolKind toolKind, bool announce = false)
        => StartCustomCommand(command, toolKind, announce);

    /// <summary>
    /// The zoom command runs under CadToolKind.Number and is not remembered for Enter-repeat. Any
    /// compose text is then fed through ComposeCommandText as if typed next into the new command.
    /// </summary>
    public void StartZoomCommand(string? composeText = null)
    {
        StartCustomCommand(CreateZoomCommand(), CadToolKind.Number, false);
        if (!string.IsNullOrWhiteSpace(composeText))
            ComposeCommandText(composeText);
    }

    public void SetClipboardText(string? copiedText, string? copiedMTextPlain)
    {
        this.copiedText = copiedText;
        this.copiedMTextPlain = copiedMTextPlain;
    }

    public void SetSidecarData(CadNodSidecarData? nodSidecarData)
    {
        this.nodSidecarData = nodSidecarData;
    }

    /// <summary>
    /// While a user command runs, all text goes to ComposeCommandText. Otherwise the text is only
    /// trimmed here, because the keyword helpers fold case themselves. It is then tried as Enter,
    /// cancel word, selection option, the active command's text, a coordinate, and a named command.
    /// Text nothing accepts is echoed with an error line.
    /// </summary>
    public void SubmitInput(string text)
    {
        if (activeCommand is not null && !isIdleSelectMode && activeCommand is not SelectCommand)
        {
            ComposeCommandText(text);
            return;
        }

        bool acceptRawNumeric = IsNumericStateInputMode(ActiveInputMode);
        string upper = text.Trim();
        // Blank input at rest acts as Enter, which can restart the last remembered tool.
        if (!acceptRawNumeric && string.IsNullOrWhiteSpace(upper))
        {
            HandleEnter();
            return;
        }

        // The echo is recorded before any handler runs, so the transcript shows the input ahead of
        // the lines its handler adds.
        commandLine.Record(StringTable.GetString18915() + (acceptRawNumeric ? text : upper));

        if (!acceptRawNumeric && TryHandleCancelKeyword(upper))
        {
            RaiseStateChanged();
            return;
        }

        // Selection options are skipped while idle, so a one-letter option such as F typed at rest
        // falls through to the command and named-command checks.
        if (!acceptRawNumeric && !isIdleSelectMode && TryHandleSelectionOption(upper))
        {
            RaiseStateChanged();
            return;
        }

        // Comparing with true makes a missing command count as unhandled.
        if (activeCommand?.HandleTextInput(acceptRawNumeric ? text : upper) == true)
        {
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        // refreshTranscript is false because the echo is already recorded; every true result has
        // already raised StateChanged inside the helper or HandlePointPick.
        if (TryHandleCoordinateOrDirectionInput(upper, refreshTranscript: false))
            return;

        if (TryRunNamedCommand(upper))
        {
            RaiseStateChanged();
            return;
        }

        commandLine.Record(StringTable.GetString18916() + upper);
        RaiseStateChanged();
    }

    /// <summary>
    /// Upper-cases the name and checks only cancel words and named commands, skipping selection
    /// options, coordinates and the active command's text handler. An unknown name returns false
    /// without recording anything.
    /// </summary>
    public bool TryRunCommandName(string commandText)
    {
        string normalized = commandText.Trim().ToUpperInvariant();
        bool handled = TryHandleCancelKeyword(normalized) ||
            TryRunNamedCommand(normalized);

        if (handled)
            RaiseStateChanged();

        return handled;
    }

    /// <summary>
    /// Refuses with false when there is no command or the controller is idle; a SelectCommand
    /// started explicitly still receives the text.
    /// </summary>
    public bool TrySendTextToCommand(string text)
    {
        if (activeCommand is null || isIdleSelectMode)
            return false;

        ComposeCommandText(text);
        return true;
    }

    /// <summary>
    /// Text routing while a command runs. In Trim and Extend modes the text stays untouched and
    /// only the echo and the command's TryHandleTextInput run. In other modes it is trimmed and
    /// tried as Enter, a view command, a cancel word, a selection option, an explicit coordinate,
    /// the command's own text, and remaining point-like text. An error line is recorded if all of
    /// these decline.
    /// </summary>
    private void ComposeCommandText(string text)
    {
        if (activeCommand is null)
            return;

        bool acceptRawNumeric = IsNumericStateInputMode(activeCommand.InputMode);
        string normalized = acceptRawNumeric ? text : text.Trim();
        // Example: in Trim mode a lone space reaches the command unchanged, while in any other
        // mode it becomes Enter.
        if (!acceptRawNumeric && string.IsNullOrWhiteSpace(normalized))
        {
            HandleEnter();
            return;
        }

        // View commands are handled before the command sees the text, so the view can change in
        // the middle of any non-numeric command without disturbing it.
        if (!acceptRawNumeric && TryParseViewCommand(normalized, out string viewCommand, out bool raiseAsAppCommand))
        {
            commandLine.Record(StringTable.GetString18915() + normalized);
            if (raiseAsAppCommand)
                TryRaiseAppCommand(viewCommand);
            else
                ViewCommandRequested?.Invoke(viewCommand);
            RaiseStateChanged();
            return;
        }

        commandLine.Record(StringTable.GetString18915() + (acceptRawNumeric ? text : normalized));

        if (!acceptRawNumeric && TryHandleCancelKeyword(normalized))
        {
            RaiseStateChanged();
            return;
        }

        // There is no idle check here because a command is running; TryHandleSelectionOption still
        // declines unless the command is collecting objects.
        if (!acceptRawNumeric && TryHandleSelectionOption(normalized))
        {
            RaiseStateChanged();
            return;
        }

        // Text starting with @ or containing a comma, such as @3,4 or 10,20, goes only to
        // coordinate handling and never reaches the command's text handler, whatever that handling
        // returns.
        if (!acceptRawNumeric && IsRelativeOrCoordinateText(normalized))
        {
            TryHandleCoordinateOrDirectionInput(normalized, refreshTranscript: false);
            return;
        }

        // Uses TryHandleTextInput, while SubmitInput and HandleEnter call HandleTextInput.
        if (activeCommand.TryHandleTextInput(normalized))
        {
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        // This second attempt catches remaining text that CadPointParser.LooksLikePoint accepts
        // after the command declined it.
        if (!acceptRawNumeric && TryHandleCoordinateOrDirectionInput(normalized, refreshTranscript: false))
            return;

        // Letters-only text gets a different error line from other rejected text.
        commandLine.Record(CadPointParser.IsLettersOnly(normalized)
            ? StringTable.GetString18918()
            : StringTable.GetString18917());
        RaiseStateChanged();
    }

    /// <summary>
    /// Returns false only when the text does not look like a point or parses to a kind other than
    /// Absolute, Relative or Distance. Every other outcome, parse errors included, returns true
    /// after recording and raising StateChanged, so callers stop routing.
    /// </summary>
    private bool TryHandleCoordinateOrDirectionInput(string text, bool refreshTranscript)
    {
        if (!CadPointParser.LooksLikePoint(text))
            return false;

        CadPointInputResult result = CadPointParser.ParseInput(text, SnapReferencePoint);

        if (refreshTranscript)
            commandLine.Record(StringTable.GetString18915() + text);

        if (!result.Success)
        {
            // A generic error line replaces a missing parser message.
            commandLine.Record(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? StringTable.GetString18917()
                : result.ErrorMessage);
            RaiseStateChanged();
            return true;
        }

        switch (result.Kind)
        {
            case CadPointInputKind.Absolute:
            case CadPointInputKind.Relative:
                HandlePointPick(result.Point);
                return true;

            // A bare distance needs a direction; when none can be derived, two error lines are
            // recorded and no point is picked.
            case CadPointInputKind.Distance:
                if (TryCreateDirectionPoint(result.Distance, out ScPoint directionPoint))
                    HandlePointPick(directionPoint);
                else
                {
                    commandLine.Record(StringTable.GetString18917());
                    commandLine.Record(StringTable.GetString18919());
                    RaiseStateChanged();
                }
                return true;
        }

        return false;
    }

    /// <summary>
    /// Places a point the given distance from SnapReferencePoint, aimed at the live cursor.
    /// Example: reference (10, 20), cursor (13, 24) and distance 10 give dx 3, dy 4, length 5 and
    /// the point (16, 28). A negative distance lands on the opposite side. Returns false without a
    /// reference or when the direction length is 0.0001 or less.
    /// </summary>
    private bool TryCreateDirectionPoint(double distance, out ScPoint point)
    {
        point = default;
        if (SnapReferencePoint is not { } reference)
            return false;

        double dx = 0.0;
        double dy = 0.0;

        if (liveMouseHint is { } hint)
        {
            dx = hint.PreciseX - reference.PreciseX;
            dy = hint.PreciseY - reference.PreciseY;
        }

        // When the cursor is unknown or sits on the reference point, an ICoordinateReader command
        // may supply the direction; its two values are used directly as dx and dy.
        if (Math.Abs(dx) <= 0.0001 &&
            Math.Abs(dy) <= 0.0001 &&
            activeCommand is ICoordinateReader previewCommand &&
            previewCommand.TryReadPoint(out double previewX, out double previewY))
        {
            dx = previewX;
            dy = previewY;
        }

        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0.0001)
            return false;

        // Z is set to 0, so distance input yields a planar point.
        point = new ScPoint(
            reference.PreciseX + dx / length * distance,
            reference.PreciseY + dy / length * distance,
            0.0);
        return true;
    }

    public void HandlePointPick(ScPoint point)
        => HandlePointPickWithModifiers(point, PickModifierKeys.None);

    /// <summary>
    /// While a command is collecting objects in a fence or polygon mode, the point becomes a shape
    /// vertex instead of reaching the command. Otherwise modifier-aware pick commands receive the
    /// modifiers and all others get HandlePointInput. After that the command is checked for a ready
    /// MText editor and for completion.
    /// </summary>
    public void HandlePointPickWithModifiers(ScPoint point, PickModifierKeys modifiers)
    {
        if (activeCommand is null)
        {
            // With no command the click only records a message and starts nothing.
            commandLine.Record(StringTable.GetString18920());
            RaiseStateChanged();
            return;
        }

        if (activeCommand is IObjectSelectionCommand selectionCommand &&
            selectionCommand.IsSelectingObjects &&
            TryHandleSelectionShapePoint(point, modifiers))
        {
            RaiseStateChanged();
            return;
        }

        if (activeCommand is IModifierAwareObjectPickCommand modifierAwarePickCommand)
            modifierAwarePickCommand.PickWithModifiers(point, modifiers);
        else
            activeCommand.HandlePointInput(point);

        // Checked after the point is handled, since this point may be the one that makes the
        // editor ready; the host then gets both corners and the command's text height.
        if (activeCommand is MTextCommand { IsEditorReady: true } mTextCommand)
            MTextEditRequested?.Invoke(mTextCommand.FirstCorner, mTextCommand.OppositeCorner, mTextCommand.EditorTextHeight);

        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// Enter depends on state, checked in this order: no command restarts the last tool; an open
    /// shape is completed; a finishable polyline and any spline get empty text; a SelectCommand
    /// resumes the last tool; line and pan are torn down; any other command gets empty text, with
    /// an error line if it rejects it.
    /// </summary>
    public void HandleEnter()
    {
        if (activeCommand is null)
        {
            ResumeLastTool();
            return;
        }

        // Shape completion comes first, so Enter closes a fence or polygon even while a polyline
        // or spline command is collecting objects.
        if (selectionInputMode != SelectionShapeMode.Fixed)
        {
            CompleteObjectSelectionShape();
            RaiseStateChanged();
            return;
        }

        if (activeCommand is PolylineCommand polylineCommand && polylineCommand.CanFinish)
        {
            // Empty input is what finishes the polyline (open).
            polylineCommand.HandleTextInput(string.Empty);
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        if (activeCommand is SplineCommand splineCommand)
        {
            // A spline gets empty input unconditionally, whereas a polyline first needs CanFinish.
            splineCommand.HandleTextInput(string.Empty);
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        if (activeCommand is SelectCommand)
        {
            ResumeLastTool();
            return;
        }

        // Line and pan are not sent empty text; Enter ends them with an unannounced ResetCommand,
        // which also deselects all entities.
        if (activeCommand is LineCommand or PanCommand)
        {
            ResetCommand(announce: false, restoreSelect: true);
            return;
        }

        if (activeCommand.HandleTextInput(string.Empty))
        {
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        commandLine.Record(StringTable.GetString18921());
        RaiseStateChanged();
    }

    /// <summary>
    /// Returns false when CanHandleGestureEnter denies it, so the caller can use the gesture for
    /// something else.
    /// </summary>
    public bool TryHandleGestureEnter()
    {
        if (!CanHandleGestureEnter)
            return false;

        HandleEnter();
        return true;
    }

    /// <summary>
    /// The hint is stored before the command sees the move, so any work the move triggers already
    /// finds the current position.
    /// </summary>
    public void UpdateCursorPoint(ScPoint point)
    {
        liveMouseHint = point;
        activeCommand?.HandlePointMove(point);
    }

    /// <summary>
    /// Same as Enter for a polyline, without the CanFinish or shape checks; it does nothing for any
    /// other command.
    /// </summary>
    public void FinishPolyline()
    {
        if (activeCommand is PolylineCommand polylineCommand)
        {
            polylineCommand.HandleTextInput(string.Empty);
            CompleteIfFinished();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Corners are reported only once the MText command says its editor is ready; otherwise both
    /// outputs are default points.
    /// </summary>
    public bool TryGetMTextCorners(out ScPoint firstCorner, out ScPoint oppositeCorner)
    {
        if (activeCommand is MTextCommand { IsEditorReady: true } mTextCommand)
        {
            firstCorner = mTextCommand.FirstCorner;
            oppositeCorner = mTextCommand.OppositeCorner;
            return true;
        }

        firstCorner = default;
        oppositeCorner = default;
        return false;
    }

    /// <summary>
    /// Ignored unless an MText command is active; after placement, CompleteIfFinished returns to
    /// select mode if the command reports completion.
    /// </summary>
    public void CommitMTextEdit(string value, IReadOnlyList<CadMTextParagraphFormat>? paragraphFormats = null, float? defaultTextHeight = null)
    {
        if (activeCommand is not MTextCommand mTextCommand)
            return;

        mTextCommand.PlaceText(value, paragraphFormats, defaultTextHeight);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// Results arriving after the TextEditCommand was replaced or reset are dropped without effect.
    /// </summary>
    public void CommitTextEdit(string value)
    {
        if (activeCommand is not TextEditCommand textEditCommand)
            return;

        textEditCommand.TryHandleTextInput(value);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    public void CommitTextEditResult(MTextEditorResult result)
    {
        if (activeCommand is not TextEditCommand textEditCommand)
            return;

        textEditCommand.ApplyEditorResult(result);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// The shape preview is drawn after the command, so fence and polygon lines sit on top of
    /// command graphics.
    /// </summary>
    public void DrawOverlay(SKCanvas canvas, bool loadActive)
    {
        activeCommand?.Draw(canvas, engine.Viewport, loadActive);
        DrawSelectionShapePreview(canvas, loadActive);
    }

    /// <summary>
    /// Tests against sixteen concrete drawing command types; custom commands count only if they are
    /// one of these types.
    /// </summary>
    public bool IsDrawingCommand()
    {
        return activeCommand is
            LineCommand or
            PolylineCommand or
            CircleCommand or
            RectangleCommand or
            PolygonCommand or
            ArcCommand or
            SplineCommand or
            PointCommand or
            HatchCommand or
            RegionCommand or
            EllipseCommand or
            XLineCommand or
            RayCommand or
            DonutCommand or
            TextCommand or
            MTextCommand;
    }

    /// <summary>
    /// Point snapping applies to drawing commands, to commands opting in through
    /// IUsesPointInputSnapCommand, and to a fixed list of modify, inquiry, block and clipboard
    /// command types.
    /// </summary>
    public bool UsesPointSnap()
    {
        return IsDrawingCommand() ||
            activeCommand is IUsesPointInputSnapCommand { UsesPointInputSnap: true } ||
            activeCommand is
                ModifyTransformCommand or
                OffsetCommand or
                JoinCommand or
                FilletCommand or
                ChamferCommand or
                StretchCommand or
                AlignCommand or
                ArrayCommand or
                BreakCommand or
                BreakAtPointCommand or
                LengthenCommand or
                PEditCommand or
                MatchPropertiesCommand or
                AreaCommand or
                DistanceCommand or
                MeasureCommand or
                DivideCommand or
                PointLabelCommand or
                MirrorCommand or
                BlockCommand or
                InsertCommand or
                CopyBaseCommand or
                PasteCommand or
                PasteAsBlockCommand or
                IdCommand;
    }

    /// <summary>
    /// True by default, including with no command; only an IUsesPointInputSnapCommand can turn
    /// object snap off.
    /// </summary>
    public bool AllowsObjectSnap()
    {
        return activeCommand is not IUsesPointInputSnapCommand pointInputCommand ||
            pointInputCommand.AllowObjectSnap;
    }

    public bool SuppressesGestureEnter()
        => activeCommand is IRequiresObjectSnapPointInputCommand objectSnapCommand &&
           objectSnapCommand.RequiresObjectSnapPointInput &&
           objectSnapCommand.SuppressGestureEnterWhileWaitingForSnapPoint;

    /// <summary>
    /// Returns false, letting the caller go on, when the command needs no object-snap point or
    /// accepts the given result. Otherwise, a null snap included, the command is told a snap point
    /// is still required, StateChanged is raised and true reports the input as consumed.
    /// </summary>
    public bool TryHandleObjectSnap(CadSnapResult? snapResult)
    {
        if (activeCommand is not IRequiresObjectSnapPointInputCommand objectSnapCommand ||
            !objectSnapCommand.RequiresObjectSnapPointInput)
        {
            return false;
        }

        if (snapResult is { } resolvedSnap && objectSnapCommand.AcceptsSnapResult(resolvedSnap))
            return false;

        objectSnapCommand.OnSnapPointRequested();
        RaiseStateChanged();
        return true;
    }

    private CadCursorMode ComputeCursorMode()
    {
        return CursorModeMapper.GetCursorMode(
            activeCommand,
            isIdleSelectMode,
            selectionInputMode);
    }

    public void HandleSelectionPick(ScPoint point)
        => HandleSelectionPickWithModifiers(point, PickModifierKeys.None);

    /// <summary>
    /// Ignored unless the command is collecting objects; in fence or polygon mode the click becomes
    /// a vertex. The IncludeLabels modifier flag is what requests appending to the current result.
    /// </summary>
    public void HandleSelectionPickWithModifiers(
        ScPoint point,
        PickModifierKeys modifiers)
    {
        if (activeCommand is not IObjectSelectionCommand selectionCommand ||
            !selectionCommand.IsSelectingObjects)
        {
            return;
        }

        if (TryHandleSelectionShapePoint(point, modifiers))
            return;

        bool append = modifiers.HasFlag(PickModifierKeys.IncludeLabels);
        SelectObject(selectionCommand, point, append);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    public void HandleWindowSelection(ScPoint start, ScPoint end, bool crossing)
        => HandleSelectionWindow(start, end, crossing, PickModifierKeys.None);

    /// <summary>
    /// The crossing flag comes from Intersections.IsXAscending on the two corners, so the same box
    /// acts as window or crossing depending on which corner came first.
    /// </summary>
    public void HandleAutoWindowSelection(ScPoint start, ScPoint end, PickModifierKeys modifiers)
        => HandleSelectionWindow(start, end, Intersections.IsXAscending(start, end), modifiers);

    /// <summary>
    /// An IObjectSelectionGeometryCommand may consume the box itself. Otherwise entities come from
    /// engine.QueryEntitiesInBox tagged Window or Crossing, and an empty result is still delivered,
    /// unlike the DeliverSelection path.
    /// </summary>
    public void HandleSelectionWindow(
        ScPoint start,
        ScPoint end,
        bool crossing,
        PickModifierKeys modifiers)
    {
        if (activeCommand is not IObjectSelectionCommand selectionCommand ||
            !selectionCommand.IsSelectingObjects)
        {
            return;
        }

        bool append = modifiers.HasFlag(PickModifierKeys.IncludeLabels);

        if (activeCommand is IObjectSelectionGeometryCommand geometrySelection &&
            geometrySelection.TryHandleSelectionBox(start, end, crossing, append))
        {
            CompleteIfFinished();
            RaiseStateChanged();
            return;
        }

        IReadOnlyList<ScEntity> selected = engine.QueryEntitiesInBox(start, end, crossing);
        selectionCommand.OnSelectionResult(
            selected,
            crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            append);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// Window picks reach only commands currently picking a window, never object selection.
    /// </summary>
    public void HandleWindowPick(ScPoint start, ScPoint end, bool crossing)
    {
        if (activeCommand is not IWindowPickCommand {IsPickingWindow: true} windowCommand)
            return;

        windowCommand.PickWindow(start, end, crossing);
        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// Tears down the running command and either installs an idle SelectCommand or leaves no
    /// command. Cancel runs on the old command before the field is cleared, and the command line is
    /// reset in both branches.
    /// </summary>
    public void ResetCommand(bool announce, bool restoreSelect)
    {
        // The async handler is detached before Cancel runs, so any Completed event raised during
        // cancellation never reaches OnAsyncCommandCompleted.
        DetachAsyncCommand();
        activeCommand?.Cancel();
        activeCommand = null;
        liveMouseHint = null;
        ClearSelectionShapeState();
        if (announce)
            commandLine.Record(StringTable.GetString18922());

        // The SelectCommand goes in through SetActiveCommand without Start, matching the resting
        // state the constructor creates.
        if (restoreSelect)
        {
            currentTool = CadToolKind.Text;
            SetActiveCommand(new SelectCommand(engine, commandLine));
            isIdleSelectMode = true;
            commandLine.Reset();
        }
        else
        {
            commandLine.Reset();
        }

        // At this point the shape mode is Fixed and the command is either null or an idle
        // SelectCommand, so TryCancelSelection passes its guards and deselects all entities.
        TryCancelSelection();
        RaiseStateChanged();
    }

    /// <summary>
    /// Cancels the running command and builds a new one for the tool kind. With announce, Start
    /// runs, drawing tools clear the selection and repeatable tools become the Enter-repeat target.
    /// Without it the command is installed silently and only the command line is reset, which for
    /// Text is the idle select state.
    /// </summary>
    private void SetTool(CadToolKind tool, bool announce)
    {
        DetachAsyncCommand();
        activeCommand?.Cancel();
        activeCommand = null;
        liveMouseHint = null;
        ClearSelectionShapeState();
        currentTool = tool;
        // Only Text without announce is idle; the public SetTool(CadToolKind.Text) starts a
        // non-idle SelectCommand.
        isIdleSelectMode = tool == CadToolKind.Text && !announce;

        // Each case builds a fresh command; this switch is the only mapping from tool kind to
        // command type used by SetTool, and a kind without a case leaves activeCommand null.
        switch (tool)
        {
            case CadToolKind.Time:
                activeCommand = new LineCommand(engine, commandLine);
                break;
            case CadToolKind.Boolean:
                activeCommand = new PolylineCommand(engine, commandLine);
                break;
            case CadToolKind.Choice:
                activeCommand = new CircleCommand(engine, commandLine);
                break;
            case CadToolKind.Email:
                activeCommand = new RectangleCommand(engine, commandLine);
                break;
            case CadToolKind.Phone:
                activeCommand = new PolygonCommand(engine, commandLine);
                break;
            case CadToolKind.Url:
                activeCommand = new BPolyCommand(engine, commandLine);
                break;
            case CadToolKind.Arc:
                activeCommand = new ArcCommand(engine, commandLine);
                break;
            case CadToolKind.Multiline:
                activeCommand = new SplineCommand(engine, commandLine);
                break;
            case CadToolKind.Readonly:
                activeCommand = new PointCommand(engine, commandLine);
                break;
            case CadToolKind.Hidden:
                activeCommand = new HatchCommand(engine, commandLine);
                break;
            case CadToolKind.Required:
                activeCommand = new RegionCommand(engine, commandLine);
                break;
            case CadToolKind.Optional:
                activeCommand = new EllipseCommand(engine, commandLine);
                break;
            case CadToolKind.Default:
                activeCommand = new XLineCommand(engine, commandLine);
                break;
            case CadToolKind.Custom:
                activeCommand = new RayCommand(engine, commandLine);
                break;
            case CadToolKind.Other:
                activeCommand = new DonutCommand(engine, commandLine);
                break;
            case CadToolKind.Extra:
                activeCommand = new TextCommand(engine, commandLine);
                break;
            case CadToolKind.Reserved:
                activeCommand = new MTextCommand(engine, commandLine);
                break;
            case CadToolKind.Legacy:
                // RequestTextEdit lets the command raise TextEditRequested through the controller.
                activeCommand = new TextEditCommand(engine, commandLine, RequestTextEdit);
                break;
            case CadToolKind.Deprecated:
                activeCommand = new BlockCommand(engine, commandLine);
                break;
            case CadToolKind.Text:
                activeCommand = new SelectCommand(engine, commandLine);
                break;
            case CadToolKind.Advanced:
                activeCommand = new EraseCommand(engine, commandLine);
                break;
            case CadToolKind.Unknown:
                activeCommand = new DeleteDuplicatesCommand(engine, commandLine);
                break;
            case CadToolKind.Date:
                activeCommand = new PanCommand(commandLine);
                break;
            case CadToolKind.Path:
                activeCommand = new MoveCommand(engine, commandLine);
                break;
            case CadToolKind.Color:
                activeCommand = new CopyCommand(engine, commandLine);
                break;
            case CadToolKind.Font:
                activeCommand = new RotateCommand(engine, commandLine);
                break;
            case CadToolKind.Range:
                activeCommand = new ScaleCommand(engine, commandLine);
                break;
            case CadToolKind.Decode:
                // A null sidecar is replaced by an empty CadNodSidecarData here, while the other
                // sidecar-aware commands receive it as is.
                activeCommand = new RescaleDiagramCommand(engine, commandLine, nodSidecarData ?? new CadNodSidecarData(), null);
                break;
            case CadToolKind.Basic:
                activeCommand = new OffsetCommand(engine, commandLine);
                break;
            case CadToolKind.Primary:
                activeCommand = new TrimCommand(engine, commandLine);
                break;
            case CadToolKind.Secondary:
                activeCommand = new ExtendCommand(engine, commandLine);
                break;
            case CadToolKind.Tertiary:
                activeCommand = new JoinCommand(engine, commandLine);
                break;
            case CadToolKind.Quaternary:
                activeCommand = new ExplodeCommand(engine, commandLine);
                break;
            case CadToolKind.Start:
                activeCommand = new BurstCommand(engine, commandLine);
                break;
            case CadToolKind.Finish:
                activeCommand = new MirrorCommand(engine, commandLine);
                break;
            case CadToolKind.Left:
                activeCommand = new FilletCommand(engine, commandLine);
                break;
            case CadToolKind.Right:
                activeCommand = new ChamferCommand(engine, commandLine);
                break;
            case CadToolKind.Top:
                activeCommand = new StretchCommand(engine, commandLine);
                break;
            case CadToolKind.Bottom:
                activeCommand = new ArrayCommand(engine, commandLine);
                break;
            case CadToolKind.Center:
                activeCommand = new BreakCommand(engine, commandLine);
                break;
            case CadToolKind.Middle:
                activeCommand = new BreakAtPointCommand(engine, commandLine);
                break;
            case CadToolKind.Wide:
                activeCommand = new BreakAtIntersectionsCommand(engine, commandLine);
                break;
            case CadToolKind.Narrow:
                activeCommand = new LengthenCommand(engine, commandLine);
                break;
            case CadToolKind.Small:
                activeCommand = new AlignCommand(engine, commandLine);
                break;
            case CadToolKind.Large:
                activeCommand = new PEditCommand(engine, commandLine);
                break;
            case CadToolKind.Light:
                activeCommand = new MakeClockwiseCommand(engine, commandLine);
                break;
            case CadToolKind.Dark:
                activeCommand = new MatchPropertiesCommand(engine, commandLine);
                break;
            case CadToolKind.Grid:
                activeCommand = new AreaCommand(engine, commandLine);
                break;
            case CadToolKind.List2:
                activeCommand = new DistanceCommand(commandLine, engine.DrawingUnits);
                break;
            case CadToolKind.Flow:
                // The formatter's length precision may come from the sidecar; see
                // CreateListCoordinateFormatter.
                activeCommand = new IdCommand(commandLine, CreateListCoordinateFormatter(), StringTable.GetString4947(), CadToolKind.Flow);
                break;
            case CadToolKind.Stack:
                activeCommand = new ListCommand(engine, commandLine, new EntityListReporter(engine.DrawingUnits));
                break;
            case CadToolKind.Wrap:
                activeCommand = new MeasureCommand(engine, commandLine);
                break;
            case CadToolKind.Fill:
                activeCommand = new DivideCommand(engine, commandLine);
                break;
            case CadToolKind.Fit:
                activeCommand = new PointStyleCommand(engine, commandLine);
                break;
            case CadToolKind.Scroll:
                activeCommand = new PointLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Zoom:
                activeCommand = new ImportPointsCommand(engine, commandLine);
                break;
            case CadToolKind.Pan:
                activeCommand = new CreatePointsCommand(engine, commandLine, new CreatePointsOptions(
                    CreatePointsMode.ExistingEntitiesSelection,
                    0.0,
                    null,
                    1,
                    StringTable.GetString18923(),
                    false), nodSidecarData);
                break;
            case CadToolKind.Rotate:
                // Several tool kinds share TinSummaryCommand and differ only in the two table
                // strings and the tool kind passed along.
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString4999(),
                    CadToolKind.Rotate,
                    StringTable.GetString18924());
                break;
            case CadToolKind.Skew:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5003(),
                    CadToolKind.Skew,
                    StringTable.GetString18925());
                break;
            case CadToolKind.Mirror:
                activeCommand = new CreateBreaklineCommand(engine, commandLine);
                break;
            case CadToolKind.Flip:
                activeCommand = new GenerateTinMeshCommand(engine, commandLine);
                break;
            case CadToolKind.Snap:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5009(),
                    CadToolKind.Snap,
                    StringTable.GetString18926());
                break;
            case CadToolKind.Grid2:
                activeCommand = new PasteSurfaceCommand(engine, commandLine);
                break;
            case CadToolKind.Ortho:
                activeCommand = new MakeContoursCommand(engine, commandLine);
                break;
            case CadToolKind.Polar:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5015(),
                    CadToolKind.Polar,
                    StringTable.GetString18927());
                break;
            case CadToolKind.Track:
                activeCommand = new RaindropCommand(engine, commandLine);
                break;
            case CadToolKind.Lock:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5020(),
                    CadToolKind.Lock,
                    StringTable.GetString18928());
                break;
            case CadToolKind.Unlock:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5022(),
                    CadToolKind.Unlock,
                    StringTable.GetString18929());
                break;
            case CadToolKind.Pin:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5024(),
                    CadToolKind.Pin,
                    StringTable.GetString18930());
                break;
            case CadToolKind.Unpin:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5026(),
                    CadToolKind.Unpin,
                    StringTable.GetString18931());
                break;
            case CadToolKind.Dock:
                activeCommand = new TinSummaryCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5028(),
                    CadToolKind.Dock,
                    StringTable.GetString18932());
                break;
            case CadToolKind.Float:
                activeCommand = new TrackElevationCommand(engine, commandLine);
                break;
            case CadToolKind.Hide:
                activeCommand = new Create3DPointGridCommand(engine, commandLine);
                break;
            case CadToolKind.Show:
                activeCommand = new TextToPointsCommand(engine, commandLine);
                break;
            case CadToolKind.Toggle:
                activeCommand = new ParcelNumberLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Enable:
                activeCommand = new AreaLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Disable:
                activeCommand = new ClaimantLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Select:
                // Every flag of TableClaimantOptions is passed as true.
                activeCommand = new ClaimantTableCommand(
                    engine,
                    nodSidecarData,
                    commandLine,
                    new TableClaimantOptions(true, true, true, true, true, true, true));
                break;
            case CadToolKind.Deselect:
                activeCommand = new BlockParcelLabelCommand(engine, commandLine, null);
                break;
            case CadToolKind.Group2:
                activeCommand = new TemporarySegmentLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Ungroup:
                activeCommand = new CenterParcelLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Align:
                activeCommand = new CalloutLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Distribute:
                activeCommand = new CornerNumberLabelCommand(engine, commandLine, nodSidecarData);
                break;
            case CadToolKind.Sort:
                activeCommand = new UpdateCornerNoLabelsCommand(engine, commandLine);
                break;
            case CadToolKind.Filter:
                // The sidecar's string values are collected each time this tool starts, or null is
                // passed when there is no sidecar.
                activeCommand = new SegmentDistanceLabelCommand(
                    engine,
                    commandLine,
                    new LabelDistanceOnlyDialogResult(
                        LabelDistanceOnlyMethod.StationOffset,
                        LabelDistanceOnlyStyle.BracketedArrowAssembly),
                    nodSidecarData == null
                        ? null
                        : SidecarStore.CollectStringValues(nodSidecarData, StringTable.GetString1635()));
                break;
            case CadToolKind.Search:
                activeCommand = new PointCoordinateLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Index:
                activeCommand = new BoundaryCoordinateLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Merge:
                activeCommand = new TextHeightCommand(engine, commandLine, nodSidecarData);
                break;
            case CadToolKind.Split:
                activeCommand = new TextWidthFactorCommand(engine, commandLine);
                break;
            case CadToolKind.Insert:
                // TextTransformCommand gets its action as a lambda over the text tools, drawing
                // and chosen entities. Insert passes null for the last two arguments, while Append
                // and Prepend pass a string and a formatter that wraps the value between two table
                // strings.
                activeCommand = new TextTransformCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5087(),
                    CadToolKind.Insert,
                    (tools, drawing, entities) => tools.NormalizeSpacing(drawing, entities),
                    null,
                    null);
                break;
            case CadToolKind.Append:
                activeCommand = new TextTransformCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5091(),
                    CadToolKind.Append,
                    (tools, drawing, entities) => tools.FormatTexts(drawing, entities),
                    StringTable.GetString18933(),
                    value => $"{StringTable.GetString25140()}{value}{StringTable.GetString22788()}");
                break;
            case CadToolKind.Prepend:
                activeCommand = new TextTransformCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5093(),
                    CadToolKind.Prepend,
                    (tools, drawing, entities) => tools.ApplyCaseStyleToTexts(drawing, entities),
                    StringTable.GetString18934(),
                    value => $"{StringTable.GetString25141()}{value}{StringTable.GetString22788()}");
                break;
            case CadToolKind.Remove:
                activeCommand = new AlignTextToSegmentCommand(engine, commandLine);
                break;
            case CadToolKind.Clear2:
                activeCommand = new GeoLabelCommand(engine, commandLine);
                break;
            case CadToolKind.Reset2:
                activeCommand = new GeoCalcCommand(commandLine);
                break;
            case CadToolKind.Apply:
                activeCommand = new IdCommand(commandLine, CreateListCoordinateFormatter(), StringTable.GetString17348(), CadToolKind.Apply);
                break;
            case CadToolKind.Commit:
                // Each layer pick applies one LayerManager action to the picked entity and records
                // a line with the result and layer name; the lambdas are static, so they capture
                // nothing from the controller.
                activeCommand = CreateLayerPickCommand(
                    StringTable.GetString5102(),
                    CadToolKind.Commit,
                    static (layers, drawing, history, entity) =>
                    {
                        int changedCount = layers.SelectEntitiesOnSameLayer(drawing, entity);
                        history.Record($"{changedCount}{StringTable.GetString25142()}{entity.LayerName}{StringTable.GetString4486()}");
                    });
                break;
            case CadToolKind.Rollback:
                activeCommand = CreateLayerPickCommand(
                    StringTable.GetString5104(),
                    CadToolKind.Rollback,
                    static (layers, drawing, history, entity) =>
                    {
                        bool frozen = layers.FreezeEntityLayer(drawing, entity);
                        history.Record(frozen
                            ? StringTable.GetString9985() + entity.LayerName + StringTable.GetString25144()
                            : StringTable.GetString9985() + entity.LayerName + StringTable.GetString25143());
                    });
                break;
            case CadToolKind.Validate:
                // LayerAllCommand applies a drawing-wide layer action with no entity pick.
                activeCommand = new LayerAllCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5106(),
                    CadToolKind.Validate,
                    static (layers, drawing) => layers.ThawAllLayers(drawing));
                break;
            case CadToolKind.Normalize:
                activeCommand = CreateLayerPickCommand(
                    StringTable.GetString5108(),
                    CadToolKind.Normalize,
                    static (layers, drawing, history, entity) =>
                    {
                        int changedCount = layers.LockEntityLayer(drawing, entity);
                        history.Record($"{changedCount}{StringTable.GetString25145()}{entity.LayerName}{StringTable.GetString25146()}");
                    });
                break;
            case CadToolKind.Format:
                activeCommand = CreateLayerPickCommand(
                    StringTable.GetString5110(),
                    CadToolKind.Format,
                    static (layers, drawing, history, entity) =>
                    {
                        int changedCount = layers.IsolateEntityLayer(drawing, entity);
                        history.Record($"{changedCount}{StringTable.GetString25147()}{entity.LayerName}{StringTable.GetString25148()}");
                    });
                break;
            case CadToolKind.Parse:
                activeCommand = new LayerAllCommand(
                    engine,
                    commandLine,
                    StringTable.GetString5112(),
                    CadToolKind.Parse,
                    static (layers, drawing) => layers.TurnOnAllLayers(drawing));
                break;
            case CadToolKind.Encode:
                activeCommand = new ConvertLayerCommand(engine, commandLine);
                break;
            // Kinds without a case, including CadToolKind.Number used by zoom, leave no command;
            // the code after the switch reports them.
            default:
                activeCommand = null;
                break;
        }

        // The async command is attached before Start so that a completion raised during start is
        // seen.
        AttachAsyncCommand(activeCommand);

        if (activeCommand is not null)
        {
            // Only kinds in IsDrawingTool clear the selection on start; all other tools start with
            // the current selection intact.
            if (announce && IsDrawingTool(tool))
                engine.Selection.DeselectAll(engine.Entities);
            // Text and Date are not remembered, so Enter repeats the last other tool rather than
            // SelectCommand or PanCommand.
            if (announce && IsRepeatableTool(tool))
                currentTask = tool;
            if (announce)
            {
                // Start may already finish the command, so completion is checked at once.
                activeCommand.Start();
                CompleteIfFinished();
            }
            else
            {
                commandLine.Reset();
            }

            RaiseStateChanged();
            return;
        }

        // The transcript gets the upper-cased kind name and an error line, and no command is
        // installed.
        commandLine.Record(tool.ToString().ToUpperInvariant() + StringTable.GetString18935());
        commandLine.Reset();
        RaiseStateChanged();
    }

    /// <summary>
    /// Replays currentTask through the announcing SetTool, so the tool starts afresh with Start;
    /// with no remembered tool only the command line is reset.
    /// </summary>
    private void ResumeLastTool()
    {
        if (currentTask is { } tool)
        {
            SetTool(tool);
            return;
        }

        commandLine.Reset();
        RaiseStateChanged();
    }

    private static bool IsRepeatableTool(CadToolKind tool)
        => tool != CadToolKind.Text && tool != CadToolKind.Date;

    /// <summary>
    /// Hidden and Required are not listed, so starting those tools leaves the selection in place.
    /// </summary>
    private static bool IsDrawingTool(CadToolKind tool)
    {
        return tool is CadToolKind.Time or CadToolKind.Boolean or CadToolKind.Choice
            or CadToolKind.Email or CadToolKind.Phone or CadToolKind.Url
            or CadToolKind.Arc or CadToolKind.Multiline or CadToolKind.Readonly
            or CadToolKind.Optional or CadToolKind.Default or CadToolKind.Custom
            or CadToolKind.Other or CadToolKind.Extra or CadToolKind.Reserved;
    }

    /// <summary>
    /// Matches two table keywords after trimming and upper-casing. A match clears the selection
    /// first and then resets with an announcement into select mode, so a cancel ends with nothing
    /// selected and an idle SelectCommand.
    /// </summary>
    private bool TryHandleCancelKeyword(string text)
    {
        string upper = text.Trim().ToUpperInvariant();
        if (upper == StringTable.GetString16884() || upper == StringTable.GetString17670())
        {
            engine.Selection.DeselectAll(engine.Entities);
            ResetCommand(announce: true, restoreSelect: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles object-selection keywords while the command collects objects. With a shape open only
    /// the two undo entries are accepted, removing the last vertex. Otherwise keywords open a fence
    /// or a window or crossing polygon, or deliver the previous selection, the last entity or all
    /// visible entities. Anything else returns false so routing continues.
    /// </summary>
    private bool TryHandleSelectionOption(string text)
    {
        if (activeCommand is not IObjectSelectionCommand selectionCommand ||
            !selectionCommand.IsSelectingObjects)
        {
            return false;
        }

        string upper = text.Trim().ToUpperInvariant();
        if (selectionInputMode != SelectionShapeMode.Fixed)
        {
            // These are the entries TryRunNamedCommand maps to engine.Undo; inside a shape they
            // remove a vertex instead of undoing drawing changes. Any other text, including
            // another option keyword, is declined while a shape is open.
            if (upper != StringTable.GetString5546() && upper != StringTable.GetString4406())
                return false;

            // An empty polygon list is left alone; for the fence, empty-list handling is up to
            // PolylineBuilder.RemoveLastPoint.
            if (selectionInputMode == SelectionShapeMode.Auto)
                freeformSelectionPoints.RemoveLastPoint();
            else if (selectionShapePoints.Count > 0)
                selectionShapePoints.RemoveAt(selectionShapePoints.Count - 1);
            PromptSelectionShape();
            return true;
        }

        // Opening a fence clears both point stores, so vertices from an earlier shape cannot carry
        // over.
        if (upper == "F" || upper == StringTable.GetString18936())
        {
            selectionInputMode = SelectionShapeMode.Auto;
            freeformSelectionPoints.ClearPoints();
            selectionShapePoints.Clear();
            commandLine.Record(StringTable.GetString18946());
            return true;
        }

        if (IsAnyOf(upper,
                StringTable.GetString18937(),
                StringTable.GetString18938(),
                StringTable.GetString18941(),
                StringTable.GetString18942()))
        {
            selectionInputMode = SelectionShapeMode.Stretch;
            selectionShapePoints.Clear();
            commandLine.Record(StringTable.GetString18947());
            return true;
        }

        // GetString15973 is also among the Color tool names; while objects are being selected,
        // this branch claims it first.
        if (IsAnyOf(upper,
                StringTable.GetString15973(),
                StringTable.GetString18939(),
                StringTable.GetString18943(),
                StringTable.GetString18944()))
        {
            selectionInputMode = SelectionShapeMode.Minimum;
            selectionShapePoints.Clear();
            commandLine.Record(StringTable.GetString18948());
            return true;
        }

        if (upper == "P" || upper == StringTable.GetString18940())
        {
            // Previous means the entities currently marked selected in the drawing.
            DeliverSelection(selectionCommand, engine.Selection.GetSelectedEntities(engine.Entities), CadSelectionResultKind.Previous, false);
            return true;
        }

        if (upper == "L" || upper == StringTable.GetString18945())
        {
            // The last entity is whatever FindLastEntity returns among those
            // engine.IsEntityVisible accepts, wrapped as a one-item list; with none, the empty
            // list makes DeliverSelection record a message.
            ScEntity? last = engine.Selection.FindLastEntity(engine.Entities, engine.IsEntityVisible);
            IReadOnlyList<ScEntity> lastSelection = last is not null
                ? new SingleItemList<ScEntity>(last)
                : Array.Empty<ScEntity>();
            DeliverSelection(selectionCommand, lastSelection, CadSelectionResultKind.Last, false);
            return true;
        }

        if (upper == StringTable.GetString876())
        {
            // Visible entities are copied into a list before delivery, snapshotting the
            // enumerable.
            DeliverSelection(selectionCommand, engine.VisibleEntities.ToList(), CadSelectionResultKind.All, false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes the point as a vertex only in fence or polygon mode while objects are collected; in
    /// Fixed mode it returns false so the caller treats the point as a normal pick.
    /// </summary>
    private bool TryHandleSelectionShapePoint(ScPoint point, PickModifierKeys modifiers)
    {
        if (activeCommand is not IObjectSelectionCommand selectionCommand ||
            !selectionCommand.IsSelectingObjects)
        {
            return false;
        }

        if (selectionInputMode == SelectionShapeMode.Fixed)
            return false;

        if (selectionInputMode == SelectionShapeMode.Auto)
            freeformSelectionPoints.AddPoint(point);
        else
            selectionShapePoints.Add(point);

        PromptSelectionShape();
        return true;
    }

    /// <summary>
    /// Closes the shape built so far, or discards it if the command stopped collecting objects.
    /// With too few points the shape stays open with a message and a re-prompt. Otherwise the
    /// command or the engine resolves entities, and the shape state is cleared before completion is
    /// checked. In Fixed mode nothing happens.
    /// </summary>
    private void CompleteObjectSelectionShape()
    {
        if (activeCommand is not IObjectSelectionCommand selectionCommand ||
            !selectionCommand.IsSelectingObjects)
        {
            ClearSelectionShapeState();
            return;
        }

        if (selectionInputMode == SelectionShapeMode.Auto)
        {
            if (!freeformSelectionPoints.CanComplete)
            {
                commandLine.Record(StringTable.GetString18949());
                PromptSelectionShape();
                return;
            }

            // A fence-aware command may consume the raw fence points itself, in which case no
            // count line is recorded.
            if (activeCommand is IFenceSelectionCommand fenceCommand &&
                fenceCommand.TryHandleFence(freeformSelectionPoints.Points, false))
            {
                ClearSelectionShapeState();
                CompleteIfFinished();
                return;
            }

            // The cast picks the FindEntities overload that takes a Func<ScEntity, bool> and
            // passes null for it.
            IReadOnlyList<ScEntity> fenced = freeformSelectionPoints.FindEntities(engine, (Func<ScEntity, bool>?)null);
            selectionCommand.OnSelectionResult(fenced, CadSelectionResultKind.Fence, false);
            commandLine.Record($"{StringTable.GetString18950()}{fenced.Count}{StringTable.GetString18951()}");
            commandLine.Record(StringTable.GetString18952());
            ClearSelectionShapeState();
            CompleteIfFinished();
            return;
        }

        if (selectionInputMode is SelectionShapeMode.Stretch or SelectionShapeMode.Minimum)
        {
            // A polygon needs at least three vertices; with fewer the shape stays open.
            if (selectionShapePoints.Count < 3)
            {
                commandLine.Record(StringTable.GetString18953());
                PromptSelectionShape();
                return;
            }

            // Example: three vertices in Minimum mode give crossing true and the CrossingPolygon
            // tag; in Stretch mode the same vertices give WindowPolygon.
            bool crossing = selectionInputMode == SelectionShapeMode.Minimum;
            if (activeCommand is IObjectSelectionGeometryCommand geometrySelection &&
                geometrySelection.TryHandleSelectionPolygon(selectionShapePoints, crossing, false))
            {
                commandLine.Record(StringTable.GetString18952());
                ClearSelectionShapeState();
                CompleteIfFinished();
                return;
            }

            IReadOnlyList<ScEntity> selected = engine.QueryEntitiesInPolygon(selectionShapePoints, crossing);
            selectionCommand.OnSelectionResult(
                selected,
                crossing ? CadSelectionResultKind.CrossingPolygon : CadSelectionResultKind.WindowPolygon,
                false);
            commandLine.Record(
                $"{(crossing ? StringTable.GetString18955() : StringTable.GetString18954())}{StringTable.GetString18956()}{selected.Count}{StringTable.GetString18951()}");
            commandLine.Record(StringTable.GetString18952());
            ClearSelectionShapeState();
            CompleteIfFinished();
        }
    }

    /// <summary>
    /// Resolves one click to at most one entity, except that a deferring polyline tray command may
    /// receive overlapping polylines. A miss goes to DeliverSelection, or to
    /// AdjoiningParcelInfoSelectionCommand with the click point, and a hit goes to
    /// OnSelectionPicked.
    /// </summary>
    private void SelectObject(IObjectSelectionCommand selectionCommand, ScPoint point, bool append)
    {
        // Candidates are collected with the pixel tolerance. PickEntityAt then narrows them using the
        // world-unit tolerance computed below.
        IReadOnlyList<ScEntity> candidates = engine.HitTestEntities(point, engine.PickToleranceScreenPixels);
        IPolylineTraySelectionCommand? trayCommand = selectionCommand as IPolylineTraySelectionCommand;

        // Tray handling applies only to fresh picks, not appends, and skips polylines the command
        // rejects or already holds.
        if (trayCommand is not null && trayCommand.DeferCompletion && !append)
        {
            List<ScPolyline> polylines = candidates
                .OfType<ScPolyline>()
                .Where(trayCommand.CanSelectPolyline)
                .Where(polyline => !trayCommand.SelectedPolylines.Contains(polyline))
                .ToList();

            // Two or more candidates go to the host through PolylineDisambiguationRequested with
            // the click point; nothing is selected on this path.
            if (polylines.Count >= 2)
            {
                PolylineDisambiguationRequested?.Invoke(this, new PickCandidatesEventArgs(point, polylines));
                return;
            }

            // A single new candidate goes straight to the command as a Pick result and skips
            // PickEntityAt.
            if (polylines.Count == 1)
            {
                trayCommand.OnSelectionResult(polylines, CadSelectionResultKind.Picked, false);
                return;
            }
        }

        // The pixel tolerance is floored at one pixel, then converted to world units. Example: 5
        // pixels at ZoomScale 2 gives 2.5; 0.5 pixels at ZoomScale 4 uses 1 pixel and gives 0.25.
        float tolerance = MathF.Max(1f, engine.PickToleranceScreenPixels) / engine.Viewport.ZoomScale;
        ScEntity? picked = engine.Selection.PickEntityAt(point, candidates, tolerance);
        IReadOnlyList<ScEntity> selected = picked is not null
            ? new SingleItemList<ScEntity>(picked)
            : Array.Empty<ScEntity>();

        if (selected.Count == 0)
        {
            // This command receives empty picks with the click point through OnSelectionPicked,
            // bypassing the empty-selection message.
            if (selectionCommand is AdjoiningParcelInfoSelectionCommand)
            {
                selectionCommand.OnSelectionPicked(selected, point, append);
                return;
            }

            DeliverSelection(selectionCommand, selected, CadSelectionResultKind.Picked, append);
            return;
        }

        selectionCommand.OnSelectionPicked(selected, point, append);
    }

    /// <summary>
    /// Empty results never reach the command: a message for Previous, Last or any other kind is
    /// recorded and the select prompt is repeated. Non-empty results go to OnSelectionResult with
    /// their kind and append flag.
    /// </summary>
    private void DeliverSelection(
        IObjectSelectionCommand selectionCommand,
        IReadOnlyList<ScEntity> entities,
        CadSelectionResultKind kind,
        bool append)
    {
        if (entities.Count == 0)
        {
            commandLine.Record(kind switch
            {
                CadSelectionResultKind.Previous => StringTable.GetString18957(),
                CadSelectionResultKind.Last => StringTable.GetString18958(),
                _ => StringTable.GetString18959()
            });
            PromptSelectObjects();
            return;
        }

        selectionCommand.OnSelectionResult(entities, kind, append);
    }

    /// <summary>
    /// With no vertices, the mode's opening prompt is repeated; otherwise a progress line combines
    /// the vertex count with the shape name. Example: two vertices in Stretch mode record the count
    /// 2 followed by the Stretch name.
    /// </summary>
    private void PromptSelectionShape()
    {
        int count = selectionInputMode == SelectionShapeMode.Auto
            ? freeformSelectionPoints.Count
            : selectionShapePoints.Count;

        if (count == 0)
        {
            commandLine.Record(selectionInputMode switch
            {
                SelectionShapeMode.Auto => StringTable.GetString18946(),
                SelectionShapeMode.Stretch => StringTable.GetString18947(),
                SelectionShapeMode.Minimum => StringTable.GetString18948(),
                _ => StringTable.GetString18960()
            });
            return;
        }

        string shapeName = selectionInputMode switch
        {
            SelectionShapeMode.Auto => StringTable.GetString18961(),
            SelectionShapeMode.Stretch => StringTable.GetString10422(),
            SelectionShapeMode.Minimum => StringTable.GetString18962(),
            _ => StringTable.GetString18963()
        };
        commandLine.Record($"{count}{StringTable.GetString8456()}{shapeName}{StringTable.GetString18964()}");
    }

    private void PromptSelectObjects()
    {
        commandLine.Record(StringTable.GetString18960());
    }

    /// <summary>
    /// Mode and both point stores are reset together.
    /// </summary>
    private void ClearSelectionShapeState()
    {
        selectionInputMode = SelectionShapeMode.Fixed;
        selectionShapePoints.Clear();
        freeformSelectionPoints.ClearPoints();
    }

    /// <summary>
    /// PolylineBuilder draws a fence preview, using the cursor as its rubber point, or the last
    /// vertex when no cursor is known. Polygon previews draw edges between vertices, a rubber line
    /// to the cursor and small square markers in screen space.
    /// </summary>
    private void DrawSelectionShapePreview(SKCanvas canvas, bool loadActive)
    {
        if (selectionInputMode == SelectionShapeMode.Auto)
        {
            // With an empty fence and no cursor, LastOrDefault yields a default ScPoint.
            freeformSelectionPoints.SetRubberPoint(liveMouseHint ?? freeformSelectionPoints.Points.LastOrDefault());
            freeformSelectionPoints.Draw(canvas, engine.Viewport, loadActive);
            return;
        }

        if (selectionInputMode == SelectionShapeMode.Fixed || selectionShapePoints.Count == 0)
            return;

        // loadActive picks the lighter color of each pair; Minimum is green and Stretch teal.
        SKColor color = selectionInputMode switch
        {
            SelectionShapeMode.Minimum => loadActive ? new SKColor(85, 229, 157) : new SKColor(0, 118, 70),
            SelectionShapeMode.Stretch => loadActive ? new SKColor(34, 216, 200) : new SKColor(0, 120, 130),
            _ => loadActive ? SKColors.White : SKColors.Black
        };

        using SKPaint linePaint = new()
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            PathEffect = selectionInputMode == SelectionShapeMode.Minimum
                ? SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f)
                : null
        };

        // Edges join consecutive vertices only; this preview does not close the polygon back to
        // its first vertex.
        for (int i = 0; i < selectionShapePoints.Count - 1; i++)
        {
            canvas.DrawLine(
                engine.Viewport.WorldToScreen(selectionShapePoints[i]),
                engine.Viewport.WorldToScreen(selectionShapePoints[i + 1]),
                linePaint);
        }

        if (liveMouseHint is { } hint)
        {
            ScPoint last = selectionShapePoints[selectionShapePoints.Count - 1];
            // The rubber line is skipped when the cursor is within 0.01 world units of the last
            // vertex on both axes.
            if (Math.Abs(hint.PreciseX - last.PreciseX) > 0.01f || Math.Abs(hint.PreciseY - last.PreciseY) > 0.01f)
                canvas.DrawLine(engine.Viewport.WorldToScreen(last), engine.Viewport.WorldToScreen(hint), linePaint);
        }

        using SKPaint markerPaint = new()
        {
            Color = color,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Fill
        };

        foreach (ScPoint shapePoint in selectionShapePoints)
        {
            SKPoint screen = engine.Viewport.WorldToScreen(shapePoint);
            // Each marker is a 4-pixel square centered on the vertex, starting 2 pixels left of
            // and above it.
            canvas.DrawRect(screen.X - 2f, screen.Y - 2f, 4f, 4f, markerPaint);
        }
    }

    /// <summary>
    /// Maps an upper-cased name to an action. The tool table is searched first, then the app tool
    /// table, then fixed names for custom commands, clipboard, undo and redo, zoom, view requests,
    /// diagnostics and XData. The first match wins, so a name in an earlier table shadows later
    /// branches. Names left over go to TryHandleUnavailableCommand.
    /// </summary>
    private bool TryRunNamedCommand(string text)
    {
        string upper = text.Trim().ToUpperInvariant();

        foreach ((CadToolKind tool, string[] names) in GetToolCommandNames())
        {
            if (IsAnyOf(upper, names))
            {
                SetTool(tool);
                return true;
            }
        }

        // App tool names prefer the host: names[0] is raised through AppCommandRequested, and the
        // local tool starts through SetTool only when no one subscribes.
        foreach ((CadToolKind tool, string[] names) in GetAppToolCommandNames())
        {
            if (!IsAnyOf(upper, names))
                continue;

            if (TryRaiseAppCommand(names[0]))
                return true;

            SetTool(tool);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString5547(), StringTable.GetString4874()))
        {
            StartCustomCommand(new InsertCommand(engine, commandLine, null), CadToolKind.Deprecated, true);
            return true;
        }

        // Some names only record two message lines and reset the command line; no command starts.
        if (IsAnyOf(upper, StringTable.GetString5543(), StringTable.GetString18965()))
        {
            commandLine.Record(StringTable.GetString19011());
            commandLine.Record(StringTable.GetString19012());
            commandLine.Reset();
            return true;
        }

        if (upper == StringTable.GetString4514())
        {
            // Clipboard commands get the GetClipboardText delegate rather than the strings, so
            // they read whatever SetClipboardText stored last.
            StartCustomCommand(new ClipboardCopyCommand(engine, clipboard, commandLine, GetClipboardText), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString9181(), StringTable.GetString4512()))
        {
            StartCustomCommand(new CutCommand(engine, clipboard, commandLine, GetClipboardText), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString4513())
        {
            StartCustomCommand(new CopyBaseCommand(engine, clipboard, commandLine, GetClipboardText), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString18966(), StringTable.GetString17684(), StringTable.GetString4516()))
        {
            // The two PasteCommand names differ only in the fourth argument, false here and true
            // for the next one.
            StartCustomCommand(new PasteCommand(engine, clipboard, commandLine, false, null, StringTable.GetString4711(), null, null), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString4718())
        {
            StartCustomCommand(new PasteCommand(engine, clipboard, commandLine, true, null, StringTable.GetString4711(), null, null), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString4710())
        {
            commandLine.Record(StringTable.GetString19013());
            commandLine.Record(StringTable.GetString19014());
            commandLine.Reset();
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString4515(), StringTable.GetString18967(), StringTable.GetString17687()))
        {
            StartCustomCommand(new PasteAsBlockCommand(engine, clipboard, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString17695(), StringTable.GetString4720()))
        {
            commandLine.Record(StringTable.GetString19015());
            commandLine.Record(StringTable.GetString19016());
            commandLine.Reset();
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16753(), StringTable.GetString18969()))
        {
            // Two names create BoundaryEncoderCommand with different table strings; only this one
            // is remembered for Enter-repeat.
            StartCustomCommand(new BoundaryEncoderCommand(engine, commandLine, StringTable.GetString5035()), CadToolKind.Boolean, true);
            return true;
        }

        if (upper == StringTable.GetString18970())
        {
            StartCustomCommand(new ImportParcelTextCommand(engine, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16795(), StringTable.GetString18971()))
        {
            StartCustomCommand(new ParcelCsvCommand(engine, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString5041())
        {
            StartCustomCommand(new PolylineByDirectionCommand(engine, commandLine), CadToolKind.Boolean, true);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16751(), StringTable.GetString18972()))
        {
            StartCustomCommand(new ParcelSubdivisionCommand(engine, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString18973())
        {
            StartCustomCommand(new BoundaryEncoderCommand(engine, commandLine, StringTable.GetString5044()), CadToolKind.Boolean, false);
            return true;
        }

        if (upper == StringTable.GetString18974())
        {
            StartCustomCommand(new AdjoiningParcelLineCommand(engine, commandLine), CadToolKind.Text, true);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString14565(), StringTable.GetString18975()))
        {
            StartCustomCommand(new AdjoiningParcelNameCommand(engine, commandLine), CadToolKind.Extra, true);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString15530(), StringTable.GetString5050()))
        {
            StartCustomCommand(new ParcelDefinitionCommand(engine, commandLine, false, null, null, null, true), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16752(), StringTable.GetString18976()))
        {
            StartCustomCommand(new ParcelDefinitionCommand(engine, commandLine, true, null, null, null, true), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString16796())
        {
            StartCustomCommand(new ParcelDatabaseCommand(engine, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString5056())
        {
            StartCustomCommand(new BoundaryPolylineCommand(engine, commandLine, true), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString16780())
        {
            StartCustomCommand(new BoundaryPolylineCommand(engine, commandLine, false), CadToolKind.Text, false);
            return true;
        }

        if (upper == StringTable.GetString18977())
        {
            StartCustomCommand(new ReconstructLdcPolylineCommand(engine, commandLine), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16778(), StringTable.GetString18978()))
        {
            StartCustomCommand(new TransferCornerOneCommand(engine, commandLine, nodSidecarData), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString17567(), StringTable.GetString18979()))
        {
            StartCustomCommand(new InsertRemoveCornerCommand(engine, commandLine, nodSidecarData, null), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16779(), StringTable.GetString18980()))
        {
            StartCustomCommand(new ModifyBoundaryVertexCommand(engine, commandLine, null, ModifyBoundaryVertexMode.Move), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16782(), StringTable.GetString18981()))
        {
            StartCustomCommand(new EditBoundaryCoordinatesCommand(engine, commandLine, null), CadToolKind.Text, false);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString5546(), StringTable.GetString4406()))
        {
            // Undo and Redo report only through the transcript; callers raise StateChanged once
            // this returns true.
            if (engine.Undo())
                commandLine.Record(StringTable.GetString19017());
            else
                commandLine.Record(StringTable.GetString9433());
            return true;
        }

        if (upper == StringTable.GetString4511())
        {
            if (engine.Redo())
                commandLine.Record(StringTable.GetString19018());
            else
                commandLine.Record(StringTable.GetString19019());
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString5556(), StringTable.GetString4723()))
        {
            StartZoomCommand(null);
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString17056(), StringTable.GetString4731()))
        {
            // Asks the host for a view change and records a confirmation line; the active command
            // is unchanged.
            ViewCommandRequested?.Invoke(StringTable.GetString4731());
            commandLine.Record(StringTable.GetString19020());
            return true;
        }

        if (upper == StringTable.GetString16885())
        {
            // Flips a global diagnostics flag and records its new state.
            bool enabled = CadPointDebugDiagnostics.Toggle();
            commandLine.Record(StringTable.GetString19021() + (enabled ? StringTable.GetString934() : StringTable.GetString933()) + StringTable.GetString4486());
            return true;
        }

        if (upper == StringTable.GetString4504())
        {
            ViewCommandRequested?.Invoke(StringTable.GetString4504());
            return true;
        }

        if (upper == StringTable.GetString4506())
        {
            ViewCommandRequested?.Invoke(StringTable.GetString4506());
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString17068(), StringTable.GetString4503()))
        {
            ViewCommandRequested?.Invoke(StringTable.GetString4503());
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString17385(), StringTable.GetString4941()))
        {
            // XData commands are swapped in directly: the old command is cancelled, the async
            // subscription is moved, Text becomes the current tool and idle mode is left before
            // Start runs.
            DetachAsyncCommand();
            activeCommand?.Cancel();
            activeCommand = new XDataCommand(engine, commandLine);
            AttachAsyncCommand(activeCommand);
            currentTool = CadToolKind.Text;
            isIdleSelectMode = false;
            activeCommand.Start();
            RaiseStateChanged();
            return true;
        }

        if (IsAnyOf(upper, StringTable.GetString16735(), StringTable.GetString16736()))
        {
            DetachAsyncCommand();
            activeCommand?.Cancel();
            activeCommand = new XDataListCommand(engine, commandLine);
            AttachAsyncCommand(activeCommand);
            currentTool = CadToolKind.Text;
            isIdleSelectMode = false;
            activeCommand.Start();
            RaiseStateChanged();
            return true;
        }

        // Anything left is checked against a short list of known but unavailable commands.
        return TryHandleUnavailableCommand(upper);
    }

    /// <summary>
    /// Builds a fresh table on each call, pairing each tool kind with its accepted names. Entries
    /// are scanned in order and names must match exactly, so they are compared with already
    /// upper-cased input.
    /// </summary>
    private static (CadToolKind Tool, string[] Names)[] GetToolCommandNames()
    {
        return new (CadToolKind, string[])[]
        {
            (CadToolKind.Time, new[] { StringTable.GetString5323(), StringTable.GetString4834() }),
            (CadToolKind.Boolean, new[] { StringTable.GetString5604(), StringTable.GetString4835(), StringTable.GetString17083() }),
            (CadToolKind.Choice, new[] { StringTable.GetString5325(), StringTable.GetString4836() }),
            (CadToolKind.Email, new[] { StringTable.GetString17088(), StringTable.GetString17089(), StringTable.GetString4838() }),
            (CadToolKind.Phone, new[] { StringTable.GetString17092(), StringTable.GetString4840() }),
            (CadToolKind.Url, new[] { StringTable.GetString17106(), StringTable.GetString17105(), StringTable.GetString4850() }),
            (CadToolKind.Arc, new[] { StringTable.GetString5549(), StringTable.GetString4841() }),
            (CadToolKind.Multiline, new[] { StringTable.GetString17097(), StringTable.GetString4843() }),
            (CadToolKind.Readonly, new[] { StringTable.GetString17100(), StringTable.GetString4844() }),
            (CadToolKind.Hidden, new[] { StringTable.GetString1819(), StringTable.GetString4848() }),
            (CadToolKind.Required, new[] { StringTable.GetString17109(), StringTable.GetString4857() }),
            (CadToolKind.Optional, new[] { StringTable.GetString17112(), StringTable.GetString4859() }),
            (CadToolKind.Default, new[] { StringTable.GetString17115(), StringTable.GetString4861() }),
            (CadToolKind.Custom, new[] { StringTable.GetString4863() }),
            (CadToolKind.Other, new[] { StringTable.GetString17120(), StringTable.GetString4865() }),
            (CadToolKind.Extra, new[] { StringTable.GetString5544(), StringTable.GetString4866(), StringTable.GetString17123() }),
            (CadToolKind.Reserved, new[] { StringTable.GetString17126(), StringTable.GetString4868() }),
            (CadToolKind.Legacy, new[] { StringTable.GetString17284(), StringTable.GetString17285(), StringTable.GetString4916(), StringTable.GetString17286() }),
            (CadToolKind.Deprecated, new[] { StringTable.GetString5558(), StringTable.GetString4872() }),
            (CadToolKind.Advanced, new[] { StringTable.GetString3445(), StringTable.GetString4407(), StringTable.GetString17222(), StringTable.GetString5636() }),
            (CadToolKind.Unknown, new[] { StringTable.GetString4899(), StringTable.GetString17289(), StringTable.GetString17290() }),
            (CadToolKind.Text, new[] { StringTable.GetString8794() }),
            (CadToolKind.Date, new[] { StringTable.GetString5548(), StringTable.GetString8797() }),
            (CadToolKind.Path, new[] { StringTable.GetString5559(), StringTable.GetString4879() }),
            (CadToolKind.Color, new[] { StringTable.GetString17227(), StringTable.GetString15973(), StringTable.GetString4877() }),
            (CadToolKind.Font, new[] { StringTable.GetString17230(), StringTable.GetString4881() }),
            (CadToolKind.Range, new[] { StringTable.GetString17169(), StringTable.GetString4882() }),
            (CadToolKind.Decode, new[] { StringTable.GetString16776(), StringTable.GetString16777() }),
            (CadToolKind.Basic, new[] { StringTable.GetString4487(), StringTable.GetString4886() }),
            (CadToolKind.Primary, new[] { StringTable.GetString17240(), StringTable.GetString4888() }),
            (CadToolKind.Secondary, new[] { StringTable.GetString17243(), StringTable.GetString4890() }),
            (CadToolKind.Tertiary, new[] { StringTable.GetString5329(), StringTable.GetString4895() }),
            (CadToolKind.Quaternary, new[] { StringTable.GetString5417(), StringTable.GetString4897() }),
            (CadToolKind.Start, new[] { StringTable.GetString17256(), StringTable.GetString17254() }),
            (CadToolKind.Finish, new[] { StringTable.GetString17235(), StringTable.GetString4884() }),
            (CadToolKind.Left, new[] { StringTable.GetString5331(), StringTable.GetString4892() }),
            (CadToolKind.Right, new[] { StringTable.GetString17248(), StringTable.GetString4893() }),
            (CadToolKind.Top, new[] { StringTable.GetString5550(), StringTable.GetString4901() }),
            (CadToolKind.Bottom, new[] { StringTable.GetString3134(), StringTable.GetString4903() }),
            (CadToolKind.Center, new[] { StringTable.GetString17263(), StringTable.GetString4905() }),
            (CadToolKind.Middle, new[] { StringTable.GetString4907() }),
            (CadToolKind.Wide, new[] { StringTable.GetString17574(), StringTable.GetString18968() }),
            (CadToolKind.Narrow, new[] { StringTable.GetString17268(), StringTable.GetString4909() }),
            (CadToolKind.Small, new[] { StringTable.GetString16783(), StringTable.GetString4911() }),
            (CadToolKind.Large, new[] { StringTable.GetString17273(), StringTable.GetString4913() }),
            (CadToolKind.Light, new[] { StringTable.GetString17277(), StringTable.GetString17275(), StringTable.GetString17278() }),
            (CadToolKind.Dark, new[] { StringTable.GetString17281(), StringTable.GetString4915() }),
            (CadToolKind.Grid, new[] { StringTable.GetString16809(), StringTable.GetString4944() }),
            (CadToolKind.List2, new[] { StringTable.GetString17456(), StringTable.GetString4945() }),
            (CadToolKind.Wrap, new[] { StringTable.GetString4852() }),
            (CadToolKind.Fill, new[] { StringTable.GetString17461(), StringTable.GetString4854() }),
            (CadToolKind.Fit, new[] { StringTable.GetString4846(), StringTable.GetString17467() }),
            (CadToolKind.Scroll, new[] { StringTable.GetString17464(), StringTable.GetString4856() }),
            (CadToolKind.Track, new[] { StringTable.GetString16791() }),
            (CadToolKind.Toggle, new[] { StringTable.GetString15545(), StringTable.GetString18982() }),
            (CadToolKind.Enable, new[] { StringTable.GetString16740(), StringTable.GetString18983() }),
            (CadToolKind.Disable, new[] { StringTable.GetString16750(), StringTable.GetString18984() }),
            (CadToolKind.Select, new[] { StringTable.GetString16749(), StringTable.GetString18985() }),
            (CadToolKind.Deselect, new[] { StringTable.GetString18986() }),
            (CadToolKind.Group2, new[] { StringTable.GetString18987() }),
            (CadToolKind.Ungroup, new[] { StringTable.GetString18988() }),
            (CadToolKind.Align, new[] { StringTable.GetString18989() }),
            (CadToolKind.Distribute, new[] { StringTable.GetString18990() }),
            (CadToolKind.Sort, new[] { StringTable.GetString18991() }),
            (CadToolKind.Filter, new[] { StringTable.GetString16742(), StringTable.GetString18992() }),
            (CadToolKind.Search, new[] { StringTable.GetString18993() }),
            (CadToolKind.Index, new[] { StringTable.GetString18994(), StringTable.GetString18995() }),
            (CadToolKind.Merge, new[] { StringTable.GetString16738(), StringTable.GetString18996() }),
            (CadToolKind.Split, new[] { StringTable.GetString16739(), StringTable.GetString18997() }),
            (CadToolKind.Insert, new[] { StringTable.GetString16741(), StringTable.GetString5087() }),
            (CadToolKind.Append, new[] { StringTable.GetString16743(), StringTable.GetString18998() }),
            (CadToolKind.Prepend, new[] { StringTable.GetString16744(), StringTable.GetString18999() }),
            (CadToolKind.Remove, new[] { StringTable.GetString16745(), StringTable.GetString19000() }),
            (CadToolKind.Clear2, new[] { StringTable.GetString16747(), StringTable.GetString19001() }),
            (CadToolKind.Apply, new[] { StringTable.GetString17347(), StringTable.GetString19002(), StringTable.GetString19003() }),
            (CadToolKind.Commit, new[] { StringTable.GetString17351(), StringTable.GetString19004() }),
            (CadToolKind.Rollback, new[] { StringTable.GetString17354(), StringTable.GetString19005() }),
            (CadToolKind.Validate, new[] { StringTable.GetString16717(), StringTable.GetString19006() }),
            (CadToolKind.Normalize, new[] { StringTable.GetString17359(), StringTable.GetString19007() }),
            (CadToolKind.Format, new[] { StringTable.GetString17362(), StringTable.GetString19008() }),
            (CadToolKind.Parse, new[] { StringTable.GetString19009() }),
            (CadToolKind.Encode, new[] { StringTable.GetString16716(), StringTable.GetString19010() }),
            (CadToolKind.Stack, new[] { StringTable.GetString17408(), StringTable.GetString4949() }),
            (CadToolKind.Flow, new[] { StringTable.GetString4947(), StringTable.GetString17411() }),
        };
    }

    /// <summary>
    /// Kinds whose names go to the host first; each entry's first name is the command string sent
    /// to AppCommandRequested.
    /// </summary>
    private static (CadToolKind Tool, string[] Names)[] GetAppToolCommandNames()
    {
        return new (CadToolKind, string[])[]
        {
            (CadToolKind.Zoom, new[] { StringTable.GetString4996() }),
            (CadToolKind.Pan, new[] { StringTable.GetString16785() }),
            (CadToolKind.Rotate, new[] { StringTable.GetString16792() }),
            (CadToolKind.Skew, new[] { StringTable.GetString5003() }),
            (CadToolKind.Mirror, new[] { StringTable.GetString16775() }),
            (CadToolKind.Flip, new[] { StringTable.GetString5007() }),
            (CadToolKind.Snap, new[] { StringTable.GetString5009() }),
            (CadToolKind.Grid2, new[] { StringTable.GetString5011() }),
            (CadToolKind.Ortho, new[] { StringTable.GetString5013() }),
            (CadToolKind.Polar, new[] { StringTable.GetString16789(), StringTable.GetString16790() }),
            (CadToolKind.Lock, new[] { StringTable.GetString5020() }),
            (CadToolKind.Unlock, new[] { StringTable.GetString5022() }),
            (CadToolKind.Unpin, new[] { StringTable.GetString5026() }),
            (CadToolKind.Dock, new[] { StringTable.GetString5028() }),
            (CadToolKind.Float, new[] { StringTable.GetString5018() }),
            (CadToolKind.Hide, new[] { StringTable.GetString16784() }),
            (CadToolKind.Show, new[] { StringTable.GetString16788() }),
        };
    }

    /// <summary>
    /// Array.IndexOf uses default string equality, which is ordinal and case-sensitive, so callers
    /// upper-case before calling.
    /// </summary>
    private static bool IsAnyOf(string value, params string[] candidates)
        => Array.IndexOf(candidates, value) >= 0;

    /// <summary>
    /// Two pairs of names map to a canonical name; a match records two lines naming it and resets
    /// the command line, and any other name returns false without output.
    /// </summary>
    private bool TryHandleUnavailableCommand(string commandName)
    {
        string? unavailableName;
        if (commandName == StringTable.GetString5547() || commandName == StringTable.GetString4874())
            unavailableName = StringTable.GetString4874();
        else if (commandName == StringTable.GetString4692() || commandName == StringTable.GetString16703())
            unavailableName = StringTable.GetString4692();
        else
            unavailableName = null;

        if (unavailableName is null)
            return false;

        commandLine.Record(StringTable.GetString15803() + unavailableName);
        commandLine.Record(unavailableName + StringTable.GetString19022());
        commandLine.Reset();
        return true;
    }

    /// <summary>
    /// Recognises five names. The first three go to ViewCommandRequested, and the last two are
    /// marked for AppCommandRequested. viewCommand is always the canonical name, so the alternative
    /// matched by the first check is normalised to the main one.
    /// </summary>
    private static bool TryParseViewCommand(string text, out string viewCommand, out bool raiseAsAppCommand)
    {
        raiseAsAppCommand = false;
        string upper = text.Trim().ToUpperInvariant();

        if (upper == StringTable.GetString4503() || upper == StringTable.GetString17068())
        {
            viewCommand = StringTable.GetString4503();
            return true;
        }

        if (upper == StringTable.GetString4504())
        {
            viewCommand = StringTable.GetString4504();
            return true;
        }

        if (upper == StringTable.GetString4506())
        {
            viewCommand = StringTable.GetString4506();
            return true;
        }

        if (upper == StringTable.GetString4505())
        {
            viewCommand = StringTable.GetString4505();
            raiseAsAppCommand = true;
            return true;
        }

        if (upper == StringTable.GetString4507())
        {
            viewCommand = StringTable.GetString4507();
            raiseAsAppCommand = true;
            return true;
        }

        viewCommand = string.Empty;
        return false;
    }

    /// <summary>
    /// The handler is copied to a local before the null check. Its Task is discarded, so this
    /// returns before the command finishes and faults in that task are not observed here; with
    /// several subscribers, the delegate returns only the last one's Task.
    /// </summary>
    private bool TryRaiseAppCommand(string command)
    {
        Func<string, Task>? handler = AppCommandRequested;
        if (handler is null)
            return false;

        _ = handler(command);
        return true;
    }

    /// <summary>
    /// Replaces any running command, clears shape state and starts the new command immediately. A
    /// command that finishes during Start is completed right away.
    /// </summary>
    private void StartCustomCommand(ICadCommand command, CadToolKind toolKind, bool rememberAsLastTool)
    {
        // The subscription is moved before Start, so a completion raised during Start is
        // delivered.
        DetachAsyncCommand();
        activeCommand?.Cancel();
        activeCommand = command;
        AttachAsyncCommand(activeCommand);
        liveMouseHint = null;
        ClearSelectionShapeState();
        currentTool = toolKind;
        isIdleSelectMode = false;
        // The kind is stored, not the command, so Enter later replays SetTool for that kind rather
        // than this custom command instance.
        if (rememberAsLastTool)
            currentTask = toolKind;
        activeCommand.Start();
        CompleteIfFinished();
        RaiseStateChanged();
    }

    /// <summary>
    /// Zoom reports back through callbacks that raise ViewCommandRequested and ZoomWindowRequested.
    /// </summary>
    private ZoomCommand CreateZoomCommand()
        => new(commandLine, RaiseViewCommand, RequestZoomWindow);

    /// <summary>
    /// Each command gets its own LayerManager, created once and captured by the closure, so all
    /// picks within one command share it.
    /// </summary>
    private LayerPickCommand CreateLayerPickCommand(
        string prompt,
        CadToolKind toolKind,
        Action<global::Geometry.LayerManager, CadDrawing, CommandHistory, ScEntity> layerAction)
    {
        global::Geometry.LayerManager layers = new();
        return new LayerPickCommand(
            engine,
            commandLine,
            prompt,
            toolKind,
            (drawing, history, entity) => layerAction(layers, drawing, history, entity));
    }

    /// <summary>
    /// Works on a clone of the drawing units, so the sidecar precision override leaves the
    /// drawing's own settings unchanged; without an override the clone matches the drawing.
    /// </summary>
    private EntityListReporter CreateListCoordinateFormatter()
    {
        CadDrawingUnitsSettings units = engine.DrawingUnits.Clone();
        if (TryGetSidecarLengthPrecision(out int precision))
        {
            units.LengthType = CadLengthType.Decimal;
            units.LengthPrecision = precision;
        }

        return new EntityListReporter(units);
    }

    /// <summary>
    /// Reads one sidecar string value, parses it as an integer and clamps it to 0 through 8.
    /// Example: 12 becomes 8, -3 becomes 0, and a non-numeric value returns false with precision 0.
    /// </summary>
    private bool TryGetSidecarLengthPrecision(out int precision)
    {
        precision = 0;
        if (nodSidecarData is null)
            return false;

        if (!SidecarStore.CollectStringValues(nodSidecarData, StringTable.GetString1635())
                .TryGetValue(StringTable.GetString6811(), out string? text) ||
            !int.TryParse(text, out precision))
        {
            return false;
        }

        precision = Math.Clamp(precision, 0, 8);
        return true;
    }

    private (string?, string?) GetClipboardText()
        => (copiedText, copiedMTextPlain);

    /// <summary>
    /// Called after each input that can finish a command. A complete command is replaced by an idle
    /// SelectCommand; the finished instance is kept in a local so PreservesSelection can still
    /// inspect it after the field changes.
    /// </summary>
    private void CompleteIfFinished()
    {
        // Comparing with true also covers a null command.
        if (activeCommand?.IsComplete != true)
            return;

        ICadCommand finishedCommand = activeCommand;
        DetachAsyncCommand();
        activeCommand = null;
        ClearSelectionShapeState();
        currentTool = CadToolKind.Text;
        SetActiveCommand(new SelectCommand(engine, commandLine));
        isIdleSelectMode = true;
        // Runs after idle mode is restored and the shape cleared, so TryCancelSelection passes its
        // guards and clears the selection unless the finished command preserves it.
        if (!PreservesSelection(finishedCommand))
            TryCancelSelection();
        commandLine.Reset();
    }

    /// <summary>
    /// Clears the drawing selection only when no shape is open and no user command runs (no
    /// command, or the idle SelectCommand); otherwise it returns false and changes nothing.
    /// </summary>
    public bool TryCancelSelection()
    {
        if (selectionInputMode != SelectionShapeMode.Fixed)
            return false;

        if (activeCommand is SelectCommand && !isIdleSelectMode)
            return false;

        if (activeCommand is not null && !isIdleSelectMode)
            return false;

        liveMouseHint = null;
        ClearSelectionShapeState();
        engine.Selection.DeselectAll(engine.Entities);
        return true;
    }

    /// <summary>
    /// Select commands, the select-on-same-layer pick and tray commands that ask for it keep their
    /// selection after finishing. All other commands clear it on completion.
    /// </summary>
    private static bool PreservesSelection(ICadCommand command)
        => command is SelectCommand ||
           command is LayerPickCommand { Tool: CadToolKind.Commit } ||
           command is IPolylineTraySelectionCommand { PreservesSelectionAfterEnd: true };

    /// <summary>
    /// Used for the resting SelectCommand; unlike StartCustomCommand it neither cancels the
    /// previous command nor calls Start.
    /// </summary>
    private void SetActiveCommand(ICadCommand command)
    {
        DetachAsyncCommand();
        activeCommand = command;
        AttachAsyncCommand(command);
        liveMouseHint = null;
    }

    /// <summary>
    /// Only IAsyncCompletingCadCommand instances are subscribed, and one subscription is held at a
    /// time, so callers detach the previous one first or its handler would stay attached.
    /// </summary>
    private void AttachAsyncCommand(ICadCommand? command)
    {
        if (command is not IAsyncCompletingCadCommand asyncCommand)
            return;

        activeAsyncCommand = asyncCommand;
        activeAsyncCommand.Completed += OnAsyncCommandCompleted;
    }

    private void DetachAsyncCommand()
    {
        if (activeAsyncCommand is null)
            return;

        activeAsyncCommand.Completed -= OnAsyncCommandCompleted;
        activeAsyncCommand = null;
    }

    /// <summary>
    /// Ignores completions from any command other than the active one, as a guard alongside
    /// detaching.
    /// </summary>
    private void OnAsyncCommandCompleted(object? sender, EventArgs e)
    {
        if (sender != activeCommand)
            return;

        CompleteIfFinished();
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke();
    }

    private static bool IsRelativeOrCoordinateText(string text)
    {
        string trimmed = text.Trim();
        return trimmed.StartsWith('@') || trimmed.Contains(',');
    }

    /// <summary>
    /// These callbacks let commands reach the host events without holding a reference to the
    /// controller.
    /// </summary>
    private void RequestTextEdit(ScText text)
    {
        TextEditRequested?.Invoke(text);
    }

    private void RaiseViewCommand(string command)
    {
        ViewCommandRequested?.Invoke(command);
    }

    private void RequestZoomWindow(ScPoint first, ScPoint second)
    {
        ZoomWindowRequested?.Invoke(first, second);
    }
}
