/*
 * A command exposes one read-only flag telling whether it picks an object.
 */
namespace GalriNor.App.CAD.Commands;

public interface IObjectPickCommand
{
    bool IsPickingObject { get; }
}
