namespace App.Validation
{
    public sealed partial class ConformanceReportGenerator
    {
        /// <summary>
        /// One report row: a setout point and the nearest stake found for it, or no stake when
        /// none lay within the search radius. Deltas are stake minus setout.
        /// </summary>
        private sealed record ValidationIssue(
            global::App.LotAdjustment.DrawingSurveyPoint SetoutPoint,
            global::App.LotAdjustment.DrawingSurveyPoint? StakePoint,
            double? DeltaNorthing,
            double? DeltaEasting,
            double? Distance,
            bool IsWithinTolerance,
            string Remarks);
    }
}
