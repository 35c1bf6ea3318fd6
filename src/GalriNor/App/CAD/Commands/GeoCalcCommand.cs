/*
 * Reports that the GeoCALC utilities are open and finishes at once in Start, taking no text or
 * point input.
 */
using CadImport;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class GeoCalcCommand : ICadCommand
{
    private readonly CommandHistory _context;

    public GeoCalcCommand(CommandHistory context)
    {
        _context = context;
    }

    public string Name => "GeoCALC";
    public CadToolKind Tool => CadToolKind.Reset2;
    public bool IsComplete { get; private set; }

    public void Start()
    {
        _context.Record("GeoCALC is open.");
        _context.Record("GeoCALC utilities are displayed to the right, with results on the bottom of the window.");
        // Completing inside Start means the command ends right after its two messages. Its point
        // and text handlers do nothing.
        IsComplete = true;
    }

    public bool HandleTextInput(string text)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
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
