using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Implements the conformity dialog view model support.
/// </summary>
public sealed class ConformityDialogViewModel : ViewModelBase
{
    private string _name = string.Empty;
    private string _relationship = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConformityDialogViewModel"/> class.
    /// </summary>
    public ConformityDialogViewModel()
    {
        // OK hands back the name and relationship as typed, with no validation; closing returns
        // null so callers can tell cancel from OK.
        OkCommand = new RelayCommand(_ => RequestClose?.Invoke(new ConformityDialogResult(Name, Relationship)));
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <summary>
    /// Occurs when the dialog requests to close.
    /// </summary>
    public event Action<ConformityDialogResult?>? RequestClose;

    /// <summary>
    /// Gets the ok command.
    /// </summary>
    public ICommand OkCommand { get; }

    /// <summary>
    /// Gets the close command.
    /// </summary>
    public ICommand CloseCommand { get; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name
    {
        get => _name;
        // Unlike the report dialog, null is passed through unchanged here, so Name and
        // Relationship can end up null.
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Gets or sets the relationship.
    /// </summary>
    public string Relationship
    {
        get => _relationship;
        set => SetProperty(ref _relationship, value);
    }
}
