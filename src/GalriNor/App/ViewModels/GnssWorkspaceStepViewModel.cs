/*
 * Workspace step with a fixed tab index and title; its status starts from a default StringTable
 * text and raises change notification through SetProperty whenever it is assigned.
 */
using Localization;

namespace GalriNor.App.ViewModels;

public sealed class GnssWorkspaceStepViewModel : ViewModelBase
{
    private readonly int tabIndex;
    private readonly string title;
    private string status = StringTable.cUR();

    public GnssWorkspaceStepViewModel(int tabIndex, string title)
    {
        this.tabIndex = tabIndex;
        this.title    = title;
    }

    public int TabIndex => tabIndex;
    public string Title  => title;

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }
}
