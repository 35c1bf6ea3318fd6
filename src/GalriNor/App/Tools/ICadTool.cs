/*
 * The contract for a CAD tool with a kind, a name and an Execute method.
 */
using Collections;
using GalriNor.App.Services.Drawing;

namespace GalriNor.App.CAD.Tools;

public interface ICadTool
{
    CadToolKind Tool { get; }
    string Name { get; }

    void Execute();
}
