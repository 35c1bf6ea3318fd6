/*
 * Edits object snap settings in a dialog. The constructor copies a given settings object, or
 * defaults when none is given, into bindable flags and a tolerance. The tolerance is edited as
 * text, and each change to that text is parsed and range-checked, which sets a validation message
 * that disables ApplyCommand while it is non-blank. Apply validates once more and raises
 * RequestClose with a new settings object built from the flags and the last accepted tolerance,
 * while Cancel raises it with null.
 */
namespace GalriNor.App.ViewModels
{
    using GalriNor.App.CAD.Models;
    using GalriNor.App.Helpers;
    using System;
    using System.Globalization;
    using System.Windows.Input;

    public sealed class ObjectSnapSettingsDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// These are inclusive bounds for the snap tolerance in screen pixels, used both to clamp
        /// the incoming value and to validate typed text.
        /// </summary>
        private const float MinimumToleranceScreenPixels = 4f;
        private const float MaximumToleranceScreenPixels = 50f;

        private bool _enabled;
        private bool _endpoint;
        private bool _midpoint;
        private bool _center;
        private bool _intersection;
        private bool _perpendicular;
        private bool _nearest;
        private bool _insertion;
        private bool _node;
        /// <summary>
        /// _toleranceText holds the typed text, while _snapToleranceScreenPixels changes only when
        /// that text passes validation. While the text is invalid, the stored number keeps the last
        /// accepted value.
        /// </summary>
        private string _toleranceText;
        private string _validationMessage = string.Empty;
        private float _snapToleranceScreenPixels;

        /// <summary>
        /// <see langword="null"/> は Cancel(変更を適用しない)を意味する。それ以外は編集確定済みのスナップ設定。
        /// </summary>
        public event Action<OsnapSettings?>? RequestClose;

        public ObjectSnapSettingsDialogViewModel(OsnapSettings? settings)
        {
            var snapshot = settings ?? new OsnapSettings();
            _enabled = snapshot.Enabled;
            _endpoint = snapshot.Endpoint;
            _midpoint = snapshot.Midpoint;
            _center = snapshot.Center;
            _intersection = snapshot.Intersection;
            _perpendicular = snapshot.Perpendicular;
            _nearest = snapshot.Nearest;
            _insertion = snapshot.Insertion;
            _node = snapshot.Node;
            // A tolerance of zero or below falls back to 12 before clamping. For example, 0
            // becomes 12, 2 becomes 4 and 80 becomes 50.
            _snapToleranceScreenPixels = Math.Clamp(
                snapshot.SnapToleranceScreenPixels <= 0f ? 12f : snapshot.SnapToleranceScreenPixels,
                MinimumToleranceScreenPixels,
                MaximumToleranceScreenPixels);
            // The text is formatted with the invariant culture, so it parses back the same way in
            // ValidateAndStoreTolerance.
            _toleranceText = _snapToleranceScreenPixels.ToString(CultureInfo.InvariantCulture);

            // Apply is enabled only while CanApply holds, and RefreshCommandState makes the
            // command re-query it.
            ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply);
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        public ICommand ApplyCommand { get; }

        public ICommand CancelCommand { get; }

        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }

        public bool Endpoint
        {
            get => _endpoint;
            set => SetProperty(ref _endpoint, value);
        }

        public bool Midpoint
        {
            get => _midpoint;
            set => SetProperty(ref _midpoint, value);
        }

        public bool Center
        {
            get => _center;
            set => SetProperty(ref _center, value);
        }

        public bool Intersection
        {
            get => _intersection;
            set => SetProperty(ref _intersection, value);
        }

        public bool Perpendicular
        {
            get => _perpendicular;
            set => SetProperty(ref _perpendicular, value);
        }

        public bool Nearest
        {
            get => _nearest;
            set => SetProperty(ref _nearest, value);
        }

        public bool Insertion
        {
            get => _insertion;
            set => SetProperty(ref _insertion, value);
        }

        public bool Node
        {
            get => _node;
            set => SetProperty(ref _node, value);
        }

        public string ToleranceText
        {
            get => _toleranceText;
            set
            {
                // Null is stored as an empty string, which then fails parsing. Validation runs
                // only when the text actually changes.
                if (!SetProperty(ref _toleranceText, value ?? string.Empty))
                {
                    return;
                }

                ValidateAndStoreTolerance();
            }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            private set
            {
                // HasValidationMessage is derived from this message, so its change notification is
                // raised alongside it.
                if (SetProperty(ref _validationMessage, value))
                {
                    OnPropertyChanged(nameof(HasValidationMessage));
                }
            }
        }

        public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

        /// <summary>
        /// CanApply is the opposite of HasValidationMessage, so any non-blank message blocks Apply.
        /// </summary>
        public bool CanApply => string.IsNullOrWhiteSpace(ValidationMessage);

        /// <summary>
        /// The settings use the stored tolerance rather than the text, so they carry the last
        /// accepted value.
        /// </summary>
        public OsnapSettings CreateSettings()
        {
            return new OsnapSettings
            {
                Enabled = Enabled,
                Endpoint = Endpoint,
                Midpoint = Midpoint,
                Center = Center,
                Intersection = Intersection,
                Perpendicular = Perpendicular,
                Node = Node,
                Insertion = Insertion,
                Nearest = Nearest,
                SnapToleranceScreenPixels = _snapToleranceScreenPixels,
            };
        }

        private void Apply()
        {
            // Validation runs again before closing, so Apply only closes when the current text is
            // valid and has been stored.
            ValidateAndStoreTolerance();
            if (!CanApply)
            {
                return;
            }

            RequestClose?.Invoke(CreateSettings());
        }

        private void ValidateAndStoreTolerance()
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so a decimal point is
            // accepted and a comma is not. For example, "12.5" parses and "12,5" fails. Values
            // such as NaN or infinity parse but are rejected by the finiteness check.
            if (!float.TryParse(
                    ToleranceText,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                || !float.IsFinite(parsed))
            {
                ValidationMessage = "吸着公差には有限の数値を入力してください。";
                RefreshCommandState();
                return;
            }

            // The range is inclusive, so 4 and 50 are accepted. Values such as 3.9 and 50.1 are
            // rejected and leave the stored tolerance unchanged.
            if (parsed < MinimumToleranceScreenPixels
                || parsed > MaximumToleranceScreenPixels)
            {
                ValidationMessage =
                    $"吸着公差は {MinimumToleranceScreenPixels:0} から {MaximumToleranceScreenPixels:0} px の範囲で入力してください。";
                RefreshCommandState();
                return;
            }

            _snapToleranceScreenPixels = parsed;
            ValidationMessage = string.Empty;
            RefreshCommandState();
        }

        private void RefreshCommandState()
        {
            // CanExecuteChanged is raised only when the command is a RelayCommand, but the
            // CanApply notification is raised in every case.
            if (ApplyCommand is RelayCommand relayCommand)
            {
                relayCommand.RaiseCanExecuteChanged();
            }

            OnPropertyChanged(nameof(CanApply));
        }

        private void Cancel()
        {
            // Cancel は「変更を適用しない」を意味し、null でサブスクライバー側を Cancel へ畳み込む。
            RequestClose?.Invoke(null);
        }
    }
}
