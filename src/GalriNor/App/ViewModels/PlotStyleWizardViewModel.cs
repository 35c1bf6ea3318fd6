/*
 * Walks the user through three steps while keeping step flags and command availability in sync
 * with CurrentStepIndex and FileName. StartMode is one enum value exposed as six radio-style
 * booleans. Finish passes the file name, the mode and a mode-specific source to
 * PlotStyleStore.CreateStyle. On success it raises RequestClose with the created table's name. On
 * failure it leaves the wizard open and shows the exception message in StatusText.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using GalriNor.App.Helpers;

using Localization;
using PlatformLaunchers;
using TiePoints;
using Workflows;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Three-step wizard (begin, file name, finish) that creates a plot style table through
    /// PlotStyleStore and reports the new table's name through RequestClose, or null on cancel.
    /// </summary>
    public sealed class PlotStyleWizardViewModel : ViewModelBase
    {
        /// <summary>
        /// Lists existing tables for the clone picker, supplies the target folder for FinishSummary
        /// and creates the table in Finish.
        /// </summary>
        private readonly PlotStyleStore styleManager;
        private int currentStepIndex;
        private PlotStyleMode startMode;
        private string fileName = "New.stb";
        private string selectedCloneSource;
        private string importJsonPresetPath = string.Empty;
        private string statusText = string.Empty;
        private readonly ObservableCollection<string> existingTables;
        private readonly ICommand backCommand;
        private readonly ICommand nextCommand;
        private readonly ICommand cancelCommand;
        private readonly ICommand finishCommand;

        /// <summary>
        /// The store's existing style names fill the clone list. The clone source is preselected by
        /// a case-insensitive match on cloneSourceName. A non-blank cloneSourceName also switches
        /// the wizard into clone mode with a suggested file name.
        /// </summary>
        public PlotStyleWizardViewModel(PlotStyleStore styleManager, string cloneSourceName = null)
        {
            this.styleManager = styleManager;
            ObservableCollection<string> values = new ObservableCollection<string>();
            foreach (string standardFile in styleManager.ListStyleNames(false, false))
            {
                values.Add(standardFile);
            }

            existingTables = values;
            // If cloneSourceName is not in the list, for example "Missing.stb" against tables
            // "A.stb" and "B.stb", the first table "A.stb" is selected instead. An empty list
            // leaves the source null.
            selectedCloneSource = ExistingTables.FirstOrDefault(x => x.Equals(cloneSourceName, StringComparison.OrdinalIgnoreCase))
                  ?? ExistingTables.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(cloneSourceName))
            {
                StartMode = PlotStyleMode.ThirdAlt;
                // The commands are not created yet at this point. The FileName setter's
                // null-conditional RaiseCanExecuteChanged calls are therefore skipped here, not
                // dereferenced.
                FileName = CreateSuggestedName(cloneSourceName);
            }

            backCommand = new RelayCommand(_ => MovePrevious(), _ => CanMoveBack);
            nextCommand = new RelayCommand(_ => MoveNext(), _ => CanMoveNext);
            // Cancel reports null so the caller can tell it apart from a created table's name.
            cancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null), null);
            finishCommand = new RelayCommand(_ => Finish(), _ => CanFinish);
        }

        public event Action<string> RequestClose;

        public ObservableCollection<string> ExistingTables => existingTables;
        public ICommand BackCommand => backCommand;
        public ICommand NextCommand => nextCommand;
        public ICommand CancelCommand => cancelCommand;
        public ICommand FinishCommand => finishCommand;

        public int CurrentStepIndex
        {
            get => currentStepIndex;
            set
            {
                // Clamping keeps the index in 0..2, so MoveNext at step 2 computes 3, clamps back
                // to 2, and SetProperty sees no change and skips RefreshState.
                if (SetProperty(ref currentStepIndex, Math.Clamp(value, 0, 2), nameof(CurrentStepIndex)))
                {
                    RefreshState();
                }
            }
        }

        public bool IsBeginStep => CurrentStepIndex == 0;
        public bool IsFileNameStep => CurrentStepIndex == 1;
        public bool IsFinishStep => CurrentStepIndex == 2;
        public bool CanMoveBack => CurrentStepIndex > 0;
        /// <summary>
        /// Next is available only on steps 0 and 1, and only while the file name is non-blank.
        /// Finish is available only on step 2 under the same name rule.
        /// </summary>
        public bool CanMoveNext => CurrentStepIndex < 2 && !string.IsNullOrWhiteSpace(FileName);
        public bool CanFinish => CurrentStepIndex == 2 && !string.IsNullOrWhiteSpace(FileName);

        public PlotStyleMode StartMode
        {
            get => startMode;
            set
            {
                // All six flags derive from startMode, so each must be re-notified. Otherwise
                // radio buttons bound to the previously selected mode would stay checked.
                if (SetProperty(ref startMode, value))
                {
                    OnPropertyChanged(nameof(StartFromScratch));
                    OnPropertyChanged(nameof(UseSeltaNo));
                    OnPropertyChanged(nameof(UseMonochrome));
                    OnPropertyChanged(nameof(UseGrayscale));
                    OnPropertyChanged(nameof(ImportJsonPreset));
                    OnPropertyChanged(nameof(CloneExisting));
                }
            }
        }

        /// <summary>
        /// Setting false is ignored, so unchecking one radio button never clears the mode. Only
        /// checking another button changes it.
        /// </summary>
        public bool StartFromScratch
        {
            get => StartMode == PlotStyleMode.First;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.First;
                }
            }
        }

        public bool UseSeltaNo
        {
            get => StartMode == PlotStyleMode.FirstAlt;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.FirstAlt;
                }
            }
        }

        public bool UseMonochrome
        {
            get => StartMode == PlotStyleMode.Second;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.Second;
                }
            }
        }

        public bool UseGrayscale
        {
            get => StartMode == PlotStyleMode.SecondAlt;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.SecondAlt;
                }
            }
        }

        public bool ImportJsonPreset
        {
            get => StartMode == PlotStyleMode.Third;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.Third;
                }
            }
        }

        public bool CloneExisting
        {
            get => StartMode == PlotStyleMode.ThirdAlt;
            set
            {
                if (value)
                {
                    StartMode = PlotStyleMode.ThirdAlt;
                }
            }
        }

        public string FileName
        {
            get => fileName;
            set
            {
                // CanMoveNext and CanFinish both read FileName, so their notifications and the two
                // commands' CanExecute must be refreshed whenever the name changes.
                if (SetProperty(ref fileName, value))
                {
                    OnPropertyChanged(nameof(CanMoveNext));
                    OnPropertyChanged(nameof(CanFinish));
                    ((RelayCommand)NextCommand)?.RaiseCanExecuteChanged();
                    ((RelayCommand)FinishCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedCloneSource
        {
            get => selectedCloneSource;
            set => SetProperty(ref selectedCloneSource, value);
        }

        public string ImportJsonPresetPath
        {
            get => importJsonPresetPath;
            set => SetProperty(ref importJsonPresetPath, value);
        }

        /// <summary>
        /// Joins localized text, the store-normalized file name and the styles folder. Its change
        /// notification comes only from RefreshState on a step change.
        /// </summary>
        public string FinishSummary => StringTable.EPg() + PlotStyleStore.NormalizeStyleFileName(FileName, StringTable.EPH()) + StringTable.bQH() + styleManager.PlotStylesFolder;

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value);
        }

        private void MovePrevious()
        {
            CurrentStepIndex--;
        }
        
        private void MoveNext()
        {
            CurrentStepIndex++;
        }

        /// <summary>
        /// Only clone mode and import mode pass a source to CreateStyle: clone passes the selected
        /// table name and import passes the JSON preset path. Every other mode passes null. Any
        /// exception from creation is caught and its message shown, so the dialog stays open for
        /// another try.
        /// </summary>
        private void Finish()
        {
            try
            {
                string clonePath = StartMode switch
                {
                    PlotStyleMode.ThirdAlt => SelectedCloneSource,
                    PlotStyleMode.Third => ImportJsonPresetPath,
                    _ => null
                };

                PlotStyleTable file = styleManager.CreateStyle(FileName, StartMode, clonePath);
                // Reports the name on the table returned by the store, not the raw FileName text.
                RequestClose?.Invoke(file.Name);
            }
            catch (Exception exception)
            {
                StatusText = exception.Message;
            }
        }

        /// <summary>
        /// Recomputes every step-dependent property and command state after CurrentStepIndex
        /// changes. Without this, the view and buttons would keep showing the previous step.
        /// </summary>
        private void RefreshState()
        {
            OnPropertyChanged(nameof(IsBeginStep));
            OnPropertyChanged(nameof(IsFileNameStep));
            OnPropertyChanged(nameof(IsFinishStep));
            OnPropertyChanged(nameof(CanMoveBack));
            OnPropertyChanged(nameof(CanMoveNext));
            OnPropertyChanged(nameof(CanFinish));
            OnPropertyChanged(nameof(FinishSummary));
            ((RelayCommand)BackCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)NextCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)FinishCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// For example, "Mono.stb" becomes "Mono_Copy.stb" and "a.b.stb" becomes "a.b_Copy.stb". A
        /// name with an empty base, such as ".stb", falls back to "New.stb".
        /// </summary>
        private static string CreateSuggestedName(string sourceName)
        {
            string baseName = System.IO.Path.GetFileNameWithoutExtension(sourceName);
            return string.IsNullOrWhiteSpace(baseName) ? "New.stb" : baseName + "_Copy.stb";
        }
    }
}
