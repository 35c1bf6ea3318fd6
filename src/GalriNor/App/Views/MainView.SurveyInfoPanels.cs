/*
 * Builds and shows the survey-information dialogs for the main view. Each Select or Edit method
 * checks ShouldShowKeypad. When it returns true, the method builds an in-window panel and shows it
 * through ShowControlDialogWhenVisible. Otherwise it opens a separate modal dialog window over
 * DialogOwner. In the panel path, a local multicast delegate `handlers` is captured by the panel's
 * close callback, and ShowControlDialogWhenVisible receives lambdas that add and remove handlers
 * on it. That is how a button click inside the panel hands its result to whoever subscribed.
 * SetCanvasInputBlocked and its pendingDialogResult field keep the canvas's hit-test state across
 * suppress and restore calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    
    /// <summary>
    /// The result is whatever the dialog closes with; the nullable type lets a dismissed dialog
    /// come back as null.
    /// </summary>
    private async Task<GenerateEtdDialogResult?> ShowGenerateEtdDialogAsync(GenerateEtdDialogViewModel viewModel)
    {
        var dialog = new GenerateEtdDialog(viewModel);
        return await dialog.ShowDialog<GenerateEtdDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// Returns only the file-name parts, one per line. Blank entries are dropped before and after
    /// Path.GetFileName, because a path ending in a directory separator yields an empty name. For
    /// example, "C:\a\b.txt", "" and "C:\dir\" produce just "b.txt".
    /// </summary>
    private static string JoinNonEmptyPaths(IReadOnlyList<string> filePaths)
    {
        // A null or empty list gives an empty string rather than throwing.
        if (filePaths == null || filePaths.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(
            Environment.NewLine,
            filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFileName(path))
                .Where(name => !string.IsNullOrWhiteSpace(name)));
    }

    private async Task<LdcReconstructionDialogResult?> ShowLdcReconstructionDialogAsync(
        LdcReconstructionDialogViewModel viewModel)
    {
        var dialog = new LdcReconstructionDialog(viewModel);
        return await dialog.ShowDialog<LdcReconstructionDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// Suppresses or restores canvas hit-testing around a modal surface. True
    /// means disable input. Calls may nest: only the first suppress records the canvas's prior
    /// state, so a second suppress before a restore keeps the original value instead of saving
    /// false.
    /// </summary>
    private void SetCanvasInputBlocked(bool suppressed)
    {
        if (suppressed)
        {
            if (pendingDialogResult is null)
            {
                pendingDialogResult = cadCanvas.IsHitTestVisible;
            }

            cadCanvas.IsHitTestVisible = false;
        }
        else
        {
            // Restoring without a recorded state re-enables hit-testing. Clearing the field lets
            // the next suppress record afresh. Restores are not counted, so one restore after two
            // suppresses already re-enables input.
            cadCanvas.IsHitTestVisible = pendingDialogResult ?? true;
            pendingDialogResult = null;
        }
    }

    /// <summary>
    /// Returns false when no survey info dialog exists, so the caller can go on and open one.
    /// Otherwise it records the prompt, schedules activation and returns true.
    /// </summary>
    private bool TryReactivateSurveyInfoDialog()
    {
        if (surveyInfoDialog is null)
        {
            return false;
        }

        ViewModel?.CommandLineService.Record(StringTable.SurveyInfoClosedPrompt());
        ScheduleSurveyInfoDialogActivation();
        return true;
    }

    private void ScheduleSurveyInfoDialogActivation()
    {
        if (surveyInfoDialog is null)
        {
            return;
        }

        // Only a visible dialog is activated. Posting at Background priority defers activation
        // until higher-priority dispatcher work has run. A hidden dialog just gets the hidden
        // prompt recorded.
        if (surveyInfoDialog.IsVisible)
        {
            Dispatcher.UIThread.Post(ActivatePanelWindow, DispatcherPriority.Background);
            return;
        }

        ViewModel?.CommandLineService.Record(StringTable.SurveyInfoHiddenPrompt());
    }

    private Task<SurveyTiePointSelection?> SelectTiePointAsync(SurveyInfoRecord record)
    {
        TiePointSelectionDialog dialog;
        // Keypad mode shows an in-window panel instead of a separate dialog window.
        if (ShouldShowKeypad())
        {
            // The delegate starts empty and gains its subscribers through the add lambda passed
            // below.
            Action<SurveyTiePointSelection?>? handlers = null;
            // The close lambda reads `handlers` when a button is clicked, not now, so subscribers
            // added later are still reached. The explicit parameter type selects the tie-point
            // overload of BuildSurveyInfoPanel.
            Control panel = BuildSurveyInfoPanel(record, (SurveyTiePointSelection? selection) => handlers?.Invoke(selection));
            return ShowControlDialogWhenVisible<SurveyTiePointSelection?>(
                StringTable.TiePointDialogTitle(),
                panel,
                handler => handlers += handler,
                handler => handlers -= handler,
                new Size(800, 540),
                true,
                true,
                false,
                false);
        }

        dialog = new TiePointSelectionDialog(record);
        return ShowModalDialogAsync<SurveyTiePointSelection?>(dialog, DialogOwner);
    }

    private Task<string?> SelectSurveyorAsync(string? initialSurveyor)
    {
        SurveyorSelectionDialog dialog;
        if (ShouldShowKeypad())
        {
            Action<string?>? handlers = null;
            Control panel = BuildSurveyorSelectionPanel(initialSurveyor, name => handlers?.Invoke(name));
            return ShowControlDialogWhenVisible<string?>(
                StringTable.SurveyorDialogTitle(),
                panel,
                handler => handlers += handler,
                handler => handlers -= handler,
                new Size(360, 245),
                true,
                true,
                false,
                false);
        }

        dialog = new SurveyorSelectionDialog(initialSurveyor);
        return ShowModalDialogAsync<string?>(dialog, DialogOwner);
    }

    private Task<SurveyInfoRecord?> EditSurveyInfoMoreAsync(SurveyInfoRecord record)
    {
        SurveyInfoMoreDialog dialog;
        if (ShouldShowKeypad())
        {
            Action<SurveyInfoRecord?>? handlers = null;
            // The panel writes its fields into the record when OK is pressed, so it gets a clone.
            // Cancelling therefore leaves the caller's record untouched, and OK hands back the
            // edited copy.
            var recordCopy = record.CloneRecord();
            // The explicit SurveyInfoRecord parameter type selects the field-editing overload
            // rather than the tie-point one.
            Control panel = BuildSurveyInfoPanel(recordCopy, (SurveyInfoRecord? updated) => handlers?.Invoke(updated));
            return ShowControlDialogWhenVisible<SurveyInfoRecord?>(
                StringTable.SurveyInfoMoreDialogTitle(),
                panel,
                handler => handlers += handler,
                handler => handlers -= handler,
                new Size(329, 294),
                true,
                true,
                false,
                false);
        }

        dialog = new SurveyInfoMoreDialog(record);
        return ShowModalDialogAsync<SurveyInfoRecord?>(dialog, DialogOwner);
    }

    /// <summary>
    /// Lays out six fields on fixed-position canvases. The fields start with the record's current
    /// values. OK copies the trimmed values back into the same record instance and passes it to
    /// requestClose; Cancel passes null. The record is therefore changed only on OK.
    /// </summary>
    private static Control BuildSurveyInfoPanel(SurveyInfoRecord record, Action<SurveyInfoRecord?> requestClose)
    {
        var psuNoBox = CreateInfoTextBox(record.PsuNo);
        var psuDateInput = CreateDateInput(record.PsuDate);
        var psuApprovedInput = CreateDateInput(record.PsuApproved);
        var decreeNoBox = CreateInfoTextBox(record.DecreeNo);
        var decreeDateInput = CreateDateInput(record.DecreeDate);
        var lrcRecNoBox = CreateInfoTextBox(record.LrcRecNo);

        // The 281x246 card sits at offset 24, which leaves a 24-pixel margin on every side:
        // 24+281+24=329 and 24+246+24=294.
        var root = new Canvas
        {
            Width = 329,
            Height = 294
        };

        var card = new Border
        {
            Width = 281,
            Height = 246
        };
        card.Classes.Add(StringTable.DialogCardClass());
        Canvas.SetLeft(card, 24);
        Canvas.SetTop(card, 24);

        var form = new Canvas
        {
            Width = 281,
            Height = 246
        };
        card.Child = form;

        // Rows step down by 28 pixels (24, 52 … 164). Every input sits at x=137 and starts 2
        // pixels above its label row.
        PlaceLabeledOnCanvas(form, StringTable.PsuNoLabel(), 24, psuNoBox, 137, 22, 24);
        PlaceLabeledOnCanvas(form, StringTable.PsuDateLabel(), 52, psuDateInput, 137, 50, 67);
        PlaceLabeledOnCanvas(form, StringTable.PsuApprovedLabel(), 80, psuApprovedInput, 137, 78, 65);
        PlaceLabeledOnCanvas(form, StringTable.DecreeNoLabel(), 108, decreeNoBox, 137, 106, 56);
        PlaceLabeledOnCanvas(form, StringTable.DecreeDateLabel(), 136, decreeDateInput, 137, 134, 92);
        PlaceLabeledOnCanvas(form, StringTable.LrcRecNoLabel(), 164, lrcRecNoBox, 137, 162, 44);

        var saveButton = CreateButton(StringTable.OkButtonText(), 80);
        saveButton.Classes.Add(StringTable.PrimaryButtonClass());
        // Values are read from the controls only at click time, so edits made while the panel is
        // open are what get saved.
        saveButton.Click += (_, _) =>
        {
            record.PsuNo = GetTrimmedText(psuNoBox);
            record.PsuDate = GetTrimmedDateText(psuDateInput);
            record.PsuApproved = GetTrimmedDateText(psuApprovedInput);
            record.DecreeNo = GetTrimmedText(decreeNoBox);
            record.DecreeDate = GetTrimmedDateText(decreeDateInput);
            record.LrcRecNo = GetTrimmedText(lrcRecNoBox);
            requestClose(record);
        };
        // Save spans x 45–125 and Cancel spans x 145–225, leaving a 20-pixel gap between them at
        // y=200.
        Canvas.SetLeft(saveButton, 45);
        Canvas.SetTop(saveButton, 200);
        form.Children.Add(saveButton);

        var cancelButton = CreateButton(StringTable.CancelButtonText(), 80);
        cancelButton.Click += (_, _) => requestClose(null);
        Canvas.SetLeft(cancelButton, 145);
        Canvas.SetTop(cancelButton, 200);
        form.Children.Add(cancelButton);

        root.Children.Add(card);
        return root;
    }

    /// <summary>
    /// Lets the user pick a survey and then a monument, and shows the resulting tie point
    /// read-only. The local `selection` holds the current pick, and OK returns it. Survey entries
    /// are loaded once per panel from a new SurveyFacade.
    /// </summary>
    private static Control BuildSurveyInfoPanel(SurveyInfoRecord record, Action<SurveyTiePointSelection?> requestClose)
    {
        var facade = new SurveyFacade();
        // The entries are materialised into an array once. The combo and the preselect search
        // further down then work over the same snapshot.
        IReadOnlyList<SurveyEntry> surveys = new ArrayReadOnlyList<SurveyEntry>(facade.GetSurveyEntries().ToArray());
        SurveyTiePointSelection? selection = null;

        var surveyCombo = new ComboBox
        {
            ItemsSource = surveys,
            MinWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var monumentCombo = new ComboBox
        {
            MinWidth = 480,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var northingBox = CreateReadOnlyTextBox();
        var eastingBox = CreateReadOnlyTextBox();
        var projectionBox = CreateReadOnlyTextBox();
        var bearingBox = CreateReadOnlyTextBox();
        var provinceBox = CreateReadOnlyTextBox();
        var munCityBox = CreateReadOnlyTextBox();
        var errorText = CreateWrappedText();

        void ClearFields()
        {
            northingBox.Text = string.Empty;
            eastingBox.Text = string.Empty;
            projectionBox.Text = string.Empty;
            bearingBox.Text = string.Empty;
            provinceBox.Text = string.Empty;
            munCityBox.Text = string.Empty;
            errorText.Text = string.Empty;
        }

        void ShowSelection(SurveyTiePointSelection? tiePoint)
        {
            if (tiePoint is null)
            {
                ClearFields();
                return;
            }

            // Invariant culture keeps the formatting independent of the user's locale, so a value
            // of 1234.5 shows as "1234.5" rather than "1234,5".
            northingBox.Text = Convert.ToString(tiePoint.Northing, CultureInfo.InvariantCulture);
            eastingBox.Text = Convert.ToString(tiePoint.Easting, CultureInfo.InvariantCulture);
            projectionBox.Text = Convert.ToString(tiePoint.Projection, CultureInfo.InvariantCulture);
            bearingBox.Text = Convert.ToString(tiePoint.Bearing, CultureInfo.InvariantCulture);
            provinceBox.Text = Convert.ToString(tiePoint.Province, CultureInfo.InvariantCulture);
            munCityBox.Text = Convert.ToString(tiePoint.MunCity, CultureInfo.InvariantCulture);
            errorText.Text = string.Empty;
        }

        // Any survey change discards the previous tie point and clears the fields before the
        // monument list is reloaded. This stops a stale selection from surviving a survey change.
        // With no survey selected, the monument list becomes null.
        surveyCombo.SelectionChanged += (_, _) =>
        {
            selection = null;
            ClearFields();
            monumentCombo.ItemsSource = surveyCombo.SelectedItem is SurveyEntry survey
                ? facade.GetMonumentNames(survey)
                : null;
        };
        // A tie point is looked up only when both combos hold a value; otherwise the selection and
        // the fields are reset.
        monumentCombo.SelectionChanged += (_, _) =>
        {
            if (surveyCombo.SelectedItem is not SurveyEntry survey || monumentCombo.SelectedItem is not string monument)
            {
                selection = null;
                ClearFields();
                return;
            }

            // A null lookup result is handled by ShowSelection, which then clears the fields.
            selection = facade.GetTiePointSelection(survey, monument);
            ShowSelection(selection);
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        AddLabeledGridRow(grid, 0, StringTable.SurveyLabel(), surveyCombo);
        AddLabeledGridRow(grid, 1, StringTable.MonumentLabel(), monumentCombo);
        AddLabeledGridRow(grid, 2, StringTable.NorthingLabel(), northingBox);
        AddLabeledGridRow(grid, 3, StringTable.EastingLabel(), eastingBox);
        AddLabeledGridRow(grid, 4, StringTable.ProjectionLabel(), projectionBox);
        AddLabeledGridRow(grid, 5, StringTable.BearingLabel(), bearingBox);
        AddLabeledGridRow(grid, 6, StringTable.ProvinceLabel(), provinceBox);
        AddLabeledGridRow(grid, 7, StringTable.MunCityLabel(), munCityBox);
        Grid.SetRow(errorText, 8);
        Grid.SetColumnSpan(errorText, 2);
        grid.Children.Add(errorText);

        var formBorder = new Border
        {
            Child = grid
        };
        formBorder.Classes.Add(StringTable.DialogCardClass());
        formBorder.Classes.Add(StringTable.DialogFormClass());

        var cancelButton = CreateButton(StringTable.CancelButtonText(), 96);
        cancelButton.Click += (_, _) => requestClose(null);
        var okButton = CreateButton(StringTable.SelectButtonText(), 96);
        okButton.Classes.Add(StringTable.PrimaryButtonClass());
        // OK is ignored until a monument has produced a tie point, so this panel never closes
        // through OK with null. Only Cancel yields null.
        okButton.Click += (_, _) =>
        {
            if (selection is null)
            {
                return;
            }

            requestClose(selection);
        };
        var buttonBar = CreateButtonBar(new[] { cancelButton, okButton });
        var card = CreateSectionCard(StringTable.TiePointDialogTitle(), StringTable.TiePointDialogSubtitle(), formBorder, buttonBar);

        // Preselects the record's stored tie point only when both the project number and the
        // monument name are non-blank. Both are matched case-insensitively. Setting the survey
        // runs its SelectionChanged handler. Setting the monument then runs the monument handler,
        // which loads the tie point and fills the fields. If no monument name matches, the fields
        // stay empty.
        if (!string.IsNullOrWhiteSpace(record.TpSurveyProjectNo) && !string.IsNullOrWhiteSpace(record.TpMonumentName))
        {
            var survey = surveys.FirstOrDefault(entry =>
                string.Equals(entry.SurveyProjectNo, record.TpSurveyProjectNo, StringComparison.OrdinalIgnoreCase));
            if (survey != null)
            {
                surveyCombo.SelectedItem = survey;
                monumentCombo.ItemsSource = facade.GetMonumentNames(survey);
                monumentCombo.SelectedItem = facade.GetMonumentNames(survey).FirstOrDefault(name =>
                    string.Equals(name, record.TpMonumentName, StringComparison.OrdinalIgnoreCase));
            }
        }

        return card;
    }

    /// <summary>
    /// Manages a persisted surveyor name list and returns the chosen name, or null on Cancel. The
    /// `names` list is a working copy that is reloaded from the store after every add and remove.
    /// The store's contents therefore decide what the combo shows.
    /// </summary>
    private static Control BuildSurveyorSelectionPanel(string? initialSurveyor, Action<string?> requestClose)
    {
        var nameStore = new SurveyorCatalogStore(null);
        var names = new List<string>();
        var nameCombo = new ComboBox
        {
            MinWidth = 205,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var nameInput = new TextBox();
        var messageText = CreateWrappedText();

        void RefreshNameList(string? selectedName)
        {
            names.Clear();
            names.AddRange(nameStore.LoadSurveyorNames());
            // A fresh copy is assigned each time, so the combo gets a new source rather than the
            // same list that `names` keeps changing.
            nameCombo.ItemsSource = names.ToList();
            // Reselects the given name case-insensitively. A null or unknown name leaves nothing
            // selected.
            nameCombo.SelectedItem = names.FirstOrDefault(name =>
                string.Equals(name, selectedName, StringComparison.OrdinalIgnoreCase));
        }

        var addButton = CreateButton(StringTable.AddButtonText(), 66);
        addButton.Click += (_, _) =>
        {
            var name = nameInput.Text?.Trim();
            // Blank or whitespace-only input is ignored, and the message text is left unchanged.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Duplicates are checked case-insensitively. Adding "smith" when "Smith" exists saves
            // nothing, but the refresh below still selects "Smith".
            if (!names.Any(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
            {
                names.Add(name);
                nameStore.SaveSurveyorNames(names);
            }

            nameInput.Text = string.Empty;
            messageText.Text = string.Empty;
            RefreshNameList(name);
        };

        var removeButton = CreateButton(StringTable.RemoveButtonText(), 76);
        removeButton.Click += (_, _) =>
        {
            if (nameCombo.SelectedItem is not string selected)
            {
                return;
            }

            // Saves the list minus every case-insensitive match of the selected name. `names`
            // itself is not edited here; RefreshNameList reloads it from the store.
            nameStore.SaveSurveyorNames(names
                .Where(name => !string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
                .ToList());
            messageText.Text = string.Empty;
            // After a removal nothing is selected, so OK would now return null.
            RefreshNameList(null);
        };

        var useButton = CreateButton(StringTable.OkButtonText(), 66);
        useButton.Classes.Add(StringTable.PrimaryButtonClass());
        // With nothing selected, OK returns null, just as Cancel does.
        useButton.Click += (_, _) => requestClose(nameCombo.SelectedItem as string);

        var closeButton = CreateButton(StringTable.CancelButtonText(), 74);
        closeButton.Click += (_, _) => requestClose(null);

        var inputGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            RowSpacing = 10
        };
        AddLabeledGridRow(inputGrid, 0, StringTable.SurveyorNameLabel(), nameCombo);
        AddLabeledGridRow(inputGrid, 1, StringTable.NewSurveyorLabel(), nameInput);

        var buttonBar = CreateButtonBar(new[] { addButton, removeButton, useButton, closeButton });

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 12
        };
        layout.Children.Add(CreateHeading(StringTable.SurveyorDialogTitle(), StringTable.SurveyorDialogSubtitle()));
        Grid.SetRow(inputGrid, 1);
        layout.Children.Add(inputGrid);
        Grid.SetRow(messageText, 2);
        layout.Children.Add(messageText);
        Grid.SetRow(buttonBar, 3);
        layout.Children.Add(buttonBar);

        var border = new Border
        {
            Margin = new Thickness(12),
            Child = layout
        };
        border.Classes.Add(StringTable.PanelCardClass());
        border.Classes.Add(StringTable.PanelSurfaceClass());

        // The initial load fills the combo from the store and selects the caller's surveyor if the
        // stored list contains that name.
        RefreshNameList(initialSurveyor);
        return border;
    }

    /// <summary>
    /// Builds the compact fixed-size box used by the field-editing panel. MinHeight 0 together with
    /// the small padding lets the explicit 24-pixel height take effect even if a style sets a
    /// larger minimum.
    /// </summary>
    private static TextBox CreateInfoTextBox(string? text)
    {
        var textBox = new TextBox
        {
            Text = text,
            Width = 120,
            Height = 24,
            MinHeight = 0,
            Padding = new Thickness(5, 1)
        };
        textBox.Classes.Add(StringTable.InfoTextBoxClass());
        return textBox;
    }
}
