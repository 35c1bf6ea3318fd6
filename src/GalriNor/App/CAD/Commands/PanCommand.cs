/*
 * Records the pan prompts when started and otherwise ignores all input, draws nothing and does
 * nothing on Cancel.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Tools;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class PanCommand : ICadCommand
{
    private readonly CommandHistory prompt;

    public PanCommand(CommandHistory prompt)
    {
        this.prompt = prompt;
    }

    public string Name => LocalizationCatalog.PanCommand;
    public CadToolKind Tool => CadToolKind.Date;
    /// <summary>
    /// IsComplete is always false, so the command never ends itself.
    /// </summary>
    public bool IsComplete => false;

    public void Start()
    {
        prompt.Record(LocalizationCatalog.PanSpecifySecondPoint);
        prompt.Record(LocalizationCatalog.PanHint);
    }

    public bool HandleTextInput(string value)
    {
        // Typed input is always reported as unhandled.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkBackground)
    {
    }

    public void Cancel()
    {
    }
}
