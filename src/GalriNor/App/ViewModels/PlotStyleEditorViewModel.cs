/*
 * Edits one plot style table taken from a PlotStyleStore. The constructor picks the table name,
 * fills Styles with one row per plot style ordered by AciColor, fills Lineweights with formatted
 * millimetre values and selects the first row. The commands call private methods: Save writes the
 * current table back to the store, SaveAs switches to a renamed clone and saves it, and
 * SaveAndClose and Cancel raise RequestClose. The table field is shared state that SaveAs
 * replaces, so every later save writes the copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PlatformLaunchers;
using GalriNor.App.Helpers;
using Workflows;

namespace GalriNor.App.ViewModels
{
    public sealed class PlotStyleEditorViewModel : ViewModelBase
    {
        private readonly PlotStyleStore styleManager;
        private readonly ObservableCollection<PlotStyleColorViewModel> styles = new();
        private readonly ObservableCollection<string> outputColorModes = new() { "Use object color", "Off", "Custom" };
        private readonly ObservableCollection<string> lineweights = new();
        private readonly ObservableCollection<string> linetypeOptions = new()
        {
            "Default", "Solid", "Dashed", "Dot", "DashDot"
        };
        private readonly ObservableCollection<string> lineendStyleOptions = new() { "Default", "Round", "Butt", "Square", "Diamond" };
        private readonly ObservableCollection<string> linejoinStyleOptions = new() { "Default", "Round", "Miter", "Bevel", "Diamond" };
        private readonly ObservableCollection<string> fillStyleOptions = new() { "Default", "Solid", "Hatch", "Pattern", "None" };
        private readonly Func<IReadOnlyList<double>, Task<IReadOnlyList<double>>> showLineweightEditor;

        private PlotStyleTable table;
        private PlotStyleColorViewModel selectedStyle;
        private Action<string> closeRequested;
        private readonly ICommand saveCommand;
        private readonly ICommand saveAndCloseCommand;
        private readonly ICommand cancelCommand;
        private readonly ICommand saveAsCommand;
        private readonly ICommand editLineweightsCommand;

        public PlotStyleEditorViewModel(PlotStyleStore manager, string tableName, Func<IReadOnlyList<double>, Task<IReadOnlyList<double>>> showLineweightEditorAsync)
        {
            styleManager = manager;
            showLineweightEditor = showLineweightEditorAsync;
            // A blank name, or the default table's display name, is replaced by the name from
            // StringTable.bHn() before the lookup; any other name is passed through unchanged.
            table = manager.GetStyle(string.IsNullOrWhiteSpace(tableName) || tableName == global::Localization.StringTable.DefaultPlotStyleTableName()
                ? global::Localization.StringTable.bHn()
                : tableName);

            PopulateStyles();
            // PopulateStyles has already run, so this selects the row with the lowest AciColor, or
            // null when the table has no plot styles.
            selectedStyle = Styles.FirstOrDefault();

            saveCommand = new RelayCommand(_ => Save());
            saveAndCloseCommand = new RelayCommand(_ => SaveAndClose());
            // Cancel passes null while SaveAndClose passes the table name, which lets listeners
            // tell the two apart; with no handlers attached nothing happens.
            cancelCommand = new RelayCommand(_ => closeRequested?.Invoke(null));
            saveAsCommand = new RelayCommand(_ => SaveAs());
            editLineweightsCommand = new AsyncRelayCommand(_ => EditLineweightsAsync());
        }

        /// <summary>
        /// The accessors forward to the private delegate so that the commands can invoke
        /// closeRequested directly with the null-conditional call.
        /// </summary>
        public event Action<string> RequestClose
        {
            add => closeRequested += value;
            remove => closeRequested -= value;
        }

        public Func<IReadOnlyList<double>, Task<IReadOnlyList<double>>> ShowLineweightEditorAsync => showLineweightEditor;

        public string Title => "Plot Style: " + table.Name;

        public string TableName => table.Name;

        public ObservableCollection<PlotStyleColorViewModel> Styles => styles;

        public ObservableCollection<string> OutputColorModes => outputColorModes;

        public ObservableCollection<string> Lineweights => lineweights;

        public ObservableCollection<string> LinetypeOptions => linetypeOptions;

        public ObservableCollection<string> LineEndStyleOptions => lineendStyleOptions;

        public ObservableCollection<string> LineJoinStyleOptions => linejoinStyleOptions;

        public ObservableCollection<string> FillStyleOptions => fillStyleOptions;

        public ICommand SaveCommand => saveCommand;
        public ICommand SaveAndCloseCommand => saveAndCloseCommand;

        public PlotStyleColorViewModel SelectedStyle
        {
            get => selectedStyle;
            set => SetProperty(ref selectedStyle, value, nameof(SelectedStyle));
        }

        public ICommand CancelCommand => cancelCommand;

        public ICommand SaveAsCommand => saveAsCommand;

        public ICommand EditLineweightsCommand => editLineweightsCommand;

        private void Save()
        {
            styleManager.SaveStyle(table);
        }

        private void SaveAs()
        {
            // Finds the first free copy name, compared without regard to case: for "Mono.ctb" it
            // tries "Mono_Copy.ctb", then "Mono_Copy1.ctb", "Mono_Copy2.ctb" and so on until a
            // name is not in the store's list.
            var baseName = System.IO.Path.GetFileNameWithoutExtension(table.Name);
            var newName = baseName + "_Copy.ctb";
            var suffix = 1;
            var existingNames = styleManager.ListStyleNames(false, false);
            while (existingNames.Contains(newName, StringComparer.OrdinalIgnoreCase))
            {
                newName = $"{baseName}_Copy{suffix}.ctb";
                suffix++;
            }
            // From here on the clone is the edited table, and Title and TableName are raised after
            // the save so that bindings show the new name.
            table = table.Clone(newName);
            Save();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(TableName));
        }

        private async Task EditLineweightsAsync()
        {
            // The callback receives the current widths, and a null result means the dialog was
            // dismissed, leaving the table untouched.
            var edited = await ShowLineweightEditorAsync(table.LineweightsMm);
            if (edited != null)
            {
                // The table keeps its widths in ascending order, and the display list is rebuilt
                // from it.
                table.LineweightsMm = edited.OrderBy(v => v).ToList();
                PopulateLineweights();
            }
        }

        private void PopulateStyles()
        {
            Styles.Clear();
            foreach (var style in table.PlotStyles.OrderBy(s => s.AciColor))
            {
                Styles.Add(new PlotStyleColorViewModel(style));
            }

            PopulateLineweights();
        }

        private void PopulateLineweights()
        {
            Lineweights.Clear();
            // The values are sorted again here because a table loaded from the store may hold them
            // in any order.
            foreach (var lw in table.LineweightsMm.OrderBy(v => v))
            {
                // The invariant culture keeps a dot separator in every locale, so 0.3 shows as
                // "0.30 mm" and 0.25 as "0.25 mm".
                Lineweights.Add(lw.ToString("0.00", CultureInfo.InvariantCulture) + " mm");
            }
        }

        private void SaveAndClose()
        {
            // The table is saved before the handlers run, so listeners get the name only after the
            // write.
            Save();
            closeRequested?.Invoke(table.Name);
        }
    }
}
