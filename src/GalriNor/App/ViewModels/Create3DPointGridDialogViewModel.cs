/*
 * Collects settings for building a grid of 3D points over a chosen TIN surface, with optional
 * elevation labels. The constructor reads TIN names through TinSurfaceService and text style names
 * from the drawing, so it needs a non-null engine. OK validates fields in order; the first failure
 * writes StatusText and stops, and success raises RequestClose with a Save result. Close raises
 * RequestClose with a Close result built from fixed defaults.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CadImport;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels
{
    public sealed class Create3DPointGridDialogViewModel : ViewModelBase
    {
        private string selectedTinName;
        private string spacingXText = "10";
        private string spacingYText = "10";
        private bool addElevationLabel;
        private string selectedTextStyle;
        private string textHeightText = "2";
        private string labelPrecisionText = "2";
        private string offsetXText = "0";
        private string offsetYText = "0";
        private string rotationText = "0";
        private string statusText = string.Empty;

        public Create3DPointGridDialogViewModel(CadDrawing engine)
        {
            var tinService = new TinSurfaceService();
            foreach (var tin in tinService.GetTinSurfaces(engine))
            {
                // An unnamed TIN is listed as "TIN " plus its handle. Names are trimmed, and later
                // names that match an earlier one ignoring case are dropped. For example, "Ground"
                // followed by "ground " keeps only "Ground".
                var name = string.IsNullOrWhiteSpace(tin.Surface.Name) ? "TIN " + tin.Handle : tin.Surface.Name.Trim();
                if (!TinNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    TinNames.Add(name);
                }
            }

            // Blank style names are dropped, and duplicates are collapsed ignoring case.
            foreach (var style in engine.TextStyles.Styles.Select(style => style.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                TextStyles.Add(style);
            }

            // This is null when the drawing has no TINs; OK then reports that a TIN must be
            // selected.
            selectedTinName = TinNames.FirstOrDefault();
            // Prefers a style named "DelicaMetric" ignoring case, then the first style, else null.
            selectedTextStyle = TextStyles.FirstOrDefault(style => style.Equals("DelicaMetric", StringComparison.OrdinalIgnoreCase)) ?? TextStyles.FirstOrDefault();

            OkCommand = new RelayCommand(_ => OnOk(), _ => true);
            // The Close result carries fixed defaults (10, 10, 2, 2, zero offsets and rotation),
            // not the values typed in the fields. Only the TIN and text style selections are
            // carried over.
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(new Create3DPointGridDialogResult(Create3DPointGridDialogAction.Close, SelectedTinName ?? string.Empty, 10.0, 10.0, false, SelectedTextStyle ?? "DelicaMetric", 2.0, 2, 0.0, 0.0, 0.0)), _ => true);
        }

        public ObservableCollection<string> TinNames { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> TextStyles { get; } = new ObservableCollection<string>();

        public ICommand OkCommand { get; }

        public ICommand CloseCommand { get; }

        public event Action<Create3DPointGridDialogResult> RequestClose;

        public string SelectedTinName
        {
            get => selectedTinName;
            set => SetProperty(ref selectedTinName, value, nameof(SelectedTinName));
        }

        public string SpacingYText
        {
            get => spacingYText;
            set => SetProperty(ref spacingYText, value, nameof(SpacingYText));
        }

        public string SpacingXText
        {
            get => spacingXText;
            set => SetProperty(ref spacingXText, value, nameof(SpacingXText));
        }

        public bool AddElevationLabel
        {
            get => addElevationLabel;
            set => SetProperty(ref addElevationLabel, value, nameof(AddElevationLabel));
        }

        public string SelectedTextStyle
        {
            get => selectedTextStyle;
            set => SetProperty(ref selectedTextStyle, value, nameof(SelectedTextStyle));
        }

        public string TextHeightText
        {
            get => textHeightText;
            set => SetProperty(ref textHeightText, value, nameof(TextHeightText));
        }

        public string LabelPrecisionText
        {
            get => labelPrecisionText;
            set => SetProperty(ref labelPrecisionText, value, nameof(LabelPrecisionText));
        }

        public string OffsetXText
        {
            get => offsetXText;
            set => SetProperty(ref offsetXText, value, nameof(OffsetXText));
        }

        public string OffsetYText
        {
            get => offsetYText;
            set => SetProperty(ref offsetYText, value, nameof(OffsetYText));
        }

        public string RotationText
        {
            get => rotationText;
            set => SetProperty(ref rotationText, value, nameof(RotationText));
        }

        public string StatusText
        {
            get => statusText;
            private set => SetProperty(ref statusText, value);
        }

        private void OnOk()
        {
            StatusText = string.Empty;

            if (string.IsNullOrWhiteSpace(SelectedTinName))
            {
                StatusText = "Select a TIN name to export.";
                return;
            }

            if (!TryParsePositiveNumber(SpacingXText, out var spacingX))
            {
                StatusText = "X Spacing must be a number greater than zero.";
                return;
            }

            if (!TryParsePositiveNumber(SpacingYText, out var spacingY))
            {
                StatusText = "Y Spacing must be a number greater than zero.";
                return;
            }

            // These defaults go into the result when labels are off; the label fields are then not
            // parsed at all, so invalid text in them is ignored.
            var textHeight = 2.0;
            var labelPrecision = 2;
            var offsetX = 0.0;
            var offsetY = 0.0;
            var rotation = 0.0;
            if (AddElevationLabel)
            {
                if (!TryParsePositiveNumber(TextHeightText, out textHeight))
                {
                    StatusText = "Text Height must be a number greater than zero.";
                    return;
                }

                // Zero is allowed. For example, " 3 " gives 3, "-1" parses but is rejected, and
                // "2.5" fails the Integer style.
                if (!int.TryParse(LabelPrecisionText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out labelPrecision) || labelPrecision < 0)
                {
                    StatusText = "Label Precision must be a zero or positive whole number.";
                    return;
                }

                if (!TryParseNumber(OffsetXText, out offsetX))
                {
                    StatusText = "Offset X must be a number.";
                    return;
                }

                if (!TryParseNumber(OffsetYText, out offsetY))
                {
                    StatusText = "Offset Y must be a number.";
                    return;
                }

                if (!TryParseNumber(RotationText, out rotation))
                {
                    StatusText = "Rotation Angle must be a number.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(SelectedTextStyle))
                {
                    StatusText = "Select a Text Style for elevation labels.";
                    return;
                }
            }

            // The TIN name is trimmed. A missing text style falls back to "DelicaMetric", which
            // can only happen here when labels are off.
            var result = new Create3DPointGridDialogResult(Create3DPointGridDialogAction.Save, SelectedTinName.Trim(), spacingX, spacingY, AddElevationLabel, SelectedTextStyle ?? "DelicaMetric", textHeight, labelPrecision, offsetX, offsetY, rotation);
            RequestClose?.Invoke(result);
        }

        /// <summary>
        /// Zero is rejected as well as negatives. For example, "0" fails, while "1e1" passes as 10
        /// because the Float style allows exponents.
        /// </summary>
        private static bool TryParsePositiveNumber(string value, out double parsed)
        {
            return TryParseNumber(value, out parsed) && parsed > 0.0;
        }

        private static bool TryParseNumber(string value, out double parsed)
        {
            // Uses the invariant culture, so a decimal comma such as "10,5" fails to parse.
            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
        }
    }
}
