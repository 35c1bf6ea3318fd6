/*
 * Each method shows one dialog for a view model and returns its nullable result, picking one of
 * two routes. When IsMobileEnvironment or ShouldShowKeypad is true, a panel or content control is
 * shown inside this view through ShowControlDialog or ShowControlDialogWhenVisible. That call is
 * given delegates that attach and detach the close callback on a RequestClose event. Otherwise a
 * separate dialog window is created for the same view model and awaited through ShowDialog with
 * DialogOwner as its owner.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
	/// <summary>
	/// On the in-view route, a closure object holding the view model supplies its Subscribe and
	/// Unsubscribe methods as the attach and detach delegates, in place of inline lambdas.
	/// </summary>
	private async Task<ConvertLayerDialogResult?> ShowConvertLayerDialogAsync(ConvertLayerDialogViewModel vm)
	{
		if (IsMobileEnvironment())
		{
			ConvertLayerDialogClosure closure = new ConvertLayerDialogClosure { ViewModel = vm };
			return await ShowControlDialog<ConvertLayerDialogResult>(StringTable.NQ(), new ConvertLayerDialogContent(vm), closure.Subscribe, closure.Unsubscribe, new Size(506.0, 175.0), true, true, false, false);
		}
		return await new ConvertLayerDialog(vm).ShowDialog<ConvertLayerDialogResult>(DialogOwner);
	}

	private async Task<ConvertTraverseDialogResult?> ShowConvertTraverseDialog(ConvertTraverseDialogViewModel vm)
	{
		// Chooses the route with ShouldShowKeypad rather than IsMobileEnvironment, and uses the
		// WhenVisible variant of the in-view call.
		if (ShouldShowKeypad())
		{
			ConvertTraversePanel panel = new ConvertTraversePanel(vm);
			// The close callback is wired to the panel's own RequestClose event, not to the view
			// model's.
			return await ShowControlDialogWhenVisible<ConvertTraverseDialogResult>(StringTable.avW(), panel, close => panel.RequestClose += close, close => panel.RequestClose -= close, new Size(459.0, 284.0), true, true, false, false);
		}
		return await new ConvertTraverseDialog(vm).ShowDialog<ConvertTraverseDialogResult>(DialogOwner);
	}

	private async Task<CornerTreatmentDialogResult?> ShowCornerTreatmentDialog(CornerTreatmentDialogViewModel vm)
	{
		if (IsMobileEnvironment())
		{
			CornerTreatmentPanel panel = new CornerTreatmentPanel(vm);
			// Passes null for the size, and false for all four flags, where the sized calls pass
			// true, true, false, false.
			return await ShowControlDialog<CornerTreatmentDialogResult>(StringTable.nB(), panel, close => vm.RequestClose += close, close => vm.RequestClose -= close, null, false, false, false, false);
		}
		return await new CornerTreatmentDialog(vm).ShowDialog<CornerTreatmentDialogResult>(DialogOwner);
	}

	private async Task<Create3DPointGridDialogResult?> ShowCreate3DPointGridDialogAsync(Create3DPointGridDialogViewModel vm)
	{
		if (IsMobileEnvironment())
		{
			// The same StringTable value is used both for the dialog call and for building the
			// property panel.
			return await ShowControlDialog<Create3DPointGridDialogResult>(StringTable.aWs(), BuildPropertyPanel(StringTable.aWs(), vm), close => vm.RequestClose += close, close => vm.RequestClose -= close, null, false, false, false, false);
		}
		return await new Create3DPointGridDialog(vm).ShowDialog<Create3DPointGridDialogResult>(DialogOwner);
	}

	private async Task<CreateBreakLineDialogResult?> ShowCreateBreakLineDialogAsync(CreateBreakLineDialogViewModel vm)
	{
		if (IsMobileEnvironment())
		{
			// Validation messages go to HandleMessageAsync without being awaited; discarding the
			// task keeps the lambda an Action<string>.
			Action<string> validationHandler = message => _ = HandleMessageAsync(message);
			vm.ValidationFailed += validationHandler;
			try
			{
				return await ShowControlDialog<CreateBreakLineDialogResult>(StringTable.OM(), new CreateBreakLineDialogContent(vm), close => vm.RequestClose += close, close => vm.RequestClose -= close, new Size(470.0, 260.0), true, true, false, false);
			}
			finally
			{
				// Detached in finally, so later ValidationFailed events on this view model no
				// longer reach this view once the dialog ends or throws.
				vm.ValidationFailed -= validationHandler;
			}
		}
		return await new CreateBreakLineDialog(vm).ShowDialog<CreateBreakLineDialogResult>(DialogOwner);
	}

	private async Task<CreateCornerMonDialogResult?> ShowCreateCornerMonDialog(CreateCornerMonDialogViewModel vm)
	{
		if (ShouldShowKeypad())
		{
			CreateCornerMonPanel panel = new CreateCornerMonPanel(vm);
			return await ShowControlDialog<CreateCornerMonDialogResult>(StringTable.dPO(), panel, close => vm.RequestClose += close, close => vm.RequestClose -= close, new Size(440.0, 437.0), true, true, false, false);
		}
		return await new CreateCornerMonDialog(vm).ShowDialog<CreateCornerMonDialogResult>(DialogOwner);
	}

	private async Task<Models.CreatePointsDialogResult?> ShowCreatePointsDialog(CreatePointsDialogViewModel vm)
	{
		if (IsMobileEnvironment())
		{
			// The view model is passed in through DataContext rather than through a constructor
			// argument.
			CreatePointsDialogContent content = new CreatePointsDialogContent { DataContext = vm };
			return await ShowControlDialog<Models.CreatePointsDialogResult>(StringTable.op(), content, close => vm.RequestClose += close, close => vm.RequestClose -= close, new Size(650.0, 280.0), true, true, false, false);
		}
		return await new CreatePointsDialog(vm).ShowDialog<Models.CreatePointsDialogResult>(DialogOwner);
	}
}
