using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Dialog state for the tabular technical description entry. The fields load from the drawing's
/// stored values under the same keys as the narrative dialogs; OK hands back an accepted result and
/// Cancel one that is not accepted, both built from the current field values.
/// </summary>
public sealed class TabularTechDescDialogViewModel : ViewModelBase
{
    public TabularTechDescDialogViewModel(
        IReadOnlyDictionary<string, string> existingValues,
        IEnumerable<string> blockNumbers)
    {
        ApprovedSurveyPlanNo = GetValue(existingValues, StringTable.bvS());
        // A missing or unparsable stored date falls back to the current time, so the date field
        // always starts filled.
        ApprovedDate = ParseDate(GetValue(existingValues, StringTable.bvT())) ?? DateTimeOffset.Now;
        GeodeticEngineerName = GetValue(existingValues, StringTable.bpG());
        PrcRegistrationNumber = GetValue(existingValues, StringTable.buo());
        PrcRegistrationDate = GetValue(existingValues, StringTable.CIl());
        ApprovingSignatory = GetValue(existingValues, StringTable.FK());
        OfficialDesignation = GetValue(existingValues, StringTable.Fk());

        // Block numbers are de-duplicated and sorted without regard to case.
        BlockNumbers = new ObservableCollection<string>((blockNumbers ?? Array.Empty<string>())
            .Where(static block => !string.IsNullOrWhiteSpace(block))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static block => block, StringComparer.OrdinalIgnoreCase));

        // Only the road/alley marker selects that mode; anything else means processing by blocks.
        ProcessRoadAlley = GetValue(existingValues, StringTable.Xl()).Equals(StringTable.bWD(), StringComparison.OrdinalIgnoreCase);
        // This is set after ProcessRoadAlley so the two flags start opposite. When road/alley is
        // on, its setter has already turned this flag off.
        ProcessByBlocks = !ProcessRoadAlley;
        // The complex procedure is kept only when it was stored; the simple one is the default.
        IsComplex = GetValue(existingValues, CadXDataAppIds.TdDescribableProcedure).Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        // This is read after the mode flags, because the road/alley setter nulls SelectedBlock. A
        // stored block survives in either mode.
        SelectedBlock = GetValue(existingValues, StringTable.BEd());
        if (string.IsNullOrWhiteSpace(SelectedBlock) && !ProcessRoadAlley)
        {
            // This is null when there are no blocks, and the result then carries an empty string.
            SelectedBlock = BlockNumbers.FirstOrDefault();
        }

        OkCommand = new RelayCommand(_ => Close(true));
        CloseCommand = new RelayCommand(_ => Close(false));
    }

    public event Action<TabularTechDescDialogResult>? RequestClose;

    public ObservableCollection<string> BlockNumbers { get; }

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    public string ApprovedSurveyPlanNo { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    /// <summary>
    /// Clearing the date makes it the current time, so reading it never gives null.
    /// </summary>
    public DateTimeOffset? ApprovedDate { get; set => SetProperty(ref field, value ?? DateTimeOffset.Now); } = DateTimeOffset.Now;

    public string GeodeticEngineerName { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string PrcRegistrationNumber { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string PrcRegistrationDate { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string ApprovingSignatory { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string OfficialDesignation { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public bool IsComplex { get; set => SetProperty(ref field, value); }

    public bool ProcessByBlocks
    {
        get;
        set
        {
            // An unchanged value returns before the side effects, which stops the paired setters
            // from calling each other back and forth.
            if (!SetProperty(ref field, value))
            {
                return;
            }

            if (value)
            {
                ProcessRoadAlley = false;
                // Only null is replaced; a block already chosen, even an empty string, stays.
                SelectedBlock ??= BlockNumbers.FirstOrDefault();
            }
        }
    } = true;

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
                // Road/alley mode has no block; the result then carries an empty string.
                SelectedBlock = null;
            }
        }
    }

    public string? SelectedBlock { get; set => SetProperty(ref field, value); }

    /// <summary>
    /// ProcessingMode follows ProcessRoadAlley alone, so with neither flag set the result reads as
    /// by-blocks. The date keeps its local clock time and drops the offset.
    /// </summary>
    private TabularTechDescDialogResult BuildResult(bool accepted)
    {
        return new TabularTechDescDialogResult
        {
            Accepted = accepted,
            ApprovedSurveyPlanNo = ApprovedSurveyPlanNo.Trim(),
            ApprovedDate = (ApprovedDate ?? DateTimeOffset.Now).DateTime,
            GeodeticEngineerName = GeodeticEngineerName.Trim(),
            PrcRegistrationNumber = PrcRegistrationNumber.Trim(),
            PrcRegistrationDate = PrcRegistrationDate.Trim(),
            ApprovingSignatory = ApprovingSignatory.Trim(),
            OfficialDesignation = OfficialDesignation.Trim(),
            Procedure = IsComplex ? StringTable.WI() : StringTable.Wg(),
            ProcessingMode = ProcessRoadAlley ? StringTable.bWD() : StringTable.bgU(),
            SelectedBlock = SelectedBlock ?? string.Empty
        };
    }

    /// <summary>
    /// A missing key or a null value gives an empty string, never null, so callers can call Equals
    /// on the result.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// The fixed formats are tried first on the trimmed text with the invariant culture, then a
    /// lenient parse in the current culture. Text without an offset takes the local one, and null
    /// means no usable date.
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

    private void Close(bool accepted)
    {
        RequestClose?.Invoke(BuildResult(accepted));
    }
}
