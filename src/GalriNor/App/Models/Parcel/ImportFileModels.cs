/*
 * Plain data types for a file import of lot data. A dialog result carries the user's labelling and
 * parcel choices, the file path, the Ocr fields and the lots that were read. A parse result
 * reports success or failure with the lots and warnings. A separate options record holds only the
 * labelling and parcel choices. Lot records and their coordinate rows are mutable, and Clone gives
 * an independent deep copy so a working copy can be edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalriNor.App.Models.Parcel
{
    /// <summary>
    /// Immutable result of the import dialog, written out as an explicit record with init-only
    /// properties. Its Deconstruct allows positional deconstruction in the same parameter order as
    /// the constructor.
    /// </summary>
    public sealed record ImportFileDialogResult
    {
        public ImportFileDialogResult(ImportFileDialogAction Action, string FilePath, bool LabelParcelNumber, bool LabelSurveyNumber, bool LabelClaimant, bool DefineParcel, string ParcelType, string OcrLotNumber, string OcrSurveyPlan, string OcrClaimant, string OcrArea, int OcrImageCount, int OcrCoordinateRowCount, IReadOnlyList<ImportFileLotRecord> LotRecords)
        {
            this.Action = Action;
            this.FilePath = FilePath;
            this.LabelParcelNumber = LabelParcelNumber;
            this.LabelSurveyNumber = LabelSurveyNumber;
            this.LabelClaimant = LabelClaimant;
            this.DefineParcel = DefineParcel;
            this.ParcelType = ParcelType;
            this.OcrLotNumber = OcrLotNumber;
            this.OcrSurveyPlan = OcrSurveyPlan;
            this.OcrClaimant = OcrClaimant;
            this.OcrArea = OcrArea;
            this.OcrImageCount = OcrImageCount;
            this.OcrCoordinateRowCount = OcrCoordinateRowCount;
            this.LotRecords = LotRecords;
        }


        public ImportFileDialogAction Action { get; init; }
        public string FilePath { get; init; }
        public bool LabelParcelNumber { get; init; }
        public bool LabelSurveyNumber { get; init; }
        public bool LabelClaimant { get; init; }
        public bool DefineParcel { get; init; }
        public string ParcelType { get; init; }
        public string OcrLotNumber { get; init; }
        public string OcrSurveyPlan { get; init; }
        public string OcrClaimant { get; init; }
        public string OcrArea { get; init; }
        public int OcrImageCount { get; init; }
        public int OcrCoordinateRowCount { get; init; }
        /// <summary>
        /// Holds the list reference exactly as passed in; the record does not copy it.
        /// </summary>
        public IReadOnlyList<ImportFileLotRecord> LotRecords { get; init; }

        public void Deconstruct(out ImportFileDialogAction Action, out string FilePath, out bool LabelParcelNumber, out bool LabelSurveyNumber, out bool LabelClaimant, out bool DefineParcel, out string ParcelType, out string OcrLotNumber, out string OcrSurveyPlan, out string OcrClaimant, out string OcrArea, out int OcrImageCount, out int OcrCoordinateRowCount, out IReadOnlyList<ImportFileLotRecord> LotRecords)
        {
            Action = this.Action;
            FilePath = this.FilePath;
            LabelParcelNumber = this.LabelParcelNumber;
            LabelSurveyNumber = this.LabelSurveyNumber;
            LabelClaimant = this.LabelClaimant;
            DefineParcel = this.DefineParcel;
            ParcelType = this.ParcelType;
            OcrLotNumber = this.OcrLotNumber;
            OcrSurveyPlan = this.OcrSurveyPlan;
            OcrClaimant = this.OcrClaimant;
            OcrArea = this.OcrArea;
            OcrImageCount = this.OcrImageCount;
            OcrCoordinateRowCount = this.OcrCoordinateRowCount;
            LotRecords = this.LotRecords;
        }
    }

    /// <summary>
    /// One lot read from a source file. Strings default to empty and Coordinates to an empty list,
    /// so a new instance has no null members unless a caller sets one.
    /// </summary>
    public sealed class ImportFileLotRecord
    {
        public string SourcePath { get; set; } = string.Empty;
        public string LotNumber { get; set; } = string.Empty;
        public string SurveyPlan { get; set; } = string.Empty;
        public string Claimant { get; set; } = string.Empty;
        /// <summary>
        /// Null when no area value is known, which keeps a missing area apart from an area of zero.
        /// </summary>
        public double? Area { get; set; }
        public List<ImportFileCoordinateRow> Coordinates { get; set; } = new();

        /// <summary>
        /// Label built from the trimmed lot number and the file name. For example, LotNumber " 12 "
        /// with SourcePath "data/lot12.csv" gives "12  —  lot12.csv", and a blank LotNumber with no
        /// path gives just "Lot".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var lot = string.IsNullOrWhiteSpace(LotNumber) ? "Lot" : LotNumber.Trim();
                var fileName = string.IsNullOrWhiteSpace(SourcePath) ? string.Empty : Path.GetFileName(SourcePath);
                // If the path yields no file name, for instance a path ending in a separator, only
                // the lot part is shown.
                return string.IsNullOrWhiteSpace(fileName) ? lot : $"{lot}  —  {fileName}";
            }
        }

        /// <summary>
        /// Deep copy: the strings are immutable and can be shared, but the coordinate list is
        /// rebuilt from cloned rows. Adding, removing or editing rows in the copy therefore leaves
        /// the original unchanged.
        /// </summary>
        public ImportFileLotRecord Clone()
        {
            return new ImportFileLotRecord
            {
                SourcePath = SourcePath,
                LotNumber = LotNumber,
                SurveyPlan = SurveyPlan,
                Claimant = Claimant,
                Area = Area,
                Coordinates = Coordinates.Select(c => c.Clone()).ToList()
            };
        }
    }

    /// <summary>
    /// One numbered corner of a lot, given as a northing and easting pair.
    /// </summary>
    public sealed class ImportFileCoordinateRow
    {
        public int CornerNumber { get; set; }
        public double Northing { get; set; }
        public double Easting { get; set; }

        public ImportFileCoordinateRow Clone()
        {
            return new ImportFileCoordinateRow
            {
                CornerNumber = CornerNumber,
                Northing = Northing,
                Easting = Easting
            };
        }
    }

    /// <summary>
    /// Outcome of parsing an import file. Use the two factory methods so that Records and Warnings
    /// are never null.
    /// </summary>
    public sealed record ImportFileParseResult
    {
        public ImportFileParseResult(bool Succeeded, IReadOnlyList<ImportFileLotRecord> Records, IReadOnlyList<string> Warnings, string Message)
        {
            this.Succeeded = Succeeded;
            this.Records = Records;
            this.Warnings = Warnings;
            this.Message = Message;
        }


        public bool Succeeded { get; init; }
        public IReadOnlyList<ImportFileLotRecord> Records { get; init; }
        public IReadOnlyList<string> Warnings { get; init; }
        public string Message { get; init; }

        /// <summary>
        /// Marks success and fills in a summary message from the record count. For example, 3
        /// records give "Loaded data for 3 lot(s). Review and edit before defining the parcel."
        /// Records must not be null, because Count is read to build the message.
        /// </summary>
        public static ImportFileParseResult FromRecords(IReadOnlyList<ImportFileLotRecord> records, IReadOnlyList<string>? warnings = null)
        {
            return new ImportFileParseResult(true, records, warnings ?? Array.Empty<string>(), $"Loaded data for {records.Count} lot(s). Review and edit before defining the parcel.");
        }

        /// <summary>
        /// Marks failure with an empty record array and the caller's message, and keeps any
        /// warnings gathered before the failure.
        /// </summary>
        public static ImportFileParseResult Failure(string message, IReadOnlyList<string>? warnings = null)
        {
            return new ImportFileParseResult(false, Array.Empty<ImportFileLotRecord>(), warnings ?? Array.Empty<string>(), message);
        }

        public void Deconstruct(out bool Succeeded, out IReadOnlyList<ImportFileLotRecord> Records, out IReadOnlyList<string> Warnings, out string Message)
        {
            Succeeded = this.Succeeded;
            Records = this.Records;
            Warnings = this.Warnings;
            Message = this.Message;
        }
    }

    /// <summary>
    /// Only the labelling and parcel-definition choices, matching the same-named fields of
    /// ImportFileDialogResult but without the file or lot data.
    /// </summary>
    public sealed record ImportFileParcelOptions
    {
        public ImportFileParcelOptions(bool LabelParcelNumber, bool LabelSurveyNumber, bool LabelClaimant, bool DefineParcel, string ParcelType)
        {
            this.LabelParcelNumber = LabelParcelNumber;
            this.LabelSurveyNumber = LabelSurveyNumber;
            this.LabelClaimant = LabelClaimant;
            this.DefineParcel = DefineParcel;
            this.ParcelType = ParcelType;
        }


        public bool LabelParcelNumber { get; init; }
        public bool LabelSurveyNumber { get; init; }
        public bool LabelClaimant { get; init; }
        public bool DefineParcel { get; init; }
        public string ParcelType { get; init; }

        public void Deconstruct(out bool LabelParcelNumber, out bool LabelSurveyNumber, out bool LabelClaimant, out bool DefineParcel, out string ParcelType)
        {
            LabelParcelNumber = this.LabelParcelNumber;
            LabelSurveyNumber = this.LabelSurveyNumber;
            LabelClaimant = this.LabelClaimant;
            DefineParcel = this.DefineParcel;
            ParcelType = this.ParcelType;
        }
    }
}
