/*
 * Holds the command-line prompt, the input text and two history lists. LoadHistory replaces the
 * displayed history and prompt from saved lines. AddExecutedCommand appends to a separate, capped
 * record of executed commands with their outcome and response.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class CommandLineViewModel : ViewModelBase
{
    private string inputText = string.Empty;
    private string prompt = "명령>";
    private string historyText = string.Empty;

    public ObservableCollection<CommandHistoryItem> History { get; } = [];
    public ObservableCollection<CommandHistoryItem> ExecutedCommands { get; } = [];

    public string InputText
    {
        get => inputText;
        set => SetProperty(ref inputText, value);
    }

    public string Prompt
    {
        get => prompt;
        private set => SetProperty(ref prompt, value);
    }

    public string HistoryText
    {
        get => historyText;
        private set => SetProperty(ref historyText, value);
    }

    public void LoadHistory(IEnumerable<string> lines, string prompt)
    {
        History.Clear();
        foreach (string line in lines.TakeLast(40))
        {
            History.Add(new CommandHistoryItem(line, DateTimeOffset.Now));
        }

        Prompt = prompt;
        HistoryText = string.Join(Environment.NewLine, History.Select(static item => item.Text));
    }

    public void AddExecutedCommand(string prompt, string input, bool isSuccess, string response)
    {
        string text = prompt + "\t" + input;
        ExecutedCommands.Add(new CommandHistoryItem(text, prompt, input, DateTimeOffset.Now, isSuccess, response));
        // Capped at 100 items: adding the 101st removes the oldest one at index 0.
        if (ExecutedCommands.Count > 100)
        {
            ExecutedCommands.RemoveAt(0);
        }
    }
}
