/*
 * Holds one reported result as a flat set of text fields. Each property starts as an empty string,
 * so code reading a new instance sees no nulls unless a caller assigns one.
 */
namespace CloudSync2
{
    public sealed class Finding
    {
        public string Severity { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Parcel { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string DrawingSource { get; set; } = string.Empty;
        public string ExpectedValue { get; set; } = string.Empty;
        public string DrawingStatus { get; set; } = string.Empty;
        public string ReportStatus { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
    }

}
