/*
 * Backs a settings dialog: it seeds plot scale, text factor, precision formats and five yes/no
 * flags from a string dictionary, and shows a fixed set of layer rows with counts taken from a
 * second dictionary. Table layer, text style and insertion coordinates start at their field values
 * and are only changed by the view. Each of the eight commands takes a snapshot of the current
 * values through Raise and passes it, tagged with its own action, to whoever subscribed to
 * RequestClose. The view model does nothing else with an action, so what each button actually does
 * is up to that subscriber.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels
{
    public sealed class CreateTdTableComplexDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// These initial values are replaced in the constructor for the first ten fields, so the
        /// effective defaults are the fallbacks passed to GetValue there.
        /// </summary>
        private string _currentPlotScale = "1:4800";
        private string _textFactor = "0.000";
        private string _selectedLinearPrecision = "0.000";
        private string _selectedCoordinatePrecision = "0.00";
        private string _selectedAngularPrecision = "00.00.00";
        private bool _includeArea = true;
        private bool _includeClaimant;
        private bool _separateTieLineTable = true;
        private bool _noHorizontalLines = true;
        /// <summary>
        /// Starts false here, but the constructor's fallback is "Yes", so it ends up true unless
        /// the initial values give a non-blank value other than "yes".
        /// </summary>
        private bool _motherLotNamingBoundary;
        /// <summary>
        /// Not read from initialValues, so "0", "STANDARD" and the two empty coordinates are what
        /// the view first shows.
        /// </summary>
        private string _tableLayer = "0";
        private string _textStyle = "STANDARD";
        private string _insertionX = string.Empty;
        private string _insertionY = string.Empty;

        /// <summary>
        /// Backing delegate for the RequestClose event; every command invokes it, and with no
        /// subscriber the null-conditional call makes a command do nothing.
        /// </summary>
        private Action<CreateTdTableComplexDialogResult>? _requestClose;

        private readonly ObservableCollection<string> _linearPrecisionOptions;
        private readonly ObservableCollection<string> _coordinatePrecisionOptions;
        private readonly ObservableCollection<string> _angularPrecisionOptions;
        private readonly ObservableCollection<CreateTdTableComplexLayerRow> _layerRows;

        private readonly System.Windows.Input.ICommand _preferencesCommand;
        private readonly System.Windows.Input.ICommand _generateCommand;
        private readonly System.Windows.Input.ICommand _previewCommand;
        private readonly System.Windows.Input.ICommand _insertCommand;
        private readonly System.Windows.Input.ICommand _exportCommand;
        private readonly System.Windows.Input.ICommand _applyCommand;
        private readonly System.Windows.Input.ICommand _okCommand;
        private readonly System.Windows.Input.ICommand _closeCommand;

        public CreateTdTableComplexDialogViewModel(
            IReadOnlyDictionary<string, string> initialValues,
            IReadOnlyDictionary<string, int> layerCounts)
        {
            // Missing or whitespace-only entries fall back to the default, so {
            // "CurrentPlotScale": "  " } yields "1:4800". A non-blank value is kept as given, even
            // if it is not in the option lists below.
            CurrentPlotScale = GetValue(initialValues, "CurrentPlotScale", "1:4800");
            TextFactor = GetValue(initialValues, "TextFactor", "0.000");
            SelectedLinearPrecision = GetValue(initialValues, "LinearPrecision", "0.000");
            SelectedCoordinatePrecision = GetValue(initialValues, "CoordinatePrecision", "0.00");
            SelectedAngularPrecision = GetValue(initialValues, "AngularPrecision", "00.00.00");

            // Case-insensitive comparison with "Yes": "yes" or "YES" give true, while any other
            // non-blank text, such as "No" or "true", gives false.
            IncludeArea = IsMatch(GetValue(initialValues, "IncludeArea", "Yes"), "Yes");
            IncludeClaimant = IsMatch(GetValue(initialValues, "IncludeClaimant", "No"), "Yes");
            SeparateTieLineTable = IsMatch(GetValue(initialValues, "SeparateTieLineTable", "Yes"), "Yes");
            NoHorizontalLines = IsMatch(GetValue(initialValues, "NoHorizontalLines", "Yes"), "Yes");
            MotherLotNamingBoundary = IsMatch(GetValue(initialValues, "MotherLotNamingBoundary", "Yes"), "Yes");

            _linearPrecisionOptions = new ObservableCollection<string>
            {
                "0.00000",
                "0.0000",
                "0.000",
                "0.00",
                "0.0",
            };

            _coordinatePrecisionOptions = new ObservableCollection<string>
            {
                "0.00000",
                "0.0000",
                "0.000",
                "0.00",
                "0.0",
            };

            _angularPrecisionOptions = new ObservableCollection<string>
            {
                "00.00.00",
                "00.00.0",
                "00.00",
            };

            // BuildLayerRows is a lazy iterator; passing it to the collection constructor runs it
            // once, here.
            _layerRows = new ObservableCollection<CreateTdTableComplexLayerRow>(BuildLayerRows(layerCounts));

            // Every command follows the same pattern: Raise reads the properties at the moment of
            // execution, so the result reflects what the user last entered. The null second
            // argument is passed unchanged to RelayCommand.
            _preferencesCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Preferences)), null);
            _generateCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Generate)), null);
            _previewCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Preview)), null);
            _insertCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Insert)), null);
            _exportCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Export)), null);
            _applyCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Apply)), null);
            _okCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Ok)), null);
            _closeCommand = new RelayCommand(_ => _requestClose?.Invoke(Raise(CreateTdTableComplexDialogAction.Cancel)), null);
        }

        /// <summary>
        /// Custom accessors store handlers on the private delegate, so the commands can invoke it
        /// directly.
        /// </summary>
        public event Action<CreateTdTableComplexDialogResult>? RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ObservableCollection<string> LinearPrecisionOptions => _linearPrecisionOptions;
        public ObservableCollection<string> CoordinatePrecisionOptions => _coordinatePrecisionOptions;
        public ObservableCollection<string> AngularPrecisionOptions => _angularPrecisionOptions;
        public ObservableCollection<CreateTdTableComplexLayerRow> LayerRows => _layerRows;

        public System.Windows.Input.ICommand PreferencesCommand => _preferencesCommand;
        public System.Windows.Input.ICommand GenerateCommand => _generateCommand;
        public System.Windows.Input.ICommand PreviewCommand => _previewCommand;
        public System.Windows.Input.ICommand InsertCommand => _insertCommand;
        public System.Windows.Input.ICommand ExportCommand => _exportCommand;
        public System.Windows.Input.ICommand ApplyCommand => _applyCommand;
        public System.Windows.Input.ICommand OkCommand => _okCommand;
        public System.Windows.Input.ICommand CloseCommand => _closeCommand;

        public string CurrentPlotScale
        {
            get => _currentPlotScale;
            // Null is stored as an empty string, which keeps the Trim calls in Raise from meeting
            // null. The other string setters do the same.
            set => SetProperty(ref _currentPlotScale, value ?? string.Empty);
        }

        public string TextFactor
        {
            get => _textFactor;
            set => SetProperty(ref _textFactor, value ?? string.Empty);
        }

        public string SelectedLinearPrecision
        {
            get => _selectedLinearPrecision;
            set => SetProperty(ref _selectedLinearPrecision, value ?? string.Empty);
        }

        public string SelectedCoordinatePrecision
        {
            get => _selectedCoordinatePrecision;
            set => SetProperty(ref _selectedCoordinatePrecision, value ?? string.Empty);
        }

        public string SelectedAngularPrecision
        {
            get => _selectedAngularPrecision;
            set => SetProperty(ref _selectedAngularPrecision, value ?? string.Empty);
        }

        public bool IncludeArea
        {
            get => _includeArea;
            set => SetProperty(ref _includeArea, value);
        }

        public bool IncludeClaimant
        {
            get => _includeClaimant;
            set => SetProperty(ref _includeClaimant, value);
        }

        public bool SeparateTieLineTable
        {
            get => _separateTieLineTable;
            set => SetProperty(ref _separateTieLineTable, value);
        }

        public bool NoHorizontalLines
        {
            get => _noHorizontalLines;
            set => SetProperty(ref _noHorizontalLines, value);
        }

        public bool MotherLotNamingBoundary
        {
            get => _motherLotNamingBoundary;
            set => SetProperty(ref _motherLotNamingBoundary, value);
        }

        public string TableLayer
        {
            get => _tableLayer;
            set => SetProperty(ref _tableLayer, value ?? string.Empty);
        }

        public string TextStyle
        {
            get => _textStyle;
            set => SetProperty(ref _textStyle, value ?? string.Empty);
        }

        public string InsertionX
        {
            get => _insertionX;
            set => SetProperty(ref _insertionX, value ?? string.Empty);
        }

        public string InsertionY
        {
            get => _insertionY;
            set => SetProperty(ref _insertionY, value ?? string.Empty);
        }

        /// <summary>
        /// Builds an immutable snapshot of the dialog state for one action. String values are
        /// trimmed, so " 1:500 " is reported as "1:500", and an empty insertion coordinate stays
        /// empty. Booleans are passed as they stand.
        /// </summary>
        private CreateTdTableComplexDialogResult Raise(CreateTdTableComplexDialogAction action)
        {
            return new CreateTdTableComplexDialogResult(
                action,
                CurrentPlotScale.Trim(),
                TextFactor.Trim(),
                IncludeArea,
                IncludeClaimant,
                SeparateTieLineTable,
                NoHorizontalLines,
                MotherLotNamingBoundary,
                SelectedLinearPrecision.Trim(),
                SelectedCoordinatePrecision.Trim(),
                SelectedAngularPrecision.Trim(),
                TableLayer.Trim(),
                TextStyle.Trim(),
                InsertionX.Trim(),
                InsertionY.Trim());
        }

        /// <summary>
        /// Always yields exactly six rows in this fixed order, regardless of what layerCounts
        /// holds. Keys not in the list are ignored.
        /// </summary>
        private static IEnumerable<CreateTdTableComplexLayerRow> BuildLayerRows(IReadOnlyDictionary<string, int> layerCounts)
        {
            var layerNames = new[]
            {
                "Lot",
                "Area",
                "TieLine",
                "Bearing",
                "Boundary",
                "Area2",
            };

            foreach (var layerName in layerNames)
            {
                // TryGetValue leaves count at 0 when the key is absent, so { "Lot": 3 } produces
                // Lot=3 and 0 for the other five rows. Keys match with the dictionary's own
                // comparer.
                layerCounts.TryGetValue(layerName, out var count);

                yield return new CreateTdTableComplexLayerRow(
                    layerName,
                    count,
                    GetLayerSource(layerName));
            }
        }

        /// <summary>
        /// Maps a layer name to the label shown in the row's Source column. Every name used by
        /// BuildLayerRows has an entry, and any other name gets an empty string.
        /// </summary>
        private static string GetLayerSource(string layerName)
        {
            return layerName switch
            {
                "Lot" => "Mother Lot Perimeter",
                "Area" => "Mother Lot Area",
                "TieLine" => "Tie Lines",
                "Bearing" => "Boundary Bearings",
                "Boundary" or "Area2" => "Boundary Dimensions",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Treats an absent key, null, empty and whitespace-only values alike by returning
        /// defaultValue. Otherwise the stored value is returned untrimmed.
        /// </summary>
        private static string GetValue(
            IReadOnlyDictionary<string, string> values,
            string key,
            string defaultValue)
        {
            if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Ordinal, case-insensitive equality, so the result does not depend on the current
        /// culture.
        /// </summary>
        private static bool IsMatch(string value, string expected)
        {
            return value.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One read-only row of the layer grid: the layer name, its count (0 when the count was not
    /// supplied) and its source label from GetLayerSource.
    /// </summary>
    public sealed record CreateTdTableComplexLayerRow(
        string Layer,
        int Count,
        string Source);
}
