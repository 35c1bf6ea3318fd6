/*
 * Collects one XDATA application group for a single entity through a text prompt loop, then hands
 * it to the entity in one step. Start either takes the only selected entity or waits for a pick in
 * HandlePointInput. HandleTextInput then routes typed text by stage: first the application name,
 * then a group code and a value in turn, with each accepted value added to the shared xdata group.
 * A blank, None or N response to the group-code prompt ends the loop through Complete, and Delete
 * replaces the collected items before completing.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System.Globalization;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Applies a DXF XDATA group to one entity until an empty group-code response ends the sequence.
/// </summary>
public sealed class XDataCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing drawing;
    private readonly CommandHistory history;
    /// <summary>
    /// Built once per command run. Items grows with each accepted value and is written to the
    /// entity only in Complete.
    /// </summary>
    private readonly CadXData xdata = new();
    private ScEntity? entity;
    /// <summary>
    /// Holds the last accepted group code (1000, 1040 or 1071). AcceptsRawTextInput, InputMode and
    /// HandleValueInput all read it while the stage is AwaitingValue.
    /// </summary>
    private int groupCode;
    private Stage stage;

    public XDataCommand(CadDrawing drawing, CommandHistory history)
    {
        this.drawing = drawing;
        this.history = history;
    }

    public string Name => "XDATA";

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    /// <summary>
    /// Input is flagged as raw text only while a group 1000 string value is awaited.
    /// HandleValueInput then stores the trimmed text unchanged, even when it is empty.
    /// </summary>
    public bool AcceptsRawTextInput => stage == Stage.AwaitingValue && groupCode == 1000;

    public CadToolMode InputMode => stage switch
    {
        Stage.PickingEntity => CadToolMode.Select,
        Stage.AwaitingAppName => CadToolMode.Trim,
        Stage.AwaitingTypeCode => CadToolMode.Rotate,
        Stage.AwaitingValue when groupCode == 1000 => CadToolMode.Trim,
        Stage.AwaitingValue => CadToolMode.Move,
        _ => CadToolMode.Select,
    };

    public bool IsPickingObject => stage == Stage.PickingEntity;

    public void Start()
    {
        history.Record("XDATA: enter an application name or [Delete/None]. Press Enter for the drawing application.");
        // With exactly one entity already selected, the pick step is skipped. With zero or several
        // selected, the command waits for HandlePointInput.
        if (drawing.Selection.SelectedEntities.Count == 1)
        {
            entity = drawing.Selection.SelectedEntities[0];
            stage = Stage.AwaitingAppName;
            history.Record("Enter XDATA application name. Blank for the drawing application.");
            return;
        }

        history.Record("Select an entity to edit XDATA, or");
    }

    public bool HandleTextInput(string textInput)
    {
        var text = textInput.Trim();
        switch (stage)
        {
            case Stage.AwaitingAppName:
                // A blank name falls back to the drawing's current text style name.
                xdata.ApplicationName = string.IsNullOrWhiteSpace(text) ? drawing.TextStyles.CurrentStyleName : text;
                stage = Stage.AwaitingTypeCode;
                history.Record("Enter XDATA group code. Blank ends XDATA.");
                return true;
            case Stage.AwaitingTypeCode:
                return HandleTypeCodeInput(text);
            case Stage.AwaitingValue:
                return HandleValueInput(text);
            default:
                return false;
        }
    }

    public void HandlePointInput(ScPoint relativePoint)
    {
        if (stage != Stage.PickingEntity)
        {
            return;
        }
        var point = relativePoint;
        entity = drawing.HitTestEntity(point);
        if (entity is null)
        {
            history.Record("No entity was near the point.");
            history.Record("Select an entity to edit XDATA, or");
            return;
        }
        stage = Stage.AwaitingAppName;
        history.Record("Enter XDATA application name. Blank for the drawing application.");
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool useEntityColor)
    {
    }

    public void Cancel() { }

    private bool HandleTypeCodeInput(string text)
    {
        // Delete and None are checked before numeric parsing, so D and N never reach the
        // group-code check.
        if (text.Equals("Delete", StringComparison.OrdinalIgnoreCase) || text.Equals("D", StringComparison.OrdinalIgnoreCase))
        {
            ApplyDeleteXData();
            return true;
        }

        // Blank input also lands here, which is how an empty group-code response ends the sequence
        // and applies what was collected.
        if (text.Equals("None", StringComparison.OrdinalIgnoreCase) || text.Equals("N", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(text))
        {
            Complete();
            return true;
        }

        // Only three codes pass. For example, 1070 parses as an integer but is rejected, and the
        // prompt repeats at the same stage.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ||
            code is not (1000 or 1040 or 1071))
        {
            history.Record("Unsupported XDATA group code. Type 1000 for string, 1040 for distance, or 1071 for integer.");
            history.Record("Enter XDATA group code. Blank ends XDATA.");
            return true;
        }

        groupCode = code;
        stage = Stage.AwaitingValue;
        history.Record($"Enter value for group {code}.");
        return true;
    }

    private bool HandleValueInput(string text)
    {
        // Parsing uses the invariant culture, so for group 1040 "2.5" gives 2.5 while "2,5" yields
        // null. Group 1000 takes the trimmed text as it is.
        CadXDataItem? item = groupCode switch
        {
            1000 => CadXDataItem.FromString(text),
            1040 when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => CadXDataItem.FromDouble(value),
            1071 when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) => CadXDataItem.FromLongInteger(value),
            _ => null,
        };
        // On a parse failure the stage stays AwaitingValue with the same group code, so the user
        // retypes only the value.
        if (item is null)
        {
            history.Record($"Cannot interpret the value for XDATA group {groupCode}.");
            history.Record($"Enter value for group {groupCode}.");
            return true;
        }
        xdata.Items.Add(item);
        // Returning to AwaitingTypeCode lets the user add any number of items before ending with a
        // blank response.
        stage = Stage.AwaitingTypeCode;
        history.Record("Enter XDATA group code. Blank ends XDATA.");
        return true;
    }

    private void ApplyDeleteXData()
    {
        // Delete discards every item collected so far and writes a fixed list of two long integers
        // followed by two strings from CadXDataCodes, then applies it like a normal group.
        xdata.ApplicationName = string.IsNullOrWhiteSpace(xdata.ApplicationName) ? drawing.TextStyles.CurrentStyleName : xdata.ApplicationName;
        xdata.Items.Clear();
        xdata.Items.Add(CadXDataItem.FromLongInteger(2));
        xdata.Items.Add(CadXDataItem.FromLongInteger(5));
        xdata.Items.Add(CadXDataItem.FromString(CadXDataCodes.VendorControlString));
        xdata.Items.Add(CadXDataItem.FromString(CadXDataCodes.DocumentationString));
        Complete();
    }

    private void Complete()
    {
        if (entity is null)
        {
            IsComplete = true;
            return;
        }
        xdata.ApplicationName = string.IsNullOrWhiteSpace(xdata.ApplicationName) ? drawing.TextStyles.CurrentStyleName : xdata.ApplicationName;
        // The checkpoint is taken before SetXData so that an undo returns the entity to its
        // earlier XDATA. MarkDirty follows the change.
        drawing.RecordUndoCheckpoint();
        entity.SetXData(xdata);
        drawing.MarkDirty();
        history.Record("XDATA applied to the selected entity.");
        IsComplete = true;
    }

    private enum Stage
    {
        PickingEntity,
        AwaitingAppName,
        AwaitingTypeCode,
        AwaitingValue,
    }
}
