/*
 * Logs a one-line summary of the drawing's TIN surface when started: its name and the counts of
 * vertices, triangles and cached contours, after a prefix the caller supplies. It completes within
 * Start whether or not a surface exists, so it never waits for input.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class TinSummaryCommand : TinCommandBase
{
    private readonly string SummaryPrefix;

    public TinSummaryCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        string name,
        CadToolKind kind,
        string summaryPrefix)
        : base(engine, commandLine, name, kind)
    {
        SummaryPrefix = summaryPrefix;
    }

    public override void Start()
    {
        CommandLine.Record("コマンド開始: " + Name);
        var surface = CreateSurface();
        if (surface is null)
        {
            CommandLine.Record("TINサーフェスがありません。");
        }
        else
        {
            CommandLine.Record(SummaryPrefix + "：" + surface.Surface.Name + "、頂点" + surface.Surface.Vertices.Count + "、三角形" + surface.Surface.Triangles.Count + "、等高線キャッシュ" + surface.Surface.ContourCache.Count + "本");
        }
        IsComplete = true;
    }
}
