/*
 * Asks for a drawing table size, maps the typed answer to a sheet size and hands it to
 * RedParcelCreator, which builds adjoining parcels in the drawing. Unrecognized answers re-prompt
 * and keep the command open. Once an answer is recognized, the result or error message is recorded
 * and the command completes. Point input and drawing are not used.
 */
using System.Globalization;
using App.Validation;
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.CAD.Commands;

public sealed class CreateRedParcelsCommand : ICadCommand {
    private readonly CadDrawing _document;
    private readonly CadNodSidecarData _nod;
    private readonly CommandHistory _commandHistory;
    /// <summary>
    /// Does the parcel creation; this command only parses input and reports the result.
    /// </summary>
    private readonly RedParcelCreator _workflow = new();
    private bool _isComplete;

    public CreateRedParcelsCommand(CadDrawing document, CadNodSidecarData nod, CommandHistory actions) {
        _document = document;
        _nod = nod;
        _commandHistory = actions;
    }

    public string Name => "Create adjoining parcels";
    public CadToolKind Tool => CadToolKind.Polyline2;
    public bool IsComplete {
        get => _isComplete;
        private set => _isComplete = value;
    }
    public CadToolMode InputMode => CadToolMode.Rotate;

    public void Start() {
        _commandHistory.Record("CreateAdjoiningParcelCommand Drawing Table selected");
        PromptScale();
    }

    public bool HandleTextInput(string input) {
        // An unrecognized answer is consumed (true) and re-prompts while the command stays open.
        if (!TryParseScale(input, out var drawingTable)) {
            _commandHistory.Record("Drawing Table");
            return true;
        }

        try {
            var result = _workflow.CreateRedParcels(_document, _nod, drawingTable);
            // A zero source count is reported separately because nothing was created.
            if (result.SourceParcelCount == 0) {
                _commandHistory.Record("No " + result.SourceLayer + " parcels found; no adjoining parcels created");
            }
            else {
                // The line type scale is shown with one decimal in invariant culture, e.g. 2.5
                // prints "2.5".
                _commandHistory.Record($"{result.SourceParcelCount} adjoining parcels created on {result.SourceLayer}; plot using {result.LineTypeScale.ToString("0.0", CultureInfo.InvariantCulture)}");
            }
        }
        catch (Exception ex) {
            _commandHistory.Record("CreateAdjoiningParcelCommand failed: " + ex.Message);
        }

        // Reached after success, an empty result or a caught failure, so any recognized answer
        // ends the command.
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(Entities.ScPoint point) {
    }

    public void HandlePointMove(Entities.ScPoint point) {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewport, bool showCursor) {
    }

    public void Cancel() => IsComplete = true;

    private void PromptScale() {
        _commandHistory.Record("Drawing Table");
    }

    private static bool TryParseScale(string input, out RedParcelSheetSize scale) {
        // This default matters only when the method returns true; callers ignore it on false.
        scale = RedParcelSheetSize.Edit;
        // Null becomes empty and so matches neither size.
        var normalized = (input ?? string.Empty).Trim();
        // "A1" or "1", in any case, selects View; for example " a1 " is trimmed and matches.
        if (normalized.Equals("A1", StringComparison.OrdinalIgnoreCase) || normalized.Equals("1", StringComparison.OrdinalIgnoreCase)) {
            scale = RedParcelSheetSize.View;
            return true;
        }
        // "A3" or "3", in any case, selects Edit.
        if (normalized.Equals("A3", StringComparison.OrdinalIgnoreCase) || normalized.Equals("3", StringComparison.OrdinalIgnoreCase)) {
            scale = RedParcelSheetSize.Edit;
            return true;
        }
        return false;
    }
}
