/*
 * Numbers the corners of closed polylines, using the scale resolved from the sidecar data. It
 * takes the current selection at start, or a later selection handled through EntityBatchCommand.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CornerNumberLabelCommand : EntityBatchCommand
{
    private readonly CadNodSidecarData? _nodData;
    private readonly LabelGenerator _action = new();

    public CornerNumberLabelCommand(CadDrawing document, CommandHistory prompt)
        : this(document, prompt, null)
    {
    }

    public CornerNumberLabelCommand(CadDrawing document, CommandHistory prompt, CadNodSidecarData? nodData)
        : base(document, prompt)
    {
        _nodData = nodData;
    }

    public override string Name => StringTable.CommandCornerNosName();

    public override CadToolKind Tool => CadToolKind.Distribute;

    protected override string SelectionPrompt => StringTable.Command_CornerNo_Select();

    public override void Start()
    {
        history.Record(StringTable.Command_Prefix() + Name);
        // The scale is written with the invariant culture, so 0.5 appears as '0.5' whatever the
        // user's locale.
        history.Record(StringTable.Command_CornerNo_Settings() + Format(_action.ResolveNodScale(_nodData)));

        // A preselection that yields at least one label finishes the command at once. A
        // preselection that yields no labels falls through to the selection prompt, just as no
        // preselection does.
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
        // Only the polylines returned by the base class's GetClosedPolylines are labeled. The
        // count goes to the history and also decides success.
        var count = _action.CreatePointLabelsWithNod(document, GetClosedPolylines(selection), _nodData);
        history.Record(StringTable.Command_CornerNo_Complete() + count + StringTable.Command_CornerNo_CompleteSuffix());
        return count > 0;
    }

    private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
}
