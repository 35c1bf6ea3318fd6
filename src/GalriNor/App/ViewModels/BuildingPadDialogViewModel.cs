/*
 * Holds the editable state of a building-pad dialog: the elevation, the TIN flag and the layer
 * name, which can be seeded from a string dictionary of hints. The layer name is the only field
 * that is checked. Every change to it recomputes a validation message and asks the OK command to
 * re-query whether it may run, and both steps rely on TinSurfaceService.IsValidTinName. The view
 * binds to the properties and commands and listens to RequestClose, which reports true for OK and
 * false for cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Captures the fields needed for a building pad: its elevation,
    /// whether it is used for the TIN, and the layer name it goes on.
    /// </summary>
    public sealed class BuildingPadDialogViewModel : ViewModelBase
    {
        private decimal _zValue;
        /// <summary>
        /// These defaults hold unless a hint overrides them: TIN use starts on and the layer is
        /// "Building Pad".
        /// </summary>
        private bool _makeTinable = true;
        private string _layerName = "Building Pad";
        private string _layerNameValidationMessage = string.Empty;
        private Action<bool>? _requestClose;
        private readonly ICommand _okCommand;
        private readonly ICommand _cancelCommand;

        public BuildingPadDialogViewModel()
            : this(null)
        {
        }

        public BuildingPadDialogViewModel(IReadOnlyDictionary<string, string>? values)
        {
            if (values is not null)
            {
                // Hints are written straight to the fields, so no change notifications fire and no
                // validation runs while the object is being built.
                ApplyHint(values);
            }

            _okCommand = new RelayCommand(_ => OnOk(), _ => CanOk());
            _cancelCommand = new RelayCommand(_ => OnCancel(), null);
            // Runs once here because ApplyHint bypasses the LayerName setter that normally
            // validates, so the message matches the hinted or default name from the start.
            ValidateLayerName();
        }

        /// <summary>Fires when the dialog should close; <c>true</c> = OK, <c>false</c> = cancel.</summary>
        public event Action<bool>? RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ICommand OkCommand => _okCommand;
        public ICommand CancelCommand => _cancelCommand;

        public string LayerNameValidationMessage
        {
            get => _layerNameValidationMessage;
            private set
            {
                // Also raises HasLayerNameValidationMessage so bindings on the derived flag
                // refresh, and raises nothing when the message is unchanged.
                if (SetProperty(ref _layerNameValidationMessage, value))
                {
                    OnPropertyChanged(nameof(HasLayerNameValidationMessage));
                }
            }
        }

        public bool HasLayerNameValidationMessage => !string.IsNullOrWhiteSpace(LayerNameValidationMessage);

        public decimal ZValue
        {
            get => _zValue;
            set => SetProperty(ref _zValue, value);
        }

        public bool MakeTinable
        {
            get => _makeTinable;
            set => SetProperty(ref _makeTinable, value);
        }

        public string LayerName
        {
            get => _layerName;
            set
            {
                // Null is stored as empty text, which validation then reports as required.
                // Revalidation and the CanExecuteChanged nudge happen only when the value actually
                // changed.
                if (SetProperty(ref _layerName, value ?? string.Empty))
                {
                    ValidateLayerName();
                    (_okCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        private void OnOk()
        {
            // Rechecks the name because Execute can be called without first consulting CanExecute.
            if (!CanOk())
            {
                return;
            }

            _requestClose?.Invoke(true);
        }

        private void OnCancel()
        {
            _requestClose?.Invoke(false);
        }

        private bool CanOk()
        {
            // The service alone decides whether OK is enabled. The blank-name message from
            // ValidateLayerName does not take part in this decision.
            return TinSurfaceService.IsValidTinName(LayerName);
        }

        private void ValidateLayerName()
        {
            string trimmed = LayerName;
            // A blank or whitespace-only name gets the required message before the service is
            // consulted. Any other name gets the "already exists" text whenever the service
            // rejects it.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                LayerNameValidationMessage = "Layer name is required.";
                return;
            }

            LayerNameValidationMessage = TinSurfaceService.IsValidTinName(trimmed)
                ? string.Empty
                : "Layer name already exists.";
        }

        /// <summary>
        /// Each hint is optional and is ignored when missing or unparsable, leaving the field
        /// default. For example, "ZValue"="12.5" sets 12.5 under invariant culture on any locale,
        /// "MakeTinable"="False" turns TIN use off, and "LayerName"="  Pad A " becomes "Pad A". A
        /// whitespace-only name keeps "Building Pad".
        /// </summary>
        private void ApplyHint(IReadOnlyDictionary<string, string> values)
        {
            if (values.TryGetValue("ZValue", out string? zText) &&
                decimal.TryParse(zText, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal z))
            {
                _zValue = z;
            }

            if (values.TryGetValue("MakeTinable", out string? makeText) &&
                bool.TryParse(makeText, out bool makeTinable))
            {
                _makeTinable = makeTinable;
            }

            if (values.TryGetValue("LayerName", out string? layerText) &&
                !string.IsNullOrWhiteSpace(layerText))
            {
                _layerName = layerText.Trim();
            }
        }
    }
}
