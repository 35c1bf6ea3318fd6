using Collections;

namespace GalriNor.App.CAD.Tools.Draw;

/// <summary>
/// Draw-tool entry; Execute does nothing.
/// </summary>
public sealed class LineTool : ICadTool
{
    public DialogFieldKind Tool => DialogFieldKind.Time;

    public string Name => "Line";

    public void Execute() { }
}
