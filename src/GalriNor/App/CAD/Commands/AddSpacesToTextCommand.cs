/*
 * Lets the user click one text entity and passes it to the spacing tool with a clamped space
 * count, then reports whether anything changed. The command stays in object-pick mode until a
 * click hits text. A miss only prints prompts and keeps the command open, while a hit or Cancel
 * ends it.
 */
using System;
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class AddSpacesToTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _session;
    private readonly CommandHistory _context;
    private readonly int _spaceCount;
    private readonly TextAnnotationTools _service = new();

    public AddSpacesToTextCommand(CadDrawing session, CommandHistory context, int spaceCount)
    {
        _session = session;
        _context = context;
        // The count is clamped to 0..5 before it reaches NormalizeSpacing. For example, a request
        // of 8 becomes 5 and -2 becomes 0.
        _spaceCount = Math.Clamp(spaceCount, 0, 5);
    }

    public string Name => GeoEdit0027.Cad.Commands0.AddSpacesToTextCommand.Name();
    public CadToolKind Tool => CadToolKind.Insert;
    public bool IsComplete { get; private set; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _context.Record(GeoEdit0027.Cad.Commands0.AddSpacesToTextCommand.PickTextPrompt());
        _context.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.NoEntityFoundPrompt());
    }

    public bool HandleTextInput(string text)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A miss or a non-text entity leaves IsComplete false, so the user can click again.
        if (_session.HitTestEntity(point) is not ScText text)
        {
            _context.Record(GeoEdit0027.Cad.Commands0.AddSpacesToTextCommand.NoTextFoundPrompt());
            _context.Record(GeoEdit0027.Cad.Commands0.TextWidthFactorCommand.NoEntityFoundPrompt());
            return;
        }

        var changed = _service.NormalizeSpacing(_session, new[] { text }, _spaceCount);
        // NormalizeSpacing returns how many entities it changed. Zero selects the no-spaces
        // message, but the command still completes.
        _context.Record(changed > 0
            ? GeoEdit0027.Cad.Commands0.AddSpacesToTextCommand.SpacesAddedPrompt()
            : GeoEdit0027.Cad.Commands0.AddSpacesToTextCommand.NoSpacesAddedPrompt());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform renderer, bool editedDrawingMode)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
