/*
 * Updates text heights from factor options once the user confirms a selection, always with the
 * scope forced to Dotted. Start prompts for the selection, and EntityBatchCommand then calls
 * ProcessSelection, which runs the update and reports the counts of texts, circles and callout
 * leaders.
 */
using System.Collections.Generic;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Annotation;
using S = GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class UpdateTextHeightByFactorsSelectionCommand : EntityBatchCommand
{
    private readonly UpdateTextHeightOptions _options;
    private readonly TextAnnotationTools _updater = new();
    /// <summary>
    /// The with expression builds a copy of the options with Scope replaced, whatever scope the
    /// caller set.
    /// </summary>
    public UpdateTextHeightByFactorsSelectionCommand(CadDrawing cadRuntime, CommandHistory output, UpdateTextHeightOptions options) : base(cadRuntime, output) { _options = options with { Scope = UpdateTextHeightScope.Dotted }; }
    public override string Name => StringTable.awt();
    public override CadToolKind Tool => CadToolKind.Merge;
    protected override string SelectionPrompt => StringTable.Fru();
    public override void Start()
    {
        history.Record(StringTable.EGx());
        awaitingSelection = true;
        history.Record(SelectionPrompt);
    }
    protected override bool ProcessSelection(IReadOnlyList<S.ScEntity> selectedEntities)
    {
        // The update receives the document and the options, not the selected entities.
        var result = _updater.UpdateTextHeights(document, _options, true);
        history.Record(StringTable.EGZ() + result.TextCount + StringTable.EGz());
        if (result.CircleCount > 0) history.Record(result.CircleCount + StringTable.EgA());
        if (result.CalloutLeaderCount > 0) history.Record(result.CalloutLeaderCount + StringTable.Ega());
        // Returns true even when no heights changed.
        return true;
    }
}
