/*
 * Lets the user move one corner of a picked polyline to typed coordinates. A point pick that hits
 * a polyline stores it in _selectedBoundary, which flips IsPickingObject, AcceptsRawTextInput and
 * InputMode from picking to text entry. The first valid text is a 1-based vertex number whose
 * current coordinates are echoed. The next valid text is an X,Y pair: the drawing is snapshotted
 * for undo, the corner is moved through PointCornerEditor, lot info in the sidecar is resynced,
 * and the command completes. Invalid text at either step is reported and leaves the step
 * unchanged, so the user can retry.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using SkiaSharp;
using Undo;

namespace GalriNor.App.CAD.Commands;

public sealed class EditBoundaryCoordinatesCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandHistory;
    private readonly CadNodSidecarData? _nodData;
    private ScPolyline? _selectedBoundary;
    private bool _isComplete;
    private readonly PointCornerEditor _editor = new();
    /// <summary>
    /// Zero-based index of the chosen vertex; -1 means the next text is read as a vertex number
    /// rather than as coordinates.
    /// </summary>
    private int _vertexIndex = -1;

    public EditBoundaryCoordinatesCommand(CadDrawing document, CommandHistory workspace,
        CadNodSidecarData? nodData = null)
    {
        _document = document;
        _commandHistory = workspace;
        _nodData = nodData;
    }

    public string Name => StringTable.EditBoundaryCoordinatesName();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsPickingObject => _selectedBoundary == null;
    public bool AcceptsRawTextInput => _selectedBoundary != null;
    public CadToolMode InputMode => _selectedBoundary != null ? CadToolMode.Trim : CadToolMode.Select;

    public void Start()
    {
        _commandHistory.Record(StringTable.EditBoundaryCoordinatesSelect());
        _commandHistory.Record(StringTable.EditBoundaryCoordinatesHint());
    }

    public bool HandleTextInput(string text)
    {
        // Before a pick, the text is reported as not handled so it can go elsewhere.
        if (_selectedBoundary == null) return false;
        // Commas, spaces, semicolons and tabs all split tokens and empty tokens are dropped, so
        // "12.5, 30" and "12.5 30" both give two parts.
        var parts = text.Split([',', ' ', ';', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (_vertexIndex < 0)
        {
            // Numbers are 1-based and only the first token is read. With 4 vertices, "4" is stored
            // as index 3, while "0" or "5" is rejected and the message shows the count 4.
            if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var vi) ||
                vi < 1 || vi > _selectedBoundary.Vertices.Count)
            {
                _commandHistory.Record(
                    StringTable.EditBoundaryCoordinatesInvalidVertex()
                    + _selectedBoundary.Vertices.Count
                    + StringTable.EditBoundaryCoordinatesCountSuffix());
                return true;
            }

            _vertexIndex = vi - 1;
            var v = _selectedBoundary.Vertices[_vertexIndex];
            _commandHistory.Record(
                StringTable.EditBoundaryCoordinatesCurrentVertex() + vi
                + StringTable.EditBoundaryCoordinatesVertexSeparator()
                + v.PreciseX.ToString()
                + StringTable.EditBoundaryCoordinatesCommaSeparator()
                + v.PreciseY.ToString()
                + StringTable.EditBoundaryCoordinatesCoordinatePrompt());
            return true;
        }

        // Only the first two tokens are parsed, with the invariant culture, so '.' is the decimal
        // separator and a third token is ignored. On failure the chosen vertex is kept, so only
        // the coordinates need re-entering.
        if (parts.Length < 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            _commandHistory.Record(StringTable.EditBoundaryCoordinatesInvalidCoordinate());
            return true;
        }

        // The snapshot is taken before the move, so undo restores the earlier entities and sidecar
        // values.
        _document.PushUndo(new EntitySnapshotAction(StringTable.EditBoundaryCoordinatesUndoName(), _document, _nodData));
        // The editor takes a 1-based corner number, hence the stored index plus one.
        _editor.SetCornerCoordinates(_selectedBoundary, _vertexIndex + 1, x, y);
        LotInfoBuilder.SyncSidecarLotInfo(_nodData, _selectedBoundary);
        _document.MarkDirty();
        _commandHistory.Record(
            StringTable.EditBoundaryCoordinatesUpdated()
            + (_vertexIndex + 1)
            + StringTable.EditBoundaryCoordinatesUpdatedSuffix());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        var hit = _document.HitTestEntity(worldPoint);
        // Any hit that is not a polyline, including no hit, leaves the current selection as it
        // was.
        if (hit is not ScPolyline p)
        {
            _commandHistory.Record(StringTable.EditBoundaryCoordinatesNoObject());
            return;
        }

        _selectedBoundary = p;
        _commandHistory.Record(
            StringTable.EditBoundaryCoordinatesSelected()
            + _selectedBoundary.Vertices.Count
            + StringTable.EditBoundaryCoordinatesCountSuffix());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
    }

    public void Cancel() => IsComplete = true;
}
