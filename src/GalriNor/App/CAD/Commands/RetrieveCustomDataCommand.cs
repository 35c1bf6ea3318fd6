/*
 * Looks up one custom data value by a typed key in the working sidecar data and reports it in the
 * command history. The first text input, trimmed, is the key. A found value and a missing one each
 * record their own message, and the command then completes. Points and drawing are ignored.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
namespace GalriNor.App.CAD.Commands;
public sealed class RetrieveCustomDataCommand : ICadCommand {
    private readonly CadNodSidecarData workingNod;
    private readonly CommandHistory history;
    private readonly CustomDataService customDataService;
    private bool isComplete;
    public RetrieveCustomDataCommand(CadNodSidecarData workingNod, CommandHistory log,
        CustomDataService? seltaNoDataService = null) {
        this.workingNod = workingNod;
        history = log;
        customDataService = seltaNoDataService ?? new CustomDataService();
    }
    public string Name => StringTable.aXX();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete {
        get => isComplete;
        private set => isComplete = value;
    }
    public bool AcceptsRawTextInput => true;
    public CadToolMode InputMode => CadToolMode.Trim;
    public void Start() {
        history.Record(StringTable.etA());
        history.Record(StringTable.eta());
    }
    /// <summary>
    /// Blank input gets no special handling and is looked up as an empty key.
    /// </summary>
    public bool HandleTextInput(string input) {
        var text = input.Trim();
        // An empty value is reported the same way as a missing key.
        if (customDataService.TryFindValue(workingNod, text, out var value) && !string.IsNullOrEmpty(value)) {
            history.Record($"{StringTable.etB()}{text}{StringTable.dBG()}{value}");
        }
        else {
            history.Record($"{StringTable.etb()}{text}{StringTable.Y()}");
        }

        IsComplete = true;
        return true;
    }
    public void HandlePointInput(ScPoint scPoint) {
    }
    public void HandlePointMove(ScPoint scPoint) {
    }
    public void Draw(SKCanvas canvas, ViewTransform camera, bool isTranslucent) {
    }
    public void Cancel() {
    }
}
