/*
 * A command reports whether it is picking a window and accepts its two corners plus a flag.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public interface IWindowPickCommand
{
    bool IsPickingWindow { get; }

    void PickWindow(GalriNor.App.CAD.Entities.ScPoint firstCorner, GalriNor.App.CAD.Entities.ScPoint secondCorner, bool selectWhollyInside);
}
