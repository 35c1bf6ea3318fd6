/*
 * Declares the trim command as a thin subclass of TrimExtendCommandBase that passes false to the
 * shared base and reports the primary tool kind.
 */
using CadImport;
using Collections;
using Localization;

namespace GalriNor.App.CAD.Commands;

public sealed class TrimCommand : TrimExtendCommandBase
{
    public TrimCommand(CadDrawing pickWindowProvider, CommandHistory host)
        : base(pickWindowProvider, host, false)
    {
    }

    public override string Name => StringTable.TrimCommandName();
    public override CadToolKind Tool => CadToolKind.Primary;
}
