/*
 * Backs the plot dialog. It holds every plot option as bindable text, flags and selections, turns
 * them into a PlotSettings snapshot, and on OK either exports a PDF through PdfPlotter or
 * validates the job and spools it through an IPrintService. The constructor builds the paper
 * catalog, plot style store, resolver, context and plotter, seeds one PDF export printer, and
 * starts a background load of the real printers. Every dialog it needs (messages, file picker,
 * preview, page setup, style wizard and manager) is passed in as a delegate, so the host decides
 * how each one is shown. Choosing the Window plot area raises RequestClose(null), and the host
 * then calls TakeWindowPickPending and SetPlotWindow to return the picked rectangle. Each
 * successful plot is cloned into the previous-plot slot that the "<Previous plot>" page setup
 * reapplies.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Windows.Input;
using Alignment;
using CadImport;
using Collections;
using PlatformLaunchers;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Plotting;
using TiePoints;
using Workflows;
using SkiaSharp;

namespace GalriNor.App.ViewModels;

/// <summary>
/// SetProperty's boolean result gates every side effect in the setters below, so nothing extra runs
/// when it returns false.
/// </summary>
public sealed class PlotDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The "&lt;None&gt;" name is the empty entry of the page setup list. In the plot style list it
    /// is a sentinel that launches the wizard and is never stored as a selection.
    /// </summary>
    private const string NonePlotStyleName = "<None>";
    private const string PreviousPlotStyleName = "<Previous plot>";

    private readonly CadDrawing _drawing;
    private readonly string _drawingName;
    private readonly PaperSizeCatalog _paperSizeCatalog;
    private readonly IItemCatalog _printerCatalog;
    private readonly IPrintService _printService;
    private readonly PlotStyleStore _plotStyleTableService;
    private readonly PdfPlotter _pdfPlotter;
    private readonly Action<string>? _setCurrentPlotStyleTable;
    private readonly Action<PlotSettings>? _savePreviousPlotSettings;
    private readonly Func<ReportCompletionRequest, Task>? _showReportCompletionAsync;
    private readonly Func<(float Width, float Height)>? _getCanvasSize;
    /// <summary>
    /// _pageSetups holds the records returned by the page setup dialog. _pageSetupNames is the
    /// bound list, and it starts with the two sentinel names, which have no matching record.
    /// </summary>
    private readonly List<DialogCloseCode> _pageSetups = [];
    private readonly ObservableCollection<string> _pageSetupNames = [NonePlotStyleName, PreviousPlotStyleName];
    private readonly ObservableCollection<string> _plotAreas = ["Display", "Layout", "Window"];
    /// <summary>
    /// Presets of the form 1:N are parsed by TryParseCustomScale to fill the unit texts. "A=B" has
    /// no colon, so it leaves those texts alone.
    /// </summary>
    private readonly ObservableCollection<string> _scales = ["1:1", "1:0.001", "1:0.01", "1:0.5", "1:2", "1:5", "A=B"];
    private readonly ObservableCollection<string> _paperUnits = ["Inches"];
    private readonly ObservableCollection<string> _plotStyleTables = [];
    private readonly ObservableCollection<string> _shadePlots = ["As Displayed"];
    private readonly ObservableCollection<string> _shadedQualities = ["Normal"];
    private readonly Func<string, Task<string?>>? _pickPlotFileAsync;
    private readonly Func<string, string, Task>? _showMessageAsync;
    private readonly Func<string, Task<string?>>? _showPlotStyleWizardAsync;
    private readonly Func<string, Task<string?>>? _showPlotStyleEditorAsync;
    private readonly Func<string, Task<string?>>? _showPlotStyleManagerAsync;
    private readonly Func<PlotPageSetupDialogViewModel, Task<DialogCloseCode?>>? _showPageSetupDialogAsync;
    private readonly Func<PlotSettings, Task>? _showPlotPreviewAsync;
    private readonly Func<string, string, Task>? _showPrinterPropertiesAsync;
    private readonly Func<Task<string?>>? _showPlotStyleNoneOptionsAsync;
    /// <summary>
    /// Set from a Clone() of the constructor argument and of each successful plot's settings. While
    /// it is null, choosing "&lt;Previous plot&gt;" is refused.
    /// </summary>
    private PlotSettings? _previousPlotSettings;
    /// <summary>
    /// _printerSelectedByUser becomes true when the SelectedPrinter setter runs while
    /// _suppressPrinterSelection is false. LoadPrintersAsync passes its negation as preferDefault.
    /// </summary>
    private bool _suppressPrinterSelection;
    private bool _printerSelectedByUser;
    /// <summary>
    /// True from BeginPlotWindowSelection until the host's TakeWindowPickPending call. While it is
    /// set, further Window selections are ignored.
    /// </summary>
    private bool _windowPickPending;
    private SKRect? _plotWindow;
    /// <summary>
    /// The area to restore if the host hands back an invalid window rectangle.
    /// </summary>
    private string _lastPlotAreaBeforeWindow = "Display";

    private List<PrinterInfo> _printerInfos = [];
    private string _selectedPageSetup = NonePlotStyleName;
    private string _selectedPrinter = string.Empty;
    private string _selectedPaperSize = "Letter";
    private string _numberOfCopiesText = "1";
    private string _selectedPlotArea = "Display";
    private string _offsetXText = "0";
    private string _offsetYText = "0";
    private bool _centerPlot;
    private bool _fitToPaper = true;
    private string _selectedScale = "1:1";
    private string _paperUnitText = "1";
    private string _selectedPaperUnit = "Inches";
    private string _modelUnitText = "1";
    private bool _scaleLineweights;
    /// <summary>
    /// Starts at the StringTable.ip() value. The code treats that value as "no table": it disables
    /// editing and is never passed to the current-table callback.
    /// </summary>
    private string _selectedPlotStyleTable = StringTable.ip();
    private string _selectedShadePlot = "As Displayed";
    private string _selectedShadedQuality = "Normal";
    private string _dpiText = "300";
    private bool _plotToFile;
    private bool _plotInBackground;
    private bool _plotObjectLineweights = true;
    private bool _plotTransparency;
    private bool _plotWithPlotStyles = true;
    private bool _plotStampOn;
    private bool _saveChangesToLayout;
    private bool _isLandscape;
    private bool _plotUpsideDown;
    private bool _isBusy;

    public PlotDialogViewModel(
        CadDrawing drawing,
        string? drawingName,
        Func<string, Task<string?>>? pickPlotFileAsync,
        Func<string, string, Task> showMessageAsync,
        Func<string, Task<string?>>? showPlotStyleWizardAsync,
        Func<string, Task<string?>>? showPlotStyleEditorAsync,
        Func<string, Task<string?>>? showPlotStyleManagerAsync,
        Func<PlotPageSetupDialogViewModel, Task<DialogCloseCode?>>? showPageSetupDialogAsync,
        Func<PlotSettings, Task>? showPlotPreviewAsync,
        Action<string>? setCurrentPlotStyleTable = null,
        Func<string, string, Task>? showPrinterPropertiesAsync = null,
        Func<Task<string?>>? showPlotStyleNoneOptionsAsync = null,
        string defaultPlotStyleTableName = "SeltaNo.ctb",
        IItemCatalog? printerService = null,
        IPrintService? printService = null,
        Func<(float Width, float Height)>? getCanvasSize = null,
        PlotSettings? previousPlotSettings = null,
        Action<PlotSettings>? savePreviousPlotSettings = null,
        Func<ReportCompletionRequest, Task>? showReportCompletionAsync = null)
    {
        _drawing = drawing;
        // A blank name falls back to "Drawing", which later seeds the suggested PDF file name and
        // goes into every PlotSettings.
        _drawingName = string.IsNullOrWhiteSpace(drawingName) ? "Drawing" : drawingName;
        _pickPlotFileAsync = pickPlotFileAsync;
        _showMessageAsync = showMessageAsync;
        _showPlotStyleWizardAsync = showPlotStyleWizardAsync;
        _showPlotStyleEditorAsync = showPlotStyleEditorAsync;
        _showPlotStyleManagerAsync = showPlotStyleManagerAsync;
        _showPageSetupDialogAsync = showPageSetupDialogAsync;
        _showPlotPreviewAsync = showPlotPreviewAsync;
        // Printer properties fall back to the plain message delegate, and the none-options
        // delegate falls back to one that yields null, so both are non-null after construction.
        _showPrinterPropertiesAsync = showPrinterPropertiesAsync ?? ((title, message) => showMessageAsync(title, message));
        _showPlotStyleNoneOptionsAsync = showPlotStyleNoneOptionsAsync ?? (() => Task.FromResult<string?>(null));
        _setCurrentPlotStyleTable = setCurrentPlotStyleTable;
        _savePreviousPlotSettings = savePreviousPlotSettings;
        _showReportCompletionAsync = showReportCompletionAsync;
        _getCanvasSize = getCanvasSize;
        _previousPlotSettings = previousPlotSettings?.Clone();
        _paperSizeCatalog = new PaperSizeCatalog();
        _printerCatalog = printerService ?? new PrinterService();
        // These objects are built in dependency order. The resolver reads the store, and the
        // context that combines the paper catalog and the resolver is shared by the PDF plotter
        // and the default print service.
        _plotStyleTableService = new PlotStyleStore(null);
        var plotStyleResolver = new PlotStyleResolver(_plotStyleTableService);
        var plotContext = new PlotContext(_paperSizeCatalog, plotStyleResolver);
        _pdfPlotter = new PdfPlotter(plotContext);
        // An injected IPrintService replaces the default one. The default shares this dialog's
        // printer catalog, paper catalog and plot context.
        _printService = printService ?? new PrintService(_printerCatalog, _paperSizeCatalog, plotContext);

        // PaperSizes must exist before InitializeDefaults, because RefreshPrinters clears and
        // refills it.
        PaperSizes = [];
        InitializeDefaults();
        // The printer load is started and not awaited. It finishes later on the UI thread and may
        // replace the printer list and selection while the dialog is open; catalog exceptions are
        // caught inside it.
        _ = LoadPrintersAsync();
        // If defaultPlotStyleTableName is not among the stored style names, the selection falls
        // back to the StringTable.ip() value.
        LoadPlotStyleTables(defaultPlotStyleTableName);

        // Every command except Cancel is disabled while IsBusy is true. The commands are created
        // after the loads above, so the loads' EditPlotStyleCommand refresh sees null and is
        // skipped by the conditional call.
        OkCommand = new AsyncRelayCommand(_ => AcceptChangesAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(false));
        PreviewCommand = new AsyncRelayCommand(_ => PreviewAsync(), _ => !IsBusy);
        AddPageSetupCommand = new AsyncRelayCommand(_ => AddPageSetupAsync(), _ => !IsBusy);
        PrinterPropertiesCommand = new AsyncRelayCommand(_ => ShowSelectedPrinterPropertiesAsync(), _ => !IsBusy);
        EditPlotStyleCommand = new AsyncRelayCommand(_ => EditSelectedPlotStyleAsync(), _ => !IsBusy);
        HelpCommand = new AsyncRelayCommand(_ => ShowHelpAsync(), _ => !IsBusy);
    }

    /// <summary>
    /// Carries true after a successful plot or export and false on cancel. It carries null when the
    /// dialog should step aside so the user can pick a plot window on the canvas.
    /// </summary>
    public event Action<bool?>? RequestClose;
    /// <summary>
    /// These properties expose the stored delegates as non-nullable types using the null-forgiving
    /// operator. The private methods below call these properties rather than the fields.
    /// </summary>
    public Func<string, Task<string?>> PickPlotFileAsync => _pickPlotFileAsync!;

    public Func<string, string, Task> ShowMessageAsync => _showMessageAsync!;

    public Func<string, Task<string?>> ShowPlotStyleWizardAsync => _showPlotStyleWizardAsync!;

    public Func<string, Task<string?>> ShowPlotStyleEditorAsync => _showPlotStyleEditorAsync!;

    public Func<string, Task<string?>> ShowPlotStyleManagerAsync => _showPlotStyleManagerAsync!;

    public Func<PlotPageSetupDialogViewModel, Task<DialogCloseCode?>> ShowPageSetupDialogAsync => _showPageSetupDialogAsync!;

    public Func<PlotSettings, Task> ShowPlotPreviewAsync => _showPlotPreviewAsync!;

    public Func<string, string, Task> ShowPrinterPropertiesAsync => _showPrinterPropertiesAsync!;

    public Func<Task<string?>> ShowPlotStyleNoneOptionsAsync => _showPlotStyleNoneOptionsAsync!;

    public ObservableCollection<string> PageSetups => _pageSetupNames;

    public ObservableCollection<string> Printers { get; } = [];

    public ObservableCollection<string> PaperSizes { get; }

    public ObservableCollection<string> PlotAreas => _plotAreas;

    public ObservableCollection<string> Scales => _scales;

    public ObservableCollection<string> PaperUnits => _paperUnits;

    public ObservableCollection<string> PlotStyleTables => _plotStyleTables;

    public ObservableCollection<string> ShadePlots => _shadePlots;

    public ObservableCollection<string> ShadedQualities => _shadedQualities;
    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand AddPageSetupCommand { get; }
    public ICommand PrinterPropertiesCommand { get; }
    public ICommand EditPlotStyleCommand { get; }
    public ICommand HelpCommand { get; }

    public string SelectedPageSetup
    {
        get => _selectedPageSetup;
        set
        {
            // Blank input maps to "<None>". The old value is kept so that a refused "<Previous
            // plot>" choice can be rolled back.
            var normalized = string.IsNullOrWhiteSpace(value) ? NonePlotStyleName : value;
            var originalPageSetup = _selectedPageSetup;
            if (!SetProperty(ref _selectedPageSetup, normalized))
            {
                return;
            }

            if (normalized.Equals(PreviousPlotStyleName, StringComparison.OrdinalIgnoreCase))
            {
                if (_previousPlotSettings is null)
                {
                    // The rollback writes the field directly and raises a change notification, so
                    // the bound selection snaps back to the earlier entry. The message is
                    // fire-and-forget, which keeps the setter synchronous.
                    _selectedPageSetup = originalPageSetup;
                    OnPropertyChanged();
                    _ = ShowMessageAsync("Previous Plot", "There is no previous plot for this drawing.");
                    return;
                }

                // ApplyPlotSettings rewrites every option and reselects "<Previous plot>" itself,
                // so nothing else runs here.
                ApplyPlotSettings(_previousPlotSettings, PreviousPlotStyleName);
                return;
            }

            // Names match regardless of case. "<None>" and any name without a stored record stop
            // here and leave the other options unchanged.
            var pageSetup = _pageSetups.FirstOrDefault(item => item.Name.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (pageSetup is null)
            {
                return;
            }

            SelectedPaperSize = pageSetup.PaperSizeName;
            IsLandscape = pageSetup.IsLandscape;
            // "Scaled to fit" is the marker AddPageSetupAsync stores when fit-to-paper was on. Any
            // other scale is added to Scales if missing, so a setup's custom scale stays
            // selectable.
            if (pageSetup.ScaleName == "Scaled to fit")
            {
                FitToPaper = true;
            }
            else
            {
                FitToPaper = false;
                AddIfMissing(Scales, pageSetup.ScaleName);
                SelectedScale = pageSetup.ScaleName;
            }

            // This goes through the plot style setter, so a real table name is also reported to
            // the current-table callback.
            SelectedPlotStyleTable = pageSetup.PlotStyleTableName;
        }
    }

    public string SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            if (!SetProperty(ref _selectedPrinter, value))
            {
                return;
            }

            // Only setter calls made while the suppression flag is clear count as a user choice.
            // Such a choice later keeps LoadPrintersAsync from jumping to the default printer.
            if (!_suppressPrinterSelection)
            {
                _printerSelectedByUser = true;
            }

            // The paper list is rebuilt for the new printer, but the current paper is appended if
            // the printer lacks it, so it stays selected.
            RefreshPaperSizes(preserveCurrent: true);
            OnPropertyChanged(nameof(PlotterText));
            OnPropertyChanged(nameof(WhereText));
            OnPropertyChanged(nameof(DescriptionText));
        }
    }

    /// <summary>
    /// The text depends on the selected printer's flags, checked in order: the driverless PDF
    /// export entry, then PDF printers, else a driver printer. With no matching printer info, the
    /// driver wording is used with the raw name.
    /// </summary>
    public string PlotterText
    {
        get
        {
            var printerInfo = SelectedPrinterInfo;
            if (printerInfo?.IsSeltaNoPdf == true)
            {
                return "Plotter: PDF Export";
            }

            if (printerInfo?.IsPdfPrinter == true)
            {
                return $"{SelectedPrinter} (Print to PDF)";
            }

            return $"{SelectedPrinter} - Windows driver";
        }
    }

    public string WhereText
    {
        get
        {
            var printerInfo = SelectedPrinterInfo;
            if (printerInfo?.IsSeltaNoPdf == true)
            {
                return "Where: PDF";
            }

            // A missing printer info also counts as a physical printer here, so it shows "To
            // printer".
            if (printerInfo?.IsPdfPrinter != true)
            {
                return "Where: To printer";
            }

            return "Where: PDF";
        }
    }

    public string DescriptionText
    {
        get
        {
            var printerInfo = SelectedPrinterInfo;
            if (printerInfo is null)
            {
                return "Description:";
            }

            // For a non-default driver printer listing 12 paper sizes, the text is "Windows
            // printer driver. Supported paper sizes: 12."
            var defaultPrinterText = printerInfo.IsDefault ? "Default printer" : string.Empty;
            var pdfPrinterText = printerInfo.IsSeltaNoPdf
                ? "PDF Export without operating system print driver"
                : printerInfo.IsPdfPrinter
                    ? "Printing/PDF printer"
                    : "Windows printer driver";

            return $"{defaultPrinterText}{pdfPrinterText}. Supported paper sizes: {printerInfo.SupportedPaperSizes.Count}.";
        }
    }

    /// <summary>
    /// Looks up the selected name case-insensitively in the last loaded printer infos. The result
    /// is null when a name was added by hand and has no info.
    /// </summary>
    private PrinterInfo? SelectedPrinterInfo => _printerInfos.FirstOrDefault(IsSelectedPrinterInfo);

    public string SelectedPaperSize
    {
        get => _selectedPaperSize;
        set
        {
            if (SetProperty(ref _selectedPaperSize, value))
            {
                // Only the preview size properties are refreshed; the paper list is not rebuilt.
                UpdatePreview();
            }
        }
    }

    public string NumberOfCopiesText
    {
        get => _numberOfCopiesText;
        set => SetProperty(ref _numberOfCopiesText, value);
    }

    public string SelectedPlotArea
    {
        get => _selectedPlotArea;
        set
        {
            // Blank input maps to "Layout". Window is never stored here: BeginPlotWindowSelection
            // sets the field and asks the host to hide the dialog for picking.
            var normalized = string.IsNullOrWhiteSpace(value) ? "Layout" : value;
            if (normalized.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                BeginPlotWindowSelection();
                return;
            }

            if (SetProperty(ref _selectedPlotArea, normalized))
            {
                OnPropertyChanged(nameof(PlotWindowSummary));
            }
        }
    }

    public string PlotWindowSummary
    {
        get
        {
            if (_plotWindow is not { } plotWindow)
            {
                return "No plot window selected.";
            }

            // Invariant formatting keeps a period as the decimal separator whatever the UI
            // culture, for example "Window: 0, 10.5, 200, 150".
            return FormattableString.Invariant($"Window: {plotWindow.Left}, {plotWindow.Top}, {plotWindow.Right}, {plotWindow.Bottom}");
        }
    }

    public string OffsetXText
    {
        get => _offsetXText;
        set => SetProperty(ref _offsetXText, value);
    }

    public string OffsetYText
    {
        get => _offsetYText;
        set => SetProperty(ref _offsetYText, value);
    }

    public bool CenterPlot
    {
        get => _centerPlot;
        set
        {
            if (SetProperty(ref _centerPlot, value))
            {
                // IsOffsetInputEnabled depends on this flag, so its change is announced too. The
                // offset texts are kept and still go into BuildPlotSettings.
                OnPropertyChanged(nameof(IsOffsetInputEnabled));
            }
        }
    }

    public bool IsOffsetInputEnabled => !CenterPlot;

    public bool FitToPaper
    {
        get => _fitToPaper;
        set
        {
            if (SetProperty(ref _fitToPaper, value))
            {
                // The scale inputs and the summary text both depend on fit-to-paper. The scale and
                // unit values are kept while fit is on.
                OnPropertyChanged(nameof(IsScaleInputEnabled));
                OnPropertyChanged(nameof(ScaleSummaryText));
            }
        }
    }

    public bool IsScaleInputEnabled => !FitToPaper;

    public string ScaleSummaryText
    {
        get
        {
            // With fit off, the unit name "Inches" and the model unit text "2.000" give "PLOTSCALE
            // Scale Inches to 2.000 drawing units".
            return FitToPaper
                ? "Scale lineweights with plot scale"
                : $"PLOTSCALE  Scale {SelectedPaperUnit} to {ModelUnitText} drawing units";
        }
    }

    public string SelectedScale
    {
        get => _selectedScale;
        set
        {
            if (!SetProperty(ref _selectedScale, value))
            {
                return;
            }

            // For a 1:N scale, the right-hand number becomes the model units and the paper units
            // reset to 1. For example, "1:0.5" sets ModelUnitText to "0.500" and PaperUnitText to
            // "1". "A=B" and a non-positive right side leave both texts as they are.
            if (TryParseCustomScale(value, out var customScale))
            {
                ModelUnitText = customScale.ToString("0.000", CultureInfo.InvariantCulture);
                PaperUnitText = "1";
            }

            OnPropertyChanged(nameof(ScaleSummaryText));
        }
    }

    public string PaperUnitText
    {
        get => _paperUnitText;
        set => SetProperty(ref _paperUnitText, value);
    }

    public string SelectedPaperUnit
    {
        get => _selectedPaperUnit;
        set => SetProperty(ref _selectedPaperUnit, value);
    }

    public string ModelUnitText
    {
        get => _modelUnitText;
        set
        {
            if (SetProperty(ref _modelUnitText, value))
            {
                OnPropertyChanged(nameof(ScaleSummaryText));
            }
        }
    }

    public bool ScaleLineweights
    {
        get => _scaleLineweights;
        set => SetProperty(ref _scaleLineweights, value);
    }

    public string SelectedPlotStyleTable
    {
        get => _selectedPlotStyleTable;
        set
        {
            // Blank input becomes the no-table value rather than "<None>", so clearing the box
            // does not start the wizard.
            var normalized = string.IsNullOrWhiteSpace(value) ? StringTable.ip() : value;
            // Picking the "<None>" entry opens the plot style wizard and keeps the current table.
            // The StringTable.ip() value is the one that clears the table.
            if (normalized.Equals(NonePlotStyleName, StringComparison.OrdinalIgnoreCase))
            {
                _ = RunPlotStyleWizardAsync();
                return;
            }

            if (SetProperty(ref _selectedPlotStyleTable, normalized))
            {
                // Only a real table name is passed on as the current table. StringTable.ip() is never passed
                // on.
                if (!normalized.Equals(StringTable.ip(), StringComparison.OrdinalIgnoreCase))
                {
                    _setCurrentPlotStyleTable?.Invoke(normalized);
                }

                // CanEditPlotStyle depends on the new name, so both its notification and the edit
                // command's can-execute state are refreshed.
                OnPropertyChanged(nameof(CanEditPlotStyle));
                (EditPlotStyleCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// False for the no-table value and for the "&lt;None&gt;" sentinel. In those cases
    /// EditSelectedPlotStyleAsync passes a fixed default style name instead.
    /// </summary>
    public bool CanEditPlotStyle =>
        !SelectedPlotStyleTable.Equals(StringTable.ip(), StringComparison.OrdinalIgnoreCase) &&
        !SelectedPlotStyleTable.Equals(NonePlotStyleName, StringComparison.OrdinalIgnoreCase);

    public string SelectedShadePlot
    {
        get => _selectedShadePlot;
        set => SetProperty(ref _selectedShadePlot, value);
    }

    public string SelectedShadedQuality
    {
        get => _selectedShadedQuality;
        set => SetProperty(ref _selectedShadedQuality, value);
    }

    public string DpiText
    {
        get => _dpiText;
        set => SetProperty(ref _dpiText, value);
    }

    public bool PlotToFile
    {
        get => _plotToFile;
        set => SetProperty(ref _plotToFile, value);
    }

    public bool PlotInBackground
    {
        get => _plotInBackground;
        set => SetProperty(ref _plotInBackground, value);
    }

    public bool PlotObjectLineweights
    {
        get => _plotObjectLineweights;
        set => SetProperty(ref _plotObjectLineweights, value);
    }

    public bool PlotTransparency
    {
        get => _plotTransparency;
        set => SetProperty(ref _plotTransparency, value);
    }

    public bool PlotWithPlotStyles
    {
        get => _plotWithPlotStyles;
        set => SetProperty(ref _plotWithPlotStyles, value);
    }

    public bool PlotStampOn
    {
        get => _plotStampOn;
        set => SetProperty(ref _plotStampOn, value);
    }

    public bool SaveChangesToLayout
    {
        get => _saveChangesToLayout;
        set => SetProperty(ref _saveChangesToLayout, value);
    }

    public bool IsPortrait
    {
        get => !_isLandscape;
        set
        {
            // Only setting true while landscape has an effect. The other direction is left to
            // IsLandscape, whose setter raises IsPortrait.
            if (!value || !_isLandscape)
            {
                return;
            }

            // The field is written directly, so both notifications and the preview refresh are
            // raised by hand.
            _isLandscape = false;
            OnPropertyChanged(nameof(IsPortrait));
            OnPropertyChanged(nameof(IsLandscape));
            UpdatePreview();
        }
    }

    public bool IsLandscape
    {
        get => _isLandscape;
        set
        {
            if (SetProperty(ref _isLandscape, value))
            {
                OnPropertyChanged(nameof(IsPortrait));
                UpdatePreview();
            }
        }
    }

    public bool PlotUpsideDown
    {
        get => _plotUpsideDown;
        set => SetProperty(ref _plotUpsideDown, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Each guarded command re-checks its !IsBusy predicate when the flag flips.
            if (SetProperty(ref _isBusy, value))
            {
                (OkCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (PreviewCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (AddPageSetupCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (PrinterPropertiesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (EditPlotStyleCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (HelpCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public double PaperPreviewWidth
    {
        get
        {
            var paperSize = _paperSizeCatalog.GetPaperSize(SelectedPaperSize);
            var widthMillimeters = IsLandscape ? paperSize.HeightMillimeters : paperSize.WidthMillimeters;
            var heightMillimeters = IsLandscape ? paperSize.WidthMillimeters : paperSize.HeightMillimeters;
            // Scales the on-screen sheet from the paper's aspect ratio, clamped to 44..78 wide,
            // with the divisor held at 1 or more. A 210 by 297 mm portrait sheet gives 86*210/297
            // = 60.8. In landscape it gives 86*297/210 = 121.6, clamped to 78.
            return Math.Max(44.0, Math.Min(78.0, 86.0 * (widthMillimeters / Math.Max(heightMillimeters, 1.0))));
        }
    }

    public double PaperPreviewHeight
    {
        get
        {
            var paperSize = _paperSizeCatalog.GetPaperSize(SelectedPaperSize);
            var widthMillimeters = IsLandscape ? paperSize.HeightMillimeters : paperSize.WidthMillimeters;
            var heightMillimeters = IsLandscape ? paperSize.WidthMillimeters : paperSize.HeightMillimeters;
            // The same ratio the other way, clamped to 58..96. The 210 by 297 mm sheet gives 121.6
            // in portrait, clamped to 96, and 60.8 in landscape.
            return Math.Max(58.0, Math.Min(96.0, 86.0 * (heightMillimeters / Math.Max(widthMillimeters, 1.0))));
        }
    }

    public string PaperPreviewWidthText
    {
        get
        {
            var paperSize = _paperSizeCatalog.GetPaperSize(SelectedPaperSize);
            var displayWidth = IsLandscape ? paperSize.HeightMillimeters : paperSize.WidthMillimeters;
            // Shows the real width after the orientation swap, with one decimal in the current
            // culture, for example "297.0 mm" for that sheet in landscape.
            return $"{displayWidth:F1} mm";
        }
    }

    public string PaperPreviewHeightText
    {
        get
        {
            var paperSize = _paperSizeCatalog.GetPaperSize(SelectedPaperSize);
            var displayHeight = IsLandscape ? paperSize.WidthMillimeters : paperSize.HeightMillimeters;
            return $"{displayHeight:F1} mm";
        }
    }
    /// <summary>
    /// Pushes stored settings through the public setters so dependent notifications fire. Any
    /// unknown printer, paper, scale, unit, style, shade or quality name is first added to its
    /// list, so each selection has a matching entry.
    /// </summary>
    private void ApplyPlotSettings(PlotSettings settings, string pageSetupNameToSelect)
    {
        // A blank stored printer keeps the current one. A name missing from the loaded infos is
        // still added to the list, and SelectedPrinterInfo is then null.
        var printerName = string.IsNullOrWhiteSpace(settings.PrinterName) ? SelectedPrinter : settings.PrinterName;
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            AddIfMissing(Printers, printerName);
            SelectedPrinter = printerName;
        }

        // The paper is applied after the printer because the printer setter rebuilds PaperSizes.
        // Adding the paper afterwards keeps it in the list.
        var paperSize = string.IsNullOrWhiteSpace(settings.PaperSizeName) ? "Letter" : settings.PaperSizeName;
        AddIfMissing(PaperSizes, paperSize);
        SelectedPaperSize = paperSize;
        // Copies below 1 are raised to 1, and Dpi is raised to 72 further down, matching the
        // clamps in BuildPlotSettings.
        NumberOfCopiesText = Math.Max(settings.NumberOfCopies, 1).ToString(CultureInfo.InvariantCulture);
        _plotWindow = settings.PlotWindow;
        // The field is written directly, bypassing the setter, so a stored "Window" area restores
        // the stored rectangle without starting a new pick. An unknown area becomes "Display".
        _selectedPlotArea = PlotAreas.Any(item => item.Equals(settings.PlotArea, StringComparison.OrdinalIgnoreCase))
            ? settings.PlotArea
            : "Display";
        OnPropertyChanged(nameof(SelectedPlotArea));
        OnPropertyChanged(nameof(PlotWindowSummary));
        OffsetXText = FormatNumber(settings.OffsetXMillimeters, "0.###");
        OffsetYText = FormatNumber(settings.OffsetYMillimeters, "0.###");
        CenterPlot = settings.CenterPlot;
        // SelectedScale may overwrite the unit texts for a 1:N scale. The stored paper and model
        // units are applied after it, so the stored values win.
        FitToPaper = settings.FitToPaper;

        var scale = string.IsNullOrWhiteSpace(settings.ScaleName) ? "1:1" : settings.ScaleName;
        AddIfMissing(Scales, scale);
        SelectedScale = scale;
        // Unit values are floored at 0.001, the same floor BuildPlotSettings applies.
        PaperUnitText = FormatNumber(Math.Max(settings.PaperUnits, 0.001), "0.000");
        var paperUnitName = string.IsNullOrWhiteSpace(settings.PaperUnitName) ? "Inches" : settings.PaperUnitName;
        AddIfMissing(PaperUnits, paperUnitName);
        SelectedPaperUnit = paperUnitName;
        ModelUnitText = FormatNumber(Math.Max(settings.ModelUnits, 0.001), "0.000");
        ScaleLineweights = settings.ScaleLineweights;

        var plotStyleTable = string.IsNullOrWhiteSpace(settings.PlotStyleTableName) ? StringTable.ip() : settings.PlotStyleTableName;
        AddIfMissing(PlotStyleTables, plotStyleTable);
        // A blank stored table becomes the no-table value. A named one is reported to the
        // current-table callback by the setter.
        SelectedPlotStyleTable = plotStyleTable;

        var shadePlot = string.IsNullOrWhiteSpace(settings.ShadePlot) ? "As Displayed" : settings.ShadePlot;
        AddIfMissing(ShadePlots, shadePlot);
        SelectedShadePlot = shadePlot;

        var shadedQuality = string.IsNullOrWhiteSpace(settings.ShadedQuality) ? "Normal" : settings.ShadedQuality;
        AddIfMissing(ShadedQualities, shadedQuality);
        SelectedShadedQuality = shadedQuality;

        DpiText = Math.Max(settings.Dpi, 72).ToString(CultureInfo.InvariantCulture);
        PlotToFile = settings.PlotToFile;
        PlotInBackground = settings.PlotInBackground;
        PlotObjectLineweights = settings.PlotObjectLineweights;
        PlotTransparency = settings.PlotTransparency;
        PlotWithPlotStyles = settings.PlotWithPlotStyles;
        PlotStampOn = settings.PlotStampOn;
        SaveChangesToLayout = settings.SaveChangesToLayout;
        // Orientation is set after the paper size, so the preview ends on the stored sheet and
        // orientation.
        IsLandscape = settings.IsLandscape;
        PlotUpsideDown = settings.PlotUpsideDown;
        // The field is set directly so the SelectedPageSetup setter is not re-entered, which would
        // apply the settings a second time.
        _selectedPageSetup = pageSetupNameToSelect;
        OnPropertyChanged(nameof(SelectedPageSetup));
        UpdatePreview();
    }

    /// <summary>
    /// Snapshots the current options. Text is parsed with the invariant culture, unreadable text
    /// becomes 0, and the results are clamped: copies to at least 1, dpi to at least 72, units to
    /// at least 0.001. For example, copies "2.6" rounds to 3 and dpi "abc" becomes 72. The display
    /// window is read from the canvas at call time.
    /// </summary>
    public PlotSettings BuildPlotSettings()
    {
        return new PlotSettings
        {
            PageSetupName = SelectedPageSetup,
            DrawingName = _drawingName,
            PrinterName = SelectedPrinter,
            PaperSizeName = SelectedPaperSize,
            NumberOfCopies = Math.Max((int)Math.Round(ParseDouble(NumberOfCopiesText)), 1),
            PlotArea = SelectedPlotArea,
            DisplayWindow = GetDisplayWindow(),
            PlotWindow = _plotWindow,
            OffsetXMillimeters = ParseDouble(OffsetXText),
            OffsetYMillimeters = ParseDouble(OffsetYText),
            CenterPlot = CenterPlot,
            FitToPaper = FitToPaper,
            ScaleName = SelectedScale,
            PaperUnits = Math.Max(ParseDouble(PaperUnitText), 0.001),
            PaperUnitName = SelectedPaperUnit,
            ModelUnits = Math.Max(ParseDouble(ModelUnitText), 0.001),
            ScaleLineweights = ScaleLineweights,
            PlotStyleTableName = SelectedPlotStyleTable,
            ShadePlot = SelectedShadePlot,
            ShadedQuality = SelectedShadedQuality,
            Dpi = Math.Max((int)Math.Round(ParseDouble(DpiText)), 72),
            PlotToFile = PlotToFile,
            PlotInBackground = PlotInBackground,
            PlotObjectLineweights = PlotObjectLineweights,
            PlotTransparency = PlotTransparency,
            PlotWithPlotStyles = PlotWithPlotStyles,
            PlotStampOn = PlotStampOn,
            SaveChangesToLayout = SaveChangesToLayout,
            IsLandscape = IsLandscape,
            PlotUpsideDown = PlotUpsideDown
        };
    }

    /// <summary>
    /// The OK path. It refuses an empty plot window, then either exports a PDF for the driverless
    /// export entry or validates and spools the job. The dialog closes with true only when that
    /// path reports success, any exception becomes a message, and IsBusy is cleared in every case.
    /// </summary>
    private async Task AcceptChangesAsync()
    {
        IsBusy = true;
        try
        {
            if (!await ConfirmPlotWindowAsync())
            {
                return;
            }

            var settings = BuildPlotSettings();
            if (SelectedPrinterInfo?.IsSeltaNoPdf == true)
            {
                if (await SavePdfAsync(settings))
                {
                    RequestClose?.Invoke(true);
                }

                return;
            }

            if (await ConfirmSpoolerPlotAsync(settings))
            {
                RequestClose?.Invoke(true);
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Plot", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A validation failure shows its message and keeps the dialog open. The settings become the
    /// previous plot only after PrintAsync completes, so a throwing print leaves the earlier
    /// previous plot in place.
    /// </summary>
    private async Task<bool> ConfirmSpoolerPlotAsync(PlotSettings settings)
    {
        var validationResult = _printService.ValidatePlot(settings);
        if (!validationResult.IsAvailable)
        {
            await ShowMessageAsync("Plot Error", validationResult.Message);
            return false;
        }

        await _printService.PrintAsync(_drawing, settings, CancellationToken.None);
        SavePreviousPlotSettings(settings);
        return true;
    }

    /// <summary>
    /// Calls Clone separately for the local slot and for the host's save callback.
    /// </summary>
    private void SavePreviousPlotSettings(PlotSettings settings)
    {
        _previousPlotSettings = settings.Clone();
        _savePreviousPlotSettings?.Invoke(settings.Clone());
    }

    private Task PreviewAsync()
    {
        // Preview is refused only when the area is Window and no valid rectangle is stored. Other
        // areas preview with the current settings.
        if (SelectedPlotArea.Equals("Window", StringComparison.OrdinalIgnoreCase) && !PlotGeometry.IsValidRect(_plotWindow))
        {
            return ShowMessageAsync("Plot Preview", "Select a plot window before previewing.");
        }

        return ShowPlotPreviewAsync(BuildPlotSettings());
    }

    private async Task AddPageSetupAsync()
    {
        // Seeds the page setup dialog with the current paper, scale ("Scaled to fit" when fit is
        // on), style and orientation.
        var dialog = new PlotPageSetupDialogViewModel(
            PaperSizes,
            PlotStyleTables,
            SelectedPaperSize,
            FitToPaper ? "Scaled to fit" : SelectedScale,
            SelectedPlotStyleTable,
            IsLandscape);

        var pageSetup = await ShowPageSetupDialogAsync(dialog);
        if (pageSetup is null)
        {
            return;
        }

        // The returned setup replaces any stored record of the same name, compared regardless of
        // case.
        _pageSetups.RemoveAll(item => item.Name.Equals(pageSetup.Name, StringComparison.OrdinalIgnoreCase));
        _pageSetups.Add(pageSetup);
        if (!_pageSetupNames.Contains(pageSetup.Name))
        {
            _pageSetupNames.Add(pageSetup.Name);
        }

        // Clearing the field first forces the setter to see a change, even when the same name was
        // already selected, so the updated setup's values are applied.
        _selectedPageSetup = string.Empty;
        SelectedPageSetup = pageSetup.Name;
    }

    /// <summary>
    /// Called from the style setter when "&lt;None&gt;" is picked, and the wizard receives null.
    /// Afterwards the list is reloaded and the created style is selected, or else the style
    /// selected before.
    /// </summary>
    private async Task RunPlotStyleWizardAsync()
    {
        var previousStyleName = SelectedPlotStyleTable;
        var createdName = await ShowPlotStyleWizardAsync(null!);
        LoadPlotStyleTables(createdName ?? previousStyleName);
    }

    private async Task EditSelectedPlotStyleAsync()
    {
        // When the current selection cannot be edited, a fixed default style name is handed to the
        // manager instead.
        var styleName = CanEditPlotStyle ? SelectedPlotStyleTable : "acad.ctb";
        var updatedName = await ShowPlotStyleManagerAsync(styleName);
        if (updatedName is not null)
        {
            LoadPlotStyleTables(updatedName);
        }
        else
        {
            // Reloading the list even when editing is cancelled picks up tables the manager may
            // have added or removed. A selection that no longer exists becomes StringTable.ip().
            LoadPlotStyleTables(SelectedPlotStyleTable);
        }
    }

    private async Task<bool> SavePdfAsync(PlotSettings settings)
    {
        // Suggests the drawing name with invalid file-name characters replaced by "_", for example
        // "Plan/A" becomes "Plan_A.pdf". A cancelled or blank pick returns false, and the dialog
        // stays open.
        var outputPath = await PickPlotFileAsync($"{MakeSafeFileName(_drawingName)}.pdf");
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return false;
        }

        // Any other extension is replaced: "out.txt" becomes "out.pdf", and "out" gains ".pdf".
        var normalizedPath = NormalizePdfPath(outputPath);
        await _pdfPlotter.ExportPdf(_drawing, settings, normalizedPath);
        ProjectPaths.PrepareFolder(normalizedPath);
        SavePreviousPlotSettings(settings);
        // The completion dialog is optional. Without it, the export still counts as successful and
        // the dialog closes.
        if (_showReportCompletionAsync is not null)
        {
            await _showReportCompletionAsync(new ReportCompletionRequest(
                "PDF Plot Complete",
                normalizedPath,
                "Open Folder",
                null,
                false));
        }

        return true;
    }

    /// <summary>
    /// Builds a multi-line report of the selected printer's capabilities, showing "unknown" for a
    /// missing paper list, printable area or margins. With no selected printer info, only a short
    /// notice is shown.
    /// </summary>
    private async Task ShowSelectedPrinterPropertiesAsync()
    {
        var selectedPrinter = SelectedPrinterInfo;
        if (selectedPrinter is null)
        {
            await ShowPrinterPropertiesAsync("Printer", "No printer is selected.");
            return;
        }

        var selectedPaperSize = _paperSizeCatalog.GetPaperSize(SelectedPaperSize);
        var supportedPaperList = selectedPrinter.SupportedPaperSizes.Count == 0
            ? "unknown"
            : string.Join(", ", selectedPrinter.SupportedPaperSizes.Select(item => item.Name));
        var printableAreaText = selectedPrinter.PrintableArea is null
            ? "unknown"
            : $"{selectedPrinter.PrintableArea.WidthMillimeters:0.###} mm, Height: {selectedPrinter.PrintableArea.HeightMillimeters:0.###} mm, Offset: {selectedPrinter.PrintableArea.XMillimeters:0.###}, {selectedPrinter.PrintableArea.YMillimeters:0.###}";
        var marginsText = selectedPrinter.Margins is null
            ? "unknown"
            : $"Left: {selectedPrinter.Margins.LeftMillimeters:0.###} mm, Right: {selectedPrinter.Margins.RightMillimeters:0.###} mm, Top: {selectedPrinter.Margins.TopMillimeters:0.###} mm, Bottom: {selectedPrinter.Margins.BottomMillimeters:0.###} mm";
        var message = string.Join(Environment.NewLine, new[]
        {
            $"Printer: {selectedPrinter.Name}",
            $"Valid: {selectedPrinter.IsValid}",
            $"Default: {selectedPrinter.IsDefault}",
            $"PDF printer: {selectedPrinter.IsPdfPrinter}",
            $"Status: {selectedPrinter.Status}",
            $"Paper sizes: {supportedPaperList}",
            $"Printable area: {printableAreaText}",
            $"Margins: {marginsText}",
            $"Selected paper: {selectedPaperSize.Name}",
            selectedPrinter.IsSeltaNoPdf
                ? "PDF: SeltaNo Standalone PDF Export is fully selectable in this native plot dialog."
                : $"Printing: {(_printService.IsDirectPrintingSupported ? "native drawing rendered through sc" : "native PDF generated from drawing")}"
        });

        await ShowPrinterPropertiesAsync("Printer", message);
    }

    private Task ShowHelpAsync()
    {
        // The help text is fixed and goes through the plain message delegate, not the printer
        // properties one.
        var message = string.Join(Environment.NewLine, new[]
        {
            "Plot Dialog:",
            "OK creates the complete PDF plot using the selected paper size, scale, offsets, lineweights, plot style table, rendering and quality settings.",
            "PDF Export writes the current PDF from the selected printer/settings and returns the PDF path.",
            "Add Page Setup stores these settings under the current page-setup name.",
            "Printer Properties shows the capabilities of the selected printer."
        });
        return ShowMessageAsync("Plot Dialog", message);
    }

    /// <summary>
    /// Lets the host consume a pending window pick once. The first call after
    /// BeginPlotWindowSelection returns true and clears the flag, and later calls return false.
    /// </summary>
    public bool TakeWindowPickPending()
    {
        if (!_windowPickPending)
        {
            return false;
        }

        _windowPickPending = false;
        return true;
    }

    /// <summary>
    /// Receives the picked rectangle from the host. A valid one is stored and makes Window the
    /// area. An invalid or null one keeps any earlier rectangle and restores the area that was
    /// active before the pick.
    /// </summary>
    public void SetPlotWindow(SKRect? plotWindow)
    {
        if (PlotGeometry.IsValidRect(plotWindow))
        {
            _plotWindow = plotWindow;
            // Fields are written directly because the SelectedPlotArea setter would start another
            // pick when given "Window".
            _selectedPlotArea = "Window";
            OnPropertyChanged(nameof(SelectedPlotArea));
            OnPropertyChanged(nameof(PlotWindowSummary));
            return;
        }

        _selectedPlotArea = string.IsNullOrWhiteSpace(_lastPlotAreaBeforeWindow) ? "Layout" : _lastPlotAreaBeforeWindow;
        OnPropertyChanged(nameof(SelectedPlotArea));
        OnPropertyChanged(nameof(PlotWindowSummary));
    }

    /// <summary>
    /// Records the previous area, shows Window as selected, sets the pending flag and raises
    /// RequestClose(null) so the host can hide the dialog. A repeat call while a pick is pending
    /// does nothing.
    /// </summary>
    private void BeginPlotWindowSelection()
    {
        if (_windowPickPending)
        {
            return;
        }

        _lastPlotAreaBeforeWindow = string.IsNullOrWhiteSpace(_selectedPlotArea) ? "Layout" : _selectedPlotArea;
        _selectedPlotArea = "Window";
        _windowPickPending = true;
        OnPropertyChanged(nameof(SelectedPlotArea));
        OnPropertyChanged(nameof(PlotWindowSummary));
        RequestClose?.Invoke(null);
    }

    /// <summary>
    /// Returns true unless Window is the area and no valid rectangle is stored, in which case it
    /// shows a message first.
    /// </summary>
    private async Task<bool> ConfirmPlotWindowAsync()
    {
        if (!SelectedPlotArea.Equals("Window", StringComparison.OrdinalIgnoreCase) || PlotGeometry.IsValidRect(_plotWindow))
        {
            return true;
        }

        await ShowMessageAsync("Plot", "The plot window is empty. Select a plot window before plotting.");
        return false;
    }

    /// <summary>
    /// Turns the host's canvas size into the visible world rectangle of the drawing's viewport.
    /// Returns null when no size callback was given or either dimension is zero or negative.
    /// </summary>
    private SKRect? GetDisplayWindow()
    {
        if (_getCanvasSize is null)
        {
            return null;
        }

        var (width, height) = _getCanvasSize();
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        return _drawing.Viewport.GetVisibleWorldRect((float)width, (float)height);
    }
    /// <summary>
    /// Raises the four computed preview properties together after a paper or orientation change.
    /// </summary>
    private void UpdatePreview()
    {
        OnPropertyChanged(nameof(PaperPreviewWidth));
        OnPropertyChanged(nameof(PaperPreviewHeight));
        OnPropertyChanged(nameof(PaperPreviewWidthText));
        OnPropertyChanged(nameof(PaperPreviewHeightText));
    }

    /// <summary>
    /// Starts with only the driverless PDF export entry, so a printer is selected before the
    /// asynchronous load finishes.
    /// </summary>
    private void InitializeDefaults()
    {
        _printerInfos = [PrinterService.CreateSeltaNoPdfPrinterInfo()];
        RefreshPrinters(_printerInfos, preferDefault: true);
    }

    private async Task LoadPrintersAsync()
    {
        IReadOnlyList<PrinterInfo> printerInfos;
        try
        {
            // The catalog query runs on a worker thread. Any failure falls back to a list holding
            // only the PDF export entry.
            printerInfos = await Task.Run(() => _printerCatalog.GetItems());
        }
        catch
        {
            printerInfos = new SingleItemList<PrinterInfo>(PrinterService.CreateSeltaNoPdfPrinterInfo());
        }

        // Results are applied on the Avalonia UI thread because they change bound collections. An
        // empty result is padded with the PDF export entry, so the printer list is not left empty.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var loadedPrinters = printerInfos.ToList();
            if (loadedPrinters.Count == 0)
            {
                loadedPrinters.Add(PrinterService.CreateSeltaNoPdfPrinterInfo());
            }

            _printerInfos = loadedPrinters;
            // If the user picked a printer before loading finished, that choice is kept when the
            // loaded list still contains it.
            RefreshPrinters(_printerInfos, preferDefault: !_printerSelectedByUser);
        });
    }

    /// <summary>
    /// Rebuilds the printer names, skipping repeats. The new selection is the previous printer when
    /// preferDefault is false and it still exists, otherwise the default printer, then the PDF
    /// export entry, then the first entry.
    /// </summary>
    private void RefreshPrinters(IReadOnlyList<PrinterInfo> printerInfos, bool preferDefault)
    {
        var previousPrinter = SelectedPrinter;

        Printers.Clear();
        foreach (var printerInfo in printerInfos)
        {
            if (!Printers.Contains(printerInfo.Name))
            {
                Printers.Add(printerInfo.Name);
            }
        }

        PrinterInfo? nextPrinter = null;
        if (!preferDefault && printerInfos.Any(item => item.Name.Equals(previousPrinter, StringComparison.OrdinalIgnoreCase)))
        {
            nextPrinter = printerInfos.First(item => item.Name.Equals(previousPrinter, StringComparison.OrdinalIgnoreCase));
        }

        nextPrinter ??= printerInfos.FirstOrDefault(item => item.IsDefault) ??
            printerInfos.FirstOrDefault(item => item.IsSeltaNoPdf) ??
            printerInfos.FirstOrDefault();

        if (nextPrinter is not null)
        {
            // The field is written directly, bypassing the setter, so this pick is not counted as
            // a user choice. The notifications the setter would raise are sent below.
            _suppressPrinterSelection = true;
            _selectedPrinter = nextPrinter.Name;
            _suppressPrinterSelection = false;
        }

        // preserveCurrent is false here, so the paper resets to Letter when it is listed,
        // otherwise to the first size.
        RefreshPaperSizes(preserveCurrent: false);
        OnPropertyChanged(nameof(SelectedPrinter));
        OnPropertyChanged(nameof(PlotterText));
        OnPropertyChanged(nameof(WhereText));
        OnPropertyChanged(nameof(DescriptionText));
    }

    /// <summary>
    /// Builds the paper list in priority order: sizes the selected printer reports, then every
    /// catalog size, then the current paper when preserving. Repeats are dropped regardless of
    /// case, so the first spelling wins.
    /// </summary>
    private void RefreshPaperSizes(bool preserveCurrent)
    {
        var currentPaper = SelectedPaperSize;
        var paperNames = new List<string>();

        var selectedPrinter = SelectedPrinterInfo;
        if (selectedPrinter is not null)
        {
            foreach (var paperSize in selectedPrinter.SupportedPaperSizes)
            {
                AddPaperName(paperNames, paperSize.Name);
            }
        }

        foreach (var paperSize in _paperSizeCatalog.GetPaperSizes())
        {
            AddPaperName(paperNames, paperSize.Name);
        }

        if (preserveCurrent)
        {
            AddPaperName(paperNames, currentPaper);
        }

        PaperSizes.Clear();
        foreach (var paperName in paperNames)
        {
            PaperSizes.Add(paperName);
        }

        // The selection is the current paper when preserving and still listed, else "Letter", else
        // the first entry, else the literal "Letter" for an empty list. When preserving, a current
        // "A3" the printer does not report stays selected because it was appended above.
        var nextPaper = preserveCurrent && PaperSizes.Contains(currentPaper)
            ? currentPaper
            : PaperSizes.FirstOrDefault(item => item.Equals("Letter", StringComparison.OrdinalIgnoreCase)) ??
              PaperSizes.FirstOrDefault() ??
              "Letter";

        // Written to the field, so the preview refresh and notification are raised by hand.
        _selectedPaperSize = nextPaper;
        OnPropertyChanged(nameof(SelectedPaperSize));
        UpdatePreview();
    }

    /// <summary>
    /// Skips blank names and names already present in any letter case.
    /// </summary>
    private static void AddPaperName(List<string> paperNames, string? paperName)
    {
        if (string.IsNullOrWhiteSpace(paperName))
        {
            return;
        }

        if (!paperNames.Any(item => item.Equals(paperName, StringComparison.OrdinalIgnoreCase)))
        {
            paperNames.Add(paperName);
        }
    }

    private void LoadPlotStyleTables(string selectedName)
    {
        // Refills the list from the store's ListStyleNames(true, true) result before reselecting,
        // so names added or removed in the store appear here.
        _plotStyleTables.Clear();
        foreach (var styleName in _plotStyleTableService.ListStyleNames(true, true))
        {
            _plotStyleTables.Add(styleName);
        }

        var normalizedDefault = string.IsNullOrWhiteSpace(selectedName) ? StringTable.ip() : selectedName;
        // A name that is not in the reloaded list becomes StringTable.ip(). The field is written directly so
        // the wizard and current table callbacks in the setter are not triggered.
        _selectedPlotStyleTable = _plotStyleTables.Contains(normalizedDefault) ? normalizedDefault : StringTable.ip();
        OnPropertyChanged(nameof(SelectedPlotStyleTable));
        OnPropertyChanged(nameof(CanEditPlotStyle));
        (EditPlotStyleCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Accepts "left:right" with exactly two non-empty parts and a positive invariant-culture right
    /// side, and returns that right side; the left side is not read. "1:2" gives 2, "2:5" gives 5,
    /// and "1:" and "A=B" give false.
    /// </summary>
    private static bool TryParseCustomScale(string value, out double customScale)
    {
        customScale = 0;
        if (string.IsNullOrWhiteSpace(value) || !value.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }

        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2 &&
               double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out customScale) &&
               customScale > 0;
    }

    private static double ParseDouble(string value)
    {
        // Uses the invariant culture, so "1,5" fails to parse. A failure returns 0, which the
        // callers then clamp.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static string FormatNumber(double value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Blank values are never added, and the membership check ignores case.
    /// </summary>
    private static void AddIfMissing(ObservableCollection<string> collection, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!collection.Any(item => item.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            collection.Add(value);
        }
    }

    private static string NormalizePdfPath(string outputPath)
    {
        // Keeps a path that already ends in ".pdf" in any case, and otherwise swaps or adds the
        // extension.
        return Path.GetExtension(outputPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            ? outputPath
            : Path.ChangeExtension(outputPath, ".pdf");
    }

    /// <summary>
    /// Replaces each character the platform rejects in file names with "_". A blank result falls
    /// back to "Drawing".
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        var safeName = fileName;
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalidCharacter, '_');
        }

        return string.IsNullOrWhiteSpace(safeName) ? "Drawing" : safeName;
    }

    private bool IsSelectedPrinterInfo(PrinterInfo printerInfo)
    {
        // Case-insensitive name match used by SelectedPrinterInfo.
        return printerInfo.Name.Equals(SelectedPrinter, StringComparison.OrdinalIgnoreCase);
    }
}
