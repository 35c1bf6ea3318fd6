/*
 * Backs a survey-returns dialog that collects an output folder and a simple-or-complex procedure
 * choice, then hands them to the host as a SurveyReturnsRequest through the RequestClose event.
 * The host supplies a folder picker at construction and can replace the two workflow delegates
 * through properties. Each command builds a fresh request from the current property values with
 * CreateRequest. IsProcessing and IsChildDialogOpen together gate the async entry points and the
 * bound enabled flags. Their setters raise change notifications for those derived flags.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class SurveyReturnsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Host-supplied folder picker; a null or blank result leaves the current location untouched.
    /// </summary>
    private readonly Func<Task<string?>> pickOutputFolderAsync;
    private string reportFilesLocation;
    private bool isSimpleProcedure;
    private bool isComplexProcedure;
    private bool isProcessing;
    private bool isChildDialogOpen;
    private bool isProgressVisible;
    private double progressValue;
    private string statusText = string.Empty;
    /// <summary>
    /// Backing delegate for RequestClose; it is always raised with ?.Invoke, so raising it with no
    /// subscriber does nothing.
    /// </summary>
    private Action<SurveyReturnsDialogResult>? requestClose;
    /// <summary>
    /// Default used until the host assigns RunConformToApprovedLdcAsync: it returns a result
    /// flagged false with a fixed message, which ConformToApprovedLdcAsync then shows in
    /// StatusText.
    /// </summary>
    private Func<SurveyReturnsRequest, Task<SurveyReturnsChildWorkflowResult>> runConformToApprovedLdcAsync =
        _ => Task.FromResult(new SurveyReturnsChildWorkflowResult(false, "Conform to approved LDC workflow is not wired yet."));
    /// <summary>
    /// Default returns null without showing any dialog.
    /// </summary>
    private Func<TechDescBoundaryDialogViewModel, Task<TechDescBoundaryDialogResult?>> showTechDescBoundaryDialogAsync =
        _ => Task.FromResult<TechDescBoundaryDialogResult?>(null);

    public SurveyReturnsDialogViewModel(string? reportFilesLocation, string procedureType, Func<Task<string?>> pickOutputFolderAsync)
    {
        this.pickOutputFolderAsync = pickOutputFolderAsync;
        this.reportFilesLocation = reportFilesLocation!;
        // Matching ignores case and surrounding whitespace; any other value, including null,
        // selects the simple procedure. The backing fields are set directly, so construction
        // raises no change notifications and skips the exclusion logic in the setters.
        if (string.Equals(procedureType?.Trim(), SurveyReturnsRequest.ComplexProcedure, StringComparison.OrdinalIgnoreCase))
        {
            isComplexProcedure = true;
        }
        else
        {
            isSimpleProcedure = true;
        }

        BrowseCommand = new AsyncRelayCommand(_ => BrowseAsync());
        ConformToApprovedLdcCommand = new AsyncRelayCommand(_ => ConformToApprovedLdcAsync());
        ProcessCommand = new RelayCommand(_ => Process());
        // Cancel still carries the current request, so the host can see the last choices made.
        CloseCommand = new RelayCommand(_ => requestClose?.Invoke(new SurveyReturnsDialogResult(SurveyReturnsDialogAction.Cancel, CreateRequest())));
    }

    public event Action<SurveyReturnsDialogResult>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public Func<SurveyReturnsRequest, Task<SurveyReturnsChildWorkflowResult>> RunConformToApprovedLdcAsync
    {
        get => runConformToApprovedLdcAsync;
        set => runConformToApprovedLdcAsync = value;
    }

    public Func<TechDescBoundaryDialogViewModel, Task<TechDescBoundaryDialogResult?>> ShowTechDescBoundaryDialogAsync
    {
        get => showTechDescBoundaryDialogAsync;
        set => showTechDescBoundaryDialogAsync = value;
    }

    public ICommand BrowseCommand { get; }

    public ICommand ConformToApprovedLdcCommand { get; }

    public ICommand ProcessCommand { get; }

    public ICommand CloseCommand { get; }

    public string ReportFilesLocation
    {
        get => reportFilesLocation;
        // A null assigned through the property is stored as an empty string.
        set => SetProperty(ref reportFilesLocation, value ?? string.Empty);
    }

    public bool IsSimpleProcedure
    {
        get => isSimpleProcedure;
        set
        {
            // SetProperty returns false when the value is unchanged, which ends the cross-update.
            // Only selecting one option clears the other; clearing one never selects the other.
            // For example, setting IsComplexProcedure true sets IsSimpleProcedure false, whose
            // setter then sees value false and stops.
            if (!SetProperty(ref isSimpleProcedure, value))
            {
                return;
            }

            if (value)
            {
                IsComplexProcedure = false;
            }
        }
    }

    public bool IsComplexProcedure
    {
        get => isComplexProcedure;
        set
        {
            if (!SetProperty(ref isComplexProcedure, value))
            {
                return;
            }

            if (value)
            {
                IsSimpleProcedure = false;
            }
        }
    }

    public bool IsProcessing
    {
        get => isProcessing;
        private set
        {
            // The enabled flags have no backing fields, so their changes must be announced here.
            if (SetProperty(ref isProcessing, value))
            {
                OnPropertyChanged(nameof(IsProcessEnabled));
                OnPropertyChanged(nameof(IsConformToApprovedLdcEnabled));
            }
        }
    }

    /// <summary>
    /// Both enabled flags use the same condition; changing one without the other lets the buttons
    /// disagree.
    /// </summary>
    public bool IsProcessEnabled => !IsProcessing && !isChildDialogOpen;

    public bool IsConformToApprovedLdcEnabled => !IsProcessing && !isChildDialogOpen;

    public bool IsChildDialogOpen
    {
        get => isChildDialogOpen;
        private set
        {
            if (SetProperty(ref isChildDialogOpen, value))
            {
                OnPropertyChanged(nameof(IsProcessEnabled));
                OnPropertyChanged(nameof(IsConformToApprovedLdcEnabled));
            }
        }
    }

    public bool IsProgressVisible
    {
        get => isProgressVisible;
        private set => SetProperty(ref isProgressVisible, value);
    }

    public double ProgressValue
    {
        get => progressValue;
        private set => SetProperty(ref progressValue, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    private async Task BrowseAsync()
    {
        if (IsProcessing || IsChildDialogOpen)
        {
            return;
        }

        var location = await pickOutputFolderAsync();
        if (!string.IsNullOrWhiteSpace(location))
        {
            ReportFilesLocation = location;
            StatusText = "Output folder selected.";
        }
    }

    private async Task ConformToApprovedLdcAsync()
    {
        if (IsProcessing || IsChildDialogOpen)
        {
            return;
        }

        // Set before the await so both enabled flags turn false and a second invocation returns at
        // the guard above while the workflow runs.
        IsChildDialogOpen = true;
        StatusText = "Opening Conform to approved LDC and Attach plats workflow...";
        try
        {
            // The request is a snapshot taken at the moment of the call.
            var result = await RunConformToApprovedLdcAsync(CreateRequest());
            StatusText = string.IsNullOrWhiteSpace(result.Message)
                ? "Conform to approved LDC workflow completed."
                : result.Message;
        }
        catch (Exception exception)
        {
            // Exceptions from the delegate become status text instead of escaping the async
            // command.
            StatusText = $"Conform to approved LDC failed: {exception.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the buttons are always re-enabled.
            IsChildDialogOpen = false;
        }
    }

    private void Process()
    {
        if (IsChildDialogOpen)
        {
            return;
        }

        // The progress bar is shown at zero before branching, so the complex path shows it too.
        IsProgressVisible = true;
        ProgressValue = 0;

        // The complex procedure only sets a status message: it raises no close and leaves
        // IsProcessing false.
        if (IsComplexProcedure)
        {
            StatusText = "TechDesc boundary fitting is selected. The dialog workbook picker will replace the WPF browse prompt in the next port slice.";
            return;
        }

        // Set before raising the close so the buttons are disabled while the host handles the
        // event.
        IsProcessing = true;
        StatusText = "Starting Survey Returns...";
        requestClose?.Invoke(new SurveyReturnsDialogResult(SurveyReturnsDialogAction.CreateReport, CreateRequest()));
    }

    /// <summary>
    /// ProcedureType is written as the canonical constant, not the string that was passed to the
    /// constructor.
    /// </summary>
    private SurveyReturnsRequest CreateRequest()
    {
        return new SurveyReturnsRequest
        {
            ReportFilesLocation = ReportFilesLocation,
            ProcedureType = IsComplexProcedure ? SurveyReturnsRequest.ComplexProcedure : SurveyReturnsRequest.SimpleProcedure
        };
    }
}
