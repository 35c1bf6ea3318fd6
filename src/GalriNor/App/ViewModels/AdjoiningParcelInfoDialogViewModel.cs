/*
 * Backs the Adjoining Parcel Information dialog. The constructor seeds text and option fields from
 * survey and preference dictionaries, bound properties hold the user's choices, and commands
 * either close the dialog or raise events. Closing goes through RequestClose, which receives an
 * action plus a trimmed snapshot of the options, so the host can act on the drawing after the
 * window is gone. When CloseForDrawingActions is false, polygon selection and segment labelling
 * run while the dialog stays open, through the RequestPolygonSelection and RequestSegmentLabeler
 * events. A host that picks a polygon passes the outcome back through ApplySelectionResult, which
 * updates the selection fields and the status line.
 */
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed class AdjoiningParcelInfoDialogViewModel : ViewModelBase
{
    private bool closeForDrawingActions;
    private bool addAdjoiningParcelInformation = true;
    private bool labelParcelNumberAndArea = true;
    private bool createConsolidationBoundary;
    private bool labelCornerNumbers = true;
    private bool addCornerMonuments;
    private bool performCleanup = true;
    private string surveyNumber = string.Empty;
    private string plotScale = string.Empty;
    private string selectionInfo = string.Empty;
    private string lotNumber = string.Empty;
    private string selectedLotEntityId = string.Empty;
    /// <summary>
    /// Status text for the user; the action paths and ApplySelectionResult overwrite it, and
    /// CreateSnapshot copies it without trimming.
    /// </summary>
    private string lastAction = "Configure the Adjoining Parcel Information workflow.";

    /// <summary>
    /// Defaults until a host assigns the properties: selection reports Cancel, so
    /// ApplySelectionResult on that result only sets the cancelled message, and the labeler does
    /// nothing.
    /// </summary>
    private Func<Task<AdjoiningParcelInfoSelectionResult>> selectPolygonFromDrawingAsync = () => Task.FromResult(AdjoiningParcelInfoSelectionResult.Cancel());
    private Func<Task> runSegmentLabelerAsync = () => Task.CompletedTask;

    /// <summary>
    /// Passes no dictionaries, so every text field starts empty and the option flags keep their
    /// field defaults.
    /// </summary>
    public AdjoiningParcelInfoDialogViewModel()
        : this(null, null)
    {
    }

    public AdjoiningParcelInfoDialogViewModel(
        IReadOnlyDictionary<string, string>? surveyValues,
        IReadOnlyDictionary<string, string>? preferenceValues)
    {
        surveyNumber = GetValue(surveyValues, AdjoiningParcelInfoDialogSnapshot.SurveyNumberKey);
        plotScale = GetValue(preferenceValues, AdjoiningParcelInfoDialogSnapshot.PlotScaleKey);

        // Only a non-blank stored value overrides the default; any text IsTruthy rejects, such as
        // "No" or "1", turns the flag off, while a missing or blank entry leaves
        // addCornerMonuments false.
        string includeMonuments = GetValue(surveyValues, AdjoiningParcelInfoDialogSnapshot.IncludeMonumentsKey);
        if (!string.IsNullOrWhiteSpace(includeMonuments))
        {
            addCornerMonuments = IsTruthy(includeMonuments);
        }

        // Corner labelling is read from the search-criteria entry the same way, so a blank entry
        // keeps the true default but "N" switches it off.
        string criteria = GetValue(surveyValues, AdjoiningParcelInfoDialogSnapshot.SearchCriteriaKey);
        if (!string.IsNullOrWhiteSpace(criteria))
        {
            labelCornerNumbers = IsTruthy(criteria);
        }

        SelectPolygonCommand = new AsyncRelayCommand(_ => RequestPolygonSelectionAsync());
        SegmentLabelerCommand = new AsyncRelayCommand(_ => RequestSegmentLabelerAsync());
        OkCommand = new RelayCommand(_ => CloseWithResult(AdjoiningParcelInfoDialogAction.Ok, "Adjoining Parcel Info options updated."));
        // Closing without OK passes null instead of a result, so RequestClose handlers must accept
        // a null argument and treat it as a plain dismissal.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(null!));
    }

    public event Action<AdjoiningParcelInfoDialogResult>? RequestClose;

    public event Func<Task>? RequestPolygonSelection;

    public event Func<Task>? RequestSegmentLabeler;

    public Func<Task<AdjoiningParcelInfoSelectionResult>> SelectPolygonFromDrawingAsync
    {
        get => selectPolygonFromDrawingAsync;
        set => selectPolygonFromDrawingAsync = value;
    }

    public Func<Task> RunSegmentLabelerAsync
    {
        get => runSegmentLabelerAsync;
        set => runSegmentLabelerAsync = value;
    }

    /// <summary>
    /// Plain setter without change notification; set it before the commands run so their handlers
    /// take the intended path.
    /// </summary>
    public bool CloseForDrawingActions
    {
        get => closeForDrawingActions;
        set => closeForDrawingActions = value;
    }

    public System.Windows.Input.ICommand SelectPolygonCommand { get; }

    public System.Windows.Input.ICommand SegmentLabelerCommand { get; }

    public System.Windows.Input.ICommand OkCommand { get; }

    public System.Windows.Input.ICommand CloseCommand { get; }

    public bool AddAdjoiningParcelInformation
    {
        get => addAdjoiningParcelInformation;
        set => SetProperty(ref addAdjoiningParcelInformation, value);
    }

    public bool LabelParcelNumberAndArea
    {
        get => labelParcelNumberAndArea;
        set => SetProperty(ref labelParcelNumberAndArea, value);
    }

    public bool CreateConsolidationBoundary
    {
        get => createConsolidationBoundary;
        set => SetProperty(ref createConsolidationBoundary, value);
    }

    public bool LabelCornerNumbers
    {
        get => labelCornerNumbers;
        set => SetProperty(ref labelCornerNumbers, value);
    }

    public bool AddCornerMonuments
    {
        get => addCornerMonuments;
        set => SetProperty(ref addCornerMonuments, value);
    }

    public bool PerformCleanup
    {
        get => performCleanup;
        set => SetProperty(ref performCleanup, value);
    }

    public string SurveyNumber
    {
        get => surveyNumber;
        set => SetProperty(ref surveyNumber, value ?? string.Empty);
    }

    public string PlotScale
    {
        get => plotScale;
        set => SetProperty(ref plotScale, value ?? string.Empty);
    }

    public string SelectionInfo
    {
        get => selectionInfo;
        set => SetProperty(ref selectionInfo, value ?? string.Empty);
    }

    public string LotNumber
    {
        get => lotNumber;
        set => SetProperty(ref lotNumber, value ?? string.Empty);
    }

    public string SelectedLotEntityId
    {
        get => selectedLotEntityId;
        set => SetProperty(ref selectedLotEntityId, value ?? string.Empty);
    }

    public string LastAction
    {
        get => lastAction;
        private set => SetProperty(ref lastAction, value);
    }

    /// <summary>
    /// Strings are trimmed so stray spaces from text boxes do not reach the host, for example "  12
    /// " becomes "12"; LastAction is copied as is.
    /// </summary>
    public AdjoiningParcelInfoDialogSnapshot CreateSnapshot()
    {
        return new AdjoiningParcelInfoDialogSnapshot(
            AddAdjoiningParcelInformation,
            LabelParcelNumberAndArea,
            CreateConsolidationBoundary,
            LabelCornerNumbers,
            AddCornerMonuments,
            PerformCleanup,
            SurveyNumber.Trim(),
            PlotScale.Trim(),
            SelectionInfo.Trim(),
            LotNumber.Trim(),
            SelectedLotEntityId.Trim(),
            LastAction);
    }

    /// <summary>
    /// Sets the instruction text first so it is visible while the host-supplied delegate waits for
    /// a pick in the drawing; the result is returned unapplied, so callers pass it to
    /// ApplySelectionResult.
    /// </summary>
    public Task<AdjoiningParcelInfoSelectionResult> SelectPolygonAsync()
    {
        LastAction = "Select one closed polygon in the drawing. Non-polygon objects are ignored, and extra selected shapes use the first valid polygon.";
        return SelectPolygonFromDrawingAsync();
    }

    public async Task RunSegmentLabeler()
    {
        LastAction = "Closing dialog for Segment Labeler command.";
        await RunSegmentLabelerAsync();
    }

    private async Task RequestPolygonSelectionAsync()
    {
        // In close mode the selection is handed to the host through RequestClose, carrying the
        // current options in the snapshot; otherwise the event handler runs with the dialog still
        // open, and with no subscriber the command does nothing.
        if (CloseForDrawingActions)
        {
            CloseWithResult(AdjoiningParcelInfoDialogAction.SelectPolygon, "Select one closed polygon in the drawing. Non-polygon objects are ignored, and extra selected shapes use the first valid polygon.");
            return;
        }

        if (RequestPolygonSelection is not null)
        {
            await RequestPolygonSelection();
        }
    }

    private async Task RequestSegmentLabelerAsync()
    {
        if (CloseForDrawingActions)
        {
            CloseWithResult(AdjoiningParcelInfoDialogAction.SegmentLabeler, "Closing dialog for Segment Labeler command.");
            return;
        }

        if (RequestSegmentLabeler is not null)
        {
            await RequestSegmentLabeler();
        }
    }

    public void ApplySelectionResult(AdjoiningParcelInfoSelectionResult result)
    {
        // A cancelled result ignores result.Message and leaves every selection field unchanged.
        if (result.Canceled)
        {
            LastAction = "Polygon selection was cancelled.";
            return;
        }

        LastAction = result.Message;
        // A failed selection shows its message but keeps the previous selection in place.
        if (!result.Succeeded)
        {
            return;
        }

        SelectionInfo = result.SelectionInfo;
        // A lot number the user already typed wins: with LotNumber "7" and a result of "12",
        // LotNumber stays "7", while the entity id on the next line is replaced on every
        // successful result.
        if (!string.IsNullOrWhiteSpace(result.LotNumber) && string.IsNullOrWhiteSpace(LotNumber))
        {
            LotNumber = result.LotNumber;
        }

        SelectedLotEntityId = result.SelectedLotEntityId;
    }

    private void CloseWithResult(AdjoiningParcelInfoDialogAction action, string lastAction)
    {
        LastAction = lastAction;
        RequestClose?.Invoke(new AdjoiningParcelInfoDialogResult(action, CreateSnapshot()));
    }

    /// <summary>
    /// Returns the fallback when the dictionary is null or lacks the key, and empty text when the
    /// key maps to null, so callers never get null.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string>? values, string key, string fallback = "")
    {
        return values is not null && values.TryGetValue(key, out string? value)
            ? value ?? string.Empty
            : fallback;
    }

    /// <summary>
    /// Case-insensitive match on exactly True, Yes or Y with no trimming, so " yes" or "1" counts
    /// as false.
    /// </summary>
    private static bool IsTruthy(string value)
    {
        return value.Equals("True", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Y", StringComparison.OrdinalIgnoreCase);
    }
}
