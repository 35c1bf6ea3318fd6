/*
 * Drives a command help window. The constructor builds the category list from the catalog. Each
 * change to the search text or category rebuilds Commands from the catalog search and keeps the
 * current selection if it is still listed. Select jumps to a catalog match or falls back to
 * searching for the term, and WindowTitle follows SelectedEntry.
 */
using System.Windows.Input;
using GalriNor.App.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Core;
using GalriNor.App.Models.Help;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Help browser whose visible list is always the catalog search for the current text and category,
/// with the catalog's all-categories entry (StringTable.Wt) meaning no category filter.
/// </summary>
public sealed class CommandHelpBrowserViewModel : ViewModelBase
{
    private readonly CommandHelpIndex helpCatalog;
    private string searchText = string.Empty;
    /// <summary>
    /// Starts at the all-categories entry, which matches the first item added to Categories.
    /// </summary>
    private string selectedCategory = global::Localization.StringTable.Wt();
    private CommandHelpEntry? selectedEntry;

    public CommandHelpBrowserViewModel(CommandHelpIndex helpCatalog, string? initialCommand = null)
    {
        this.helpCatalog = helpCatalog;
        // The all-categories entry goes first, ahead of the sorted catalog categories, so it
        // stays at the top of the list.
        Categories.Add(global::Localization.StringTable.Wt());

        // Category names that differ only by case collapse to the first one seen and are then
        // sorted with the default comparer, so "Draw" and "draw" give one entry.
        foreach (string category in this.helpCatalog.Entries
                     .Select(static item => item.Category)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(static item => item))
        {
            Categories.Add(category);
        }

        ClearSearchCommand = new RelayCommand(_ => ClearSearch());
        SelectRelatedCommand = new RelayCommand(parameter =>
        {
            if (parameter is string alias)
            {
                Select(alias);
            }
        });

        // Fills Commands from the initial empty search and all-categories filter. Without this
        // call the list would stay empty when no initial command is given.
        UpdateVisibleCommands();
        if (!string.IsNullOrWhiteSpace(initialCommand))
        {
            Select(initialCommand);
        }

        SelectedEntry ??= Commands.FirstOrDefault();
    }

    public ObservableCollection<string> Categories { get; } = [];

    public ObservableCollection<CommandHelpEntry> Commands { get; } = [];

    public ICommand ClearSearchCommand { get; }

    public ICommand SelectRelatedCommand { get; }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                UpdateVisibleCommands();
            }
        }
    }

    public string SelectedCategory
    {
        get => selectedCategory;
        set
        {
            if (SetProperty(ref selectedCategory, value))
            {
                UpdateVisibleCommands();
            }
        }
    }

    public CommandHelpEntry? SelectedEntry
    {
        get => selectedEntry;
        set
        {
            if (SetProperty(ref selectedEntry, value))
            {
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
    }

    public string WindowTitle => SelectedEntry is null
        ? "SeltaNo 명령어 도움말"
        : $"SeltaNo 명령어 도움말 - {SelectedEntry.CommandName}";

    /// <summary>
    /// On a catalog match, resets the category and search so the full list applies, then selects
    /// the entry. Otherwise the term becomes the search text, and the first result, or null, is
    /// selected.
    /// </summary>
    public void Select(string term)
    {
        if (!helpCatalog.TryFindEntry(term, out CommandHelpEntry? entry))
        {
            SearchText = term;
            SelectedEntry = Commands.FirstOrDefault();
            return;
        }

        SelectedCategory = global::Localization.StringTable.Wt();
        SearchText = string.Empty;
        // SetProperty returns false for unchanged values, so the setters above rebuild only when a
        // filter actually changed. This call rebuilds the list when the entry is still not in it.
        if (!Commands.Contains(entry))
        {
            UpdateVisibleCommands();
        }

        SelectedEntry = entry;
    }

    /// <summary>
    /// Captures the selection before Clear so it can be restored if the new search still returns
    /// it. With no results, SelectedEntry becomes null.
    /// </summary>
    private void UpdateVisibleCommands()
    {
        CommandHelpEntry? previousSelection = SelectedEntry;
        Commands.Clear();
        foreach (CommandHelpEntry entry in helpCatalog.Search(SearchText, SelectedCategory))
        {
            Commands.Add(entry);
        }

        if (previousSelection is not null && Commands.Contains(previousSelection))
        {
            SelectedEntry = previousSelection;
            return;
        }

        SelectedEntry = Commands.FirstOrDefault();
    }

    private void ClearSearch()
    {
        SearchText = string.Empty;
    }
}
