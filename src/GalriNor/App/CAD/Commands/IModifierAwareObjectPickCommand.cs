/*
 * Extends IObjectPickCommand with a pick call that also receives modifier keys.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public interface IModifierAwareObjectPickCommand : IObjectPickCommand
{
    void PickWithModifiers(GalriNor.App.CAD.Entities.ScPoint point, global::Geometry.PickModifierKeys modifiers);
}
