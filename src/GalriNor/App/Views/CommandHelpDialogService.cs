/*
 * Opens a modal help window for a named command, owned by the caller's window; every call shares
 * one help index.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Core;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public static class CommandHelpDialogService
{
    public static Task ShowCommandHelp(Window owner, string commandName)
    {
        var viewModel = new CommandHelpBrowserViewModel(_helpDocument, commandName);
        var window = new CommandHelpWindow(viewModel);
        return window.ShowDialog(owner);
    }

    /// <summary>
    /// Built once, on first use of the class, then reused by each help window opened afterwards.
    /// </summary>
    private static readonly CommandHelpIndex _helpDocument =
        CommandHelpIndex.CreateDefault();
}
