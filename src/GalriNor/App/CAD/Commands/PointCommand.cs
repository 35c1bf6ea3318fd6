/*
 * Places one point entity at the first clicked location and then finishes. The entity is styled
 * from the drawing's current layer, color, line type, weight and point display settings. Typed
 * text is not handled.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class PointCommand : ICadCommand
{
    private readonly CadDrawing editor;
    private readonly CommandHistory prompt;
    private bool isComplete;

    public PointCommand(CadDrawing editor, CommandHistory prompt)
    {
        this.editor = editor;
        this.prompt = prompt;
    }

    public string Name => StringTable.CommandPoint();

    public CadToolKind Tool => CadToolKind.Readonly;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public void Start()
    {
        prompt.Record(StringTable.PromptPointLocation());
        prompt.Record(StringTable.PromptPointEsc());
    }

    /// <summary>
    /// Returning false leaves typed input unconsumed by this command.
    /// </summary>
    public bool HandleTextInput(string input) => false;

    public void HandlePointInput(ScPoint point)
    {
        editor.AddEntityWithUndo(new ScPointEntity(
            point,
            editor.CurrentLayerName,
            editor.CurrentColorName,
            editor.CurrentLineTypeName,
            editor.CurrentLineWeight,
            editor.PointDisplaySettings,
            0));

        // One point per run: the command completes right after the point is added.
        prompt.Record($"{StringTable.PointCreatedPrefix()}{point}{StringTable.PointCreatedSuffix()}");
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
    }

    public void Cancel() => IsComplete = true;
}
