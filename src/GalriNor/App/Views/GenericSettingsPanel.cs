/*
 * Builds a settings card whose body is a form generated from the view model's properties followed
 * by a row of action buttons. Each button is wired by reflection to a command property looked up
 * by name, so the view model decides which buttons appear simply by exposing those commands. A
 * view model that exposes none of them gets an empty button row.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public sealed class GenericSettingsPanel : UserControl
{
    public GenericSettingsPanel(string title, object viewModel)
    {
        DataContext = viewModel;
        string heading = title;
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(SeltaNoAndroidPanelHelpers.CreateFormFromProperties(viewModel));
        body.Children.Add(CreateCommandButtons(viewModel));
        Content = SeltaNoAndroidPanelHelpers.CreateCard(heading, body);
    }

    /// <summary>
    /// Buttons are added in this fixed order and placed in the row in that order. Commands the view
    /// model lacks are dropped without leaving a gap.
    /// </summary>
    private static StackPanel CreateCommandButtons(object viewModel)
    {
        var buttons = new List<Button>();
        AddButton(viewModel, buttons, "読み込み", "LoadCommand");
        AddButton(viewModel, buttons, "保存", "SaveCommand");
        AddButton(viewModel, buttons, "保存パス確認", "ShowEffectivePathsCommand");
        AddButton(viewModel, buttons, "パス確認＋読み込み", "ShowEffectivePathsAndLoadCommand", true);
        AddButton(viewModel, buttons, "フォルダ削除＋デフォルト復元", "ResetSettingsFolderAndLoadCommand", true);
        AddButton(viewModel, buttons, "デフォルト復元（フォルダ保持）", "ResetToDefaultCommand");

        return AndroidPanelFactory.CreateControlRow(buttons.ToArray<Control>());
    }

    private static void AddButton(object viewModel, List<Button> buttons, string content, string commandName, bool primary = false)
    {
        // Reflection finds only a public instance property with this exact name. A missing
        // property, a null value or a value that is not an ICommand all return early, so the
        // button is never created.
        if (viewModel.GetType().GetProperty(commandName)?.GetValue(viewModel) is not System.Windows.Input.ICommand command)
        {
            return;
        }

        var button = AndroidPanelFactory.CreateButton(content, primary);
        button.Command = command;
        buttons.Add(button);
    }
}
