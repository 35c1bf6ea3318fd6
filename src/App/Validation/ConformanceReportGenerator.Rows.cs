namespace App.Validation
{
    public sealed partial class ConformanceReportGenerator
    {
        /// <summary>
        /// One report row: a setout point and the nearest stake found for it, or no stake when
        /// none lay within the search radius. Deltas are stake minus setout.
        /// </summary>
        private sealed record ValidationIssue(
            global::App.LotAdjustment.SurveyPoint2 SetoutPoint,
            global::App.LotAdjustment.SurveyPoint2? StakePoint,
            double? DeltaNorthing,
            double? DeltaEasting,
            double? Distance,
            bool IsWithinTolerance,
            string Remarks);
    }
}
