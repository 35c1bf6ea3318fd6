/*
 * Maps command names and aliases to commands and routes each line of typed input. The input is
 * normalized and split into a name and an optional argument. Empty input becomes an Enter for the
 * CAD command manager. Unknown names are passed whole to that manager as raw input. Known commands
 * run only if CanExecute allows them. Each path except the refused one ends by refreshing the
 * shell and redrawing the canvas.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class CommandDispatcher
{
    /// <summary>
    /// Keys are stored upper-cased and trimmed. The comparer also makes lookups case-insensitive.
    /// </summary>
    private readonly Dictionary<string, IAppCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public CommandDispatcher(IEnumerable<IAppCommand> registeredCommands)
    {
        foreach (IAppCommand command in registeredCommands)
        {
            // The indexer overwrites an existing key, so a later command that uses the same name
            // or alias replaces an earlier one.
            Register(command.Name, command);
            foreach (string alias in command.Aliases)
            {
                Register(alias, command);
            }
        }
    }

    public async Task DispatchAsync(string input, AppCommandContext context)
    {
        string normalized = Normalize(input);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            context.CadCommandManager.HandleEnter();
            context.RefreshShell();
            context.InvalidateCanvas();
            return;
        }

        var (commandName, argument) = Tokenize(normalized);
        // Input whose name is not registered, for example a coordinate pair, goes unchanged to the
        // CAD command manager, which handles prompts that are in progress.
        if (!commands.TryGetValue(commandName, out IAppCommand? command))
        {
            context.CadCommandManager.SubmitInput(normalized);
            context.RefreshShell();
            context.InvalidateCanvas();
            return;
        }

        // A refused command only records the name followed by a message. Nothing is redrawn.
        if (!command.CanExecute(context))
        {
            context.CommandLine.Record($"{commandName}{StringTable.efC()}");
            return;
        }

        await command.ExecuteAsync(context, argument);
        context.RefreshShell();
        context.InvalidateCanvas();
    }

    private void Register(string name, IAppCommand command)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            commands[name.Trim().ToUpperInvariant()] = command;
        }
    }

    private static string Normalize(string input)
    {
        // Trims the input and replaces each occurrence of one table string with another. The match
        // ignores case.
        return input.Trim().Replace(StringTable.Bbc(), StringTable.bDQ(), StringComparison.OrdinalIgnoreCase);
    }

    private static (string CommandName, string? Argument) Tokenize(string input)
    {
        string normalized = input.ToUpperInvariant();
        // Four specific whole inputs are rewritten to one fixed command name with no argument.
        if (normalized == StringTable.GetString16887() || normalized == StringTable.GetString16888() ||
            normalized == StringTable.GetString16889() || normalized == StringTable.GetString16890())
        {
            return (StringTable.bgf(), null);
        }

        // The split is at the first space only. Upper-casing applies to the argument too, so "move
        // 10 20" becomes ("MOVE", "10 20"). With no space the argument is null.
        int separator = normalized.IndexOf(' ');
        if (separator < 0)
        {
            return (normalized, null);
        }

        string commandName = normalized[..separator];
        string? argument = normalized[(separator + 1)..].Trim();
        return (commandName, argument);
    }
}
