using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Holds the corner treatment dialog's state. It offers three mutually exclusive corner modes
    /// (lines, arc, chamfer) and two mutually exclusive parameter modes (segment or distance). Each
    /// new instance starts from the last accepted options, held in a static field shared by all
    /// instances. OK parses and validates the text fields, remembers the result and raises
    /// RequestClose with it. Cancel raises RequestClose with null and leaves the remembered options
    /// unchanged.
    /// </summary>
    public sealed class CornerTreatmentDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared across every dialog instance and replaced only by a successful OK, so the next
        /// dialog reopens with the last accepted choices.
        /// </summary>
        private static CornerTreatmentOptions lastSelection = new CornerTreatmentOptions(CornerTreatmentMode.Chamfer, CornerTreatmentParameterMode.Radius, 2.0, 2.0, false);

        private bool isLinesMode;
        private bool isArcMode;
        private bool isChamferMode;
        private bool useSegments;
        private bool useDistance;
        private string radiusText;
        private string valueText;
        private bool applyToAll;
        private string statusText = string.Empty;

        public CornerTreatmentDialogViewModel()
        {
            isLinesMode = lastSelection.IsLinesMode;
            isArcMode = lastSelection.IsArcMode;
            isChamferMode = lastSelection.IsChamferMode;
            useSegments = lastSelection.UseSegments;
            // Distance mode is simply the opposite of segment mode when options are restored.
            useDistance = !lastSelection.UseSegments;
            radiusText = lastSelection.FilletRadius.ToString(CultureInfo.InvariantCulture);
            valueText = lastSelection.ParameterValue.ToString(CultureInfo.InvariantCulture);
            applyToAll = lastSelection.ApplyToAll;

            // If the stored options name no mode, the dialog falls back to chamfer so one mode is
            // selected.
            if (!isLinesMode && !isArcMode && !isChamferMode)
            {
                isChamferMode = true;
            }

            // Chamfer allows only distance, which matches what the IsChamferMode setter enforces.
            if (isChamferMode)
            {
                useDistance = true;
                useSegments = false;
            }

            OkCommand = new RelayCommand(_ => OnOk(), _ => true);
            CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null), _ => true);
        }

        public event Action<CornerTreatmentDialogResult> RequestClose;

        public ICommand OkCommand { get; }

        public ICommand CancelCommand { get; }

        public bool IsLinesMode
        {
            get => isLinesMode;
            set
            {
                // Setting true clears the other two modes through their setters. Setting false
                // selects nothing else, so all three can briefly be false. The enabled-state
                // notifications below are raised even when nothing changed.
                if (SetProperty(ref isLinesMode, value) && value)
                {
                    IsArcMode = false;
                    IsChamferMode = false;
                }

                OnPropertyChanged(nameof(IsRadiusEnabled));
                OnPropertyChanged(nameof(IsSegmentOptionEnabled));
            }
        }

        public bool IsArcMode
        {
            get => isArcMode;
            set
            {
                if (SetProperty(ref isArcMode, value) && value)
                {
                    IsLinesMode = false;
                    IsChamferMode = false;
                }

                OnPropertyChanged(nameof(IsRadiusEnabled));
                OnPropertyChanged(nameof(IsSegmentOptionEnabled));
            }
        }

        public bool IsChamferMode
        {
            get => isChamferMode;
            set
            {
                if (SetProperty(ref isChamferMode, value) && value)
                {
                    IsLinesMode = false;
                    IsArcMode = false;
                    // Chamfer forces distance mode, and IsSegmentOptionEnabled turns false, so
                    // segment mode cannot be chosen with chamfer.
                    IsDistanceMode = true;
                    IsSegmentMode = false;
                }

                OnPropertyChanged(nameof(IsRadiusEnabled));
                OnPropertyChanged(nameof(IsSegmentOptionEnabled));
            }
        }

        public bool IsSegmentMode
        {
            get => useSegments;
            set
            {
                // Segment and distance clear each other only when one is set to true. Setting
                // either to false can leave both false, which OK treats as Radius.
                if (SetProperty(ref useSegments, value) && value)
                {
                    IsDistanceMode = false;
                }
            }
        }

        public bool IsDistanceMode
        {
            get => useDistance;
            set
            {
                if (SetProperty(ref useDistance, value) && value)
                {
                    IsSegmentMode = false;
                }
            }
        }

        public bool IsRadiusEnabled => IsLinesMode;

        public bool IsSegmentOptionEnabled => !IsChamferMode;

        public string RadiusText
        {
            get => radiusText;
            set => SetProperty(ref radiusText, value);
        }

        public string ValueText
        {
            get => valueText;
            set => SetProperty(ref valueText, value);
        }

        public bool ApplyToAll
        {
            get => applyToAll;
            set => SetProperty(ref applyToAll, value);
        }

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value);
        }

        private void OnOk()
        {
            // Text that cannot be parsed becomes 0, so the checks below reject it. Parsing uses
            // the invariant culture with the Float style, so "2,5" fails and is rejected while
            // "2.5" is accepted.
            if (!double.TryParse(RadiusText, NumberStyles.Float, CultureInfo.InvariantCulture, out var radius))
            {
                radius = 0.0;
            }

            if (!double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                value = 0.0;
            }

            // Radius is checked only in lines mode. In arc or chamfer mode, a radius of "abc"
            // passes through as 0.
            if (IsLinesMode && radius <= 0.0)
            {
                StatusText = "Enter a radius greater than 0 for lines fillet.";
                return;
            }

            // Chamfer gets its own message; the general check that follows also requires a
            // positive value in every other mode.
            if (IsChamferMode && value <= 0.0)
            {
                StatusText = "Enter a chamfer greater than 0.";
                return;
            }

            if (value <= 0.0)
            {
                StatusText = "Enter a value greater than 0 for the corner treatment.";
                return;
            }

            // Lines maps to CornerLines and arc to FilletArc; any other state, including no mode
            // set, maps to Chamfer. The parameter is Segment only when segment mode is on,
            // otherwise Radius.
            var result = new CornerTreatmentOptions(
                IsLinesMode ? CornerTreatmentMode.CornerLines : IsArcMode ? CornerTreatmentMode.FilletArc : CornerTreatmentMode.Chamfer,
                IsSegmentMode ? CornerTreatmentParameterMode.Segment : CornerTreatmentParameterMode.Radius,
                radius,
                value,
                ApplyToAll);

            lastSelection = result;

            RequestClose?.Invoke(new CornerTreatmentDialogResult(result));
        }
    }
}
