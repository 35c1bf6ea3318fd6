using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public interface IRequiresObjectSnapPointInputCommand
{
    /// <summary>
    /// While waiting for a snap point, gesture Enter is suppressed by default.
    /// </summary>
    bool RequiresObjectSnapPointInput => true;

    bool SuppressGestureEnterWhileWaitingForSnapPoint => true;

    void OnSnapPointRequested();

    /// <summary>
    /// By default, any snap result is accepted except a grid snap, which is not an object snap.
    /// </summary>
    bool AcceptsSnapResult(CadSnapResult result) => result.Kind != OsnapKind.Grid;
}
