/*
 * Opts a command into point-input snapping, with object snap allowed unless an implementer
 * overrides it.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public interface IUsesPointInputSnapCommand
{
    bool UsesPointInputSnap => true;

    /// <summary>ポイント入力に対するオブジェクトスナップを許可するか。</summary>
    bool AllowObjectSnap => true;
}
