/*
 * Holds the state of a DXF export dialog. This includes the drawing name, the output path, the
 * count of selected entities, and a preview of up to twelve of them by type name and layer. The
 * dialog's options are plain strings chosen from fixed lists, and the export flags default to
 * true. The selection data is captured once in the constructor and never changes afterwards. The
 * option choices, the flags and the output path change only through their setters, which raise
 * change notifications. The class contains no export logic; it only exposes bindable state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

public sealed class Export2CadDialogViewModel : ViewModelBase
{
    private string _outputFilePath;
    private readonly string _drawingName;
    private readonly int _selectedCount;
    /// <summary>
    /// Each default string equals the first entry of its options list, so the initial choice
    /// matches an offered item exactly.
    /// </summary>
    private string _selectedDxfVersion = "AutoCAD 2018 (AC1032)";
    private string _selectedSelectionMode = "Selected entities only";
    private string _selectedUnits = "Meters";
    private bool _openFolderAfterExport = true;
    private bool _preserveLayers = true;
    private bool _includeBlocks = true;
    private bool _includeText = true;
    private bool _exportLinesAndPolylines = true;
    private bool _exportCirclesAndArcs = true;
    /// <summary>
    /// Filled only in the constructor; later changes to the selection are not reflected here.
    /// </summary>
    private readonly ObservableCollection<Export2CadPreviewItem> _previewItems = new();
    private readonly ObservableCollection<string> _dxfVersionOptions = new()
    {
        "AutoCAD 2018 (AC1032)",
        "AutoCAD 2013 (AC1027)",
        "AutoCAD 2010 (AC1024)",
        "AutoCAD 2007 (AC1021)",
        "AutoCAD R12 (AC1009)"
    };
    private readonly ObservableCollection<string> _selectionModeOptions = new()
    {
        "Selected entities only",
        "All visible entities"
    };
    private readonly ObservableCollection<string> _unitOptions = new()
    {
        "Meters",
        "Feet",
        "Millimeters"
    };

    public Export2CadDialogViewModel(string drawingName, string outputFilePath, IReadOnlyList<ScEntity> selectedEntities)
    {
        _drawingName = drawingName;
        _outputFilePath = outputFilePath;
        // Counts every selected entity, while the preview stops at twelve; 30 selected entities
        // give a count of 30 and 12 preview rows.
        _selectedCount = selectedEntities.Count;

        foreach (var entity in selectedEntities.Take(12))
        {
            // The runtime type name is used, so each row shows the concrete entity class.
            PreviewItems.Add(new Export2CadPreviewItem(entity.GetType().Name, entity.LayerName));
        }
    }

    public string DrawingName => _drawingName;

    public int SelectedCount => _selectedCount;

    /// <summary>
    /// The count is fixed after construction, so this value never needs its own change
    /// notification.
    /// </summary>
    public bool HasSelection => SelectedCount > 0;

    public ObservableCollection<Export2CadPreviewItem> PreviewItems => _previewItems;

    public ObservableCollection<string> DxfVersionOptions => _dxfVersionOptions;

    public ObservableCollection<string> SelectionModeOptions => _selectionModeOptions;

    public ObservableCollection<string> UnitOptions => _unitOptions;

    public string OutputFilePath
    {
        get => _outputFilePath;
        set => SetProperty(ref _outputFilePath, value);
    }

    public string SelectedDxfVersion
    {
        get => _selectedDxfVersion;
        set => SetProperty(ref _selectedDxfVersion, value);
    }

    public string SelectedSelectionMode
    {
        get => _selectedSelectionMode;
        set => SetProperty(ref _selectedSelectionMode, value);
    }

    public string SelectedUnits
    {
        get => _selectedUnits;
        set => SetProperty(ref _selectedUnits, value);
    }

    public bool OpenFolderAfterExport
    {
        get => _openFolderAfterExport;
        set => SetProperty(ref _openFolderAfterExport, value);
    }

    public bool PreserveLayers
    {
        get => _preserveLayers;
        set => SetProperty(ref _preserveLayers, value);
    }

    public bool IncludeBlocks
    {
        get => _includeBlocks;
        set => SetProperty(ref _includeBlocks, value);
    }

    public bool IncludeText
    {
        get => _includeText;
        set => SetProperty(ref _includeText, value);
    }

    public bool ExportLinesAndPolylines
    {
        get => _exportLinesAndPolylines;
        set => SetProperty(ref _exportLinesAndPolylines, value);
    }

    public bool ExportCirclesAndArcs
    {
        get => _exportCirclesAndArcs;
        set => SetProperty(ref _exportCirclesAndArcs, value);
    }
}

/// <summary>
/// A single preview row, holding the entity's type name and layer as captured at construction.
/// </summary>
public sealed record Export2CadPreviewItem(string EntityType, string LayerName);
