/*
 * Collects the approval details for a conformance request that always uses the StringTable.WI()
 * procedure, and returns them as a request when the dialog closes. The constructor fills every
 * field from a dictionary of saved values. It builds a sorted block list without blanks or
 * case-insensitive duplicates, then restores the processing mode and the selected block.
 * ProcessByBlocks, ProcessRoadAlley and SelectedBlock keep each other consistent through their
 * setters. OK and Close both raise RequestClose with a request built from the current inputs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class NarrativeTdComplexConformanceDialogViewModel : ViewModelBase
{
    public NarrativeTdComplexConformanceDialogViewModel(
        IReadOnlyDictionary<string, string> existingValues,
        IEnumerable<string> blockNumbers)
    {
        ApprovedSurveyPlanNo = GetValue(existingValues, StringTable.bvS());
        // A missing, blank or unparseable saved date makes ParseDate return null, so the dialog
        // starts at the current local time.
        ApprovedDate = ParseDate(GetValue(existingValues, StringTable.bvT())) ?? DateTimeOffset.Now;
        GeodeticEngineerName = GetValue(existingValues, StringTable.bpG());
        PrcRegistrationNo = GetValue(existingValues, StringTable.buo());
        PrcRegistrationDate = GetValue(existingValues, StringTable.CIl());
        ApprovingSignatoryName = GetValue(existingValues, StringTable.FK());
        ApprovingSignatoryPosition = GetValue(existingValues, StringTable.Fk());

        // Drops blank entries, merges duplicates ignoring case with the first spelling kept, and
        // sorts ignoring case; for example B2, b1, a blank and B1 become b1, B2.
        BlockNumbers = new ObservableCollection<string>(blockNumbers
            .Where(static block => !string.IsNullOrWhiteSpace(block))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static block => block, StringComparer.OrdinalIgnoreCase));

        var processingMode = GetValue(existingValues, StringTable.Xl());
        // Road/alley mode is chosen only when the saved mode equals StringTable.bWD() ignoring
        // case; a missing or any other value leaves block mode on.
        ProcessRoadAlley = processingMode.Equals(
            StringTable.bWD(),
            StringComparison.OrdinalIgnoreCase);
        ProcessByBlocks = !ProcessRoadAlley;
        // Runs after the mode flags, so it replaces the null that the ProcessRoadAlley setter
        // assigns; a blank saved block falls back to the first sorted block, or to null when the
        // list is empty.
        SelectedBlock = GetValue(existingValues, StringTable.BEd());
        if (string.IsNullOrWhiteSpace(SelectedBlock))
        {
            SelectedBlock = BlockNumbers.FirstOrDefault();
        }

        // Cancel still builds and sends the full request, so only the action in the result tells
        // the two buttons apart.
        OkCommand = new RelayCommand(_ => Close(NarrativeTechnicalDescriptionDialogAction.Ok));
        CloseCommand = new RelayCommand(_ => Close(NarrativeTechnicalDescriptionDialogAction.Cancel));
    }

    public event Action<NarrativeTechnicalDescriptionDialogResult>? RequestClose;

    public ObservableCollection<string> BlockNumbers { get; }

    public ICommand OkCommand { get; }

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
    /// Turning block mode on clears road/alley mode and picks the first listed block if none is
    /// chosen; turning it off changes nothing else.
    /// </summary>
    public bool ProcessByBlocks
    {
        get;
        set
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }

            if (value)
            {
                ProcessRoadAlley = false;
                if (SelectedBlock == null)
                {
                    SelectedBlock = BlockNumbers.FirstOrDefault();
                }
            }
        }
    } = true;

    /// <summary>
    /// Turning road/alley mode on clears block mode and the selected block; the nested
    /// ProcessByBlocks call stops there because that setter only acts on true.
    /// </summary>
    public bool ProcessRoadAlley
    {
        get;
        set
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }

            if (value)
            {
                ProcessByBlocks = false;
                SelectedBlock = null;
            }
        }
    }

    public string? SelectedBlock
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Text fields are trimmed, a null block becomes an empty string, and the date is written with
    /// the invariant culture, falling back to now when unset.
    /// </summary>
    private NarrativeTechnicalDescriptionRequest BuildRequest()
    {
        return new NarrativeTechnicalDescriptionRequest
        {
            Procedure = StringTable.WI(),
            ProcessingMode = ProcessRoadAlley
                ? StringTable.bWD()
                : StringTable.bgU(),
            SelectedBlock = SelectedBlock ?? string.Empty,
            UseConformance = true,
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
    /// Blank input gives null. Otherwise the trimmed text is tried against the five exact formats
    /// with the invariant culture, then the untrimmed text with the current culture, and null is
    /// returned when both fail. AssumeLocal gives text that has no offset the local time zone's
    /// offset.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string[] formats = { StringTable.wI(), StringTable.wm(), StringTable.BSv(), StringTable.Bvw(), StringTable.aRd() };
        if (DateTimeOffset.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed;
        }

        return DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed)
            ? parsed
            : null;
    }

    private void Close(NarrativeTechnicalDescriptionDialogAction action)
    {
        RequestClose?.Invoke(new NarrativeTechnicalDescriptionDialogResult(action, BuildRequest()));
    }
}
