/*
 * Opens the plot-style editor, manager and wizard, a three-choice prompt, and the point-group,
 * point-list and coordinate dialogs, each in one of two ways. On mobile (or, for coordinates, when
 * the keypad applies) the content is hosted inline, and subscribe/unsubscribe callbacks let the
 * host attach to the control's or view model's close event. Otherwise a modal window is shown over
 * DialogOwner and awaited. Small holder classes keep the control or view model so their methods
 * can serve as those callbacks. The manager's view model gets the wizard, editor, prompt and
 * choice methods, so those dialogs can open from inside it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Localization;
using PlatformLaunchers;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The result is the text the editor hands to CloseWithText when it requests close; closing the
    /// window any other way yields null, the default for a string dialog result.
    /// </summary>
    private async Task<string?> ShowPlotStyleEditorAsync(string? styleText)
    {
        PlotStyleEditorClosure closure = new PlotStyleEditorClosure();
        // A new store is built on every call, so no store instance is shared between separately
        // opened dialogs.
        PlotStyleStore styleManager = new PlotStyleStore(null);
        closure.Editor = new PlotStyleEditor
        {
            DataContext = new PlotStyleEditorViewModel(styleManager, styleText, ShowPlotLineweightEditorAsync)
        };
        if (IsMobileEnvironment())
        {
            // The fixed height matches the 640 by 560 size given to the inline host; the desktop
            // window uses 640 by 640 instead.
            closure.Editor.Height = 560.0;
            return await ShowControlDialogWhenVisible<string>(StringTable.dpG(), closure.Editor, closure.SubscribeClose, closure.UnsubscribeClose, new Size(640.0, 560.0), true, true, false, false);
        }

        closure.Window = CreateDialogWindow(StringTable.dpG(), closure.Editor, 640.0, 640.0, false);
        // Only the desktop path attaches here; on mobile the host calls SubscribeClose and
        // UnsubscribeClose itself. The finally block detaches even if the dialog faults.
        closure.Editor.RequestClosePanel += closure.CloseWithText;
        try
        {
            return await closure.Window.ShowDialog<string>(DialogOwner);
        }
        finally
        {
            closure.Editor.RequestClosePanel -= closure.CloseWithText;
        }
    }

    private async Task<string?> ShowPlotStyleManagerAsync(string? styleText)
    {
        // Owner is set before the view model is built, because the relay's methods are handed to
        // that view model as callbacks.
        PanelCloseRelay closure = new PanelCloseRelay();
        closure.Owner = this;
        PlotStyleStore styleManager = new PlotStyleStore(null);
        closure.Manager = new PlotStyleManager
        {
            DataContext = new PlotStyleManagerViewModel(styleManager, styleText, ShowPlotStyleWizardAsync, closure.ShowPlotStyleEditorAsync, (title, name) => PromptForTextAsync(name, title), ConfirmAsync, ReadThirdTextAsync, PickPlotStyleTableFileAsync, OpenFolderAsync, ShowMessageAsync, closure.SetPlotStyleTable, IsMobileEnvironment())
        };
        if (IsMobileEnvironment())
        {
            return await ShowControlDialogWhenVisible<string>(StringTable.avG(), closure.Manager, closure.SubscribeClosePanel, closure.UnsubscribeClosePanel, new Size(760.0, 480.0), true, true, false, false);
        }

        closure.OwnerWindow = CreateDialogWindow(StringTable.avG(), closure.Manager, 760.0, 480.0, false);
        closure.Manager.RequestClosePanel += closure.CloseWithResult;
        try
        {
            return await closure.OwnerWindow.ShowDialog<string>(DialogOwner);
        }
        finally
        {
            closure.Manager.RequestClosePanel -= closure.CloseWithResult;
        }
    }

    /// <summary>
    /// Asks the user to pick one of three buttons and returns the text tied to that choice; on
    /// mobile the third option maps to null.
    /// </summary>
    private async Task<string?> ReadThirdTextAsync()
    {
        ButtonHandlers handlers = new ButtonHandlers();
        if (IsMobileEnvironment())
        {
            MobileChoiceRelay relay = new MobileChoiceRelay();
            // Handler stays null until the host subscribes through relay.Subscribe.
            relay.Handler = null;
            Control content = BuildChoiceLayout<string>(null, StringTable.dpg(),
            [
                (StringTable.dpH(), true, StringTable.Pk()),
                (StringTable.dph(), false, StringTable.dnt()),
                (StringTable.GR(), false, null)
            ], relay.Raise);
            // Unlike the other mobile paths, this uses ShowControlDialog rather than the
            // WhenVisible variant and passes no size.
            return await ShowControlDialog<string>(StringTable.CachedString6595(), content, relay.Subscribe, relay.Unsubscribe, null, false, false, false, false);
        }

        handlers.Window = new Window
        {
            Title = StringTable.CachedString6595(),
            Width = 380.0,
            Height = 180.0,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Starting from null means closing the window without pressing a button returns null.
        handlers.ResultText = null;
        Button firstButton = CreateDialogButton(StringTable.dpH(), true, 86.0);
        Button secondButton = CreateDialogButton(StringTable.dph(), false, 86.0);
        Button thirdButton = CreateDialogButton(StringTable.GR(), false, 86.0);
        // Each button gets its own handler on the shared handlers object, which records the choice
        // and closes the window.
        firstButton.Click += handlers.OnOkClick;
        secondButton.Click += handlers.OnCancelClick;
        thirdButton.Click += handlers.OnCloseClick;
        Grid grid = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10.0
        };
        TextBlock messageText = new TextBlock
        {
            Text = StringTable.dpg()
        };
        messageText.Classes.Add(StringTable.FV());
        StackPanel buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 8.0
        };
        buttonPanel.Children.Add(firstButton);
        buttonPanel.Children.Add(secondButton);
        buttonPanel.Children.Add(thirdButton);
        grid.Children.Add(messageText);
        grid.Children.Add(buttonPanel);
        // The message sits in row 0 and the buttons in row 1. Both children must be added before the
        // row is set.
        Grid.SetRow(buttonPanel, 1);
        // The border supplies styling classes and a 10-pixel margin around the grid, and becomes
        // the window content.
        Border border = new Border();
        border.Classes.Add(StringTable.Fq());
        border.Classes.Add(StringTable.FR());
        border.Margin = new Thickness(10.0);
        border.Child = grid;
        handlers.Window.Content = border;
        // The untyped ShowDialog is awaited only for the close; the answer is read from handlers
        // afterwards.
        await handlers.Window.ShowDialog(DialogOwner);
        return handlers.ResultText;
    }

    private async Task<string?> ShowPlotStyleWizardAsync(string? styleText)
    {
        PlotStyleWizardClosure closure = new PlotStyleWizardClosure();
        PlotStyleStore styleManager = new PlotStyleStore(null);
        // The wizard's view model gets no callbacks, unlike the editor and manager, so it cannot
        // open further dialogs.
        closure.Wizard = new PlotStyleWizard
        {
            DataContext = new PlotStyleWizardViewModel(styleManager, styleText)
        };
        if (IsMobileEnvironment())
        {
            return await ShowControlDialogWhenVisible<string>(StringTable.dpI(), closure.Wizard, closure.SubscribeClose, closure.UnsubscribeClose, new Size(620.0, 420.0), true, true, false, false);
        }

        closure.Window = CreateDialogWindow(StringTable.dpI(), closure.Wizard, 620.0, 420.0, false);
        closure.Wizard.RequestClosePanel += closure.CloseWithText;
        try
        {
            return await closure.Window.ShowDialog<string>(DialogOwner);
        }
        finally
        {
            closure.Wizard.RequestClosePanel -= closure.CloseWithText;
        }
    }

    private async Task<string?> ShowPointGroupSelectorDialogAsync(PointGroupSelectorDialogViewModel viewModel)
    {
        PointGroupSelectorBinding binding = new PointGroupSelectorBinding();
        binding.Dialog = viewModel;
        if (IsMobileEnvironment())
        {
            // On mobile the view model is shown in a generic property panel, and its string
            // RequestClose event supplies the result.
            return await ShowControlDialogWhenVisible<string>(StringTable.BmF(), BuildPropertyPanel(StringTable.BmF(), binding.Dialog), binding.Subscribe, binding.Unsubscribe, new Size(400.0, 220.0), true, true, false, false);
        }

        return await new PointGroupSelectorDialog(binding.Dialog).ShowDialog<string>(DialogOwner);
    }

    private async Task<bool> ShowPointListDialogAsync(PointListDialogViewModel viewModel)
    {
        PointListBinding binding = new PointListBinding();
        binding.Dialog = viewModel;
        if (IsMobileEnvironment())
        {
            // A list dialog returns bool; the host resolves when RequestClose fires with that
            // value.
            return await ShowControlDialog<bool>(StringTable.aWE(), new PointListDialogContent(binding.Dialog), binding.Subscribe, binding.Unsubscribe, new Size(860.0, 560.0), true, true, false, false);
        }

        return await new PointListDialog(binding.Dialog).ShowDialog<bool>(DialogOwner);
    }

    private async Task<PolyDirCoordinatesDialogResult> ShowPolyDirCoordinatesDialogAsync(PolyDirCoordinatesDialogViewModel viewModel)
    {
        PolyDirCoordinatesHolder holder = new PolyDirCoordinatesHolder();
        holder.ViewModel = viewModel;
        // This dialog is hosted inline on ShouldShowKeypad rather than IsMobileEnvironment, unlike
        // the others here.
        if (ShouldShowKeypad())
        {
            return await ShowControlDialogWhenVisible<PolyDirCoordinatesDialogResult>(StringTable.BmS(), new PolyDirCoordinatesDialogContent(holder.ViewModel), holder.Subscribe, holder.Unsubscribe, new Size(320.0, 200.0), true, true, false, false);
        }

        return await new PolyDirCoordinatesDialog(holder.ViewModel).ShowDialog<PolyDirCoordinatesDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Exposes Subscribe and Unsubscribe as Action&lt;string&gt; callbacks for the inline host;
    /// Dialog must be assigned before either runs, since null! only silences the compiler.
    /// </summary>
    private sealed class PointGroupSelectorBinding
    {
        public PointGroupSelectorDialogViewModel Dialog = null!;

        internal void Subscribe(Action<string> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<string> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    private sealed class PointListBinding
    {
        /// <summary>
        /// Must be set before the host calls Subscribe, or the event access throws.
        /// </summary>
        public PointListDialogViewModel Dialog = null!;

        internal void Subscribe(Action<bool> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<bool> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }
}
