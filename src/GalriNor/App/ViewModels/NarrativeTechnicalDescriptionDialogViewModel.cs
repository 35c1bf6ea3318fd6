/*
 * Gathers the survey approval fields and a simple-or-complex procedure choice, and returns them as
 * a request through RequestClose. The constructor fills every field from optional saved values and
 * turns on exactly one procedure flag. Create shows a progress state and sends an OK result. Close
 * sends a Cancel result that carries the same request built from the current inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class NarrativeTechnicalDescriptionDialogViewModel : ViewModelBase
{
    public NarrativeTechnicalDescriptionDialogViewModel(IReadOnlyDictionary<string, string>? existingValues = null)
    {
        // A null dictionary becomes an empty case-insensitive one, so every lookup below yields an
        // empty string; a dictionary that is passed in keeps its own key comparer.
        existingValues ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        ApprovedSurveyPlanNo = GetValue(existingValues, StringTable.bvS());
        // This ParseDate never returns null: blank or unparseable text gives the current local
        // time.
        ApprovedDate = ParseDate(GetValue(existingValues, StringTable.bvT()));
        GeodeticEngineerName = GetValue(existingValues, StringTable.bpG());
        PrcRegistrationNo = GetValue(existingValues, StringTable.buo());
        PrcRegistrationDate = GetValue(existingValues, StringTable.CIl());
        ApprovingSignatoryName = GetValue(existingValues, StringTable.FK());
        ApprovingSignatoryPosition = GetValue(existingValues, StringTable.Fk());

        var procedure = GetValue(existingValues, StringTable.apP());
        // Only a saved procedure equal to StringTable.WI(), ignoring case, selects complex; a
        // missing or any other value selects simple, so one flag is true after construction.
        if (procedure.Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
        {
            IsComplexProcedure = true;
        }
        else
        {
            IsSimpleProcedure = true;
        }

        CreateCommand = new RelayCommand(_ => BeginCreate());
        CloseCommand = new RelayCommand(_ => Close(NarrativeTechnicalDescriptionDialogAction.Cancel));
    }

    public event Action<NarrativeTechnicalDescriptionDialogResult>? RequestClose;

    public ICommand CreateCommand { get; }
    public ICommand CloseCommand { get; }

    public string ApprovedSurveyPlanNo
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public DateTimeOffset? ApprovedDate
    {
        get;
        set => SetProperty(ref field, value ?? DateTimeOffset.Now);
    } = DateTimeOffset.Now;

    public string GeodeticEngineerName
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string PrcRegistrationNo
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string PrcRegistrationDate
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string ApprovingSignatoryName
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public string ApprovingSignatoryPosition
    {
        get;
        set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    /// <summary>
    /// The two procedure flags clear each other only when one is set to true; setting either one to
    /// false leaves the other unchanged.
    /// </summary>
    public bool IsSimpleProcedure
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                if (value) IsComplexProcedure = false;
            }
        }
    } = false;

    public bool IsComplexProcedure
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                if (value) IsSimpleProcedure = false;
            }
        }
    } = false;

    public bool IsProgressVisible
    {
        get;
        private set => SetProperty(ref field, value);
    } = false;

    public double ProgressValue
    {
        get;
        private set => SetProperty(ref field, value);
    } = 0;

    public string StatusText
    {
        get;
        private set => SetProperty(ref field, value);
    } = string.Empty;

    private void BeginCreate()
    {
        // Shows progress at zero with the StringTable.Elq() status before the OK result is raised,
        // so these values are already in place when subscribers run.
        IsProgressVisible = true;
        ProgressValue = 0;
        StatusText = StringTable.Elq();
        RequestClose?.Invoke(new NarrativeTechnicalDescriptionDialogResult(
            NarrativeTechnicalDescriptionDialogAction.Ok,
            BuildRequest()));
    }

    /// <summary>
    /// Only Procedure and the approval fields are set, so ProcessingMode, SelectedBlock and
    /// UseConformance keep the request type's defaults; text is trimmed and the date is written
    /// with the invariant culture.
    /// </summary>
    private NarrativeTechnicalDescriptionRequest BuildRequest()
    {
        return new NarrativeTechnicalDescriptionRequest
        {
            Procedure = IsComplexProcedure
                ? StringTable.WI()
                : StringTable.Wg(),
            ApprovedSurveyPlanNo = ApprovedSurveyPlanNo.Trim(),
            ApprovedDate = (ApprovedDate ?? DateTimeOffset.Now).ToString(CultureInfo.InvariantCulture),
            GeodeticEngineerName = GeodeticEngineerName.Trim(),
            PrcRegistrationNo = PrcRegistrationNo.Trim(),
            PrcRegistrationDate = PrcRegistrationDate.Trim(),
            ApprovingSignatoryName = ApprovingSignatoryName.Trim(),
            ApprovingSignatoryPosition = ApprovingSignatoryPosition.Trim()
        };
    }

    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Tries the current culture first and the invariant culture second, so text valid in both is
    /// read the current culture's way; if neither parses, including blank text, the current local
    /// time is returned.
    /// </summary>
    private static DateTimeOffset ParseDate(string value)
    {
        if (DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed)
            || DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            return parsed;
        }

        return DateTimeOffset.Now;
    }

    private void Close(NarrativeTechnicalDescriptionDialogAction action)
    {
        // Used only by the close command; it still sends the request, and the Cancel action is
        // what marks the result as cancelled.
        RequestClose?.Invoke(new NarrativeTechnicalDescriptionDialogResult(action, BuildRequest()));
    }
}
