/*
 * Runs a tablet-side area-labelling command that takes either a point inside an area or a keyword
 * that hands the rest of the session to a sub-command. Before a sub-command exists, a point goes
 * straight to AreaLabelService and its result message is written to the command history. A keyword
 * instead creates either a polyline-selection or a pick-corners sub-command. From then on every
 * text, point, selection, move, draw and cancel call is forwarded to that sub-command, and its
 * completion becomes this command's completion.
 */
namespace GalriNor.App.CAD.Commands;

using CadImport;
using Collections;
using Geometry;
using global::Localization;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

public sealed class TabletLabelAreaCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _output;
    private readonly LabelAreaOptions _options;
    private readonly AreaLabelService _areaLabelService = new();
    /// <summary>
    /// Null until a keyword picks a sub-command; it is never cleared afterwards, so the choice
    /// holds for the rest of this command.
    /// </summary>
    private ICadCommand? _optionsCommand;

    public TabletLabelAreaCommand(CadDrawing plane, CommandHistory output, LabelAreaOptions options)
    {
        _drawing = plane;
        _output = output;
        _options = options;
    }

    public string Name => StringTable.TabletLabelAreaCommandName();

    public CadToolKind Tool => CadToolKind.Enable;

    public bool IsComplete { get; private set; }

    /// <summary>
    /// With no sub-command, the outer command reports Draw mode; afterwards the sub-command's mode
    /// is passed through unchanged.
    /// </summary>
    public CadToolMode InputMode => _optionsCommand?.InputMode ?? CadToolMode.Draw;

    public bool IsSelectingObjects =>
        _optionsCommand is IObjectSelectionCommand selection && selection.IsSelectingObjects;

    public bool IsPickingObject =>
        _optionsCommand is IObjectPickCommand pick && pick.IsPickingObject;

    public bool UsesPointInputSnap =>
        _optionsCommand is IUsesPointInputSnapCommand options && options.UsesPointInputSnap;

    /// <summary>
    /// False whenever there is no sub-command or it does not implement the snap interface, so
    /// object snap is off while waiting for the first point or keyword.
    /// </summary>
    public bool AllowObjectSnap =>
        _optionsCommand is IUsesPointInputSnapCommand options && options.AllowObjectSnap;

    public void Start()
    {
        _output.Record(StringTable.TabletLabelAreaCommandPickStart());
        AnnouncePrompt();
    }

    public bool HandleTextInput(string text)
    {
        // Once a sub-command exists it receives every typed entry, including a blank one, and its
        // IsComplete is copied up after each call.
        if (_optionsCommand is not null)
        {
            bool handled = _optionsCommand.HandleTextInput(text);
            if (_optionsCommand.IsComplete)
                IsComplete = true;
            return handled;
        }

        string trimmed = text.Trim();
        // A blank entry at the top level ends the whole command rather than re-prompting.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            IsComplete = true;
            _output.Record(StringTable.TabletLabelAreaCommandEnded());
            return true;
        }

        // Each mode accepts its full keyword or an alternate form, compared ignoring case; both
        // branches start the new sub-command immediately so it can write its own prompt.
        if (trimmed.Equals(StringTable.InputPolylineLabelArea(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.GetString17083(), StringComparison.OrdinalIgnoreCase))
        {
            _optionsCommand = new LabelAreaPolylineSelectionCommand(_drawing, _output, _options);
            _optionsCommand.Start();
            return true;
        }

        if (trimmed.Equals(StringTable.InputPickCornersLabelArea(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.InputPickCornersLabelAreaShort(), StringComparison.OrdinalIgnoreCase))
        {
            _optionsCommand = new LabelAreaPickCornersCommand(_drawing, _output, _options);
            _optionsCommand.Start();
            return true;
        }

        // Unknown text is reported and the corner prompt repeated; it still returns true, so the
        // input counts as handled.
        _output.Record(StringTable.TabletLabelAreaCommandInvalidInput());
        AnnouncePrompt();
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (_optionsCommand is not null)
        {
            _optionsCommand.HandlePointInput(point);
            if (_optionsCommand.IsComplete)
                IsComplete = true;
            return;
        }

        // A point given before any keyword is treated as the label centre, and its coordinates are
        // echoed first.
        _output.Record(StringTable.LabelAreaLabelCenterPrefix()
            + point.X.ToString()
            + StringTable.CoordinateSeparator()
            + point.Y.ToString()
            + StringTable.LabelAreaLabelCenterSuffix());
        // A failure in the labelling service is caught and recorded with the exception message, so
        // the command stays active and the user can pick another point.
        try
        {
            var result = _areaLabelService.LabelAreaAtPoint(_drawing, point, _options);
            _output.Record(result.Message);
        }
        catch (Exception ex)
        {
            _output.Record(StringTable.TabletLabelAreaCommandFailed() + ex.Message);
        }
        // The footer and the renewed prompt follow on both success and failure, so each point ends
        // the same way and the loop continues.
        _output.Record(StringTable.TabletLabelAreaCommandResultFooter());
        AnnouncePrompt();
    }

    public void SelectAt(ScPoint point)
    {
        // Selection calls do nothing unless the current sub-command implements the selection
        // interface, and unlike text and point input they do not copy completion upward.
        if (_optionsCommand is IObjectSelectionCommand selection)
            selection.SelectAt(point);
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool includeInside)
    {
        if (_optionsCommand is IObjectSelectionCommand selection)
            selection.SelectWindow(first, second, includeInside);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool extendSelection)
    {
        if (_optionsCommand is IObjectSelectionCommand selection)
            selection.OnSelectionResult(entities, kind, extendSelection);
    }

    public void HandlePointMove(ScPoint point)
    {
        _optionsCommand?.HandlePointMove(point);
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool textOrientationReversed)
    {
        _optionsCommand?.Draw(canvas, view, textOrientationReversed);
    }

    public void Cancel()
    {
        // The sub-command, if any, is cancelled before the cancel message is written and this
        // command marked complete.
        _optionsCommand?.Cancel();
        _output.Record(StringTable.TabletLabelAreaCommandCanceled());
        IsComplete = true;
    }

    private void AnnouncePrompt()
    {
        _output.Record(StringTable.TabletLabelAreaCommandCornerPrompt());
    }
}
