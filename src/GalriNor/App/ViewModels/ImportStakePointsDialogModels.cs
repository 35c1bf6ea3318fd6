/*
 * Backs a dialog that imports stake points from a delimited text file and previews the result
 * before import. The dialog view model keeps the user's settings as bindable strings and flags,
 * including 1-based column numbers typed as text. RefreshPreview, which both commands run, empties
 * the preview and then checks the file path. It then turns the column texts into indices and reads
 * up to 50 lines, splitting each into fields and pulling out the mapped columns. Each row is
 * classified, and the counts go into PreviewStatus. The OCR row type is a separate bindable holder
 * of three coordinate strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Each setter maps null to an empty string, so bound views never read null from CornerNo, Northing
/// or Easting.
/// </summary>
public sealed class ImportFileOcrCoordinateRowViewModel : ViewModelBase
{
    private string cornerNo = string.Empty;
    private string northing = string.Empty;
    private string easting = string.Empty;

    public string CornerNo
    {
        get => cornerNo;
        set => SetProperty(ref cornerNo, value ?? string.Empty);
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
/// Status holds "Valid" or the text of the first check that failed, as returned by ValidateRow.
/// </summary>
public sealed record ImportStakePointsPreviewRow(string PointNumber, string Northing, string Easting, string Status);

public sealed class ImportStakePointsDialogViewModel : ViewModelBase
{
    private readonly ICommand openPreviewCommand;
    private readonly ICommand applyCommand;
    private string csvFilePath = string.Empty;
    private string selectedInputFormat = "CSV/Text";
    private string selectedDelimiter = "Comma";
    /// <summary>
    /// Column settings are 1-based and kept as text, so a bad entry only shows up when
    /// ValidateColumnMappings parses it.
    /// </summary>
    private string pointNumberColumn = "1";
    private string northingColumn = "2";
    private string eastingColumn = "3";
    /// <summary>
    /// Elevation and description start blank, which TryParseOptionalColumn treats as no column
    /// rather than an error.
    /// </summary>
    private string elevationColumn = string.Empty;
    private string descriptionColumn = string.Empty;
    private string selectedCoordinatePrecision = "2 Digits";
    private bool createStakePointsLayer = true;
    private bool useYellowMarkers = true;
    private bool usePlotScaleTextHeight = true;
    /// <summary>
    /// Matches the message RefreshPreview sets when the path is blank, so the dialog reads the same
    /// before and after a cleared path.
    /// </summary>
    private string previewStatus = "Select a CSV or text file to preview the import.";
    private readonly ObservableCollection<string> inputFormats = ["CSV/Text"];
    private readonly ObservableCollection<string> delimiters = ["Comma"];
    private readonly ObservableCollection<string> coordinatePrecisions = ["2 Digits", "3 Digits", "4 Digits"];
    private readonly ObservableCollection<ImportStakePointsPreviewRow> previewRows = [];

    public ImportStakePointsDialogViewModel()
    {
        // Both commands ignore their parameter and rebuild the preview from the current property
        // values.
        openPreviewCommand = new RelayCommand(_ => RefreshPreview());
        applyCommand = new RelayCommand(_ => RefreshPreview());
    }

    public ObservableCollection<string> InputFormats => inputFormats;

    public ObservableCollection<string> Delimiters => delimiters;

    public ObservableCollection<string> CoordinatePrecisions => coordinatePrecisions;

    public ObservableCollection<ImportStakePointsPreviewRow> PreviewRows => previewRows;

    public ICommand OpenPreviewCommand => openPreviewCommand;

    public ICommand ApplyCommand => applyCommand;

    public string CsvFilePath
    {
        get => csvFilePath;
        set => SetProperty(ref csvFilePath, value ?? string.Empty);
    }

    public string SelectedInputFormat
    {
        get => selectedInputFormat;
        set => SetProperty(ref selectedInputFormat, value ?? string.Empty);
    }

    public string SelectedDelimiter
    {
        get => selectedDelimiter;
        set => SetProperty(ref selectedDelimiter, value ?? string.Empty);
    }

    public string PointNumberColumn
    {
        get => pointNumberColumn;
        set => SetProperty(ref pointNumberColumn, value ?? string.Empty);
    }

    public string NorthingColumn
    {
        get => northingColumn;
        set => SetProperty(ref northingColumn, value ?? string.Empty);
    }

    public string EastingColumn
    {
        get => eastingColumn;
        set => SetProperty(ref eastingColumn, value ?? string.Empty);
    }

    public string ElevationColumn
    {
        get => elevationColumn;
        set => SetProperty(ref elevationColumn, value ?? string.Empty);
    }

    public string DescriptionColumn
    {
        get => descriptionColumn;
        set => SetProperty(ref descriptionColumn, value ?? string.Empty);
    }

    public string SelectedCoordinatePrecision
    {
        get => selectedCoordinatePrecision;
        set => SetProperty(ref selectedCoordinatePrecision, value ?? string.Empty);
    }

    public bool CreateStakePointsLayer
    {
        get => createStakePointsLayer;
        set => SetProperty(ref createStakePointsLayer, value);
    }

    public bool UseYellowMarkers
    {
        get => useYellowMarkers;
        set => SetProperty(ref useYellowMarkers, value);
    }

    public bool UsePlotScaleTextHeight
    {
        get => usePlotScaleTextHeight;
        set => SetProperty(ref usePlotScaleTextHeight, value);
    }

    public string PreviewStatus
    {
        get => previewStatus;
        set => SetProperty(ref previewStatus, value ?? string.Empty);
    }

    /// <summary>
    /// Returns false with the message of the first bad mapping; on success the required indices are
    /// at least 1 and the optional ones are null when left blank.
    /// </summary>
    public bool ValidateColumnMappings(out int pointNumberIndex, out int northingIndex, out int eastingIndex, out int? elevationIndex, out int? descriptionIndex, out string error)
    {
        // The out values are set first because the short-circuit chain below can return before
        // some parse calls assign them.
        pointNumberIndex = 0;
        northingIndex = 0;
        eastingIndex = 0;
        elevationIndex = null;
        descriptionIndex = null;

        // Order decides which message is shown: with Point # "x" and Northing "0", only the Point
        // # error is reported.
        if (!TryParseRequiredColumn(PointNumberColumn, "Point #", out pointNumberIndex, out error) ||
            !TryParseRequiredColumn(NorthingColumn, "Northing", out northingIndex, out error) ||
            !TryParseRequiredColumn(EastingColumn, "Easting", out eastingIndex, out error))
        {
            return false;
        }

        if (!TryParseOptionalColumn(ElevationColumn, "Elevation", out elevationIndex, out error) ||
            !TryParseOptionalColumn(DescriptionColumn, "Description", out descriptionIndex, out error))
        {
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Clears first, so every early return leaves an empty preview with a status explaining why.
    /// </summary>
    public void RefreshPreview()
    {
        PreviewRows.Clear();

        if (string.IsNullOrWhiteSpace(CsvFilePath))
        {
            PreviewStatus = "Select a CSV or text file to preview the import.";
            return;
        }

        if (!File.Exists(CsvFilePath))
        {
            PreviewStatus = "Selected file was not found.";
            return;
        }

        // The optional indices are validated here so a bad entry blocks the preview, but they are
        // discarded because preview rows carry only three values.
        if (!ValidateColumnMappings(out var pointNumberIndex, out var northingIndex, out var eastingIndex, out _, out _, out var error))
        {
            PreviewStatus = error;
            return;
        }

        var valid = 0;
        var invalid = 0;

        try
        {
            // Only the first 50 lines are read, lazily, inside the try so read errors land in the
            // catch. A header line is not skipped; "Point,N,E" fails the integer check and counts
            // as invalid.
            var previewLines = File.ReadLines(CsvFilePath).Take(50);
            foreach (var line in previewLines)
            {
                // Splitting on a bare comma takes no account of quoted fields, so "12,\"a,b\",3"
                // yields four fields and shifts the later columns.
                var fields = line.Split(',');
                var pointNumber = GetColumnValue(fields, pointNumberIndex);
                var northing = GetColumnValue(fields, northingIndex);
                var easting = GetColumnValue(fields, eastingIndex);
                var status = ValidateRow(fields, pointNumber, northing, easting);
                // Any status other than "Valid" counts as invalid, whatever its reason.
                if (status == "Valid")
                {
                    valid++;
                }
                else
                {
                    invalid++;
                }

                PreviewRows.Add(new ImportStakePointsPreviewRow(pointNumber, northing, easting, status));
            }

            // For example, 48 good lines and 2 bad ones give "Showing 50 preview rows. Valid: 48.
            // Invalid: 2."
            PreviewStatus = PreviewRows.Count == 0
                ? "No data rows were found in the selected file."
                : $"Showing {PreviewRows.Count} preview rows. Valid: {valid}. Invalid: {invalid}.";
        }
        catch (Exception ex)
        {
            // The preview stays as far as it got before the exception, since rows were added one
            // by one.
            PreviewStatus = "Could not preview the selected file: " + ex.Message;
        }
    }

    private static bool TryParseRequiredColumn(string text, string label, out int columnIndex, out string error)
    {
        // With invariant culture and NumberStyles.Integer, " 2 " parses to 2, while "2.0", "0" and
        // "-1" are rejected.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out columnIndex) || columnIndex < 1)
        {
            error = label + " must be a positive column number.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Blank or whitespace means no column: it succeeds with a null index and no error.
    /// </summary>
    private static bool TryParseOptionalColumn(string text, string label, out int? columnIndex, out string error)
    {
        columnIndex = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = string.Empty;
            return true;
        }

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 1)
        {
            error = label + " must be blank or a positive column number.";
            return false;
        }

        columnIndex = parsed;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Converts the 1-based column to a list index: column 3 reads fields[2]. A column past the end
    /// of a short row yields an empty string, which then fails the numeric checks.
    /// </summary>
    private static string GetColumnValue(IReadOnlyList<string> fields, int columnIndex)
    {
        var zeroBasedIndex = columnIndex - 1;
        if (zeroBasedIndex < 0 || zeroBasedIndex >= fields.Count)
        {
            return string.Empty;
        }

        // Trimming lets "  1005 " parse as a point number.
        return fields[zeroBasedIndex].Trim();
    }

    /// <summary>
    /// Returns the first failing rule as display text, so the caller compares against the exact
    /// string "Valid".
    /// </summary>
    private static string ValidateRow(IReadOnlyList<string> fields, string pointNumber, string northing, string easting)
    {
        // A row needs at least three fields; extra fields such as elevation or description are
        // allowed, and a row with fewer is reported before its numbers are checked.
        if (fields.Count < 3)
        {
            return "Expected at least 3 CSV columns";
        }

        // The point number must be an integer, while northing and easting accept invariant-culture
        // floats, including a sign and exponent such as "1.5e3". A value like "1 234.5" is
        // rejected.
        if (!int.TryParse(pointNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
            !double.TryParse(northing, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
            !double.TryParse(easting, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return "Invalid point, northing, or easting";
        }

        return "Valid";
    }
}
