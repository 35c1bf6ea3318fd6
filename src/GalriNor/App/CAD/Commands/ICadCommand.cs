/*
 * Contract the CAD host uses to drive an interactive command: Start, then text and point input,
 * pointer moves and drawing, until IsComplete or Cancel.
 */
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public interface ICadCommand
{
    string Name { get; }
    CadToolKind Tool { get; }
    bool IsComplete { get; }

    void Start();
    /// <summary>コマンドラインの生入力。対応しない基本コマンドでは false。</summary>
    bool HandleTextInput(string raw);
    void HandlePointInput(ScPoint document);

    void HandlePointMove(ScPoint document);
    void Draw(SKCanvas canvas, ViewTransform viewport, bool darkUi);
    void Cancel();

    bool AcceptsRawTextInput => false;

    /// <summary>
    /// Commands that accept raw text report Trim mode; all others report Select.
    /// </summary>
    CadToolMode InputMode => AcceptsRawTextInput ? CadToolMode.Trim : CadToolMode.Select;

    bool TryHandleTextInput(string raw) => HandleTextInput(raw);
}
