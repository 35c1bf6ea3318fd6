/*
 * A dialog view model where the user picks one of six certification modes, checks the
 * certification and reloads the drawing file, then closes the dialog. Each command runs a private
 * handler that calls delegates supplied by the host. Handler outcomes go into StatusMessage, and
 * problems also go to the warning-dialog delegate. Closing raises RequestClose with a result
 * holding the chosen mode on OK, or null on Close.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// 도면등록 설정 다이얼로그 ViewModel
    /// 타이틀/무제/확인서 선택
    /// </summary>
    public sealed class PlanCertificationDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// These delegates come from the host screen, which is where reloading, validation and
        /// warning dialogs are actually done.
        /// </summary>
        private readonly Func<Task> _reloadAction;
        private readonly Func<CertificationCheckResult> _validateCertificationAction;
        private readonly Func<string, string, Task> _showWarningDialog;
        /// <summary>
        /// Backing delegate for the RequestClose event. It stays null until a listener subscribes,
        /// which is why it is invoked with ?.Invoke.
        /// </summary>
        private Action<PlanCertificationDialogResult> _requestClose;
        private readonly ICommand _okCommand;
        private readonly ICommand _closeCommand;
        private readonly ICommand _titleInfoCommand;
        private readonly ICommand _checkCommand;
        /// <summary>
        /// The dialog starts with the Titled option selected.
        /// </summary>
        private PlanCertificationMode _selectedMode = PlanCertificationMode.Titled;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Placeholder delegates for use without a host: reload and warnings do nothing, and
        /// validation always reports invalid with zero inconsistencies, so a check shows the
        /// placeholder message.
        /// </summary>
        public PlanCertificationDialogViewModel()
            : this(
                static () => Task.CompletedTask,
                static () => new CertificationCheckResult(false, "미리보기 모드", "MPLAN 화면에서 다시 열어 주세요.", 0),
                static (_, _) => Task.CompletedTask)
        {
        }

        public PlanCertificationDialogViewModel(
            Func<Task> reloadAction,
            Func<CertificationCheckResult> validateCertificationAction,
            Func<string, string, Task> showWarningDialog)
        {
            _reloadAction = reloadAction;
            _validateCertificationAction = validateCertificationAction;
            _showWarningDialog = showWarningDialog;
            // OK and Close finish at once, while title info and check await their delegates
            // through the async command.
            _okCommand = new RelayCommand(_ => OnOk());
            _closeCommand = new RelayCommand(_ => OnClose());
            _titleInfoCommand = new AsyncRelayCommand(_ => OnTitleInfoAsync());
            _checkCommand = new AsyncRelayCommand(_ => OnCheckAsync());
        }

        public event Action<PlanCertificationDialogResult> RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ICommand OkCommand => _okCommand;
        public ICommand CloseCommand => _closeCommand;
        public ICommand TitleInfoCommand => _titleInfoCommand;
        public ICommand CheckCommand => _checkCommand;

        public PlanCertificationMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                // SetProperty returns true only when the value changes. All six Is flags are then
                // raised so every bound option refreshes, including the one that was just
                // unchecked.
                if (SetProperty(ref _selectedMode, value))
                {
                    OnPropertyChanged(nameof(IsTitled));
                    OnPropertyChanged(nameof(IsUntitled));
                    OnPropertyChanged(nameof(IsApproved));
                    OnPropertyChanged(nameof(IsConsoSub));
                    OnPropertyChanged(nameof(IsCorrection));
                    OnPropertyChanged(nameof(IsDarJoint));
                }
            }
        }

        public bool IsTitled
        {
            get => SelectedMode == PlanCertificationMode.Titled;
            // False is ignored. When the user moves from Titled to Untitled, the binding sets
            // IsUntitled to true, which changes the mode, and IsTitled to false, which does
            // nothing, so the mode is not overwritten.
            set { if (value) SelectedMode = PlanCertificationMode.Titled; }
        }

        public bool IsUntitled
        {
            get => SelectedMode == PlanCertificationMode.Untitled;
            set { if (value) SelectedMode = PlanCertificationMode.Untitled; }
        }

        public bool IsApproved
        {
            get => SelectedMode == PlanCertificationMode.Approved;
            set { if (value) SelectedMode = PlanCertificationMode.Approved; }
        }

        public bool IsConsoSub
        {
            get => SelectedMode == PlanCertificationMode.ConsoSub;
            set { if (value) SelectedMode = PlanCertificationMode.ConsoSub; }
        }

        public bool IsCorrection
        {
            get => SelectedMode == PlanCertificationMode.Correction;
            set { if (value) SelectedMode = PlanCertificationMode.Correction; }
        }

        public bool IsDarJoint
        {
            get => SelectedMode == PlanCertificationMode.DarJoint;
            set { if (value) SelectedMode = PlanCertificationMode.DarJoint; }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // Null becomes empty, and HasStatusMessage is raised only when the text actually
                // changes.
                if (SetProperty(ref _statusMessage, value ?? string.Empty))
                    OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        private async Task OnCheckAsync()
        {
            try
            {
                // Validation runs synchronously before anything is awaited.
                var result = _validateCertificationAction();
                // For example, an invalid result with 3 inconsistencies shows a count message,
                // while an invalid result with 0 shows the result's own message.
                StatusMessage = result.IsValid
                    ? "확인서 인쇄 가능 상태입니다."
                    : result.InconsistencyCount > 0
                        ? $"{result.InconsistencyCount}건의 불일치가 있습니다."
                        : result.Message;
                // The dialog is shown whether or not the result is valid.
                await _showWarningDialog(result.Title, result.Message);
            }
            catch (Exception ex)
            {
                StatusMessage = $"도면파일 재불러오기 실패: {ex.Message}";
                await _showWarningDialog("오류", $"도면파일 재불러오기 실패: {ex.Message}");
            }
        }

        private async Task OnTitleInfoAsync()
        {
            try
            {
                // Awaited so the success message appears only after the reload has finished.
                await _reloadAction();
                StatusMessage = "도면파일을 재불러왔습니다.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"도면파일을 재불러오는 중 오류가 발생했습니다: {ex.Message}";
                await _showWarningDialog("오류", $"도면파일을 재불러오는 중 오류가 발생했습니다: {ex.Message}");
            }
        }

        private void OnOk()
        {
            // A non-null result carries the selected mode, while OnClose passes null, so listeners
            // can tell the two kinds of close apart.
            _requestClose?.Invoke(new PlanCertificationDialogResult(SelectedMode));
        }

        private void OnClose()
        {
            _requestClose?.Invoke(null);
        }
    }
}
