/*
 * Lists the XDATA group stored on one picked entity in the command history. HandlePointInput
 * hit-tests the click and moves to the name prompt. HandleTextInput ignores input until then, and
 * once a name or a blank line arrives it reports the group and ends the command in the same call.
 * The drawing itself is not changed.
 */
using CadImport;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Reports DXF XDATA application groups and values.
/// </summary>
public sealed class XDataListCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing drawing;
    private readonly CommandHistory history;
    private ScEntity? entity;
    private ListStage stage;
    private bool isComplete;

    public XDataListCommand(CadDrawing drawing, CommandHistory history)
    {
        this.drawing = drawing;
        this.history = history;
    }

    public string Name => "XDATALIST";

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public bool IsPickingObject => stage == ListStage.PickingEntity;

    public void Start()
    {
        history.Record("XDATALIST: enter an application name or press Enter for all applications.");
        history.Record("Select entity for XDATALIST.");
    }

    public bool HandleTextInput(string textInput)
    {
        // Text that arrives before a pick returns false, which leaves the input unconsumed.
        if (stage != ListStage.AwaitingAppName)
        {
            return false;
        }
        ReportXData(textInput.Trim());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint relativePoint)
    {
        if (stage != ListStage.PickingEntity)
        {
            return;
        }
        var point = relativePoint;
        entity = drawing.HitTestEntity(point);
        if (entity is null)
        {
            history.Record("No entity was near the point.");
            history.Record("Select entity for XDATALIST.");
            return;
        }
        stage = ListStage.AwaitingAppName;
        history.Record("Enter application name, or press Enter for all applications.");
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool useEntityColor)
    {
    }

    public void Cancel() { }

    private void ReportXData(string text)
    {
        var xdata = entity?.XData;
        // Because && binds tighter than ||, the name filter applies only when the text is neither
        // blank nor "*". For example, with application MYAPP, "myapp", "*" or a blank line all
        // list the items, while "OTHER" reports no match. An entity whose group has no items also
        // reports no match.
        if (xdata is null || xdata.Items.Count == 0 || !string.IsNullOrWhiteSpace(text) && text != "*" &&
            !xdata.ApplicationName.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            history.Record("No matching XDATA.");
            return;
        }

        history.Record("XDATA: " + xdata.ApplicationName);
        foreach (var item in xdata.Items)
        {
            history.Record(FormatItem(item));
        }
    }

    /// <summary>
    /// Each item is shown with its group code and the typed value for the three codes the editing
    /// command accepts. Any other code falls back to the general Value.
    /// </summary>
    private static string FormatItem(CadXDataItem item) => item.Code switch
    {
        1000 => "  1000 \"" + item.StringValue,
        1040 => $"  1040 {item.DoubleValue}",
        1071 => $"  1071 {item.IntegerValue}",
        _ => "  " + item.Code + " " + item.Value,
    };

    private enum ListStage
    {
        PickingEntity,
        AwaitingAppName,
    }
}
