/*
 * Holds one fixed entry of a recent-files menu: header text, enabled flag, and an optional command
 * with its parameter and tooltip, all set at construction and never changed.
 */
using System.Windows.Input;

namespace GalriNor.App.ViewModels;

public sealed class RecentFileMenuItemViewModel
{
    public RecentFileMenuItemViewModel(string header, bool isEnabled, ICommand? command = null, object? commandParameter = null, string? toolTip = null)
    {
        Header = header;
        IsEnabled = isEnabled;
        Command = command;
        CommandParameter = commandParameter;
        ToolTip = toolTip;
    }

    public string Header { get; }

    public bool IsEnabled { get; }

    public ICommand? Command { get; }

    public object? CommandParameter { get; }

    public string? ToolTip { get; }
}
