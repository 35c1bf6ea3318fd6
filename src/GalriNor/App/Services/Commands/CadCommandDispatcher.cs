/*
 * Routes a typed command line to one of several destinations: the active interactive command, a
 * command described by the registry, a registered handler, or the CAD manager as raw input. The
 * constructor builds a case-insensitive table of handlers keyed by normalized name and alias.
 * SplitCommand first maps fixed alias spellings or splits off an argument, then TryResolveByName
 * looks in the registry and, failing that, in the handler table. ExecuteCoreAsync checks the
 * licence, branches on handler kind, and in its finally block logs timing, records the result and
 * refreshes the shell and canvas. After construction the only mutable state is the last repeatable
 * command name, which an empty Enter re-runs.
 */
using GalriNor.App.CAD;
using System.Diagnostics;
using GalriNor.App.Services.Licensing;
using CloudSync2;
using Core;
using Localization;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// CADコマンドをハンドラー登録表から解決して実行するCAD側の入口。
/// </summary>
public sealed class CadCommandDispatcher
{
    /// <summary>
    /// Consulted first by TryResolveByName; its entries supply the handler kind that
    /// ExecuteCoreAsync branches on.
    /// </summary>
    private readonly CadCommandRegistry _registry;
    /// <summary>
    /// Handlers keyed by normalized name and by every alias; the comparer ignores letter case, so
    /// keys differing only in case are treated as one entry.
    /// </summary>
    private readonly Dictionary<string, IAppCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by TryRecordRepeatCommand or after a run that was handled, executed and repeatable; null
    /// until then, and read by DispatchEmptyEnterAsync to repeat on an empty Enter.
    /// </summary>
    private string? _lastRepeatCommandName;

    public CadCommandDispatcher(CadCommandRegistry registry, IEnumerable<IAppCommand> commands)
    {
        _registry = registry;
        // Names and aliases share one table, so a later command whose name or alias equals an
        // earlier key replaces it silently; if two commands both use alias X, the second one wins.
        foreach (var command in commands)
        {
            Register(command.Name, command);
            foreach (var alias in command.Aliases)
            {
                Register(alias, command);
            }
        }
    }

    /// <summary>
    /// コマンド行を解析して、対応するCADコマンドを実行する。
    /// </summary>
    public async Task ExecuteAsync(string commandText, AppCommandContext context, bool repeat = false)
    {
        // The checks run in a fixed priority order: empty input, explicit repeat, help during an
        // active command, one command name that pre-empts the active command, text offered to the
        // active command, and finally ordinary resolution. Moving a step changes which consumer
        // sees the text first.
        var command = commandText.Trim();
        TraceDecision(command, StringTable.eFz());
        // An empty Enter ends an active user command or repeats the last repeatable one, so it
        // must be handled before any resolution.
        if (string.IsNullOrWhiteSpace(command))
        {
            await DispatchEmptyEnterAsync(context).ConfigureAwait(true);
            return;
        }

        // With repeat set, a resolvable command runs directly and never reaches the active
        // command's text input; an unresolvable one falls through to the normal steps below.
        if (repeat && TryResolveByName(command, out var repeatCommand, out var repeatArgument))
        {
            await ExecuteCoreAsync(repeatCommand, command, repeatArgument, context).ConfigureAwait(true);
            return;
        }

        // This exact text, typed during an active user command, shows help for that command
        // instead of being passed to it as input.
        if (command == StringTable.rK() && context.CadCommandManager.IsUserCommandActive)
        {
            await context.ShowCommandHelpAsync(context.CadCommandManager.CurrentCommandName).ConfigureAwait(true);
            context.RefreshShell();
            context.InvalidateCanvas();
            return;
        }

        // Only one resolved name is accepted here; running it before TrySendTextToCommand lets it
        // execute even while a user command would otherwise consume the text.
        if (TryResolveByName(command, out var commandInfo, out var argument) && commandInfo.Name == StringTable.ayt())
        {
            await ExecuteCoreAsync(commandInfo, command, argument, context).ConfigureAwait(true);
            return;
        }

        // The untrimmed text is offered to the active command; when that command accepts it,
        // nothing is resolved and no command execution is recorded.
        if (context.CadCommandManager.TrySendTextToCommand(commandText))
        {
            context.RefreshShell();
            context.InvalidateCanvas();
            return;
        }

        if (!TryResolveByName(command, out var resolved, out var resolvedArgument))
        {
            // Used only for the not-found message, which shows the name part upper-cased without
            // any argument.
            var resolvedName = SplitCommand(command).CommandName;

            // Text that names no command may still be input for the CAD command manager, such as a
            // point; in that case it is submitted there and not recorded as a command.
            if (ShouldTreatAsCadCommand(command, context))
            {
                context.CadCommandManager.SubmitInput(command);
                context.RefreshShell();
                context.InvalidateCanvas();
                return;
            }

            context.CommandLine.Append(StringTable.efA() + resolvedName.ToUpperInvariant());
            context.CommandLine.StartNewLine();
            // The unknown name is recorded as not handled, so the execution history keeps the
            // failed attempt.
            context.RecordCommandExecution(command, resolvedName, false, StringTable.efa());
            context.RefreshShell();
            return;
        }

        await ExecuteCoreAsync(resolved, command, resolvedArgument, context).ConfigureAwait(true);
    }

    /// <summary>
    /// 繰返し可能なコマンドを解決し、直前の繰返しコマンドとして記録する。
    /// </summary>
    public bool TryRecordRepeatCommand(string commandText, out string commandName)
    {
        // Resolves and records the repeat target without executing anything; the out name is empty
        // whenever false is returned.
        commandName = string.Empty;
        var command = commandText.Trim();
        if (string.IsNullOrWhiteSpace(command) || !TryResolveByName(command, out var info, out _) || !IsRepeatableCommand(info))
        {
            return false;
        }

        _lastRepeatCommandName = info.Name;
        commandName = info.Name;
        return true;
    }

    /// <summary>コマンド行から実行登録済みのコマンド情報を解決する。</summary>
    public bool TryResolve(string commandText, out CadCommandInfo commandInfo)
    {
        // On failure the out value is only a null placeholder, so callers must check the return
        // value before using it.
        commandInfo = null!;
        var command = commandText.Trim();
        return !string.IsNullOrWhiteSpace(command) && TryResolveByName(command, out commandInfo, out _);
    }

    /// <summary>
    /// Enter goes to an active user command first. Otherwise the remembered name is resolved and
    /// checked for repeatability again, and runs with a null argument. With neither, only a new
    /// command line is started.
    /// </summary>
    private async Task DispatchEmptyEnterAsync(AppCommandContext context)
    {
        if (context.CadCommandManager.IsUserCommandActive)
        {
            context.CadCommandManager.HandleEnter();
            context.RefreshShell();
            context.InvalidateCanvas();
            return;
        }

        if (_lastRepeatCommandName is not null &&
            TryResolveByName(_lastRepeatCommandName, out var repeatCommand, out _) &&
            IsRepeatableCommand(repeatCommand))
        {
            await ExecuteCoreAsync(repeatCommand, repeatCommand.Name, null, context).ConfigureAwait(true);
            return;
        }

        context.CommandLine.StartNewLine();
        context.RefreshShell();
        context.InvalidateCanvas();
    }

    /// <summary>
    /// The argument is set from SplitCommand even when resolution fails. Registry entries take
    /// precedence, so a handler that shares a registry name runs with the registry's handler kind
    /// rather than as a legacy command.
    /// </summary>
    private bool TryResolveByName(string input, out CadCommandInfo commandInfo, out string? argument)
    {
        var (executionName, resolvedArgument) = SplitCommand(input);
        argument = resolvedArgument;
        if (_registry.TryGetCommand(executionName, out commandInfo!))
        {
            return true;
        }

        // A name only a registered handler carries runs that handler as a legacy command with the
        // registry's defaults, so it still passes the licence check.
        if (!_commands.TryGetValue(CadCommandInfo.NormalizeName(executionName), out var handler))
        {
            return false;
        }

        // The info carries the typed execution name, with the handler's own name passed as the
        // third argument.
        commandInfo = new CadCommandInfo(executionName, CadCommandHandlerKind.LegacyPlaceholder, handler.Name);
        return true;
    }

    /// <summary>
    /// Every command execution in this class passes through here. handled, executed and
    /// displayResult start as success and each failing branch lowers them; the finally block reads
    /// them, so the result is still logged and recorded after the early licence return and after an
    /// exception.
    /// </summary>
    private async Task ExecuteCoreAsync(CadCommandInfo command, string commandText, string? argument, AppCommandContext context)
    {
        var handled = true;
        var executed = false;
        var displayResult = StringTable.aB();
        var totalStopwatch = Stopwatch.StartNew();
        try
        {
            TraceDecision(
                commandText,
                $"{StringTable.efc()}{command.Name}{StringTable.bKD()}{command.HandlerKind}{StringTable.Bbb()}");
            var licenseStopwatch = Stopwatch.StartNew();
            // The licence check precedes the switch, so a denied command never reaches its handler
            // or the CAD manager.
            var licenseResult = await context.CheckCommandLicenseAsync(command).ConfigureAwait(true);
            licenseStopwatch.Stop();
            AppLogger.WriteLog(
                $"{StringTable.efD()}{command.Name}{StringTable.efd()}{licenseStopwatch.ElapsedMilliseconds}{StringTable.efE()}{licenseResult.IsAllowed}{StringTable.efe()}{licenseResult.Reason ?? string.Empty}");
            if (!licenseResult.IsAllowed)
            {
                handled = false;
                displayResult = StringTable.efF();
                // A half-finished interactive command is cancelled as if Esc were pressed before
                // the licence notice is shown.
                if (context.CadCommandManager.HasActiveCommandState)
                {
                    await context.CancelCurrentCommandFromEscAsync().ConfigureAwait(true);
                }

                await context.ReportLicenseRequiredAsync(command, licenseResult).ConfigureAwait(true);
                return;
            }

            // Native runs through the CAD command manager; FdToolsPlaceholder forwards a view
            // command and counts as executed without awaiting it; FdToolsFallback always fails
            // with the not-available message; LegacyPlaceholder awaits a registered handler.
            switch (command.HandlerKind)
            {
                case CadCommandHandlerKind.LegacyPlaceholder:
                {
                    var awaitedStopwatch = Stopwatch.StartNew();
                    executed = await RunCommandAsync(command, argument, context).ConfigureAwait(true);
                    awaitedStopwatch.Stop();
                    AppLogger.WriteLog(
                        $"{StringTable.efD()}{command.Name}{StringTable.eff()}{awaitedStopwatch.ElapsedMilliseconds}{StringTable.aqp()}");
                    if (!executed)
                    {
                        handled = false;
                        displayResult = StringTable.efG();
                    }

                    break;
                }
                case CadCommandHandlerKind.Native:
                    context.CommandLine.Append(StringTable.Dzt() + command.Name);
                    if (!context.CadCommandManager.TryRunCommandName(command.Name))
                    {
                        handled = false;
                        displayResult = StringTable.efg();
                        context.CommandLine.Append(command.Name + StringTable.efB());
                        context.CommandLine.StartNewLine();
                        break;
                    }

                    executed = true;
                    break;
                case CadCommandHandlerKind.FdToolsPlaceholder:
                    context.CommandLine.Append(StringTable.Dzt() + command.Name);
                    // A null ViewCommand falls back to the command name.
                    context.RequestViewCommand(command.ViewCommand ?? command.Name);
                    executed = true;
                    break;
                case CadCommandHandlerKind.FdToolsFallback:
                    handled = false;
                    displayResult = StringTable.efg();
                    context.CommandLine.Append(StringTable.Dzt() + command.Name);
                    context.CommandLine.Append(command.Name + StringTable.efB());
                    context.CommandLine.StartNewLine();
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception message becomes the recorded result; the exception is then rethrown,
            // reaching the caller after the finally block has run.
            handled = false;
            displayResult = ex.Message;
            TraceDecision(commandText, StringTable.efH() + ex.GetType().Name + StringTable.bIz() + ex.Message);
            throw;
        }
        finally
        {
            totalStopwatch.Stop();
            AppLogger.WriteLog(
                $"{StringTable.efD()}{command.Name}{StringTable.efh()}{totalStopwatch.ElapsedMilliseconds}{StringTable.efI()}{StringTable.efi()}{handled}{StringTable.eDQ()}{displayResult}{StringTable.aRH()}");

            // Only a run that was both handled and executed updates the repeat target; a refused
            // or failed command leaves the previous target in place.
            if (handled && executed && IsRepeatableCommand(command))
            {
                _lastRepeatCommandName = command.Name;
            }

            context.RecordCommandExecution(commandText, command.Name, handled, displayResult);
            context.RefreshShell();
            context.InvalidateCanvas();
        }
    }

    /// <summary>
    /// Returns true only when something actually ran: a handler whose CanExecute allowed it, or a
    /// topo-import name. The lookup uses command.Name as given, and exceptions from the handler
    /// propagate to ExecuteCoreAsync.
    /// </summary>
    private async Task<bool> RunCommandAsync(CadCommandInfo command, string? argument, AppCommandContext context)
    {
        if (!_commands.TryGetValue(command.Name, out var handler))
        {
            // A name with no registered handler may still be one of the two topo-import names
            // handled below.
            if (await TryImportTopoAsync(command.Name, context).ConfigureAwait(true))
            {
                return true;
            }

            context.CommandLine.Append(StringTable.Dzt() + command.Name);
            context.CommandLine.Append(command.Name + StringTable.efB());
            context.CommandLine.StartNewLine();
            return false;
        }

        TraceDecision(command.Name, StringTable.efb() + handler.GetType().Name);
        // A refused handler writes its message without starting a new line and counts as not
        // executed.
        if (!handler.CanExecute(context))
        {
            context.CommandLine.Append(command.Name + StringTable.efC());
            return false;
        }

        await handler.ExecuteAsync(context, argument).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Both recognised names open the same import dialog, and the second also writes two lines to
    /// the command line first. Any other name returns false with no side effects.
    /// </summary>
    private static async Task<bool> TryImportTopoAsync(string commandName, AppCommandContext context)
    {
        var name = CadCommandInfo.NormalizeName(commandName);
        if (name == StringTable.aWC())
        {
            await context.ShowImportTopoPointsAsync().ConfigureAwait(true);
            return true;
        }

        if (name == StringTable.GetString17579())
        {
            context.CommandLine.Append(StringTable.eFU());
            context.CommandLine.Append(StringTable.eFu());
            await context.ShowImportTopoPointsAsync().ConfigureAwait(true);
            return true;
        }

        return false;
    }

    private void Register(string name, IAppCommand command)
    {
        // Keys are normalized before insertion, and assignment through the indexer overwrites, so
        // duplicate names never throw.
        _commands[CadCommandInfo.NormalizeName(name)] = command;
    }

    private static bool ShouldTreatAsCadCommand(string commandName, AppCommandContext context)
    {
        // Any one of the three conditions is enough; the point test looks only at the text, so
        // point-like input is submitted even when no command is waiting for a point.
        return context.CadCommandManager.AcceptsRawTextInput ||
               context.CadCommandManager.IsAwaitingCommandPoint ||
               CadPointParser.LooksLikePoint(commandName);
    }

    private static bool IsRepeatableCommand(CadCommandInfo command)
    {
        // Requires the info's own flag, excludes the fallback kind, and excludes four fixed names,
        // so those never become the Enter repeat target even when flagged repeatable.
        return command.IsRepeatable &&
               command.HandlerKind != CadCommandHandlerKind.FdToolsFallback &&
               command.Name != StringTable.GetString16884() &&
               command.Name != StringTable.GetString16885() &&
               command.Name != StringTable.GetString16886() &&
               command.Name != StringTable.avM();
    }

    private static (string CommandName, string? Argument) SplitCommand(string commandText)
    {
        var text = commandText.Trim();
        // The upper-cased copy is used only to match whole-input alias sets. Each set maps to one
        // canonical name with no argument, and the first match wins. An alias followed by an
        // argument matches none of the sets and is split generically below.
        var upper = text.ToUpperInvariant();
        if (upper == StringTable.GetString16887() || upper == StringTable.GetString16888() || upper == StringTable.GetString16889() || upper == StringTable.GetString16890())
        {
            return (StringTable.bgf(), null);
        }

        if (upper == StringTable.GetString16891() || upper == StringTable.GetString16892() || upper == StringTable.GetString16893())
        {
            return (StringTable.GetString16894(), null);
        }

        if (upper == StringTable.GetString16895() || upper == StringTable.GetString16896() || upper == StringTable.GetString16897())
        {
            return (StringTable.GetString16898(), null);
        }

        if (upper == StringTable.GetString16899() || upper == StringTable.GetString16900() || upper == StringTable.GetString16901())
        {
            return (StringTable.aTx(), null);
        }

        if (upper == StringTable.GetString16902() || upper == StringTable.GetString16903() || upper == StringTable.GetString16904())
        {
            return (StringTable.aTy(), null);
        }

        if (upper == StringTable.GetString16905())
        {
            return (StringTable.aTJ(), null);
        }

        if (upper == StringTable.GetString16906() || upper == StringTable.GetString16907())
        {
            return (StringTable.GetString16908(), null);
        }

        if (upper == StringTable.GetString16909())
        {
            return (StringTable.GetString16721(), null);
        }

        if (upper == StringTable.GetString16910() || upper == StringTable.GetString16911())
        {
            return (StringTable.GetString16726(), null);
        }

        if (upper == StringTable.GetString16912())
        {
            return (StringTable.avL(), null);
        }

        if (upper == StringTable.GetString16913() || upper == StringTable.GetString16914())
        {
            return (StringTable.aVu(), null);
        }

        if (upper == StringTable.GetString16915() || upper == StringTable.GetString16734())
        {
            return (StringTable.csn(), null);
        }

        if (upper == StringTable.GetString16916() || upper == StringTable.GetString16917())
        {
            return (StringTable.aVS(), null);
        }

        if (upper == StringTable.GetString16918())
        {
            return (StringTable.aRp(), null);
        }

        if (upper == StringTable.GetString16919())
        {
            return (StringTable.avf(), null);
        }

        if (upper == StringTable.GetString16920() || upper == StringTable.GetString16921())
        {
            return (StringTable.aTh(), null);
        }

        if (upper == StringTable.GetString16922())
        {
            return (StringTable.avH(), null);
        }

        if (upper == StringTable.GetString16923())
        {
            return (StringTable.avM(), null);
        }

        if (upper == StringTable.GetString16924() || upper == StringTable.GetString16925())
        {
            return (StringTable.aVw(), null);
        }

        if (upper == StringTable.GetString16926() || upper == StringTable.GetString16927())
        {
            return (StringTable.aVx(), null);
        }

        if (upper == StringTable.GetString16928() || upper == StringTable.GetString16929() || upper == StringTable.GetString16930())
        {
            return (StringTable.aVy(), null);
        }

        if (upper == StringTable.GetString16931())
        {
            return (StringTable.aRR(), null);
        }

        if (upper == StringTable.GetString16932())
        {
            return (StringTable.aRq(), null);
        }

        if (upper == StringTable.GetString16933())
        {
            return (StringTable.aRr(), null);
        }

        if (upper == StringTable.GetString16934())
        {
            return (StringTable.ava(), null);
        }

        if (upper == StringTable.GetString16935())
        {
            return (StringTable.avb(), null);
        }

        if (upper == StringTable.GetString16936() || upper == StringTable.GetString16937())
        {
            return (StringTable.avO(), null);
        }

        if (upper == StringTable.GetString16938() || upper == StringTable.GetString16939() || upper == StringTable.GetString16940() || upper == StringTable.GetString16941() ||
            upper == StringTable.GetString16942() || upper == StringTable.GetString16943() || upper == StringTable.GetString16944() || upper == StringTable.GetString16945())
        {
            return (StringTable.avQ(), null);
        }

        if (upper == StringTable.GetString16946())
        {
            return (StringTable.aXB(), null);
        }

        if (upper == StringTable.GetString16947())
        {
            return (StringTable.avR(), null);
        }

        if (upper == StringTable.GetString16948())
        {
            return (StringTable.avr(), null);
        }

        if (upper == StringTable.GetString16949())
        {
            return (StringTable.avs(), null);
        }

        if (upper == StringTable.GetString16950())
        {
            return (StringTable.avt(), null);
        }

        if (upper == StringTable.GetString16951())
        {
            return (StringTable.avu(), null);
        }

        if (upper == StringTable.GetString16952())
        {
            return (StringTable.avv(), null);
        }

        if (upper == StringTable.GetString16953())
        {
            return (StringTable.avw(), null);
        }

        if (upper == StringTable.GetString16954())
        {
            return (StringTable.avx(), null);
        }

        if (upper == StringTable.GetString16955() || upper == StringTable.GetString16956())
        {
            return (StringTable.avy(), null);
        }

        if (upper == StringTable.GetString16957() || upper == StringTable.GetString16958() || upper == StringTable.GetString16959())
        {
            return (StringTable.avz(), null);
        }

        if (upper == StringTable.GetString16960() || upper == StringTable.GetString16961() || upper == StringTable.GetString16962() || upper == StringTable.GetString16963() || upper == StringTable.GetString16964())
        {
            return (StringTable.aWd(), null);
        }

        if (upper == StringTable.GetString16965() || upper == StringTable.GetString16966() || upper == StringTable.GetString16967() || upper == StringTable.crn() || upper == StringTable.GetString16968())
        {
            return (StringTable.aWP(), null);
        }

        if (upper == StringTable.GetString16969() || upper == StringTable.GetString16970() || upper == StringTable.GetString16971() || upper == StringTable.GetString16972() || upper == StringTable.GetString16973())
        {
            return (StringTable.awC(), null);
        }

        if (upper == StringTable.GetString16974())
        {
            return (StringTable.aWa(), null);
        }

        if (upper == StringTable.GetString16975() || upper == StringTable.GetString16976())
        {
            return (StringTable.aXn(), null);
        }

        // The generic case splits at the first space only and keeps the original letter case: 'Abc
        // 12' gives name 'Abc' and, after trimming, argument '12'. Without a space, the whole text
        // is the name and the argument is null. Tabs do not split.
        var index = text.IndexOf(' ');
        return index < 0 ? (text, null) : (text[..index], text[(index + 1)..].Trim());
    }

    private static void TraceDecision(string commandText, string message)
    {
        // Writes only when the diagnostic filter selects this text, so most commands produce no
        // trace.
        if (ShouldTraceCommandDiagnostics(commandText))
        {
            AppLogger.WriteLog($"{StringTable.GetString16977()}{message}{StringTable.GetString16978()}{commandText}{StringTable.blZ()}");
        }
    }

    private static bool ShouldTraceCommandDiagnostics(string commandText)
    {
        // Normalizes the text and strips one fixed substring, then accepts an exact match to any
        // of five names or text containing either of two of them.
        var name = CadCommandInfo.NormalizeName(commandText)
            .Replace(StringTable.aRH(), string.Empty, StringComparison.Ordinal);
        return name == StringTable.GetString16979() ||
               name == StringTable.GetString16980() ||
               name == StringTable.GetString16981() ||
               name == StringTable.GetString16982() ||
               name == StringTable.GetString16983() ||
               name.Contains(StringTable.GetString16980(), StringComparison.Ordinal) ||
               name.Contains(StringTable.GetString16981(), StringComparison.Ordinal);
    }
}
