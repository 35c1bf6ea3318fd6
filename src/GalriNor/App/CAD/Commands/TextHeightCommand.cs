/*
 * Recalculates text heights across the whole document in a single step as soon as the command
 * starts, optionally using NOD sidecar data. It reports how many texts, circles and callout
 * leaders changed. There is no selection phase.
 */
using System.Collections.Generic;
using CadImport;
using Collections;
using Geometry;
using Localization;
using S = GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class TextHeightCommand : EntityBatchCommand
{
    private readonly global::GalriNor.App.CAD.Models.CadNodSidecarData? _nodData;
    private readonly TextAnnotationTools _updater = new();
    /// <summary>
    /// nodData may be null and is passed unchanged to UpdateTextHeights.
    /// </summary>
    public TextHeightCommand(CadDrawing cadRuntime, CommandHistory output, global::GalriNor.App.CAD.Models.CadNodSidecarData? nodData = null) : base(cadRuntime, output) { _nodData = nodData; }
    public override string Name => StringTable.awt();
    public override CadToolKind Tool => CadToolKind.Merge;
    protected override string SelectionPrompt => string.Empty;
    public override void Start()
    {
        history.Record(StringTable.EGx());
        // Runs the update in Start and completes immediately, so ProcessSelection is never
        // meaningful and only returns true.
        var result = _updater.UpdateTextHeights(document, _nodData, true, true);
        history.Record(StringTable.EGZ() + result.TextCount + StringTable.EGz());
        // Circle and leader counts are recorded only when non-zero, whereas the text count is
        // always printed.
        if (result.CircleCount > 0) history.Record(result.CircleCount + StringTable.EgA());
        if (result.CalloutLeaderCount > 0) history.Record(result.CalloutLeaderCount + StringTable.Ega());
        IsComplete = true;
    }
    protected override bool ProcessSelection(IReadOnlyList<S.ScEntity> selectedEntities) { return true; }
}
