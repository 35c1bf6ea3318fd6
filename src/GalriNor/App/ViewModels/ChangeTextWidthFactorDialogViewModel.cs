/*
 * Backs the dialog that changes the width factor of text. It offers layer and style filter lists,
 * each headed by an "all" entry, plus a choice between picking one text entity and using the
 * current selection, and toggles for single-line and multi-line text. The two selection-mode flags
 * clear each other when one is set. OK validates the factor and text types, then raises
 * RequestClose with parsed options. Cancel raises RequestClose with null.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class ChangeTextWidthFactorDialogViewModel : ViewModelBase
{
    public ChangeTextWidthFactorDialogViewModel(CadDrawing state)
    {
        // The "all visible layers" entry comes first and is also the initial SelectedLayerFilter.
        // Layer names are added after it as they are, without removing duplicates.
        LayerFilters = new ObservableCollection<string>(
            [
                StringTable.ChangeTextWidthAllVisibleLayers(),
                ..state.Layers.Layers.Select(static layer => layer.Name),
            ]);

        // Built the same way as the layer list: the "all text styles" entry first, then every
        // style name.
        TextStyleFilters = new ObservableCollection<string>(
            [
                StringTable.ChangeTextWidthAllTextStyles(),
                ..state.TextStyles.Styles.Select(static style => style.Name),
            ]);

        OkCommand = new RelayCommand(_ => Submit());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    private string widthFactor = StringTable.ChangeTextWidthDefaultFactor();
    private bool pickTextEntitySelected = true;
    private bool currentSelectionSelected;
    private bool includeText = true;
    private bool includeMText = true;
    private string selectedLayerFilter = StringTable.ChangeTextWidthAllVisibleLayers();
    private string selectedTextStyleFilter = StringTable.ChangeTextWidthAllTextStyles();
    private string statusText = string.Empty;

    public event Action<ChangeTextWidthFactorDialogResult>? RequestClose;

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public ObservableCollection<string> LayerFilters { get; }

    public ObservableCollection<string> TextStyleFilters { get; }

    public string WidthFactor
    {
        get => widthFactor;
        // A null from the binding is stored as empty, so the Trim call in Submit cannot hit null.
        // An empty factor then fails parsing.
        set => SetProperty(ref widthFactor, value ?? string.Empty);
    }

    public bool PickTextEntitySelected
    {
        get => pickTextEntitySelected;
        set
        {
            // Only setting this flag to true clears the other flag. Setting it to false leaves the
            // other unchanged, so both can be false at once.
            if (SetProperty(ref pickTextEntitySelected, value) && value)
            {
                CurrentSelectionSelected = false;
            }
        }
    }

    public bool CurrentSelectionSelected
    {
        get => currentSelectionSelected;
        set
        {
            // The reassignment into PickTextEntitySelected stops there: the value is already
            // false, so SetProperty returns false and the other setter does nothing more.
            if (SetProperty(ref currentSelectionSelected, value) && value)
            {
                PickTextEntitySelected = false;
            }
        }
    }

    public bool IncludeText
    {
        get => includeText;
        set => SetProperty(ref includeText, value);
    }

    public bool IncludeMText
    {
        get => includeMText;
        set => SetProperty(ref includeMText, value);
    }

    public string SelectedLayerFilter
    {
        get => selectedLayerFilter;
        set => SetProperty(ref selectedLayerFilter, value);
    }

    public string SelectedTextStyleFilter
    {
        get => selectedTextStyleFilter;
        set => SetProperty(ref selectedTextStyleFilter, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    private void Submit()
    {
        // The factor must parse as a float under the invariant culture and be greater than zero.
        // "0.8" passes, while "0", "-1" and "0,8" are rejected.
        if (!float.TryParse(WidthFactor.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var factor) || factor <= 0f)
        {
            StatusText = StringTable.ChangeTextWidthFactorInvalid();
            return;
        }

        // Filtering out both entity kinds would leave nothing to change, so at least one toggle
        // must be on.
        if (!IncludeText && !IncludeMText)
        {
            StatusText = StringTable.ChangeTextWidthNoTextTypesSelected();
            return;
        }

        RequestClose?.Invoke(new ChangeTextWidthFactorDialogResult(
            ChangeTextWidthFactorDialogAction.Apply,
            new ChangeTextWidthFactorOptions(
                factor,
                CurrentSelectionSelected ? ChangeTextWidthFactorSelectionMode.CurrentSelection : ChangeTextWidthFactorSelectionMode.PickTextEntity,
                IncludeText,
                IncludeMText,
                SelectedLayerFilter,
                SelectedTextStyleFilter)));
    }
}
