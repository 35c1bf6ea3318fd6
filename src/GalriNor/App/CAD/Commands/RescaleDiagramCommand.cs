/*
 * Rescales a diagram in two steps: a typed factor, then a picked base point. HandleTextInput takes
 * the factor only during AwaitingFactor and moves to AwaitingBasePoint. HandlePointInput then
 * passes the drawing, the working sidecar data, the point and the factor to RescaleDiagramBuilder.
 * The entities it returns are added as one undoable step, and there is no preview.
 */
using System;
using System.Globalization;
using App.LotAdjustment;
using CadImport;
using Collections;
using Geometry;
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
namespace GalriNor.App.CAD.Commands;
public sealed class RescaleDiagramCommand : ICadCommand, IUsesPointInputSnapCommand {
    private enum RescalePhase {
        AwaitingFactor,
        AwaitingBasePoint
    }
    private readonly CadDrawing drawing;
    private readonly CommandHistory history;
    private readonly CadNodSidecarData workingNod;
    private readonly RescaleDiagramBuilder rescaleBuilder;
    private double? factor;
    private RescalePhase phase;
    private bool isComplete;
    public RescaleDiagramCommand(CadDrawing drawing, CommandHistory log, CadNodSidecarData workingNod,
        RescaleDiagramBuilder? rescaleService = null) {
        this.drawing = drawing;
        history = log;
        this.workingNod = workingNod;
        rescaleBuilder = rescaleService ?? new RescaleDiagramBuilder();
    }
    public string Name => StringTable.Cns();
    public CadToolKind Tool => CadToolKind.Decode;
    public bool IsComplete {
        get => isComplete;
        private set => isComplete = value;
    }
    /// <summary>
    /// Point input switches to the Draw mode only while the base point is awaited.
    /// </summary>
    public CadToolMode InputMode => phase == RescalePhase.AwaitingBasePoint
        ? CadToolMode.Draw
        : CadToolMode.Move;
    public void Start() {
        history.Record(StringTable.eTx());
        PromptFactor();
    }
    public bool HandleTextInput(string input) {
        var text = input.Trim();
        if (string.IsNullOrWhiteSpace(text)) {
            IsComplete = true;
            return true;
        }
        // Once the factor is set, further text is not consumed and returns false.
        if (phase != RescalePhase.AwaitingFactor) {
            return false;
        }
        // Zero and non-finite factors are rejected and the factor is asked again; negative factors
        // pass this check.
        if (TryParseFactor(text, out var number) && double.IsFinite(number) && Math.Abs(number) > double.Epsilon) {
            factor = number;
            PromptBasePoint();
            return true;
        }
        history.Record(StringTable.eTY());
        PromptFactor();
        return true;
    }
    public void HandlePointInput(ScPoint scPoint) {
        // Points that arrive before a factor is set are ignored.
        if (phase != RescalePhase.AwaitingBasePoint || factor is not { } multiplier) {
            return;
        }
        // The command completes after this attempt whether or not the builder succeeded.
        ApplyRescale(scPoint, multiplier);
        IsComplete = true;
    }
    public void HandlePointMove(ScPoint scPoint) {
    }
    public void Draw(SKCanvas canvas, ViewTransform camera, bool isTranslucent) {
    }
    public void Cancel() => IsComplete = true;
    private void PromptFactor() {
        phase = RescalePhase.AwaitingFactor;
        history.Record(StringTable.eTy());
    }
    private void PromptBasePoint() {
        phase = RescalePhase.AwaitingBasePoint;
        history.Record(StringTable.eTZ());
    }
    /// <summary>
    /// A failed build records the builder's message, when it has one, and adds nothing. On success
    /// the layer named after the command is ensured before the entities are added, and the
    /// selection is then reset against the drawing's entities.
    /// </summary>
    private void ApplyRescale(ScPoint scPoint, double multiplier) {
        var rescaleDiagramResult = rescaleBuilder.BuildRescaleDiagram(drawing, workingNod, scPoint, multiplier);
        if (!rescaleDiagramResult.Succeeded) {
            if (!string.IsNullOrWhiteSpace(rescaleDiagramResult.Message)) {
                history.Record(rescaleDiagramResult.Message);
            }
            return;
        }
        LayerStandards.GetOrCreateLayer(drawing, StringTable.Cns());
        drawing.AddEntitiesWithUndo(rescaleDiagramResult.Entities, StringTable.eTz());
        drawing.Selection.ResetSelection(drawing.Entities);
    }
    /// <summary>
    /// Tries the current culture first and falls back to the invariant culture, so both the local
    /// decimal separator and a point are accepted where they parse.
    /// </summary>
    private static bool TryParseFactor(string text, out double doubleValue) => double.TryParse(
        text,
        NumberStyles.Float,
        CultureInfo.CurrentCulture,
        out doubleValue
    ) || double.TryParse(
        text,
        NumberStyles.Float,
        CultureInfo.InvariantCulture,
        out doubleValue
    );
}
