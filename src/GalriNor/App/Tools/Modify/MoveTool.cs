/*
 * Exposes a CAD tool named "Move" that reports the Path tool kind.
 */
using Collections;

namespace GalriNor.App.CAD.Tools.Modify;

public sealed class MoveTool : ICadTool
{
    public CadToolKind Tool => CadToolKind.Path;

    public string Name => "Move";

    public void Execute() { }
}
