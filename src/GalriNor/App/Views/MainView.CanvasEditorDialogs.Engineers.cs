/*
 * Shows the GeodeticEngineerInfo, ApprovingSignatory and DarSignatory dialogs modally and reports
 * whether the user confirmed. Each looping method binds a dialog to the caller's view model and
 * reads SelectedAction once the window closes. If the user chose Ok but Validate fails, or the
 * created record is not valid, it shows a new dialog on the same view model; any other action ends
 * the loop. When no owner Window is available, the method calls a Template…Form method instead and
 * reads the outcome from SelectedAction. ShowDarSignatoryDialog always takes that template path
 * and has no loop.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    /// <summary>
    /// hnu() is asked for the owner again on every round, so the fallback can also be taken on a
    /// later round. Worked case: Ok with a bad entry makes Validate false, neither return fires,
    /// and the dialog is shown again; Cancel then leaves SelectedAction not Ok, and the method
    /// returns false.
    /// </summary>
    private async Task<bool> ShowGeodeticEngineerInfoDialog(GeodeticEngineerInfoDialogViewModel viewModel)
    {
        // Built before the loop and replaced after every showing, so each round opens a dialog
        // instance that has not been closed yet.
        var dialog = new GeodeticEngineerInfoDialog
        {
            DataContext = viewModel
        };

        while (true)
        {
            // Reset so a value left from an earlier call or round is not read as this round's
            // choice.
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            if (hnu() is not Avalonia.Controls.Window owner)
            {
                // The call's return value is not used. SelectedAction starts at None, so the
                // result is true only if it is Ok when the form returns. The as cast gives null
                // when RC.xm.zkr() is not a WindowLevel.
                Views.TemplateGeodeticEngineerInfoDialogForm.eqs(viewModel, RC.xm.zkr() as WindowLevel?);
                return viewModel.SelectedAction == SeltaNoDialogAction.Ok;
            }

            owner.Activate();
            // Error text from an earlier round is cleared before the dialog opens again.
            viewModel.InputErrorText = null;
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            // The dialog is bound to the same view model each round, so the fields the user typed
            // are kept after a failed validation.
            await dialog.ShowDialog<object?>(owner);
            dialog = new GeodeticEngineerInfoDialog { DataContext = viewModel };
            // && stops at the first false operand, so Validate runs only after Ok.
            if (viewModel.SelectedAction == SeltaNoDialogAction.Ok &&
                viewModel.Validate())
            {
                return true;
            }

            // Reached when Validate failed or the action was not Ok; only the second case ends the
            // method, the first loops.
            if (viewModel.SelectedAction != SeltaNoDialogAction.Ok)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Same loop, but the caller fixes the owner, so a null owner takes the template path on the
    /// first round.
    /// </summary>
    private async Task<bool> ShowGeodeticEngineerInfoDialogInWindow(GeodeticEngineerInfoDialogViewModel viewModel, Avalonia.Controls.Window? owner)
    {
        var dialog = new GeodeticEngineerInfoDialog
        {
            DataContext = viewModel
        };

        while (true)
        {
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            if (owner == null)
            {
                Views.TemplateGeodeticEngineerInfoDialogForm.eqs(viewModel, RC.xm.zkr() as WindowLevel?);
                return viewModel.SelectedAction == SeltaNoDialogAction.Ok;
            }

            owner.Activate();
            viewModel.InputErrorText = null;
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            await dialog.ShowDialog<object?>(owner);
            dialog = new GeodeticEngineerInfoDialog { DataContext = viewModel };
            if (viewModel.SelectedAction == SeltaNoDialogAction.Ok &&
                viewModel.Validate())
            {
                return true;
            }

            if (viewModel.SelectedAction != SeltaNoDialogAction.Ok)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Same confirm-and-revalidate loop as the engineer dialog, with etg as the fallback form
    /// method.
    /// </summary>
    private async Task<bool> ShowApprovingSignatoryDialog(ApprovingSignatoryDialogViewModel viewModel)
    {
        var dialog = new ApprovingSignatoryDialog
        {
            DataContext = viewModel
        };

        while (true)
        {
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            if (hnu() is not Avalonia.Controls.Window owner)
            {
                Views.TemplateApprovingSignatoryDialogForm.etg(viewModel, RC.xm.zkr() as WindowLevel?);
                return viewModel.SelectedAction == SeltaNoDialogAction.Ok;
            }

            owner.Activate();
            viewModel.InputErrorText = null;
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            await dialog.ShowDialog<object?>(owner);
            dialog = new ApprovingSignatoryDialog { DataContext = viewModel };
            if (viewModel.SelectedAction == SeltaNoDialogAction.Ok &&
                viewModel.Validate())
            {
                return true;
            }

            if (viewModel.SelectedAction != SeltaNoDialogAction.Ok)
            {
                return false;
            }
        }
    }

    private async Task<bool> ShowApprovingSignatoryDialogInWindow(ApprovingSignatoryDialogViewModel viewModel, Avalonia.Controls.Window? owner)
    {
        var dialog = new ApprovingSignatoryDialog
        {
            DataContext = viewModel
        };

        while (true)
        {
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            if (owner == null)
            {
                Views.TemplateApprovingSignatoryDialogForm.etg(viewModel, RC.xm.zkr() as WindowLevel?);
                return viewModel.SelectedAction == SeltaNoDialogAction.Ok;
            }

            owner.Activate();
            viewModel.InputErrorText = null;
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            await dialog.ShowDialog<object?>(owner);
            dialog = new ApprovingSignatoryDialog { DataContext = viewModel };
            if (viewModel.SelectedAction == SeltaNoDialogAction.Ok &&
                viewModel.Validate())
            {
                return true;
            }

            if (viewModel.SelectedAction != SeltaNoDialogAction.Ok)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// On Ok it returns CreateRecord() without checking IsValid; any other action gives null.
    /// </summary>
    private async Task<Models.Survey.DarSignatoryRecord?> ShowDarSignatoryDialog(Models.Survey.DarSignatoryRecord record)
    {
        var viewModel = new DarSignatoryDialogViewModel(record);

        Views.TemplateDarSignatoryDialogForm.qig(
            viewModel,
            RC.xm.zkr() as WindowLevel?);

        return viewModel.SelectedAction == SeltaNoDialogAction.Ok
            ? viewModel.CreateRecord()
            : null;
    }

    /// <summary>
    /// Unlike ShowDarSignatoryDialog, a record from the window is accepted only when IsValid is
    /// true.
    /// </summary>
    private async Task<Models.Survey.DarSignatoryRecord?> ShowDarSignatoryDialogInWindow(Models.Survey.DarSignatoryRecord record, Avalonia.Controls.Window? owner)
    {
        var viewModel = new DarSignatoryDialogViewModel(record);
        var dialog = new DarSignatoryDialog
        {
            DataContext = viewModel
        };

        while (true)
        {
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            if (owner == null)
            {
                Views.TemplateDarSignatoryDialogForm.qig(
                    viewModel,
                    RC.xm.zkr() as WindowLevel?);

                return viewModel.SelectedAction == SeltaNoDialogAction.Ok
                    ? viewModel.CreateRecord()
                    : null;
            }

            owner.Activate();
            viewModel.InputErrorText = null;
            viewModel.SelectedAction = SeltaNoDialogAction.None;
            await dialog.ShowDialog<object?>(owner);
            dialog = new DarSignatoryDialog { DataContext = viewModel };
            // CreateRecord runs on every Ok round, even when the record it builds is then
            // rejected.
            var result = viewModel.SelectedAction == SeltaNoDialogAction.Ok
                ? viewModel.CreateRecord()
                : null;
            // result?.IsValid == true counts a null record as invalid; Ok with an invalid record
            // loops and shows the dialog again.
            if (viewModel.SelectedAction == SeltaNoDialogAction.Ok &&
                result?.IsValid == true)
            {
                return result;
            }

            if (viewModel.SelectedAction != SeltaNoDialogAction.Ok)
            {
                return null;
            }
        }
    }
}
