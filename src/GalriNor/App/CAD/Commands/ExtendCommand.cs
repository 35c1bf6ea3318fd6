/*
 * Declares the extend command as a thin subclass of TrimExtendCommandBase that passes true to the
 * shared base and reports the secondary tool kind.
 */
using CadImport;
using Collections;
using Localization;

namespace GalriNor.App.CAD.Commands;

public sealed class ExtendCommand : TrimExtendCommandBase
{
    public ExtendCommand(CadDrawing pickWindowProvider, CommandHistory host)
        : base(pickWindowProvider, host, true)
    {
    }

    public override string Name => StringTable.ExtendCommandName();
    public override CadToolKind Tool => CadToolKind.Secondary;
}
