/*
 * Re-assigns corner number labels across the whole drawing through
 * LabelGenerator.AssignNearestLabels and records how many labels changed.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// One-shot command: it re-assigns corner numbers across the whole drawing in Start and ends at
/// once, without any picking.
/// </summary>
public sealed class UpdateCornerNoLabelsCommand : ICadCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _prompt;
    private bool _isComplete;
    private readonly LabelGenerator _action = new();

    public UpdateCornerNoLabelsCommand(CadDrawing document, CommandHistory prompt)
    {
        _document = document;
        _prompt = prompt;
    }

    public string Name => StringTable.GetString16737();

    public CadToolKind Tool => CadToolKind.Sort;

    public bool IsComplete
    {
            get => _isComplete;
        private set => _isComplete = value;
    }

    public void Start()
    {
        // The work runs before the request message is recorded, so both history lines appear after
        // it; the changed count is placed in front of the completion text.
        var changed = _action.AssignNearestLabels(_document);
        _prompt.Record(StringTable.Command_UpdateCornerNo_Requested());
        _prompt.Record(changed + StringTable.Command_UpdateCornerNo_Complete());
        IsComplete = true;
    }

    /// <summary>
    /// No text is handled, since the command is already complete once Start returns.
    /// </summary>
    public bool HandleTextInput(string? rawText) => false;

    public void HandlePointInput(ScPoint point)
    {
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewport, bool darkMode)
    {
    }

    /// <summary>
    /// Only marks the command complete, because Start has already done all of the work.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }
}
