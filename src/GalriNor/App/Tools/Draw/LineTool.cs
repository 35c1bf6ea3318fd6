/*
 * Exposes a CAD tool named "Line" that reports the Time tool kind.
 */
using Collections;

namespace GalriNor.App.CAD.Tools.Draw;

public sealed class LineTool : ICadTool
{
    public CadToolKind Tool => CadToolKind.Time;

    public string Name => "Line";

    public void Execute() { }
}
