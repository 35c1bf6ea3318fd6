/*
 * Numbers the corners of parcel polylines on the one layer named in LabelCornerNosOptions. It uses
 * the current selection at start when that produces labels, and otherwise prompts for a selection
 * through EntityBatchCommand. The selection is filtered here before
 * LabelGenerator.CreateCornerNumberLabels receives it together with the options and sidecar data.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using System.Globalization;

namespace GalriNor.App.CAD.Commands;

public sealed class LabelCornerNosSelectionCommand : EntityBatchCommand
{
    private readonly LabelCornerNosOptions _labelOptions;
    private readonly CadNodSidecarData? _nodData;
    private readonly LabelGenerator _action = new();

    public LabelCornerNosSelectionCommand(CadDrawing document, CommandHistory prompt, LabelCornerNosOptions options)
        : this(document, prompt, options, null)
    {
    }

    public LabelCornerNosSelectionCommand(CadDrawing document, CommandHistory prompt, LabelCornerNosOptions options, CadNodSidecarData? nodData)
        : base(document, prompt)
    {
        _labelOptions = options;
        _nodData = nodData;
    }

    public override string Name => StringTable.CommandCornerNosName();

    public override CadToolKind Tool => CadToolKind.Distribute;

    /// <summary>
    /// The prompt names the target layer between a prefix and a suffix string.
    /// </summary>
    protected override string SelectionPrompt => StringTable.Command_LabelCornerNos_SelectPrefix() + _labelOptions.ParcelLayerName + StringTable.Command_LabelCornerNos_SelectSuffix();

    public override void Start()
    {
        history.Record(StringTable.Command_Prefix() + Name);
        history.Record(StringTable.Command_CornerNo_Settings() + Format(_action.ResolveNodScale(_nodData)));

        // Completes at once only if the preselection produced labels. Zero labels, for example
        // from a selection with no polyline on the parcel layer, leads to the selection prompt.
        if (document.Selection.SelectedEntities.Count > 0 && ProcessSelection(document.Selection.SelectedEntities))
        {
            IsComplete = true;
            return;
        }

        awaitingSelection = true;
        history.Record(SelectionPrompt);
    }

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> selection)
    {
        // OfType drops every entity that is not a polyline before the parcel check runs.
        var polylines = selection.OfType<ScPolyline>().Where(polyline => IsParcelPolyline(polyline)).ToList();
        var count = _action.CreateCornerNumberLabels(document, polylines, _labelOptions, _nodData);
        history.Record(StringTable.Command_CornerNo_Complete() + count + StringTable.Command_CornerNo_CompleteSuffix());
        return count > 0;
    }

    /// <summary>
    /// A polyline qualifies only if it is closed, has at least three vertices and lies on
    /// ParcelLayerName, ignoring letter case. A closed two-vertex polyline is therefore skipped.
    /// </summary>
    private bool IsParcelPolyline(ScPolyline polyline)
    {
        return polyline.IsClosed &&
            polyline.Vertices.Count >= 3 &&
            polyline.LayerName.Equals(_labelOptions.ParcelLayerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed regardless of the user's locale.
    /// </summary>
    private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
}
