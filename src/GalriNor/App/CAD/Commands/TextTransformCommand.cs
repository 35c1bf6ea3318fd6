/*
 * Generic batch command for text edits, where the edit itself is a delegate passed in. It runs
 * over the entities given to ProcessSelection. The constructor supplies the name, tool kind, an
 * optional prompt and an optional completion message, so one class can serve several text
 * operations. The selection overrides keep only text entities. A click sets a one-item selection,
 * a window replaces the selection, and selection results add text or, with Shift, remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class TextTransformCommand : EntityBatchCommand
{
    /// <summary>
    /// Takes the shared tools, the drawing and the entities, and returns how many entities it
    /// changed.
    /// </summary>
    private readonly Func<TextAnnotationTools, CadDrawing, IEnumerable<ScEntity>, int> _apply;
    private readonly string _name;
    private readonly Func<int, string>? _completionMessage;
    private readonly string? _selectionPrompt;
    private readonly CadToolKind _tool;
    private readonly TextAnnotationTools _service = new();

    public TextTransformCommand(
        CadDrawing session,
        CommandHistory context,
        string name,
        CadToolKind tool,
        Func<TextAnnotationTools, CadDrawing, IEnumerable<ScEntity>, int> apply,
        string? selectionPrompt = null,
        Func<int, string>? completionMessage = null)
        : base(session, context)
    {
        _name = name;
        _tool = tool;
        _apply = apply;
        _selectionPrompt = selectionPrompt;
        _completionMessage = completionMessage;
    }

    public override string Name => _name;
    public override CadToolKind Tool => _tool;
    protected override string SelectionPrompt => _selectionPrompt ?? GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.PickText();

    public override void SelectAt(ScPoint point)
    {
        // A click on text replaces the whole selection with that text. A miss or a non-text hit
        // leaves the selection as it is and only reports why.
        var entity = document.HitTestEntity(point);
        if (entity is ScText text)
        {
            document.Selection.SetSelection(document.Entities, text);
            history.Record(GeoEdit0027.Cad.Commands0.TextTransformCommand.TextSelectedForEditInPropertiesPanel());
            return;
        }

        history.Record(entity is null ? GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.NoEntityFoundPrompt() : GeoEdit0027.Cad.Commands0.TextTransformCommand.SelectedEntityIsNotText());
    }

    public override void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        // Non-text entities in the box are dropped before the selection is replaced, so the
        // reported count covers text only.
        var textEntities = document.QueryEntitiesInBox(first, second, crossing).Where(entity => entity is ScText).ToList();
        document.Selection.SetSelectionRange(document.Entities, textEntities);
        history.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.TextEntitiesMatchedSelectionFrame(textEntities.Count));
    }

    public override void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool shiftPressed)
    {
        var textEntities = entities.Where(entity => entity is ScText).ToList();
        if (shiftPressed)
        {
            document.Selection.RemoveFromSelection(document.Entities, textEntities);
        }
        else
        {
            document.Selection.AddToSelection(document.Entities, textEntities);
        }

        // The message gives both the number of texts just added or removed and the number of texts
        // now selected.
        history.Record(SelectionHelpers.BuildSelectionMessage(kind, textEntities.Count, document.Selection.SelectedEntities.Count(entity => entity is ScText), shiftPressed));
    }

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> entities)
    {
        // Entities are passed unfiltered, so the delegate decides which ones it changes. Its count
        // picks the message and the return value.
        var changed = _apply(_service, document, entities);
        // Without a completion message, the default adjusted-text prompt is built from the same
        // count.
        history.Record(_completionMessage?.Invoke(changed) ?? GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.AdjustedTextPrompt(changed));
        return changed > 0;
    }
}
