/*
 * Backs a dialog that chooses between manual and automatic mapping of rivers, water bodies and
 * roads, with draw, easement and right-of-way options and their width texts. The mode flag and the
 * draw and easement flags feed computed enabled properties that have no fields of their own. So
 * every setter that can change them calls UpdateModeState, which rewrites the instructions and
 * raises change notifications for all of them. Both commands end the dialog through RequestClose:
 * Execute records the chosen mode and passes true, and Close passes false.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels
{
    public sealed class RiverWaterBodyDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Manual mode is the default, so all automatic options start disabled even though every
        /// draw and easement flag starts true.
        /// </summary>
        private bool isManualMode = true;
        private bool drawRiver = true;
        private bool drawWaterBody = true;
        private bool drawRoad = true;
        private bool riverEasement = true;
        private bool waterBodyEasement = true;
        private bool roadRightOfWay = true;
        private bool runEasementTrimmer = true;
        /// <summary>
        /// Widths stay as the text the user typed, and nothing in this class parses or checks them.
        /// </summary>
        private string riverEasementWidth = "3.0";
        private string waterBodyEasementWidth = "3.0";
        private string roadRightOfWayWidth = "30.0";
        private string instructions = string.Empty;
        private string lastAction = "No mapping action selected.";

        public RiverWaterBodyDialogViewModel()
        {
            this.ExecuteCommand = new RelayCommand(_ => this.Execute(), null);
            this.CloseCommand = new RelayCommand(_ => this.Close(), null);
            // Instructions starts empty, so this call fills it for the starting mode and announces
            // the derived properties.
            this.UpdateModeState();
        }

        /// <summary>
        /// The argument is true from Execute and false from Close.
        /// </summary>
        public event Action<bool>? RequestClose;

        public ICommand ExecuteCommand { get; }

        public ICommand CloseCommand { get; }

        public bool IsManualMode
        {
            get => this.isManualMode;
            set
            {
                // Derived state is refreshed only when SetProperty returns true, and
                // UpdateModeState then announces IsAutomaticMode for either direction of change.
                if (this.SetProperty(ref this.isManualMode, value, nameof(this.IsManualMode)))
                {
                    if (value)
                        this.OnPropertyChanged(nameof(this.IsAutomaticMode));
                    this.UpdateModeState();
                }
            }
        }

        public bool IsAutomaticMode
        {
            get => !this.isManualMode;
            set
            {
                // Only true is acted on. It sets IsManualMode to false, which runs its
                // notifications and UpdateModeState, while assigning false leaves the mode
                // unchanged.
                if (value)
                    this.IsManualMode = false;
            }
        }

        public string Instructions
        {
            get => this.instructions;
            private set => this.SetProperty(ref this.instructions, value, nameof(this.Instructions));
        }

        public bool AreAutomaticOptionsEnabled => !this.IsManualMode;

        public bool IsDrawRiverEnabled => !this.IsManualMode;

        public bool IsDrawWaterBodyEnabled => !this.IsManualMode;

        public bool IsDrawRoadEnabled => !this.IsManualMode;

        /// <summary>
        /// Each easement option needs automatic mode and its feature drawn. For example, automatic
        /// mode with DrawRiver true and RiverEasement false enables the river easement option but,
        /// by IsRiverEasementWidthEnabled, not its width.
        /// </summary>
        public bool IsRiverEasementEnabled => !this.IsManualMode && this.DrawRiver;

        public bool IsWaterBodyEasementEnabled => !this.IsManualMode && this.DrawWaterBody;

        public bool IsRoadRightOfWayEnabled => !this.IsManualMode && this.DrawRoad;

        /// <summary>
        /// Width fields depend only on the mode and on their own easement or right-of-way flag, not
        /// on the draw flag.
        /// </summary>
        public bool IsRiverEasementWidthEnabled => !this.IsManualMode && this.RiverEasement;

        public bool IsWaterBodyEasementWidthEnabled => !this.IsManualMode && this.WaterBodyEasement;

        public bool IsRoadRightOfWayWidthEnabled => !this.IsManualMode && this.RoadRightOfWay;

        public bool IsEasementTrimmerEnabled => !this.IsManualMode;

        public bool DrawRiver
        {
            get => this.drawRiver;
            set
            {
                // A draw flag decides whether the matching easement option is enabled, so the
                // derived notifications are raised again.
                if (this.SetProperty(ref this.drawRiver, value, nameof(this.DrawRiver)))
                    this.UpdateModeState();
            }
        }

        public bool RiverEasement
        {
            get => this.riverEasement;
            set
            {
                // An easement flag decides whether its width field is enabled.
                if (this.SetProperty(ref this.riverEasement, value, nameof(this.RiverEasement)))
                    this.UpdateModeState();
            }
        }

        public string RiverEasementWidth
        {
            get => this.riverEasementWidth;
            set => this.SetProperty(ref this.riverEasementWidth, value, nameof(this.RiverEasementWidth));
        }

        public bool DrawWaterBody
        {
            get => this.drawWaterBody;
            set
            {
                if (this.SetProperty(ref this.drawWaterBody, value, nameof(this.DrawWaterBody)))
                    this.UpdateModeState();
            }
        }

        public bool WaterBodyEasement
        {
            get => this.waterBodyEasement;
            set
            {
                if (this.SetProperty(ref this.waterBodyEasement, value, nameof(this.WaterBodyEasement)))
                    this.UpdateModeState();
            }
        }

        public string WaterBodyEasementWidth
        {
            get => this.waterBodyEasementWidth;
            set => this.SetProperty(ref this.waterBodyEasementWidth, value, nameof(this.WaterBodyEasementWidth));
        }

        public bool DrawRoad
        {
            get => this.drawRoad;
            set
            {
                if (this.SetProperty(ref this.drawRoad, value, nameof(this.DrawRoad)))
                    this.UpdateModeState();
            }
        }

        public bool RoadRightOfWay
        {
            get => this.roadRightOfWay;
            set
            {
                if (this.SetProperty(ref this.roadRightOfWay, value, nameof(this.RoadRightOfWay)))
                    this.UpdateModeState();
            }
        }

        public string RoadRightOfWayWidth
        {
            get => this.roadRightOfWayWidth;
            set => this.SetProperty(ref this.roadRightOfWayWidth, value, nameof(this.RoadRightOfWayWidth));
        }

        /// <summary>
        /// No derived property depends on this flag, so its setter does not call UpdateModeState.
        /// </summary>
        public bool RunEasementTrimmer
        {
            get => this.runEasementTrimmer;
            set => this.SetProperty(ref this.runEasementTrimmer, value, nameof(this.RunEasementTrimmer));
        }

        /// <summary>
        /// This is worked out on each read, and UpdateModeState announces it whenever the mode may
        /// have changed.
        /// </summary>
        public string OperationMode
            => this.IsManualMode ? "Manual-only mode" : "Automatic generation and assignment mode";

        public string LastAction
        {
            get => this.lastAction;
            private set => this.SetProperty(ref this.lastAction, value, nameof(this.LastAction));
        }

        private void Execute()
        {
            // The message only reports the mode, and no mapping data is produced here.
            this.LastAction = this.IsManualMode
                ? "Manual mapping mode selected. No automatic River, Water Body, or Road data was generated or assigned."
                : "Automatic mapping mode selected. Chainage, Angle, and Direction may be generated and assigned.";
            // LastAction is set before RequestClose, so a listener that reads it sees the new
            // text.
            this.RequestClose?.Invoke(true);
        }

        private void UpdateModeState()
        {
            // Instructions is stored, unlike the enabled flags, so it has to be rewritten here and
            // not just announced.
            this.Instructions = this.IsManualMode
                ? "Manual mode keeps native CAD behavior. Enter selected segments manually and assign the corresponding data yourself without run-time chainage generation."
                : "Automatic mode enables run-time generation and assignment of Chainage, Angle, Direction, optional easements, and optional road right-of-way.";
            // Each computed property below reads the current fields, so one notification each lets
            // bindings query them again. Any new derived property has to be added to this list.
            this.OnPropertyChanged(nameof(this.IsAutomaticMode));
            this.OnPropertyChanged(nameof(this.OperationMode));
            this.OnPropertyChanged(nameof(this.AreAutomaticOptionsEnabled));
            this.OnPropertyChanged(nameof(this.IsDrawRiverEnabled));
            this.OnPropertyChanged(nameof(this.IsDrawWaterBodyEnabled));
            this.OnPropertyChanged(nameof(this.IsDrawRoadEnabled));
            this.OnPropertyChanged(nameof(this.IsRiverEasementEnabled));
            this.OnPropertyChanged(nameof(this.IsWaterBodyEasementEnabled));
            this.OnPropertyChanged(nameof(this.IsRoadRightOfWayEnabled));
            this.OnPropertyChanged(nameof(this.IsRiverEasementWidthEnabled));
            this.OnPropertyChanged(nameof(this.IsWaterBodyEasementWidthEnabled));
            this.OnPropertyChanged(nameof(this.IsRoadRightOfWayWidthEnabled));
            this.OnPropertyChanged(nameof(this.IsEasementTrimmerEnabled));
        }

        private void Close()
        {
            // Closes without changing LastAction.
            this.RequestClose?.Invoke(false);
        }
    }
}
