/*
 * Four view-model classes that each hold one record's values and raise change notices through
 * ViewModelBase.SetProperty when a setter stores a new value. The page class also exposes a
 * DisplayName computed from its number and file path, so the setters for those two properties
 * announce a DisplayName change as well. The three row classes keep every value as plain text,
 * with no parsing or validation.
 */
#nullable enable
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Computed DisplayName depends only on PageNumber and FilePath, so only their setters re-announce
/// it; RawTextPath and ErrorMessage need no extra notice.
/// </summary>
public sealed class WorkflowTitleOcrPage : ViewModelBase
{
    private int _pageNumber;
    private string _filePath = string.Empty;
    private string _rawTextPath = string.Empty;
    private string _errorMessage = string.Empty;

    public int PageNumber
    {
        get => _pageNumber;
        set
        {
            // DisplayName is re-announced only when SetProperty reports a real change; changing 3
            // to 4 turns "Page 3: a.png" into "Page 4: a.png" for bound views.
            if (SetProperty(ref _pageNumber, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            // Null is coerced to empty here, so the property never holds null.
            if (SetProperty(ref _filePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string RawTextPath
    {
        get => _rawTextPath;
        set => SetProperty(ref _rawTextPath, value ?? string.Empty);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value ?? string.Empty);
    }

    /// <summary>
    /// Path.GetFileName keeps only the text after the last directory separator, so page 2 with
    /// "C:\in\p2.tif" shows "Page 2: p2.tif", and an empty path shows "Page 2: ".
    /// </summary>
    public string DisplayName => "Page " + PageNumber + ": " + Path.GetFileName(FilePath ?? string.Empty);
}

/// <summary>
/// Unlike the page class, these setters do not coerce null, so a bound null is stored as null.
/// </summary>
public sealed class WorkflowBearingRow : ViewModelBase
{
    private string _from = string.Empty;
    private string _to = string.Empty;
    private string _ns = string.Empty;
    private string _degrees = string.Empty;
    private string _minutes = string.Empty;
    private string _ew = string.Empty;
    private string _distance = string.Empty;
    private string _adjoining = string.Empty;

    public string From { get => _from; set => SetProperty(ref _from, value); }
    public string To { get => _to; set => SetProperty(ref _to, value); }
    public string Ns { get => _ns; set => SetProperty(ref _ns, value); }
    public string Degrees { get => _degrees; set => SetProperty(ref _degrees, value); }
    public string Minutes { get => _minutes; set => SetProperty(ref _minutes, value); }
    public string Ew { get => _ew; set => SetProperty(ref _ew, value); }
    public string Distance { get => _distance; set => SetProperty(ref _distance, value); }
    public string Adjoining { get => _adjoining; set => SetProperty(ref _adjoining, value); }
}

/// <summary>
/// Angles and distances stay as entered text, so any numeric checking is left to whatever reads
/// these rows.
/// </summary>
public sealed class WorkflowTraverseRow : ViewModelBase
{
    private string _station = string.Empty;
    private string _backsight = string.Empty;
    private string _foresight = string.Empty;
    private string _angle = string.Empty;
    private string _distance = string.Empty;
    private string _description = string.Empty;

    public string Station { get => _station; set => SetProperty(ref _station, value); }
    public string Backsight { get => _backsight; set => SetProperty(ref _backsight, value); }
    public string Foresight { get => _foresight; set => SetProperty(ref _foresight, value); }
    public string Angle { get => _angle; set => SetProperty(ref _angle, value); }
    public string Distance { get => _distance; set => SetProperty(ref _distance, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
}

/// <summary>
/// Holds only the endpoints and the neighbouring parcel text.
/// </summary>
public sealed class WorkflowAdjoiningRow : ViewModelBase
{
    private string _from = string.Empty;
    private string _to = string.Empty;
    private string _adjoiningParcel = string.Empty;

    public string From { get => _from; set => SetProperty(ref _from, value); }
    public string To { get => _to; set => SetProperty(ref _to, value); }
    public string AdjoiningParcel { get => _adjoiningParcel; set => SetProperty(ref _adjoiningParcel, value); }
}
