/*
 * A command contract whose only member is a nullable Completed event.
 */
namespace GalriNor.App.CAD.Commands;

public interface IAsyncCompletingCadCommand
{
    event System.EventHandler? Completed;
}
