/*
 * Backs a dialog for choosing a TIN surface, an optional drape image (the embedded one or a custom
 * raster file) and a vertical exaggeration, then reports the choice through RequestClose. The
 * constructor fills the surface list, selects the first entry and wires the commands. Every setter
 * that affects validity calls RaiseValidationState, so CanAccept, IsValidCustomImagePath and the
 * OK command's enabled state refresh together. The drape setters keep the two flags from both
 * being true, and browsing is enabled only while DrapeCustom is on.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class ViewTin3dDialogViewModel : ViewModelBase
{
    private ViewTin3dSurfaceOption? _selectedTin;
    private bool _drapeEmbedded;
    private bool _drapeCustom;
    private readonly Func<Task<string?>> _browseCustomImageAsync;
    private readonly ICommand _browseCommand;
    private readonly ICommand _okCommand;
    private readonly ICommand _cancelCommand;
    private readonly bool _hasEmbeddedImage;

    private string _customImagePath = string.Empty;
    private decimal _exaggeration = 1.00m;
    private readonly ObservableCollection<ViewTin3dSurfaceOption> _surfaceOptions = new();

    public ViewTin3dDialogViewModel(
        System.Collections.Generic.IEnumerable<ViewTin3dSurfaceOption> surfaces,
        bool hasEmbeddedImage,
        Func<Task<string?>> browseCustomImageAsync)
    {
        _browseCustomImageAsync = browseCustomImageAsync;
        _hasEmbeddedImage = hasEmbeddedImage;
        // This runs before the commands exist, so RaiseValidationState finds _okCommand null and
        // its can-execute refresh does nothing.
        DrapeEmbedded = hasEmbeddedImage;
        foreach (var surface in surfaces)
        {
            SurfaceOptions.Add(surface);
        }

        // With no surfaces this stays null, and CanAccept stays false.
        SelectedTin = SurfaceOptions.FirstOrDefault();
        _browseCommand = new AsyncRelayCommand(_ => BrowseAsync(), _ => DrapeCustom);
        // OK stays enabled or disabled by CanAccept, but only re-queries it when
        // RaiseValidationState raises CanExecuteChanged.
        _okCommand = new RelayCommand(_ => RequestClose?.Invoke(BuildResult(ViewTin3dDialogAction.Plot)), _ => CanAccept);
        // Cancel also builds a full request from the current values, tagged with the Cancel
        // action.
        _cancelCommand = new RelayCommand(_ => RequestClose?.Invoke(BuildResult(ViewTin3dDialogAction.Cancel)));
    }

    public event Action<ViewTin3dDialogResult>? RequestClose;

    public ObservableCollection<ViewTin3dSurfaceOption> SurfaceOptions => _surfaceOptions;

    public Func<Task<string?>> BrowseCustomImageAsync => _browseCustomImageAsync;

    public ICommand BrowseCommand => _browseCommand;

    public ICommand OkCommand => _okCommand;

    public ICommand CancelCommand => _cancelCommand;

    public bool HasEmbeddedImage => _hasEmbeddedImage;

    public bool HasTinSurfaces => SurfaceOptions.Count > 0;

    /// <summary>
    /// For example, an exaggeration of 0, or DrapeCustom on with a path that does not exist, makes
    /// this false.
    /// </summary>
    public bool CanAccept => HasTinSurfaces
        && SelectedTin is not null
        && Exaggeration > 0m
        && (!DrapeCustom || IsValidCustomImagePath);

    public bool IsCustomRasterInputEnabled => DrapeCustom;

    /// <summary>
    /// The file check runs on every read, so a file removed later is only noticed after a setter
    /// raises the validation state again.
    /// </summary>
    public bool IsValidCustomImagePath => !DrapeCustom
        || (!string.IsNullOrWhiteSpace(CustomImagePath)
            && File.Exists(CustomImagePath)
            && TinView3dService.IsSupportedRasterPath(CustomImagePath));

    public ViewTin3dSurfaceOption? SelectedTin
    {
        get => _selectedTin;
        set
        {
            if (SetProperty(ref _selectedTin, value))
            {
                RaiseValidationState();
            }
        }
    }

    public bool DrapeEmbedded
    {
        get => _drapeEmbedded;
        set
        {
            // Asking for true without an embedded image stores false.
            var next = value && HasEmbeddedImage;
            // Only switching the embedded drape on clears the custom drape; switching it off
            // leaves DrapeCustom as it is.
            if (SetProperty(ref _drapeEmbedded, next) && next)
            {
                if (DrapeCustom)
                {
                    DrapeCustom = false;
                }
            }

            // This runs even when the value did not change.
            RaiseValidationState();
        }
    }

    public bool DrapeCustom
    {
        get => _drapeCustom;
        set
        {
            if (SetProperty(ref _drapeCustom, value))
            {
                // Clearing DrapeEmbedded here does not set DrapeCustom back, so the two setters do
                // not loop.
                if (_drapeCustom && DrapeEmbedded)
                {
                    DrapeEmbedded = false;
                }

                if (_browseCommand is AsyncRelayCommand browse)
                {
                    browse.RaiseCanExecuteChanged();
                }

                OnPropertyChanged(nameof(IsCustomRasterInputEnabled));
                RaiseValidationState();
            }
        }
    }

    public string CustomImagePath
    {
        get => _customImagePath;
        set
        {
            // Null becomes an empty string, so later checks never see null.
            if (SetProperty(ref _customImagePath, value ?? string.Empty))
            {
                RaiseValidationState();
            }
        }
    }

    public decimal Exaggeration
    {
        get => _exaggeration;
        set
        {
            if (SetProperty(ref _exaggeration, value))
            {
                RaiseValidationState();
            }
        }
    }

    private async Task BrowseAsync()
    {
        var selectedPath = await BrowseCustomImageAsync();
        // A cancelled or blank browse keeps the previous path.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            CustomImagePath = selectedPath;
        }
    }

    private ViewTin3dDialogResult BuildResult(ViewTin3dDialogAction action)
    {
        // Without a selection, the ID and label are sent as empty strings.
        var request = new ViewTin3dRequest
        {
            SelectedTinId = SelectedTin?.Id ?? string.Empty,
            SelectedTinLabel = SelectedTin?.Label ?? string.Empty,
            DrapeEmbedded = DrapeEmbedded,
            DrapeCustom = DrapeCustom,
            CustomImagePath = CustomImagePath,
            Exaggeration = Exaggeration
        };
        return new ViewTin3dDialogResult(action, request);
    }

    private void RaiseValidationState()
    {
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(IsValidCustomImagePath));
        if (_okCommand is RelayCommand ok)
        {
            ok.RaiseCanExecuteChanged();
        }
    }
}
