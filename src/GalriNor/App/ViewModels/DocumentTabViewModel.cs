/*
 * Presents one open document as a tab whose title comes from the document and whose colors switch
 * between two sets of theme brushes depending on IsActive. The select and close commands come from
 * the owner and are only exposed here. The brush properties have no backing fields, so raising
 * their change notices makes bindings look the brushes up again.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.ViewModels;

public sealed class DocumentTabViewModel : ViewModelBase
{
    private bool _isActive;

    public DocumentTabViewModel(CadOpenDocument document, ICommand selectCommand, ICommand closeCommand)
    {
        Document = document;
        SelectCommand = selectCommand;
        CloseCommand = closeCommand;
    }

    public CadOpenDocument Document { get; }
    public ICommand SelectCommand { get; }
    public ICommand CloseCommand { get; }
    public string Title => Document.TabTitle;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Only an actual change re-raises the three brush properties, since each one depends
            // on IsActive.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(Background));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(Foreground));
            }
        }
    }

    public IBrush Background => IsActive
        ? GetBrush("SurveyCad.AccentSelectedBrush", Brushes.DarkSlateGray)
        : GetBrush("SurveyCad.FloatingPanelHeaderBrush", Brushes.Black);

    public IBrush BorderBrush => IsActive
        ? GetBrush("SurveyCad.FloatingPanelAccentBrush", Brushes.Teal)
        : GetBrush("SurveyCad.FloatingPanelBorderBrush", Brushes.DimGray);

    public IBrush Foreground => IsActive
        ? GetBrush("SurveyCad.HeaderTextBrush", Brushes.White)
        : GetBrush("SurveyCad.SecondaryTextBrush", Brushes.LightGray);

    /// <summary>
    /// Also re-raises Title, which this object cannot observe changing because it reads the
    /// document's TabTitle on each access.
    /// </summary>
    public void RefreshBrushes()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Background));
        OnPropertyChanged(nameof(BorderBrush));
        OnPropertyChanged(nameof(Foreground));
    }

    private static IBrush GetBrush(string key, IBrush fallback)
    {
        // Looks the key up with no theme variant given. If there is no current application, the
        // key is missing, or the resource is not a brush, the hard-coded fallback is returned
        // instead.
        return Application.Current?.Resources.TryGetResource(key, (ThemeVariant?)null, out var resource) == true && resource is IBrush brush
            ? brush
            : fallback;
    }
}
