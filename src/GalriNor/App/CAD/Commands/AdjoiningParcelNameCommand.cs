/*
 * Takes an insertion point by click and then a name as text, and adds one label at that point.
 * Each click replaces the stored point. Text typed before any click is declined, so it is left to
 * other handlers, and a blank name ends the command without adding anything.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class AdjoiningParcelNameCommand(CadDrawing state,
                                               CommandHistory commandHost) : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly ParcelEntityConverter _converter = new();
    private readonly AnnotationFactory _creator = new();
    private ScPoint? _textInsert;

    public string Name => StringTable.CMD_ADJOINING_PARCEL_NAME();
    public CadToolKind Tool => CadToolKind.Extra;
    public bool IsComplete { get; private set; }
    public CadToolMode InputMode => _textInsert is null ? CadToolMode.Draw : CadToolMode.Trim;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptEnterAdjoiningParcelName());
        commandHost.Record(StringTable.CommandTipEnterAdjoiningParcelName());
    }

    public bool HandleTextInput(string normalized)
    {
        if (_textInsert is null)
        {
            return false;
        }

        // Surrounding spaces are removed before the blank check and do not become part of the
        // label.
        var rawName = normalized.Trim();
        if (string.IsNullOrWhiteSpace(rawName))
        {
            IsComplete = true;
            return true;
        }

        _converter.CreateLayers(state);
        var extents = state.GetSelectionBounds();
        // The smaller selection side divided by 100, with a floor of 1, or 2.5 with no selection:
        // 800 by 300 gives 3, and 50 by 40 gives 1.
        var height = extents.HasValue ? MathF.Max(MathF.Min(extents.Value.Width, extents.Value.Height) / 100f, 1f) : 2.5f;
        state.AddEntityWithUndo(_creator.CreateLabel(_textInsert.Value, rawName, height));
        commandHost.Record(StringTable.StatusAdjoiningParcelNameAdded());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // This does not complete the command, so the user may click again before typing.
        _textInsert = point;
        commandHost.Record(StringTable.StatusTextInsertionPointSelectedForAdjoiningParcel());
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>Marks the command as complete.</summary>
    public void Cancel() => IsComplete = true;
}
