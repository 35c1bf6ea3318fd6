/*
 * Scales the width factor of text entities. The factor comes either from the command line or, with
 * filters, from an options object. Without options the command starts by asking for a value and
 * only moves to selection once a positive number is parsed. With options it goes straight to
 * selection. In the ClickedTexts mode an existing selection is scaled right away in Start, and a
 * later empty entry scales whatever is selected. In the NewlyCreatedText mode each click or pick
 * result scales one entity directly instead of building a selection, and window selection is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class TextWidthFactorCommand : EntityBatchCommand
{
    /// <summary>
    /// Null means interactive mode: any ScText qualifies and the factor is read from the command
    /// line.
    /// </summary>
    private readonly ChangeTextWidthFactorOptions? _options;
    private float _widthFactor;
    private readonly TextAnnotationTools _service = new();
    /// <summary>
    /// True until a factor is known. It also sets InputMode: Move while the number is awaited,
    /// Select afterwards.
    /// </summary>
    private bool _needsWidthFactor = true;

    public TextWidthFactorCommand(CadDrawing session, CommandHistory context)
        : base(session, context)
    {
    }

    public TextWidthFactorCommand(CadDrawing session, CommandHistory context, ChangeTextWidthFactorOptions options)
        : base(session, context)
    {
        _options = options;
        _widthFactor = options.WidthFactor;
        _needsWidthFactor = false;
    }

    public override string Name => GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.Name();
    public override CadToolKind Tool => CadToolKind.Split;
    public override CadToolMode InputMode => _needsWidthFactor
        ? CadToolMode.Move
        : CadToolMode.Select;

    protected override string SelectionPrompt => _options?.SelectionMode == ChangeTextWidthFactorSelectionMode.NewlyCreatedText
        ? GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.PickCreatedText()
        : GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.PickText();

    public override void Start()
    {
        history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.EnterWidthFactorPrompt());
        if (_options != null)
        {
            if (_options.SelectionMode == ChangeTextWidthFactorSelectionMode.ClickedTexts)
            {
                // If texts are already selected, they are scaled at once and the command ends,
                // even when none changed. ProcessSelection still filters them.
                if (document.Selection.SelectedEntities.Count > 0)
                {
                    ProcessSelection(document.Selection.SelectedEntities);
                    IsComplete = true;
                    return;
                }

                awaitingSelection = true;
                history.Record(SelectionPrompt);
                return;
            }

            // Other selection modes, including NewlyCreatedText, go straight to waiting for picks.
            awaitingSelection = true;
            history.Record(SelectionPrompt);
            return;
        }

        history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.WidthFactorPrompt());
    }

    public override bool HandleTextInput(string text)
    {
        if (_needsWidthFactor)
        {
            // Parsing uses the invariant culture, so "0.8" is accepted and "0,8" fails. Zero or
            // negative values are rejected and the command keeps asking. A failed parse also
            // leaves _widthFactor at 0.
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _widthFactor) || _widthFactor <= 0)
            {
                history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.EnterValidPositiveWidthFactorPrompt());
                return true;
            }

            _needsWidthFactor = false;
            awaitingSelection = true;
            history.Record(SelectionPrompt);
            return true;
        }

        // In the ClickedTexts mode, an empty entry confirms the current selection and ends the
        // command, even if nothing was selected or changed.
        if (_options?.SelectionMode == ChangeTextWidthFactorSelectionMode.ClickedTexts &&
            string.IsNullOrWhiteSpace(text))
        {
            ProcessSelection(document.Selection.SelectedEntities);
            IsComplete = true;
            return true;
        }

        return base.HandleTextInput(text);
    }

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        // Without options only the ScText type is checked. With options the kind, layer and style
        // filters all apply.
        var textEntities = FilterEligibleEntities(entities).ToList();
        var changed = _service.ScaleTextWidth(document, textEntities, _widthFactor);
        history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AdjustedTextPrompt(changed));
        return changed > 0;
    }

    public override void SelectAt(ScPoint point)
    {
        // Only the NewlyCreatedText mode changes click handling. Every other case uses the base
        // selection behaviour.
        if (_options is null || _options.SelectionMode != ChangeTextWidthFactorSelectionMode.NewlyCreatedText)
        {
            base.SelectAt(point);
            return;
        }

        var entity = document.HitTestEntity(point);
        if (entity is null)
        {
            history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.NoEntityFoundPrompt());
            return;
        }

        if (!IsEligibleEntity(entity))
        {
            history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.EntityIsNotText());
            return;
        }

        // The entity is scaled directly without touching the selection. The command ends only if
        // something changed, so an unchanged pick leaves it open for another click.
        var changed = _service.ScaleTextWidth(document, new[] { entity }, _widthFactor);
        history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AdjustedTextPrompt(changed));
        IsComplete = changed > 0;
    }

    public override void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        // This mode works on one entity per pick, so a window is refused with a hint.
        if (_options?.SelectionMode == ChangeTextWidthFactorSelectionMode.NewlyCreatedText)
        {
            history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.UseCommandLineSelectionHint());
            return;
        }

        base.SelectWindow(first, second, crossing);
    }

    public override void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool shiftPressed)
    {
        if (_options?.SelectionMode == ChangeTextWidthFactorSelectionMode.NewlyCreatedText)
        {
            // Only the first picked entity is used and the rest are ignored.
            var entity = entities.FirstOrDefault();
            if (entity is null)
            {
                history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.NoEntityFoundPrompt());
                return;
            }

            if (!IsEligibleEntity(entity))
            {
                history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.EntityIsNotText());
                return;
            }

            var changed = _service.ScaleTextWidth(document, new[] { entity }, _widthFactor);
            history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AdjustedTextPrompt(changed));
            IsComplete = changed > 0;
            return;
        }

        // Here the eligible entities are added or, with Shift, removed. The message counts
        // eligible entities both in this pick and in the whole selection.
        var eligible = entities.Where(IsEligibleEntity).ToList();
        if (shiftPressed)
        {
            document.Selection.RemoveFromSelection(document.Entities, eligible);
        }
        else
        {
            document.Selection.AddToSelection(document.Entities, eligible);
        }

        history.Record(SelectionHelpers.BuildSelectionMessage(kind, eligible.Count, document.Selection.SelectedEntities.Count(IsEligibleEntity), shiftPressed));
    }

    private IEnumerable<ScEntity> FilterEligibleEntities(IEnumerable<ScEntity> entities)
    {
        return _options is null
            ? entities.OfType<ScText>()
            : entities.Where(IsEligibleEntity);
    }

    private bool IsEligibleEntity(ScEntity entity)
    {
        if (entity is not ScText text)
        {
            return false;
        }

        if (_options is null)
        {
            return true;
        }

        // ScDText and ScMText are tested separately, so when options are given, an ScText of any
        // other kind fails.
        var typeAllowed = (_options.IncludeText && entity is ScDText) ||
                          (_options.IncludeMText && entity is ScMText);
        if (!typeAllowed)
        {
            return false;
        }

        // Layer and style names match case-insensitively. The all-layers and all-styles values,
        // also compared case-insensitively, switch each filter off. For example, the filter
        // "ROADS" accepts the layer "Roads".
        if (!_options.LayerFilter.Equals(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AllLayers(), StringComparison.OrdinalIgnoreCase) &&
            !text.LayerName.Equals(_options.LayerFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return _options.TextStyleFilter.Equals(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AllStyles(), StringComparison.OrdinalIgnoreCase) ||
               text.StyleName.Equals(_options.TextStyleFilter, StringComparison.OrdinalIgnoreCase);
    }
}
