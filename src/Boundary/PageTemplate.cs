/*
 * Holds the fixed layout of one lot-description form page: the template drawing file name, the
 * grid origin, the row pitch and the column widths. It derives each column's centre X and each
 * row's Y from those values. A width of null means the column is absent and is counted as zero, so
 * the columns to its right move left. Instances are immutable once constructed.
 */
using global::GalriNor.App.Services;
using global::App.Validation;

namespace Boundary
{
    /// <summary>
    /// LDC 卡ロール 1 帳票あたりのテンプレート路径 + 幾何定数。
    /// </summary>
    public sealed class PageTemplate
    {
        /// <summary>
        /// Values are stored as given, with no range checks; each width is in the same units as the
        /// grid origin.
        /// </summary>
        public PageTemplate(
            LotDescriptionFormKind kind,
            string templateFileName,
            double gridLeftX,
            double gridBottomY,
            int rowsPerPage,
            double rowStepY,
            double pageShiftX,
            double lotNoWidth,
            double claimantWidth,
            double? landUseWidth,
            double? coordWidth,
            double monToCornerWidth,
            int segmentColumnsPerRow,
            double segmentColumnWidth,
            double areaWidth)
        {
            Kind = kind;
            TemplateFileName = templateFileName;
            GridLeftX = gridLeftX;
            GridBottomY = gridBottomY;
            RowsPerPage = rowsPerPage;
            RowStepY = rowStepY;
            PageShiftX = pageShiftX;
            LotNoWidth = lotNoWidth;
            ClaimantWidth = claimantWidth;
            LandUseWidth = landUseWidth;
            CoordWidth = coordWidth;
            MonToCornerWidth = monToCornerWidth;
            SegmentColumnsPerRow = segmentColumnsPerRow;
            SegmentColumnWidth = segmentColumnWidth;
            AreaWidth = areaWidth;
        }

        public LotDescriptionFormKind Kind { get; }
        public string TemplateFileName { get; }

        public double GridLeftX { get; }
        public double GridBottomY { get; }
        public int RowsPerPage { get; }
        public double RowStepY { get; }
        public double PageShiftX { get; }

        public double LotNoWidth { get; }
        public double ClaimantWidth { get; }
        public double? LandUseWidth { get; }
        public double? CoordWidth { get; }
        public double MonToCornerWidth { get; }
        public int SegmentColumnsPerRow { get; }
        public double SegmentColumnWidth { get; }
        public double AreaWidth { get; }

        /// <summary>
        /// A form without a land-use or coordinate column is built by passing null for that width.
        /// </summary>
        public bool HasLandUse => LandUseWidth is not null;
        public bool HasCoordinates => CoordWidth is not null;

        // ----- 行・列の中心座標(派生) -----
        public double HalfRowY => RowStepY / 2.0;
        /// <summary>
        /// Quarter of the row pitch, a finer vertical step than the half-row used to centre a row.
        /// </summary>
        public double LineDy => RowStepY / 4.0;
        /// <summary>1 行目の中心 Y</summary>
        public double FirstRowMidY => GridBottomY + HalfRowY + (RowsPerPage - 1) * RowStepY;
        /// <summary>行テキストの最低 Y（これより下の行は出さない）</summary>
        public double MinYForText => GridBottomY;

        /// <summary>
        /// Columns are laid out left to right from GridLeftX, so each centre is the widths to its
        /// left plus half its own width; for the main form this is 9.855 + 11.79 / 2 = 15.75.
        /// </summary>
        public double LotNoCenterX => GridLeftX + LotNoWidth / 2.0;
        public double ClaimantCenterX => GridLeftX + LotNoWidth + ClaimantWidth / 2.0;
        /// <summary>
        /// When LandUseWidth is null this falls on the left edge of the next column rather than a
        /// centre.
        /// </summary>
        public double LandUseCenterX => GridLeftX + LotNoWidth + ClaimantWidth + (LandUseWidth ?? 0) / 2.0;
        public double CoordCenterX => GridLeftX + LotNoWidth + ClaimantWidth + (LandUseWidth ?? 0) + (CoordWidth ?? 0) / 2.0;

        /// <summary>
        /// Right edge of the lot, claimant, land-use and coordinate columns; for the alternate form
        /// it is 9.855 + 12.19 + 39.38 = 61.425.
        /// </summary>
        private double XAfterMainColumns => GridLeftX + LotNoWidth + ClaimantWidth + (LandUseWidth ?? 0) + (CoordWidth ?? 0);
        public double TieLineCenterX => XAfterMainColumns + MonToCornerWidth / 2.0;
        /// <summary>
        /// The first segment column starts after the monument-to-corner column; later columns step
        /// right by SegmentColumnStepX.
        /// </summary>
        public double SegmentStartCenterX => XAfterMainColumns + MonToCornerWidth + SegmentColumnWidth / 2.0;
        public double SegmentColumnStepX => SegmentColumnWidth;
        /// <summary>
        /// The area column follows all SegmentColumnsPerRow segment columns, so changing that count
        /// moves it.
        /// </summary>
        public double AreaCenterX => XAfterMainColumns + MonToCornerWidth + SegmentColumnsPerRow * SegmentColumnWidth + AreaWidth / 2.0;
    }
}
