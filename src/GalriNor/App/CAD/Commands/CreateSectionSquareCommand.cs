/*
 * Each clicked point creates a four-corner square polyline centered there on the SectionGuide
 * layer. The square is tagged with XData that carries a section list id, which is the smallest
 * positive integer not already used by earlier tagged squares. The side length scales with the
 * annotation scale and the tile buffer. The command stays open after each square for more clicks
 * until Enter or Cancel ends it.
 */
using System.Globalization;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class CreateSectionSquareCommand : ICadCommand, IUsesPointInputSnapCommand {
    private const string LayerName = "SectionGuide";
    private const string XDataApplicationName = "SELTANO_SECTION_GUIDE";
    /// <summary>
    /// Base side length before the annotation scale and the tile buffer ratio are applied.
    /// </summary>
    private const double SquareSideAtA3TileBufferMm = 0.38;

    private readonly CadDrawing _document;
    private readonly CommandHistory _commandHistory;
    private readonly double _annotationScale;
    private readonly double _tileBufferMm;
    private bool _isComplete;

    public CreateSectionSquareCommand(CadDrawing document, CommandHistory actions, double annotationScale, double tileBufferMm) {
        _document = document;
        _commandHistory = actions;
        _annotationScale = annotationScale;
        _tileBufferMm = tileBufferMm;
    }

    public string Name => "Create section square";
    public CadToolKind Tool => CadToolKind.Email;
    public bool IsComplete {
        get => _isComplete;
        private set => _isComplete = value;
    }
    public bool UsesPointInputSnap => true;
    public bool AllowObjectSnap => true;

    public void Start() {
        PromptForInput();
    }

    public bool HandleTextInput(string input) {
        // Non-empty text is left to the caller; only Enter ends the command.
        if (!string.IsNullOrWhiteSpace(input)) {
            return false;
        }

        _commandHistory.Record("Canceled create section square. No objects were created.");
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point) {
        // side = scale × 0.38 × (buffer / 100). For example, scale 100 and buffer 100 give 38, and
        // buffer 50 gives 19.
        var side = _annotationScale * SquareSideAtA3TileBufferMm * (_tileBufferMm / 100.0);
        var halfSide = side / 2.0;
        // The layer must exist before the polyline that refers to it is added.
        EnsureLayer();
        // Computed before the new square is added, so the square does not count its own id.
        var listId = GetNextSectionListId();
        // Corners run counterclockwise from lower-left and all keep the clicked Z.
        var square = new ScPolyline(
        [
            new ScPoint(point.PreciseX - halfSide, point.PreciseY - halfSide, point.PreciseZ),
            new ScPoint(point.PreciseX + halfSide, point.PreciseY - halfSide, point.PreciseZ),
            new ScPoint(point.PreciseX + halfSide, point.PreciseY + halfSide, point.PreciseZ),
            new ScPoint(point.PreciseX - halfSide, point.PreciseY + halfSide, point.PreciseZ)
        ], LayerName, "Yellow", "Continuous", -1f, true);
        // GetNextSectionListId reads this back by application name and a 1071 integer item.
        square.SetXData(new CadXData {
            ApplicationName = XDataApplicationName,
            Items =
            [
                CadXDataItem.FromLongInteger(listId)
            ]
        });
        _document.AddEntityWithUndo(square);
        _commandHistory.Record(string.Format(CultureInfo.InvariantCulture, "Created section square centered at {0}, {1} side {2}.", point.PreciseX, point.PreciseY, side));
        _commandHistory.Record("Created section list " + listId.ToString(CultureInfo.InvariantCulture));
        // IsComplete stays false, so the next click creates another square.
        PromptForInput();
    }

    public void HandlePointMove(ScPoint point) {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewport, bool showCursor) {
    }

    public void Cancel() {
        _commandHistory.Record("Canceled create section square. No objects were created.");
        IsComplete = true;
    }

    private void PromptForInput() {
        _commandHistory.Record("Pick section square center. Press ESC to cancel.");
    }

    private void EnsureLayer() {
        // An existing layer is kept unchanged, and the drawing is marked dirty only when the layer
        // is added.
        if (_document.Layers.Find(LayerName) != null) {
            return;
        }
        _document.Layers.Add(new CadLayer(LayerName, "SectionGuide", "Continuous", 0f));
        _document.MarkDirty();
    }

    private int GetNextSectionListId() {
        var usedIds = new HashSet<int>();
        foreach (var polyline in _document.Entities.OfType<ScPolyline>()) {
            // The layer name must match case-sensitively, while the application name match ignores
            // case.
            if (!polyline.LayerName.Equals(LayerName, StringComparison.Ordinal) ||
                !polyline.XData.ApplicationName.Equals(XDataApplicationName, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // Only the first integer item with code 1071 counts for each polyline.
            var item = polyline.XData.Items.FirstOrDefault(candidate => candidate.Code == 1071 && candidate.IntegerValue.HasValue);
            if (item?.IntegerValue is { } id) {
                usedIds.Add(id);
            }
        }

        // Finds the lowest gap, so used ids {1,2,4} give 3 and no squares give 1.
        var next = 1;
        while (usedIds.Contains(next)) {
            next++;
        }
        return next;
    }
}
