/*
 * The contract for a named app command with aliases, a CanExecute check and an ExecuteAsync that
 * takes an argument string.
 */
namespace GalriNor.App.Services.Commands;

public interface IAppCommand
{
    string Name { get; }
    IReadOnlyCollection<string> Aliases { get; }

    bool CanExecute(AppCommandContext context);
    Task ExecuteAsync(AppCommandContext context, string argument);
}
