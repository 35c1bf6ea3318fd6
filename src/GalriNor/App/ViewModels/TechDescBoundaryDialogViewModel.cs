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
    /// <summary>
    /// Dialog state for a lot's boundary technical description; every button closes the dialog and
    /// hands back the action plus a snapshot of the current edits.
    /// </summary>
    public sealed class TechDescBoundaryDialogViewModel : ViewModelBase
    {
        private const int MinimumRowCount = 13;
        private readonly CadOpenDocument? document;
        private readonly BoundaryTechDescService? service;
        private readonly ObservableCollection<string> lotNumbers = new ObservableCollection<string>();
        private readonly ObservableCollection<TechDescBoundaryLineRow> rows = new ObservableCollection<TechDescBoundaryLineRow>();
        private string lotNumber = string.Empty;
        private bool applyConformance;
        private double area;
        private string statusText = "Ready.";
        private bool isLoading;

        /// <summary>
        /// Parameterless form has no document or service, so changing the lot never reloads; it
        /// starts with 13 blank rows.
        /// </summary>
        public TechDescBoundaryDialogViewModel()
        {
            EnsureBlankRows();
            SelectBoundaryCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.SelectBoundary));
            PickVerticesCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.PickVertices));
            ChooseMigrationCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.ChooseMigration));
            BuildSurveyReticuleCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.BuildSurveyReticule));
            DrawBoundaryCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.DrawBoundary));
            PickOnScreenCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.PickOnScreen));
            UseCurrentBoundaryCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.UseCurrentBoundary));
            ValidateSkeletonCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.ValidateSkeleton));
            CloseCommand = new RelayCommand(_ => RaiseRequestClose(TechDescBoundaryDialogAction.Close));
        }

        public TechDescBoundaryDialogViewModel(CadOpenDocument document, BoundaryTechDescService service)
            : this()
        {
            this.document = document;
            this.service = service;
            // Passing null lets the service pick the initial lot.
            Load(service.BuildLoadState(document, null));
        }

        public event Action<TechDescBoundaryDialogResult>? RequestClose;

        public ObservableCollection<string> LotNumbers => lotNumbers;

        public ObservableCollection<TechDescBoundaryLineRow> Rows => rows;

        public ICommand SelectBoundaryCommand { get; }
        public ICommand PickVerticesCommand { get; }
        public ICommand ChooseMigrationCommand { get; }
        public ICommand BuildSurveyReticuleCommand { get; }
        public ICommand DrawBoundaryCommand { get; }
        public ICommand PickOnScreenCommand { get; }
        public ICommand UseCurrentBoundaryCommand { get; }
        public ICommand ValidateSkeletonCommand { get; }
        public ICommand CloseCommand { get; }

        public string LotNumber
        {
            get => lotNumber;
            set
            {
                if (!SetProperty(ref lotNumber, value ?? string.Empty, nameof(LotNumber)))
                {
                    return;
                }

                // Load sets LotNumber itself; without this guard that assignment would start a
                // second load for the same lot. A blank lot keeps the current rows.
                if (!isLoading && document != null && service != null && !string.IsNullOrWhiteSpace(lotNumber))
                {
                    Load(service.GetLoadState(document, lotNumber));
                }
            }
        }

        public bool ApplyConformance { get => applyConformance; set => SetProperty(ref applyConformance, value, nameof(ApplyConformance)); }
        public double Area { get => area; set => SetProperty(ref area, value, nameof(Area)); }
        public string StatusText { get => statusText; private set => SetProperty(ref statusText, value, nameof(StatusText)); }

        /// <summary>
        /// Blank padding rows are included, so the receiver gets every row shown, empty ones
        /// included.
        /// </summary>
        public TechDescBoundaryRequest BuildRequest()
        {
            return new TechDescBoundaryRequest
            {
                SelectedLotNumber = LotNumber,
                ApplyConformance = ApplyConformance,
                Area = Area,
                Lines = rows.Select(row => new TechDescBoundaryLineRequest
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

        private void Load(TechDescBoundaryLoadState state)
        {
            // The flag is reset in finally so that a failing load does not leave lot changes
            // turned off for good.
            isLoading = true;
            try
            {
                lotNumbers.Clear();
                foreach (string number in state.LotNumbers)
                {
                    lotNumbers.Add(number);
                }

                LotNumber = state.SelectedLotNumber;
                ApplyConformance = state.ApplyConformance;
                Area = state.Area;
                rows.Clear();
                foreach (TechDescBoundaryLineRequest line in state.Lines)
                {
                    rows.Add(new TechDescBoundaryLineRow(line));
                }
                // The grid always shows at least 13 rows; loaded lines are padded with blanks.
                while (rows.Count < MinimumRowCount)
                {
                    rows.Add(new TechDescBoundaryLineRow());
                }
                StatusText = state.StatusMessage;
            }
            finally
            {
                isLoading = false;
            }
        }

        private void EnsureBlankRows()
        {
            rows.Clear();
            for (int i = 0; i < MinimumRowCount; i++)
            {
                rows.Add(new TechDescBoundaryLineRow());
            }
        }

        private void RaiseRequestClose(TechDescBoundaryDialogAction action)
        {
            RequestClose?.Invoke(new TechDescBoundaryDialogResult(action, BuildRequest()));
        }
    }
}
