/*
 * A command takes fence points and a wholly-inside flag, returning a bool that reports handling.
 */
using System.Collections.Generic;

using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public interface IFenceSelectionCommand
{
    bool TryHandleFence(
        System.Collections.Generic.IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> fencePoints,
        bool selectWhollyInside);
}
