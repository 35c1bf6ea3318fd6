/*
 * Builds a title table at a point the user clicks. Start prompts for the point. The first point
 * input hands the drawing, the sidecar data, the point and the active document path to
 * TitleTableBuilder. The builder's message is recorded and the command completes. An empty text
 * entry repeats the point prompt, other text is left unconsumed, and object snapping is allowed
 * for the click.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// TableTitle コマンド。クリックで挿入点を指定してタイトル表を作成する。
/// </summary>
public sealed class TableTitleTechDescCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _drawing;
    private readonly CadNodSidecarData _nodSidecarData;
    private readonly CommandHistory _commandOutputPublisher;
    private readonly TitleTableBuilder _service;
    private readonly Func<string?> _getActiveDocumentPath;

    public TableTitleTechDescCommand(
        CadDrawing snapController,
        CadNodSidecarData nodSidecarData,
        CommandHistory commandOutputPublisher,
        Func<string?>? getActiveDocumentPath = null,
        TitleTableBuilder? tableService = null)
    {
        _drawing = snapController;
        _nodSidecarData = nodSidecarData;
        _commandOutputPublisher = commandOutputPublisher;
        // Without a path provider the builder always receives a null document path.
        _getActiveDocumentPath =
            getActiveDocumentPath ?? (() => null);
        _service = tableService ?? new TitleTableBuilder();
    }

    public string Name => "TableTitle";
    public CadToolKind Tool => CadToolKind.Readonly;
    public bool IsComplete { get; private set; }
    public bool AllowObjectSnap => true;

    public CadToolMode InputMode => CadToolMode.Draw;

    public void Start()
    {
        _commandOutputPublisher.Record(StringTable.TT_PickPoint);
        BeginPointInput();
    }

    public bool HandleTextInput(string i)
    {
        // 空入力では点指定を再度促す
        if (string.IsNullOrWhiteSpace(i))
        {
            BeginPointInput();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Once the first point has built a table, later points are ignored, so each run creates at
        // most one table.
        if (IsComplete) return;

        var result = _service.BuildTitleTable(
            _drawing,
            _nodSidecarData,
            point,
            _getActiveDocumentPath());

        _commandOutputPublisher.Record(result.Message);
        // The command completes whatever the builder reports, because its message is recorded as
        // it stands.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint p)
    {
    }

    public void Draw(SKCanvas c, ViewTransform v, bool dark)
    {
    }

    public void Cancel()
    {
        // Cancelling records the cancellation and completes without building anything.
        _commandOutputPublisher.Record(StringTable.Command_Cancelled);
        IsComplete = true;
    }

    private void BeginPointInput()
    {
        _commandOutputPublisher.Record(StringTable.Command_PointInputPrompt);
    }
}
