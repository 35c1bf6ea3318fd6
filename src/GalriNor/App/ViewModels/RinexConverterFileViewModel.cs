/*
 * Holds the state of one input file in the RINEX converter. The input path and its file name are
 * fixed when the object is built. The detected format, both output paths, the status and the
 * message are settable strings that go through SetProperty, so bound views are notified of
 * changes. Each of these setters turns null into an empty string, so readers never see null.
 */
namespace GalriNor.App.ViewModels
{
    public sealed class RinexConverterFileViewModel : ViewModelBase
    {
        private readonly string inputPath;
        private readonly string fileName;
        /// <summary>
        /// These starting texts show until detection or processing updates the row.
        /// </summary>
        private string detectedFormat = "Detecting";
        private string outputObservationPath = string.Empty;
        private string outputNavigationPath = string.Empty;
        private string status = "Queued";
        private string message = string.Empty;

        public RinexConverterFileViewModel(string inputPath)
        {
            this.inputPath = inputPath;
            // Path.GetFileName keeps only the last segment of the path, so C:\data\a.obs gives
            // a.obs.
            this.fileName = System.IO.Path.GetFileName(inputPath);
        }

        public string InputPath => this.inputPath;

        public string FileName => this.fileName;

        public string DetectedFormat
        {
            get => this.detectedFormat;
            set => this.SetProperty(ref this.detectedFormat, value ?? string.Empty, nameof(this.DetectedFormat));
        }

        public string OutputObservationPath
        {
            get => this.outputObservationPath;
            set => this.SetProperty(ref this.outputObservationPath, value ?? string.Empty, nameof(this.OutputObservationPath));
        }

        public string OutputNavigationPath
        {
            get => this.outputNavigationPath;
            set => this.SetProperty(ref this.outputNavigationPath, value ?? string.Empty, nameof(this.OutputNavigationPath));
        }

        public string Status
        {
            get => this.status;
            set => this.SetProperty(ref this.status, value ?? string.Empty, nameof(this.Status));
        }

        public string Message
        {
            get => this.message;
            set => this.SetProperty(ref this.message, value ?? string.Empty, nameof(this.Message));
        }
    }
}
