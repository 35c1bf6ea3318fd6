using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
	/// <summary>
	/// Null when the DataContext is not a MainWindowViewModel, so callers must check before use.
	/// </summary>
	private MainWindowViewModel ViewModel => base.DataContext as MainWindowViewModel;

	/// <summary>
	/// Throws rather than returning null, because the native file dialogs need a desktop window as
	/// owner.
	/// </summary>
	private Window DialogOwner => TopLevel.GetTopLevel(this) as Window ?? throw new PlatformNotSupportedException("Native file dialogs require a desktop window owner.");

	/// <summary>
	/// Built once and cached; later calls return the same popup, so the text blocks are reused.
	/// </summary>
	private Popup BuildTooltipPopup()
	{
		if (toolbarTooltipPopup != null)
		{
			return toolbarTooltipPopup;
		}

		titleText = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			FontSize = 12.0
		};
		// The dynamic resource binding follows theme changes at runtime, which a brush fixed at
		// build time would not.
		titleText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SurveyDockToolWindowNotificationForegroundBrush");
		detailText = new TextBlock
		{
			FontSize = 11.0
		};
		detailText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SurveyDockToolWindowSecondaryTextBrush");
		StackPanel stackPanel = new StackPanel
		{
			Spacing = 1.0
		};
		stackPanel.Children.Add(titleText);
		stackPanel.Children.Add(detailText);
		Border border = new Border
		{
			Padding = new Thickness(8.0, 4.0),
			BorderThickness = new Thickness(1.0),
			CornerRadius = new CornerRadius(4.0),
			Child = stackPanel
		};
		border[!Border.BackgroundProperty] = new DynamicResourceExtension("SurveyDockPanelBackgroundBrush");
		border[!Border.BorderBrushProperty] = new DynamicResourceExtension("SurveyDockWindowBorderBrush");
		toolbarTooltipPopup = new Popup
		{
			Child = border,
			Placement = PlacementMode.Bottom,
			IsLightDismissEnabled = false,
			Focusable = false
		};
		// The popup is placed in the visual tree once, on first build.
		RootGrid.Children.Add(toolbarTooltipPopup);
		return toolbarTooltipPopup;
	}

	private void ExecuteCommandLine()
	{
		MainWindowViewModel viewModel = ViewModel;
		// Without a view model there is no command to run, so the input state is left unchanged.
		if (viewModel != null)
		{
			viewModel.ExecuteCommandLine.Execute(null);
			ScheduleRefresh();
			CommandRunner.Hide();
			UpdateKeypadToggle();
			ScheduleLayoutUpdate();
		}
	}

	private void ShowErrorState()
	{
		bool flag = IsMobileEnvironment();
		LoadingBorder.IsVisible = false;
		ResultBorder.IsVisible = false;
		ErrorText.IsVisible = true;
		RetryButton.IsVisible = true;
		SetKeypadShown(false, false);
		if (flag)
		{
			HookEditableDescendants(this);
		}
	}
}
