/*
 * Adds distance labels to the segments of a batch selection. It also holds the static mappings
 * from LabelDistanceOnlyStyle to the labeler's text mode, placement and style text, which the
 * single-segment commands reuse. SegmentLabeler.CollectSegments turns the selection into segments,
 * and the number of labels added is recorded and decides success.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class SegmentDistanceLabelCommand : EntityBatchCommand
{
    private readonly LabelDistanceOnlyDialogResult _options;
    private readonly IReadOnlyDictionary<string, string>? _preferences;
    private readonly SegmentLabeler _action = new();

    public SegmentDistanceLabelCommand(CadDrawing document, CommandHistory prompt)
        : base(document, prompt)
    {
        // Without options, the command uses method MeasuredOffCalculated with style Calculated,
        // and no preferences.
        _options = new LabelDistanceOnlyDialogResult(LabelDistanceOnlyMethod.MeasuredOffCalculated, LabelDistanceOnlyStyle.Calculated);
    }

    public SegmentDistanceLabelCommand(
        CadDrawing document,
        CommandHistory prompt,
        LabelDistanceOnlyDialogResult options,
        IReadOnlyDictionary<string, string>? preferences = null)
        : base(document, prompt)
    {
        _options = options;
        _preferences = preferences;
    }

    public override string Name => StringTable.CommandSegmentDistanceName();

    public override CadToolKind Tool => CadToolKind.Filter;

    /// <summary>
    /// Only method Calculated asks for a polyline; every other method asks for a line.
    /// </summary>
    protected override string SelectionPrompt =>
        _options.Method == LabelDistanceOnlyMethod.Calculated
            ? StringTable.Command_DistanceLabel_SelectPolyline()
            : StringTable.Command_DistanceLabel_SelectLine();

    protected override bool ProcessSelection(IReadOnlyList<ScEntity> selection)
    {
        var count = _action.AddDimensionLabels(
            document,
            SegmentLabeler.CollectSegments(selection),
            ToTextStyle(_options.Style),
            ToPlacement(_options.Style),
            StyleText(_options.Style),
            _preferences);
        history.Record(count + StringTable.Command_DistanceLabel_Complete());
        return count > 0;
    }

    /// <summary>
    /// Calculated maps to Syncing, Road maps to Failed, and any other style maps to Idle.
    /// </summary>
    internal static SegmentLabelTextMode ToTextStyle(LabelDistanceOnlyStyle style)
    {
        return style switch
        {
            LabelDistanceOnlyStyle.Calculated => SegmentLabelTextMode.Syncing,
            LabelDistanceOnlyStyle.Road => SegmentLabelTextMode.Failed,
            _ => SegmentLabelTextMode.Idle
        };
    }

    /// <summary>
    /// Only MeasuredOffCalculated uses Base; every other style, Calculated included, uses Overlay.
    /// </summary>
    internal static SegmentLabelPlacement ToPlacement(LabelDistanceOnlyStyle style)
    {
        return style == LabelDistanceOnlyStyle.MeasuredOffCalculated
            ? SegmentLabelPlacement.Base
            : SegmentLabelPlacement.Overlay;
    }

    /// <summary>
    /// Follows the same three-way split as ToTextStyle, with a default text for any other style.
    /// </summary>
    internal static string StyleText(LabelDistanceOnlyStyle style)
    {
        return style switch
        {
            LabelDistanceOnlyStyle.Calculated => StringTable.DistanceLabel_StyleCalculated(),
            LabelDistanceOnlyStyle.Road => StringTable.DistanceLabel_StyleRoad(),
            _ => StringTable.DistanceLabel_StyleDefault()
        };
    }
}
