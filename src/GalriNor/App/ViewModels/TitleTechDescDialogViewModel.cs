/*
 * Backs a dialog that edits a lot's title technical description: a list of lot numbers, the lot's
 * metadata fields and a grid of line rows. Both constructors start with 13 blank rows and four
 * commands. Each command only raises RequestClose with its action and a request built from the
 * current state. When built with a document and service, the view model loads the initial state.
 * Choosing a different lot reloads from the service. The isLoadingLotMetadata flag stops Load's
 * own assignment of SelectedLotNumber from starting a second load.
 */
using GalriNor.App.CAD.Services;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TiePoints;

namespace GalriNor.App.ViewModels
{
    public sealed class TitleTechDescDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used, in which case changing the selected lot
        /// never triggers a load.
        /// </summary>
        private readonly CadOpenDocument? document;
        private readonly TitleTechDescService? adapter;
        private readonly ObservableCollection<string> lotNumbers = new ObservableCollection<string>();
        private readonly ObservableCollection<TitleTechDescLineRow> rows = new ObservableCollection<TitleTechDescLineRow>();
        private string selectedLotNumber = string.Empty;
        private double area;
        private string octNo = string.Empty;
        private string owner = string.Empty;
        private string dateOct = string.Empty;
        private string statusText = "Ready.";
        /// <summary>
        /// Set for the duration of Load so that assigning SelectedLotNumber there does not recurse
        /// into LoadForLot.
        /// </summary>
        private bool isLoadingLotMetadata;

        public TitleTechDescDialogViewModel()
        {
            // Gives the grid 13 empty rows before any data arrives.
            EnsureBlankRows();
            RefreshBoundaryCommand = new RelayCommand(_ => RaiseRequestClose(TitleTechDescDialogAction.RefreshBoundary));
            RefreshOctCommand = new RelayCommand(_ => RaiseRequestClose(TitleTechDescDialogAction.RefreshOct));
            SaveCommand = new RelayCommand(_ => RaiseRequestClose(TitleTechDescDialogAction.Save));
            CloseCommand = new RelayCommand(_ => RaiseRequestClose(TitleTechDescDialogAction.Close));
        }

        public TitleTechDescDialogViewModel(CadOpenDocument document, TitleTechDescService adapter)
            : this()
        {
            this.document = document;
            this.adapter = adapter;
            // Runs after this(), so the loaded state replaces the blank rows and sets the status
            // text.
            Load(adapter.LoadTitleTechDescriptions(document, null));
        }

        /// <summary>
        /// The subscriber receives the chosen action together with a snapshot of the form and
        /// performs the actual work and closing.
        /// </summary>
        public event Action<TitleTechDescDialogResult>? RequestClose;

        public ObservableCollection<string> LotNumbers => lotNumbers;

        public ObservableCollection<TitleTechDescLineRow> Rows => rows;

        public ICommand RefreshBoundaryCommand { get; }

        public ICommand RefreshOctCommand { get; }

        public ICommand SaveCommand { get; }

        public ICommand CloseCommand { get; }

        public string SelectedLotNumber
        {
            get => selectedLotNumber;
            set
            {
                // Null is stored as empty; when the value is unchanged, the method returns early
                // and no reload happens.
                if (!SetProperty(ref selectedLotNumber, value ?? string.Empty, nameof(SelectedLotNumber)))
                {
                    return;
                }

                if (isLoadingLotMetadata)
                {
                    return;
                }

                // A blank selection or a view model without a document or service keeps the
                // current fields and rows.
                if (document != null && adapter != null && !string.IsNullOrWhiteSpace(selectedLotNumber))
                {
                    Load(adapter.LoadForLot(document, selectedLotNumber));
                }
            }
        }
        public double Area { get => area; set => SetProperty(ref area, value, nameof(Area)); }
        public string OctNo { get => octNo; set => SetProperty(ref octNo, value ?? string.Empty, nameof(OctNo)); }
        public string Owner { get => owner; set => SetProperty(ref owner, value ?? string.Empty, nameof(Owner)); }
        public string DateOct { get => dateOct; set => SetProperty(ref dateOct, value ?? string.Empty, nameof(DateOct)); }
        public string StatusText { get => statusText; private set => SetProperty(ref statusText, value, nameof(StatusText)); }

        /// <summary>
        /// Replaces the lot list, the metadata, the rows and the status text from one load state.
        /// </summary>
        private void Load(TitleTechDescLoadState state)
        {
            isLoadingLotMetadata = true;
            try
            {
                lotNumbers.Clear();
                foreach (string lotNumber in state.LotNumbers)
                {
                    lotNumbers.Add(lotNumber);
                }

                // Because isLoadingLotMetadata is set, this assignment updates the field without
                // calling LoadForLot again.
                SelectedLotNumber = state.SelectedLotNumber;
                Area = state.Area;
                OctNo = state.OctNo;
                Owner = state.Owner;
                DateOct = state.DateOct;
                rows.Clear();
                foreach (TitleTechDescLineRequest line in state.Lines)
                {
                    rows.Add(new TitleTechDescLineRow(line));
                }
                // Pads the grid to 13 rows: 5 loaded lines get 8 blank rows appended, while 20
                // lines are kept as 20 and none are removed.
                if (rows.Count == 0)
                {
                    EnsureBlankRows();
                }
                else if (rows.Count < 13)
                {
                    for (int i = rows.Count; i < 13; i++)
                    {
                        rows.Add(new TitleTechDescLineRow());
                    }
                }
                StatusText = state.StatusMessage;
            }
            finally
            {
                // In finally, so the guard is cleared even if a load step throws and later
                // selection changes still reload.
                isLoadingLotMetadata = false;
            }
        }

        private void EnsureBlankRows()
        {
            rows.Clear();
            for (int i = 0; i < 13; i++)
            {
                rows.Add(new TitleTechDescLineRow());
            }
        }

        /// <summary>
        /// Copies every row, blank padding rows included, into new line requests; ToArray fixes the
        /// set, so later grid edits do not change a request that has already been raised.
        /// </summary>
        private TitleTechDescRequest Request()
        {
            return new TitleTechDescRequest
            {
                SelectedLotNumber = SelectedLotNumber,
                Area = Area,
                OctNo = OctNo,
                Owner = Owner,
                DateOct = DateOct,
                Lines = rows.Select(row => new TitleTechDescLineRequest
                {
                    From = row.From,
                    To = row.To,
                    Ns = row.Ns,
                    Degrees = row.Degrees,
                    Minutes = row.Minutes,
                    Ew = row.Ew,
                    Distance = row.Distance,
                    FromY = row.FromY,
                    FromX = row.FromX,
                    ToY = row.ToY,
                    ToX = row.ToX,
                    Adjoining = row.Adjoining,
                }).ToArray(),
            };
        }

        private void RaiseRequestClose(TitleTechDescDialogAction action)
        {
            // The null-conditional call skips building the request when there is no subscriber.
            RequestClose?.Invoke(new TitleTechDescDialogResult(action, Request()));
        }
    }
}
