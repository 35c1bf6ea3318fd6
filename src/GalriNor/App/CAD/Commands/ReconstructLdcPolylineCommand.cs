/*
 * Single-click CAD command: it finds the polyline under the clicked point, resamples it with
 * PolylineResampler, and adds the result to the drawing with undo support. Start posts the prompts
 * to the command history. Each point input either reports a miss and keeps waiting, or finishes
 * the command.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>LDC 고해상도 폴리라인 복원. 폴리라인 하나를 클릭해 복원.</summary>
public sealed class ReconstructLdcPolylineCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _workspace;
    private readonly CommandHistory _status;
    private bool _isComplete;
    private readonly PolylineResampler _reconstructService = new PolylineResampler();

    public ReconstructLdcPolylineCommand(CadDrawing workspace, CommandHistory status)
    {
        _workspace = workspace;
        _status = status;
    }

    public string Name => StringTable.ReconstructLdcName;
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }
    /// <summary>
    /// Picking stays active until the command completes by a pick, a failed resample or Cancel.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        _status.Record(StringTable.ReconstructLdcStart);
        _status.Record(StringTable.ReconstructLdcPrompt);
    }

    public bool HandleTextInput(string text) => false;

    public void HandlePointInput(ScPoint worldPoint)
    {
        var entity = _workspace.HitTestEntity(worldPoint);
        // A miss or a non-polyline hit only records a message and leaves IsComplete false, so the
        // user can click again.
        if (entity is not ScPolyline polyline)
        {
            _status.Record(StringTable.ReconstructLdcNoPolyline);
            return;
        }

        var result = _reconstructService.Resample(polyline);
        // A null resample result ends the command without changing the drawing.
        if (result is null)
        {
            _status.Record(StringTable.ReconstructLdcNoGroups);
            IsComplete = true;
            return;
        }

        _workspace.AddEntityWithUndo(result);
        _status.Record(StringTable.ReconstructLdcSuccess);
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
        // preview 미사용 — 단순 클릭 기반
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme) { }

    /// <summary>
    /// Cancel only marks the command complete, since nothing has been previewed or added.
    /// </summary>
    public void Cancel() => IsComplete = true;
}
