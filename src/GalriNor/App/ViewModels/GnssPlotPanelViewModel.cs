/*
 * Panel view model with a fixed title and a status that raises change notification through
 * SetProperty when reassigned; the constructor sets the initial status without notifying.
 */
using Localization;

namespace GalriNor.App.ViewModels;

public sealed class GnssPlotPanelViewModel : ViewModelBase
{
    private string status;

    private readonly string title;

    public string Title => title;

    public string Status
    {
        get
        {
            return status;
        }
        set
        {
            SetProperty(ref status, value);
        }
    }

    public GnssPlotPanelViewModel(string title, string status)
    {
        this.title = title;
        this.status = status;
    }
}
