/*
 * Reads imported survey points from a drawing through PointListBlockSync into editable text rows.
 * It filters those rows by point group and search text. Adds, edits and deletions stay in memory
 * until Apply validates every row and sends all of them in a single ApplyPointListChanges call.
 * After each successful apply the rows are reloaded from the drawing. Closing reports whether any
 * apply succeeded during the dialog's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

using GalriNor.App.CAD.Entities;
using App.LotAdjustment;
using CadImport;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels
{
    public sealed class PointListDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Sentinel first entry of Groups. Selecting it disables group filtering, and it is the
        /// fallback whenever a selection is blank or no longer present.
        /// </summary>
        public const string AllGroupsKey = "All";

        private readonly CadDrawing drawing;
        private readonly PointListBlockSync blockSync;
        private readonly ObservableCollection<PointListRowViewModel> allRows;
        private readonly ObservableCollection<PointListRowViewModel> filteredRows;
        private readonly ObservableCollection<string> groups;
        private readonly ICommand addCommand;
        private readonly ICommand deleteCommand;
        private readonly ICommand applyCommand;
        private readonly ICommand closeCommand;
        /// <summary>
        /// Drawing entities of deleted rows, held until ApplyChanges. LoadRows clears this list, so
        /// a reload discards deletions that were never applied.
        /// </summary>
        private readonly List<ScBlockReference> pendingDeletions = new List<ScBlockReference>();
        private string selectedGroup = AllGroupsKey;
        private string searchText = string.Empty;
        private PointListRowViewModel selectedRow;
        private string statusText = string.Empty;
        /// <summary>
        /// Set only after a successful ApplyChanges, so Close reports true even if later edits are
        /// left unapplied.
        /// </summary>
        private bool hasApplied;

        public PointListDialogViewModel(CadDrawing drawing, PointListBlockSync service = null)
        {
            this.drawing = drawing;
            // Uses a fresh PointListBlockSync when the caller supplies none.
            blockSync = service ?? new PointListBlockSync();
            allRows = new ObservableCollection<PointListRowViewModel>();
            filteredRows = new ObservableCollection<PointListRowViewModel>();
            groups = new ObservableCollection<string> { AllGroupsKey };
            addCommand = new RelayCommand(_ => AddPoint(), null);
            deleteCommand = new RelayCommand(_ => DeleteSelectedPoint(), null);
            applyCommand = new RelayCommand(_ => ApplyChanges(), null);
            closeCommand = new RelayCommand(_ => RequestClose?.Invoke(hasApplied), null);
            LoadRows();
        }

        public event Action<bool> RequestClose;

        public ObservableCollection<PointListRowViewModel> AllRows => allRows;
        public ObservableCollection<PointListRowViewModel> FilteredRows => filteredRows;
        public ObservableCollection<string> Groups => groups;

        public ICommand AddCommand => addCommand;
        public ICommand DeleteCommand => deleteCommand;
        public ICommand ApplyCommand => applyCommand;
        public ICommand CloseCommand => closeCommand;

        public string SelectedGroup
        {
            get => selectedGroup;
            set
            {
                // Null or blank values map to the sentinel, so the filter always has a concrete
                // key.
                if (SetProperty(ref selectedGroup, string.IsNullOrWhiteSpace(value) ? AllGroupsKey : value))
                {
                    ApplyFilter();
                }
            }
        }

        public string SearchText
        {
            get => searchText;
            set
            {
                // Null becomes empty so that ApplyFilter can call Trim safely.
                if (SetProperty(ref searchText, value ?? string.Empty))
                {
                    ApplyFilter();
                }
            }
        }

        public PointListRowViewModel SelectedRow
        {
            get => selectedRow;
            set => SetProperty(ref selectedRow, value);
        }

        public string StatusText
        {
            get => statusText;
            private set
            {
                if (SetProperty(ref statusText, value))
                {
                    OnPropertyChanged(nameof(HasStatus));
                }
            }
        }

        public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

        /// <summary>
        /// Groups are rebuilt before filtering, so the filter never runs against a group that
        /// vanished with the reload.
        /// </summary>
        private void LoadRows()
        {
            AllRows.Clear();
            pendingDeletions.Clear();
            foreach (ImportedPointRecord point in blockSync.ReadImportedPoints(drawing))
            {
                AllRows.Add(ToRow(point));
            }

            RefreshGroups();
            ApplyFilter();
        }

        private static PointListRowViewModel ToRow(ImportedPointRecord point)
        {
            return new PointListRowViewModel
            {
                Entity = point.Entity,
                PointNumber = point.PointNumber,
                Easting = Format(point.Easting),
                Northing = Format(point.Northing),
                Elevation = Format(point.Elevation),
                Description = point.Description,
                Group = point.PointGroup
            };
        }

        /// <summary>
        /// Uses the invariant culture so values display with a '.' decimal point, for example
        /// 1234.5 as "1234.5" in any locale.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the field directly instead of using the SelectedGroup setter, so ApplyFilter is
        /// not triggered here. Each caller runs ApplyFilter itself afterwards. The previous
        /// selection survives if any group still matches it case-insensitively.
        /// </summary>
        private void RefreshGroups()
        {
            string selected = SelectedGroup;
            Groups.Clear();
            Groups.Add(AllGroupsKey);
            foreach (string group in AllRows
                         .Select(row => row.Group)
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(group => group, StringComparer.OrdinalIgnoreCase))
            {
                Groups.Add(group);
            }

            selectedGroup = Groups.Contains(selected, StringComparer.OrdinalIgnoreCase) ? selected : AllGroupsKey;
            OnPropertyChanged(nameof(SelectedGroup));
        }

        private void ApplyFilter()
        {
            string query = SearchText.Trim();
            FilteredRows.Clear();
            foreach (PointListRowViewModel row in AllRows)
            {
                // Group matching is case-insensitive. The trimmed query matches point numbers or
                // descriptions by substring, so " 10 " finds both "101" and "A10".
                bool groupMatches = SelectedGroup == AllGroupsKey || string.Equals(row.Group, SelectedGroup, StringComparison.OrdinalIgnoreCase);
                bool searchMatches = query.Length == 0
                    || row.PointNumber.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || row.Description.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (groupMatches && searchMatches)
                {
                    FilteredRows.Add(row);
                }
            }
        }

        /// <summary>
        /// Adding needs the point block definition in the drawing. The new row has no Entity, and
        /// ApplyChanges treats that as a point to create. It joins the selected group, or a
        /// localized default group when the sentinel is selected. The search is cleared through the
        /// field, so filtering runs once and the new row is visible before it is selected.
        /// </summary>
        private void AddPoint()
        {
            if (!blockSync.HasBlockDefinition(drawing))
            {
                StatusText = StringTable.EPJ();
                return;
            }

            PointListRowViewModel row = new PointListRowViewModel
            {
                Group = SelectedGroup == AllGroupsKey ? StringTable.BHB() : SelectedGroup
            };
            AllRows.Add(row);
            RefreshGroups();
            searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            ApplyFilter();
            SelectedRow = row;
            StatusText = StringTable.EPj();
        }

        /// <summary>
        /// Only rows backed by a drawing entity are queued for deletion. Unsaved new rows are
        /// simply dropped.
        /// </summary>
        private void DeleteSelectedPoint()
        {
            if (SelectedRow == null)
            {
                StatusText = StringTable.EPK();
                return;
            }

            PointListRowViewModel row = SelectedRow;
            AllRows.Remove(row);
            if (row.Entity != null)
            {
                pendingDeletions.Add(row.Entity);
            }

            SelectedRow = null;
            RefreshGroups();
            ApplyFilter();
            StatusText = StringTable.EPk();
        }

        /// <summary>
        /// Every row is validated before anything is written. The first row with an unparsable
        /// coordinate, or a new row without a point number, stops the apply and leaves the drawing
        /// and pendingDeletions untouched. After the write, the rows are reloaded so that new
        /// points pick up their entities.
        /// </summary>
        private void ApplyChanges()
        {
            List<PointListEditedEntry> editedEntries = new List<PointListEditedEntry>();
            List<(PointListRowViewModel Row, PointListNewEntry Entry)> newEntriesCaptured = new List<(PointListRowViewModel, PointListNewEntry)>();

            foreach (PointListRowViewModel row in AllRows)
            {
                if (!TryGetNumbers(row, out double easting, out double northing, out double elevation))
                {
                    StatusText = StringTable.EPL() + row.PointNumber + StringTable.EPl();
                    return;
                }

                if (row.Entity != null)
                {
                    editedEntries.Add(new PointListEditedEntry(row.Entity, row.PointNumber, easting, northing, elevation, row.Description, row.Group));
                }
                else
                {
                    // For new points (Entity == null), require non-empty point number.
                    if (string.IsNullOrWhiteSpace(row.PointNumber))
                    {
                        StatusText = StringTable.EPM();
                        return;
                    }
                    newEntriesCaptured.Add((row, new PointListNewEntry(row.PointNumber, easting, northing, elevation, row.Description, row.Group)));
                }
            }

            blockSync.ApplyPointListChanges(drawing, editedEntries, [.. newEntriesCaptured.Select(pair => pair.Entry)], pendingDeletions);
            pendingDeletions.Clear();
            hasApplied = true;
            StatusText = $"{StringTable.EPm()}{editedEntries.Count}{StringTable.EPN()}{newEntriesCaptured.Count}{StringTable.EPn()}";

            LoadRows();
        }

        /// <summary>
        /// The non-short-circuiting &amp; makes all three parses run, so every out parameter is
        /// assigned even when an earlier one fails.
        /// </summary>
        private static bool TryGetNumbers(PointListRowViewModel row, out double easting, out double northing, out double elevation)
        {
            return TryParse(row.Easting, out easting)
                & TryParse(row.Northing, out northing)
                & TryParse(row.Elevation, out elevation);
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture. For example, "1234,5"
        /// fails under the invariant culture because Float does not allow a thousands separator,
        /// but it parses as 1234.5 under a culture that uses a comma decimal separator.
        /// </summary>
        private static bool TryParse(string value, out double result)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }
    }
}
