/*
 * View models for several dialogs. MappingFileRowViewModel edits one mapping entry, rebuilding its
 * Object choices whenever Type changes and deriving preview brush names from a numeric colour
 * index. MigrateToSeltaNoDialogViewModel holds tab, conversion and survey-source choices and
 * snapshots them into a result through CreateResult. ModifyBoundaryVertexModeDialogViewModel
 * offers two radio-style choices and reports the chosen mode through RequestClose.
 * FieldNotesCoverDialogViewModel lists drawing/description pairs from a JSON support file and
 * appends new pairs to that file, sending problems to a log callback and to message prompts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using Alignment;
using Boundary;
using Platform;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Editable row for one MappingEntry. The Object choices come from the line list, the text list or
/// both, depending on Type.
/// </summary>
public sealed class MappingFileRowViewModel : ViewModelBase
{
    private readonly IReadOnlyList<string> _drawingLineObjects;
    private readonly IReadOnlyList<string> _drawingTextObjects;
    private bool _tinable;

    /// <summary>
    /// With no line objects and KnownObjects as the text list, an empty Type offers exactly the
    /// known objects.
    /// </summary>
    public MappingFileRowViewModel()
        : this(MappingEntry.Empty, Array.Empty<string>(), MappingFileService.KnownObjects)
    {
    }

    public MappingFileRowViewModel(MappingEntry row, IReadOnlyList<string> drawingLineObjects, IReadOnlyList<string> drawingTextObjects)
    {
        _drawingLineObjects = drawingLineObjects;
        _drawingTextObjects = drawingTextObjects;
        ObjectOptions = new ObservableCollection<string>();
        Code = row.Code;
        Layer = row.Layer;
        // Type is assigned before Object because a changed Type clears Object. Assigning Object
        // afterwards keeps the entry's own value.
        Type = row.Type;
        Object = row.Object;
        Tinable = row.Tinable;
        Color = row.Color;
        // Fills the options even when Type stayed empty and its setter therefore never refreshed
        // them.
        RefreshObjectOptions(resetObjectWhenTypeChanged: false);
    }

    public ObservableCollection<string> ObjectOptions { get; }

    public string Code
    {
        get => field;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string Layer
    {
        get => field;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string Type
    {
        get => field;
        set
        {
            // Only a real change rebuilds the options and clears Object. Setting the same value,
            // or null when Type is already empty, leaves Object alone.
            if (SetProperty(ref field, value ?? string.Empty))
            {
                RefreshObjectOptions(resetObjectWhenTypeChanged: true);
            }
        }
    } = string.Empty;

    public string Object
    {
        get => field;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public bool Tinable
    {
        get => _tinable;
        set => SetProperty(ref _tinable, value);
    }

    public string Color
    {
        get => field;
        set
        {
            // The two brush names are computed from Color, so bindings are told they changed too.
            if (SetProperty(ref field, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(ColorBrushName));
                OnPropertyChanged(nameof(ColorTextBrushName));
            }
        }
    } = string.Empty;

    public string ColorBrushName => GetPreviewBrushName(Color);

    public string ColorTextBrushName => IsDarkAciColor(Color) ? "MenuBarTextBrush" : "WindowForegroundBrush";

    /// <summary>
    /// Converts the current fields into a MappingEntry and lets MappingEntry decide blankness.
    /// </summary>
    public bool IsBlank => ToModel().IsBlank();

    public MappingEntry ToModel() => new(Code, Layer, Type, Object, Tinable, Color);

    private void RefreshObjectOptions(bool resetObjectWhenTypeChanged)
    {
        ObjectOptions.Clear();
        // Type is compared without regard to case. Any other Type, including an empty one, gets
        // the text and line lists combined.
        var sourceOptions = Type.Equals(DrawingRoutineCatalog.LineType, StringComparison.OrdinalIgnoreCase)
            ? _drawingLineObjects
            : Type.Equals(DrawingRoutineCatalog.TextType, StringComparison.OrdinalIgnoreCase)
                ? _drawingTextObjects
                : _drawingTextObjects.Concat(_drawingLineObjects);

        // Drops case-insensitive duplicates, keeping the first spelling, then sorts ignoring case.
        // For example, Fence, fence and Arc become Arc and Fence.
        foreach (var option in sourceOptions
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase))
        {
            ObjectOptions.Add(option);
        }

        // Clearing happens after the options are rebuilt, so a bound selector sees the new list
        // with nothing selected.
        if (resetObjectWhenTypeChanged)
        {
            Object = string.Empty;
        }
    }

    private static string GetPreviewBrushName(string value)
    {
        // Non-numeric text such as an empty string or "red" gets the same brush as index 7.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorIndex))
        {
            return "DefaultcellBackBrush";
        }

        // Out-of-range numbers are pinned to the ends of the range. "-3" becomes 0 and gives
        // MenuBarTextBrush, while "300" becomes 255 and gives "255Brush". Indexes 10 to 255 give
        // their number followed by "Brush", for example 42 gives "42Brush".
        colorIndex = Math.Clamp(colorIndex, 0, 255);
        return colorIndex switch
        {
            0 => "MenuBarTextBrush",
            1 => "BurntOrangeBrush",
            2 => "AcidGreenBrush",
            3 => "ShamrockTealBrush",
            4 => "ViridianBrush",
            5 => "RoyalBlueBrush",
            6 => "VividVioletBrush",
            7 => "DefaultcellBackBrush",
            8 => "FuchsiaPinkBrush",
            9 => "TurquoiseBrush",
            _ => colorIndex.ToString(CultureInfo.InvariantCulture) + "Brush"
        };
    }

    private static bool IsDarkAciColor(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorIndex))
        {
            return false;
        }

        colorIndex = Math.Clamp(colorIndex, 0, 255);
        // Dark indexes are 2, 3, 4, 7, 9, 30–79 and 250–255, after clamping. "45" is dark, "300"
        // clamps to 255 and is dark, and "10" or "abc" is not.
        return colorIndex is 2 or 3 or 4 or 7 or 9 or >= 30 and <= 79 or >= 250 and <= 255;
    }
}

/// <summary>
/// Holds the options of the migration dialog. Nothing is acted on here; CreateResult copies the
/// state for the caller.
/// </summary>
public sealed class MigrateToSeltaNoDialogViewModel : ViewModelBase
{
    private int _selectedTabIndex;
    private bool _isSubdivision;
    private bool _isConsolidationSubdivision;
    private bool _convertExistingTraverse;
    private bool _hasBackSightPoint;
    private bool _fromGedFile;
    private readonly ICommand _browseGedFileCommand;

    public MigrateToSeltaNoDialogViewModel()
    {
        // The browse command only awaits the host-supplied picker and applies the path it returns.
        _browseGedFileCommand = new AsyncRelayCommand(_ => BrowseGedFileAsync());
    }

    /// <summary>
    /// Supplied by the hosting window.
    /// Returns the chosen path, or null when cancelled.
    /// </summary>
    public Func<Task<string?>> PickGedFileAsync
    {
        // The default delegate completes with null, so the browse command changes nothing until
        // the host replaces it.
        get => field;
        set => field = value;
    } = static () => Task.FromResult<string?>(null);

    public ICommand BrowseGedFileCommand => _browseGedFileCommand;

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (SetProperty(ref _selectedTabIndex, value))
            {
                // Index 0 shows the drawing status text, and every other index shows the survey
                // text.
                StatusMessage = value == 0 ? Lolo.TabStatusMigrateDrawing : Lolo.TabStatusMigrateSurvey;
            }
        }
    }

    public bool IsSubdivision
    {
        get => _isSubdivision;
        set
        {
            // Returning on no change stops the two setters from bouncing back and forth. Turning
            // one on clears the other, but turning one off leaves both off, which means Parcel.
            if (!SetProperty(ref _isSubdivision, value))
            {
                return;
            }

            if (value)
            {
                IsConsolidationSubdivision = false;
            }
        }
    }

    public bool IsConsolidationSubdivision
    {
        get => _isConsolidationSubdivision;
        set
        {
            if (!SetProperty(ref _isConsolidationSubdivision, value))
            {
                return;
            }

            if (value)
            {
                IsSubdivision = false;
            }
        }
    }

    public bool ConvertExistingTraverse
    {
        get => _convertExistingTraverse;
        set
        {
            if (SetProperty(ref _convertExistingTraverse, value))
            {
                // CanPickBackSight only mirrors this flag, so its binding is refreshed here.
                OnPropertyChanged(nameof(CanPickBackSight));
            }
        }
    }

    public bool CanPickBackSight => ConvertExistingTraverse;

    public bool HasBackSightPoint
    {
        get => _hasBackSightPoint;
        set
        {
            if (SetProperty(ref _hasBackSightPoint, value))
            {
                OnPropertyChanged(nameof(BackSightButtonText));
            }
        }
    }

    public string BackSightButtonText => HasBackSightPoint ? "Back Sight Point ✓" : "Back Sight Point...";

    public bool FromGedFile
    {
        get => _fromGedFile;
        set
        {
            if (SetProperty(ref _fromGedFile, value))
            {
                OnPropertyChanged(nameof(IsGedFileInputEnabled));
            }
        }
    }

    public bool IsGedFileInputEnabled => FromGedFile;

    public string GeSurveyFilePath
    {
        get => field;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string StatusMessage
    {
        get => field;
        set => SetProperty(ref field, value ?? string.Empty);
    } = Lolo.TabStatusMigrateDrawing;

    /// <summary>
    /// Tab 0 maps to MigrateDrawing and any other index to MigrateSurvey. The survey file path is
    /// included even when FromGedFile is off.
    /// </summary>
    public MigrateToSeltaNoDialogResult CreateResult(MigrateToSeltaNoDialogAction action) => new(
        action,
        SelectedTabIndex == 0 ? MigrateToSeltaNoSourceTab.MigrateDrawing : MigrateToSeltaNoSourceTab.MigrateSurvey,
        GetConversionType(),
        ConvertExistingTraverse,
        HasBackSightPoint,
        FromGedFile,
        GeSurveyFilePath);

    /// <summary>
    /// Consolidation is checked first. When both flags are off the result is Parcel.
    /// </summary>
    private NMaxConversionType GetConversionType()
    {
        if (IsConsolidationSubdivision)
        {
            return NMaxConversionType.ConsolidationSubdivision;
        }

        return IsSubdivision ? NMaxConversionType.Subdivision : NMaxConversionType.Parcel;
    }

    private async Task BrowseGedFileAsync()
    {
        var path = await PickGedFileAsync();
        // A null or blank path leaves the current path and flag untouched. A chosen path also
        // switches FromGedFile on, which enables the file input through IsGedFileInputEnabled.
        if (!string.IsNullOrWhiteSpace(path))
        {
            GeSurveyFilePath = path;
            FromGedFile = true;
        }
    }
}

/// <summary>
/// Two-choice dialog whose OK and Cancel commands report through RequestClose rather than closing a
/// window themselves.
/// </summary>
public sealed class ModifyBoundaryVertexModeDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Single selection is the initial choice.
    /// </summary>
    private bool _isSingleSelected = true;
    private bool _isLayerSelected;

    public ModifyBoundaryVertexModeDialogViewModel()
    {
        // The mode is read when OK runs. With no subscriber, both commands do nothing.
        OkCommand = new RelayCommand(_ => RequestClose?.Invoke(new ModifyBoundaryVertexModeDialogResult(SelectedMode)));
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <param name="result">Populated on OK; null on Cancel.</param>
    public event Action<ModifyBoundaryVertexModeDialogResult?>? RequestClose;

    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    public bool IsSingleSelected
    {
        get => _isSingleSelected;
        set
        {
            // Only switching on clears the other option. Switching off does not select the other
            // one, so both can be off.
            if (SetProperty(ref _isSingleSelected, value) && value)
            {
                IsLayerSelected = false;
            }
        }
    }

    public bool IsLayerSelected
    {
        get => _isLayerSelected;
        set
        {
            if (SetProperty(ref _isLayerSelected, value) && value)
            {
                IsSingleSelected = false;
            }
        }
    }

    /// <summary>
    /// Only IsLayerSelected is consulted, so both options being off still yields SelectedPoint.
    /// </summary>
    private ModifyBoundaryVertexMode SelectedMode => IsLayerSelected
        ? ModifyBoundaryVertexMode.AllPointsInSelectedPointLayers
        : ModifyBoundaryVertexMode.SelectedPoint;
}

/// <summary>
/// Lists and appends entries in FieldNotesCover.json. The static JSON helpers resolve paths through
/// SupportFileLocator.Shared.
/// </summary>
public sealed class FieldNotesCoverDialogViewModel : ViewModelBase
{
    private readonly Func<string, string, System.Threading.Tasks.Task> _showMessageAsync;
    private readonly Action<string> _publishLog;

    private const string CoverConfigurationFileName = "FieldNotesCover.json";
    private string _drawingName = string.Empty;
    private string _description = string.Empty;

    /// <summary>
    /// Reload runs inside the constructor, so the log callback may already be called while the
    /// dialog is being built.
    /// </summary>
    public FieldNotesCoverDialogViewModel(
        Func<string, string, System.Threading.Tasks.Task> showMessageAsync,
        Action<string> publishLog)
    {
        _showMessageAsync = showMessageAsync;
        _publishLog = publishLog;
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(false));
        Reload();
    }

    /// <summary>
    /// Raised with false by CloseCommand only. Saving keeps the dialog open.
    /// </summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<ResourceEntryRow> Entries { get; } = new();

    public ICommand SaveCommand { get; }
    public ICommand CloseCommand { get; }

    public string DrawingName
    {
        get => _drawingName;
        set => SetProperty(ref _drawingName, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    private async Task SaveAsync()
    {
        // Reduces the input to a bare file name, so " Plot7.dwg " becomes "Plot7". Whitespace-only
        // input counts as missing.
        var drawingName = ToBareFileName(DrawingName);
        var description = Description.Trim();
        if (drawingName.Length == 0 || description.Length == 0)
        {
            await _showMessageAsync(Lolo.FieldNotesCoverTitle, Lolo.FieldNotesCoverAddMissingInput);
            return;
        }

        try
        {
            // The file is read, or started as an empty object if absent. The entries array is
            // created when needed and the new pair is appended without any duplicate check, so the
            // same drawing can be listed twice.
            var coverNode = ReadJsonObject(CoverConfigurationFileName, createIfMissing: true);
            var entries = EnsureArray(coverNode, CoverConfigurationFields.Entries);
            entries.Add(new JsonObject
            {
                [CoverConfigurationFields.DrawingName] = drawingName,
                [CoverConfigurationFields.Description] = description
            });
            WriteJsonObject(CoverConfigurationFileName, coverNode);
            // A missing drawing file is only logged. The entry is still saved.
            LogIfDrawingMissing(drawingName, Lolo.FieldNotesCoverTitle);

            // Inputs are cleared and the list reloaded only after the write succeeded. On failure
            // the typed values stay for another try.
            DrawingName = string.Empty;
            Description = string.Empty;
            Reload();
            await _showMessageAsync(Lolo.FieldNotesCoverTitle, Lolo.FieldNotesCoverAddCompleted);
        }
        catch (Exception ex)
        {
            // Any failure during read, append or write is both logged and shown.
            await ReportErrorAsync(Lolo.FieldNotesCoverTitle, CoverConfigurationFileName, ex);
        }
    }

    private void Reload()
    {
        // Cleared before reading. If reading throws partway, rows added before the exception
        // remain.
        Entries.Clear();
        try
        {
            // An absent file yields an empty object and therefore no rows.
            foreach (JsonNode? node in GetArray(ReadJsonObject(CoverConfigurationFileName, createIfMissing: false), CoverConfigurationFields.Entries))
            {
                var drawingName = GetStringValue(node, CoverConfigurationFields.DrawingName);
                // Entries without a drawing name are skipped, while an empty description is
                // allowed.
                if (drawingName.Length > 0)
                {
                    Entries.Add(new ResourceEntryRow(drawingName, GetStringValue(node, CoverConfigurationFields.Description)));
                    LogIfDrawingMissing(drawingName, Lolo.FieldNotesCoverTitle);
                }
            }
        }
        catch (FileNotFoundException ex)
        {
            // Load problems go only to the log. No message is shown, because this also runs during
            // construction.
            _publishLog(Lolo.FieldNotesCoverFileNotFoundPrefix + ex.FileName);
        }
        catch (Exception ex)
        {
            _publishLog(Lolo.FieldNotesCoverLoadErrorPrefix + ex.Message);
        }
    }

    private void LogIfDrawingMissing(string drawingName, string label)
    {
        // The expected path is computed only to make the log line useful when the local drawing
        // file cannot be resolved.
        if (!SupportFileLocator.Shared.TryResolveKindFile(SupportFileKind.Local, drawingName, out _))
        {
            var expectedPath = SupportFileLocator.Shared.ResolveSupportPath(drawingName, false);
            _publishLog($"{label}{Lolo.FieldNotesCoverDrawingMissingInfix}{drawingName}{Lolo.FieldNotesCoverExpectedPathInfix}{expectedPath}");
        }
    }

    /// <summary>
    /// Logs first, then returns the message task so the caller can await the prompt.
    /// </summary>
    private System.Threading.Tasks.Task ReportErrorAsync(string title, string fileName, Exception ex)
    {
        _publishLog($"{title}{Lolo.FieldNotesCoverErrorLogInfix}{fileName}{Lolo.FieldNotesCoverErrorLogSeparator}{ex.Message}");
        return _showMessageAsync(title, Lolo.FieldNotesCoverAddFailed + fileName + Lolo.FieldNotesCoverAddFailedSeparator + ex.Message);
    }

    internal static string ToBareFileName(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // GetFileNameWithoutExtension drops any folder and the last extension, so "maps\Plot7.dwg"
        // gives "Plot7".
        var fileName = Path.GetFileNameWithoutExtension(
            normalized.EndsWith(global::CadImport.CadEntityImporter.DwgExtension, StringComparison.Ordinal)
                ? normalized.TrimEnd('.')
                : normalized);
        return fileName;
    }

    internal static JsonObject ReadJsonObject(string fileName, bool createIfMissing)
    {
        // A path that does not exist gives an empty object. A JSON literal null also gives an
        // empty object, while a root that is not an object makes AsObject throw.
        var filePath = SupportFileLocator.Shared.ResolveWithFallback(fileName, !createIfMissing);
        if (!File.Exists(filePath))
        {
            return new JsonObject();
        }

        using var stream = File.OpenRead(filePath);
        return JsonNode.Parse(stream)?.AsObject() ?? new JsonObject();
    }

    internal static void WriteJsonObject(string fileName, JsonObject configuration)
    {
        // Writes always go to the local support location, creating its folder first. The whole
        // file is replaced with indented JSON.
        var filePath = SupportFileLocator.Shared.ResolveLocalFile(fileName, false);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, configuration.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static JsonArray EnsureArray(JsonObject configuration, string propertyName)
    {
        // An existing array is returned as is, so additions land in the configuration object. Any
        // other value, for example "Entries": "x", is replaced by a new empty array.
        if (configuration[propertyName] is JsonArray arrayNode)
        {
            return arrayNode;
        }

        arrayNode = new JsonArray();
        configuration[propertyName] = arrayNode;
        return arrayNode;
    }

    /// <summary>
    /// Read-only counterpart of EnsureArray: a missing or non-array property gives a detached empty
    /// array and the configuration is not modified.
    /// </summary>
    internal static JsonArray GetArray(JsonObject configuration, string propertyName)
        => configuration[propertyName] as JsonArray ?? new JsonArray();

    /// <summary>
    /// A null item or a missing property gives an empty string. A value that is not a JSON string
    /// makes GetValue throw, which Reload's general catch logs.
    /// </summary>
    internal static string GetStringValue(JsonNode? item, string propertyName)
        => item?[propertyName]?.GetValue<string>()?.Trim() ?? string.Empty;
}
