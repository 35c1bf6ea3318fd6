/*
 * Adds text labels to segments collected from the selected entities and raises Completed once the
 * command finishes. The label text comes either from the constructor or from the first typed
 * input. With the two-argument constructor, the command first asks for text; once text arrives it
 * switches to the selection phase run by EntityBatchCommand, which calls ProcessSelection.
 * Completion is checked after every text input and after cancel, which is where the event is
 * raised.
 */
using System;
using System.Collections.Generic;
using CadImport;
using Collections;
using Geometry;
using Localization;
using S = GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class TemporarySegmentLabelCommand : EntityBatchCommand, IAsyncCompletingCadCommand
{
    private readonly SegmentLabeler _segmentLabeler = new();
    private bool _shouldPromptForRawTextInput;
    private string _forcedText = string.Empty;
    public TemporarySegmentLabelCommand(CadDrawing cadRuntime, CommandHistory output) : base(cadRuntime, output) { _shouldPromptForRawTextInput = true; }
    /// <summary>
    /// The given text is trimmed and the text prompt is skipped, so Start goes straight to
    /// selection.
    /// </summary>
    public TemporarySegmentLabelCommand(CadDrawing cadRuntime, CommandHistory output, string forcedSegmentText) : base(cadRuntime, output) { _forcedText = forcedSegmentText.Trim(); _shouldPromptForRawTextInput = false; }
    public override string Name => StringTable.GetString16746();
    public override CadToolKind Tool => CadToolKind.Group2;
    public override bool AcceptsRawTextInput => _shouldPromptForRawTextInput;
    /// <summary>
    /// While waiting for text the command reports Trim mode; after that it reports Select.
    /// </summary>
    public override CadToolMode InputMode => _shouldPromptForRawTextInput ? CadToolMode.Trim : CadToolMode.Select;
    protected override string SelectionPrompt => StringTable.Frs();
    public event EventHandler? Completed;
    public override void Start()
    {
        history.Record(StringTable.FrT());
        if (_shouldPromptForRawTextInput) { history.Record(StringTable.Frt()); return; }
        awaitingSelection = true;
        history.Record(SelectionPrompt);
    }
    public override bool HandleTextInput(string? input)
    {
        if (_shouldPromptForRawTextInput)
        {
            // The first entry, trimmed, becomes the text for every segment label, and the command
            // moves straight to selection.
            _forcedText = input!.Trim();
            _shouldPromptForRawTextInput = false;
            awaitingSelection = true;
            history.Record(SelectionPrompt);
            return true;
        }
        bool handled = base.HandleTextInput(input);
        // Completed fires only if the base handling left the command complete, so input that keeps
        // it open raises nothing.
        NotifyIfComplete();
        return handled;
    }
    public override void Cancel()
    {
        base.Cancel();
        NotifyIfComplete();
    }
    protected override bool ProcessSelection(IReadOnlyList<S.ScEntity> selectedEntities)
    {
        int count = _segmentLabeler.AddTextLabels(document, SegmentLabeler.CollectSegments(selectedEntities), _forcedText);
        history.Record(count + StringTable.FrU());
        // Returns true only when at least one label was added.
        return count > 0;
    }
    private void NotifyIfComplete()
    {
        if (IsComplete)
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
