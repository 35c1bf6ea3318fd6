/*
 * Three view models back a traverse grid row and two dialogs, and they share no state with each
 * other. The row only holds six text fields, and null assignments become empty strings. Each
 * dialog keeps groups of mutually exclusive flags in sync through its property setters. Each
 * dialog closes by raising RequestClose: the export dialog passes a result or null, and the
 * corner-label dialog passes a confirmed result or null. The host owns the window and must
 * subscribe to RequestClose, since the view models never close anything themselves.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Controls;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Values stay as raw text, so azimuth, distance and coordinates are not parsed or checked here,
/// and partial or invalid entries can be held while the user types.
/// </summary>
public sealed class TraverseEditorRowViewModel : ViewModelBase
{
    private string stationOccupied = string.Empty;
    private string stationObserved = string.Empty;
    private string azimuth = string.Empty;
    private string distance = string.Empty;
    private string northing = string.Empty;
    private string easting = string.Empty;

    public string StationOccupied
    {
        get => stationOccupied;
        // Coalescing null to empty here and in the other setters means bindings and callers never
        // read null from any of the six properties.
        set => SetProperty(ref stationOccupied, value ?? string.Empty);
    }

    public string StationObserved
    {
        get => stationObserved;
        set => SetProperty(ref stationObserved, value ?? string.Empty);
    }

    public string Azimuth
    {
        get => azimuth;
        set => SetProperty(ref azimuth, value ?? string.Empty);
    }

    public string Distance
    {
        get => distance;
        set => SetProperty(ref distance, value ?? string.Empty);
    }

    public string Northing
    {
        get => northing;
        set => SetProperty(ref northing, value ?? string.Empty);
    }

    public string Easting
    {
        get => easting;
        set => SetProperty(ref easting, value ?? string.Empty);
    }
}

/// <summary>
/// The host supplies the file picker as a delegate, so this class never touches dialogs or the file
/// system and only packages the user's choices into a result.
/// </summary>
public sealed class TraverseReportDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Receives the current path as a starting suggestion and returns the chosen path. A null or
    /// whitespace result is treated as a cancelled pick.
    /// </summary>
    private readonly Func<string, System.Threading.Tasks.Task<string?>> pickOutputFileAsync;
    private bool isAutomaticSelected = true;
    private bool isManualSelected;
    private string outputFilePath;
    private bool openFolderAfterExport = true;
    private string statusMessage;
    private readonly ICommand browseCommand;
    private readonly ICommand exportCommand;
    private readonly ICommand cancelCommand;
    private readonly int automaticTraverseCount;
    private readonly int selectedTraverseCount;

    public TraverseReportDialogViewModel(
        string outputFilePath,
        int automaticTraverseCount,
        int selectedTraverseCount,
        Func<string, System.Threading.Tasks.Task<string?>> pickOutputFileAsync)
    {
        this.pickOutputFileAsync = pickOutputFileAsync;
        this.outputFilePath = outputFilePath;
        // The message is built from the constructor argument, so a count of 3 yields "3
        // traverse(s) are automatically selected…" while 0 or a negative count yields the "No
        // traverse" text.
        statusMessage = automaticTraverseCount > 0
            ? $"{automaticTraverseCount} traverse(s) are automatically selected in the current view."
            : "No traverse is automatically selected in the current view.";
        this.automaticTraverseCount = automaticTraverseCount;
        this.selectedTraverseCount = selectedTraverseCount;
        browseCommand = new AsyncRelayCommand(BrowseAsync);
        // Export is gated by CanExport, which reads OutputFilePath, so the OutputFilePath setter
        // must raise CanExecuteChanged or the button state goes stale.
        exportCommand = new RelayCommand(Export, CanExport);
        cancelCommand = new RelayCommand(Cancel);
    }

    /// <summary>
    /// Raised with a result on export and with null on cancel. With no subscriber, both commands do
    /// nothing visible.
    /// </summary>
    public event Action<TraverseReportDialogResult?>? RequestClose;

    public ICommand BrowseCommand => browseCommand;
    public ICommand ExportCommand => exportCommand;
    public ICommand CancelCommand => cancelCommand;

    public int AutomaticTraverseCount => automaticTraverseCount;

    public int SelectedTraverseCount => selectedTraverseCount;

    public bool IsAutomaticSelected
    {
        get => isAutomaticSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, which ends the mutual
            // recursion. Setting automatic to true sets manual to false, and that setter stops
            // because its value is false. Clearing one flag never sets the other, so both can end
            // up false.
            if (!SetProperty(ref isAutomaticSelected, value))
            {
                return;
            }

            if (value)
            {
                IsManualSelected = false;
            }
        }
    }

    public bool IsManualSelected
    {
        get => isManualSelected;
        set
        {
            if (!SetProperty(ref isManualSelected, value))
            {
                return;
            }

            if (value)
            {
                IsAutomaticSelected = false;
            }
        }
    }

    public string OutputFilePath
    {
        get => outputFilePath;
        set
        {
            // The cast succeeds because exportCommand is always created as a RelayCommand.
            // Notifying only on a real change avoids redundant re-queries. A null value becomes
            // empty, which disables export.
            if (SetProperty(ref outputFilePath, value ?? string.Empty))
            {
                (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool OpenFolderAfterExport
    {
        get => openFolderAfterExport;
        set => SetProperty(ref openFolderAfterExport, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value ?? string.Empty);
    }

    private async System.Threading.Tasks.Task BrowseAsync()
    {
        // On a null or whitespace pick, neither the path nor the status message changes.
        string? selectedOutputPath = await pickOutputFileAsync(OutputFilePath);

        if (!string.IsNullOrWhiteSpace(selectedOutputPath))
        {
            OutputFilePath = selectedOutputPath;
            StatusMessage = "Output file selected.";
        }
    }

    /// <summary>
    /// Discards the command parameter and runs the parameterless browse.
    /// </summary>
    private System.Threading.Tasks.Task BrowseAsync(object? parameter)
    {
        return BrowseAsync();
    }

    /// <summary>
    /// Manual is reported only when IsManualSelected is true. Every other state, including both
    /// flags being false, is exported as Automatic.
    /// </summary>
    private void Export(object? parameter)
    {
        RequestClose?.Invoke(new TraverseReportDialogResult(
            IsManualSelected ? TraverseReportSelectionMode.Manual : TraverseReportSelectionMode.Automatic,
            OutputFilePath,
            OpenFolderAfterExport));
    }

    private bool CanExport(object? parameter)
    {
        // A whitespace-only path counts as empty, so "   " keeps Export disabled.
        return !string.IsNullOrWhiteSpace(OutputFilePath);
    }

    private void Cancel(object? parameter)
    {
        RequestClose?.Invoke(null);
    }
}

/// <summary>
/// Seeded from a string dictionary of saved fields, the dialog validates the text height and
/// lot-type choices on confirm. It either reports a problem through StatusText and stays open, or
/// raises RequestClose with the full options.
/// </summary>
public sealed class UpdateCornerNoLabelsDialogViewModel : ViewModelBase
{
    private readonly ICommand okCommand;
    private readonly ICommand cancelCommand;
    /// <summary>
    /// Fixed choice lists. SelectedLabelLayer and SelectedTextStyle are plain strings, so initial
    /// fields can set a value that is not in these lists.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> labelLayers;
    private readonly System.Collections.ObjectModel.ObservableCollection<string> textStyles;
    /// <summary>
    /// The three scope flags below are kept mutually exclusive by their setters, and the two
    /// label-source flags are paired the same way.
    /// </summary>
    private bool allLabelsSelected = true;
    private bool currentLayerSelected;
    private bool selectedLabelsSelected;
    private bool existingLabelsSelected = true;
    private bool sourcePolylinesSelected;
    /// <summary>
    /// Lot types default to enabled. ApplyInitialFields keeps a type enabled unless its key is
    /// present and does not parse as true.
    /// </summary>
    private bool motherLot = true;
    private bool resultantLot = true;
    private bool consolidationBoundary = true;
    private bool blockLot = true;
    private bool roadLot = true;
    private bool alley = true;
    private bool usePrefix;
    private string prefix = string.Empty;
    private bool useSuffix;
    private string suffix = string.Empty;
    private bool useCustomTextHeight;
    /// <summary>
    /// This initializer is always replaced in the constructor, because ApplyInitialFields assigns
    /// TextHeight unconditionally with "0.10" as its fallback.
    /// </summary>
    private string textHeight = "0.10 m";
    private string selectedLabelLayer = "A_COR_LBL";
    private string selectedTextStyle = "Standard";
    private string statusText = string.Empty;

    public UpdateCornerNoLabelsDialogViewModel(
        System.Collections.Generic.IReadOnlyDictionary<string, string> initialFields)
    {
        // Runs before the collections and commands are created. It only assigns properties, so it
        // relies on the field initializers above as the starting state.
        ApplyInitialFields(initialFields);

        labelLayers = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "A_COR_LBL",
            "A_COR_LBL_TEMP",
            "A_COR_LBL_NEW",
            "A_COR_LBL_UPDATED",
            "temp",
            "Ctm",
            "_temp",
        };

        textStyles = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "Standard",
            "Arial Narrow",
        };

        okCommand = new RelayCommand(Confirm);
        cancelCommand = new RelayCommand(Cancel);
    }

    public event Action<UpdateCornerNoLabelsDialogResult?>? RequestClose;

    public ICommand OkCommand => okCommand;

    public ICommand CancelCommand => cancelCommand;

    public System.Collections.ObjectModel.ObservableCollection<string> LabelLayers => labelLayers;

    public System.Collections.ObjectModel.ObservableCollection<string> TextStyles => textStyles;

    public bool AllLabelsSelected
    {
        get => allLabelsSelected;
        set
        {
            // Only switching a flag on clears the others. Switching it off can leave all three
            // false, and GetSelectedMode then falls back to AllLabels.
            if (SetProperty(ref allLabelsSelected, value) && value)
            {
                CurrentLayerSelected = false;
                SelectedLabelsSelected = false;
            }
        }
    }

    public bool CurrentLayerSelected
    {
        get => currentLayerSelected;
        set
        {
            if (SetProperty(ref currentLayerSelected, value) && value)
            {
                AllLabelsSelected = false;
                SelectedLabelsSelected = false;
            }
        }
    }

    public bool SelectedLabelsSelected
    {
        get => selectedLabelsSelected;
        set
        {
            if (SetProperty(ref selectedLabelsSelected, value) && value)
            {
                AllLabelsSelected = false;
                CurrentLayerSelected = false;
            }
        }
    }

    public bool ExistingLabelsSelected
    {
        get => existingLabelsSelected;
        set
        {
            if (SetProperty(ref existingLabelsSelected, value) && value)
            {
                SourcePolylinesSelected = false;
            }
        }
    }

    public bool SourcePolylinesSelected
    {
        get => sourcePolylinesSelected;
        set
        {
            if (SetProperty(ref sourcePolylinesSelected, value) && value)
            {
                ExistingLabelsSelected = false;
            }
        }
    }

    public bool MotherLot
    {
        get => motherLot;
        set => SetProperty(ref motherLot, value);
    }

    public bool ResultantLot
    {
        get => resultantLot;
        set => SetProperty(ref resultantLot, value);
    }

    public bool ConsolidationBoundary
    {
        get => consolidationBoundary;
        set => SetProperty(ref consolidationBoundary, value);
    }

    public bool BlockLot
    {
        get => blockLot;
        set => SetProperty(ref blockLot, value);
    }

    public bool RoadLot
    {
        get => roadLot;
        set => SetProperty(ref roadLot, value);
    }

    public bool Alley
    {
        get => alley;
        set => SetProperty(ref alley, value);
    }

    public bool UsePrefix
    {
        get => usePrefix;
        set
        {
            if (SetProperty(ref usePrefix, value))
            {
                // IsPrefixEnabled is computed from UsePrefix and has no backing field, so it needs
                // its own change notification. The suffix and text-height pairs below follow the
                // same pattern.
                OnPropertyChanged(nameof(IsPrefixEnabled));
            }
        }
    }

    public string Prefix
    {
        get => prefix;
        set => SetProperty(ref prefix, value);
    }

    public bool IsPrefixEnabled => UsePrefix;

    public bool UseSuffix
    {
        get => useSuffix;
        set
        {
            if (SetProperty(ref useSuffix, value))
            {
                OnPropertyChanged(nameof(IsSuffixEnabled));
            }
        }
    }

    public string Suffix
    {
        get => suffix;
        set => SetProperty(ref suffix, value);
    }

    public bool IsSuffixEnabled => UseSuffix;

    public bool UseCustomTextHeight
    {
        get => useCustomTextHeight;
        set
        {
            if (SetProperty(ref useCustomTextHeight, value))
            {
                OnPropertyChanged(nameof(IsTextHeightEnabled));
            }
        }
    }

    public string TextHeight
    {
        get => textHeight;
        set => SetProperty(ref textHeight, value);
    }

    public bool IsTextHeightEnabled => UseCustomTextHeight;

    public string SelectedLabelLayer
    {
        get => selectedLabelLayer;
        set => SetProperty(ref selectedLabelLayer, value);
    }

    public string SelectedTextStyle
    {
        get => selectedTextStyle;
        set => SetProperty(ref selectedTextStyle, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    private void Confirm()
    {
        // The height is checked even when UseCustomTextHeight is off, and invariant culture is
        // used. For example, "0.10" parses to 0.1 and passes, but "0,10", "0" and "-1" all fail
        // and keep the dialog open.
        if (!float.TryParse(
            TextHeight.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedTextHeight) ||
            parsedTextHeight <= 0f)
        {
            StatusText = "Enter a valid corner label text height greater than 0.";
            return;
        }

        // At least one lot type must be enabled, or the dialog stays open with a status message.
        if (!MotherLot &&
            !ResultantLot &&
            !ConsolidationBoundary &&
            !BlockLot &&
            !RoadLot &&
            !Alley)
        {
            StatusText = "Select at least one lot type to update.";
            return;
        }

        // A true ExistingLabelsSelected maps to ExistingEditableLabels, and anything else maps to
        // SourcePolylineLabels. The parsed height is passed even when UseCustomTextHeight is
        // false.
        RequestClose?.Invoke(new UpdateCornerNoLabelsDialogResult(
            UpdateCornerNoLabelsDialogAction.Confirm,
            new UpdateCornerNoLabelsOptions(
                GetSelectedMode(),
                ExistingLabelsSelected
                    ? CornerLabelSelectionMode.ExistingEditableLabels
                    : CornerLabelSelectionMode.SourcePolylineLabels,
                MotherLot,
                ResultantLot,
                ConsolidationBoundary,
                BlockLot,
                RoadLot,
                Alley,
                UsePrefix,
                Prefix,
                UseSuffix,
                Suffix,
                UseCustomTextHeight,
                parsedTextHeight,
                SelectedLabelLayer,
                SelectedTextStyle)));
    }

    /// <summary>
    /// Checks the flags in priority order: CurrentLayer, then SelectedLabels, and AllLabels
    /// otherwise. This makes the result defined even if no flag is set.
    /// </summary>
    private UpdateCornerNoLabelsMode GetSelectedMode()
    {
        if (CurrentLayerSelected)
        {
            return UpdateCornerNoLabelsMode.CurrentLayer;
        }

        return SelectedLabelsSelected
            ? UpdateCornerNoLabelsMode.SelectedObjects
            : UpdateCornerNoLabelsMode.AllLabels;
    }

    /// <summary>
    /// Order matters here, because each true assignment clears its siblings. For the mode
    /// "currentlayer", the sequence is AllLabels false, then CurrentLayer true, then SelectedLabels
    /// false. For an unknown mode such as "Foo", all three end false until the check at the end.
    /// </summary>
    private void ApplyInitialFields(
        System.Collections.Generic.IReadOnlyDictionary<string, string> initialFields)
    {
        var mode = GetField(
            initialFields,
            SurveyFieldAliases.UpdateCornerNoLabelsMode,
            "AllLabels");

        AllLabelsSelected = string.Equals(mode, "AllLabels", StringComparison.OrdinalIgnoreCase);
        CurrentLayerSelected = string.Equals(mode, "CurrentLayer", StringComparison.OrdinalIgnoreCase);
        // The saved text "SelectedLabels" corresponds to the SelectedObjects mode that
        // GetSelectedMode returns.
        SelectedLabelsSelected = string.Equals(mode, "SelectedLabels", StringComparison.OrdinalIgnoreCase);

        var labelSource = GetField(
            initialFields,
            SurveyFieldAliases.CornerLabelUpdateSource,
            "ExistingLabels");
        // Any value except "SourcePolylines" (compared case-insensitively) selects existing
        // labels, and so does a missing key.
        ExistingLabelsSelected = !string.Equals(
            labelSource,
            "SourcePolylines",
            StringComparison.OrdinalIgnoreCase);
        // Set explicitly, because assigning ExistingLabelsSelected false does not switch the
        // source-polylines flag on.
        SourcePolylinesSelected = !ExistingLabelsSelected;

        // These keys come from nameof, so renaming a property silently changes which dictionary
        // key it reads. A missing key gives true, "true" gives true, and "false" or "yes" gives
        // false.
        MotherLot = !initialFields.ContainsKey(nameof(MotherLot)) ||
            GetBooleanField(initialFields, nameof(MotherLot));
        ResultantLot = !initialFields.ContainsKey(nameof(ResultantLot)) ||
            GetBooleanField(initialFields, nameof(ResultantLot));
        ConsolidationBoundary = !initialFields.ContainsKey(nameof(ConsolidationBoundary)) ||
            GetBooleanField(initialFields, nameof(ConsolidationBoundary));
        BlockLot = !initialFields.ContainsKey(nameof(BlockLot)) ||
            GetBooleanField(initialFields, nameof(BlockLot));
        RoadLot = !initialFields.ContainsKey(nameof(RoadLot)) ||
            GetBooleanField(initialFields, nameof(RoadLot));
        Alley = !initialFields.ContainsKey(nameof(Alley)) ||
            GetBooleanField(initialFields, nameof(Alley));

        // Unlike the lot types, a missing key here means false.
        UsePrefix = GetBooleanField(initialFields, nameof(UsePrefix));
        Prefix = GetField(initialFields, nameof(Prefix), string.Empty);

        UseSuffix = GetBooleanField(initialFields, nameof(UseSuffix));
        Suffix = GetField(initialFields, nameof(Suffix), string.Empty);

        UseCustomTextHeight = GetBooleanField(
            initialFields,
            nameof(UseCustomTextHeight));
        TextHeight = GetField(
            initialFields,
            nameof(TextHeight),
            "0.10");

        SelectedLabelLayer = GetField(
            initialFields,
            SurveyFieldAliases.CornerLabelTargetLayer,
            "A_COR_LBL");
        SelectedTextStyle = GetField(
            initialFields,
            SurveyFieldAliases.CornerLabelTextStyle,
            "Standard");

        // Fallback for an unrecognised or missing mode, so exactly one scope flag is always set
        // after initialisation.
        if (!AllLabelsSelected && !CurrentLayerSelected && !SelectedLabelsSelected)
        {
            AllLabelsSelected = true;
        }
    }

    private static string GetField(
        System.Collections.Generic.IReadOnlyDictionary<string, string> fields,
        string key,
        string fallback)
    {
        return fields.TryGetValue(key, out var value) ? value : fallback;
    }

    private static bool GetBooleanField(
        System.Collections.Generic.IReadOnlyDictionary<string, string> fields,
        string key)
    {
        // bool.TryParse ignores case and surrounding whitespace, so " TRUE " counts as true.
        // Missing keys and unparseable values both give false.
        return fields.TryGetValue(key, out var value) &&
            bool.TryParse(value, out var parsed) &&
            parsed;
    }

    /// <summary>
    /// Adapts the command's parameter signature to the parameterless Confirm.
    /// </summary>
    private void Confirm(object? parameter)
    {
        Confirm();
    }

    private void Cancel(object? parameter)
    {
        // Null tells the host the dialog was cancelled, with no options produced.
        RequestClose?.Invoke(null);
    }
}
