/*
 * A dialog view model that lets the user add and remove named sketch plan drawing entries in a
 * JSON array, read and written through static helpers on FieldNotesCoverDialogViewModel. Saving
 * checks the name and paper size, removes any entry with the same name, appends a new one, writes
 * the document back and reloads the delete list. Deleting removes every entry that matches the
 * selected name, then writes and reloads in the same way. The user sees outcomes through the
 * injected showMessageAsync callback, while setResultMessage gets error details and warnings about
 * drawings whose support file cannot be found.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using Localization;
using System.IO;
using GalriNor.App.Helpers;
using Alignment;
using Platform;

namespace GalriNor.App.ViewModels
{
    public sealed class CustomSketchPlanDialogViewModel : ViewModelBase
    {
        private const string previewLayoutFileName = "TitleBlockSketchplan.json";
        private readonly Func<string, string, Task> showMessageAsync;
        private readonly Action<string> setResultMessage;
        /// <summary>
        /// Three localized paper size choices. SaveAsync reduces the selected one to a short unit
        /// string through NormalizeUnit.
        /// </summary>
        private readonly ObservableCollection<string> paperSizes = new(new[] { StringTable.CIF(), StringTable.ChM(), StringTable.Chm() });
        private readonly ObservableCollection<string> deleteNames = new();
        private readonly ICommand saveCommand;
        private readonly ICommand deleteCommand;
        private readonly ICommand closeCommand;
        private string drawingName = string.Empty;
        private string selectedPaperSize = string.Empty;
        private string? selectedDeleteName;
        /// <summary>
        /// Backing delegate for RequestClose. The close command invokes it directly with false.
        /// </summary>
        private Action<bool>? requestClose;

        public CustomSketchPlanDialogViewModel(
            Func<string, string, Task> showMessageAsync,
            Action<string> setResultMessage)
        {
            this.showMessageAsync = showMessageAsync;
            this.setResultMessage = setResultMessage;
            saveCommand = new AsyncRelayCommand(_ => SaveAsync());
            deleteCommand = new AsyncRelayCommand(_ => DeleteAsync());
            closeCommand = new RelayCommand(_ => requestClose?.Invoke(false));
            // The list is filled during construction, so the dialog opens with the stored names
            // and the first one selected. Load failures are passed to setResultMessage rather than
            // thrown.
            RefreshDeleteNames();
        }

        public event Action<bool>? RequestClose
        {
            add => requestClose += value;
            remove => requestClose -= value;
        }

        public ObservableCollection<string> PaperSizes => paperSizes;
        public ObservableCollection<string> DeleteNames => deleteNames;
        public ICommand SaveCommand => saveCommand;
        public ICommand DeleteCommand => deleteCommand;
        public ICommand CloseCommand => closeCommand;
        /// <summary>
        /// Built from localized fragments around two combined paths, so the text follows the
        /// current StringTable values.
        /// </summary>
        public string Hint => $"{StringTable.ElK()}{Path.Combine(StringTable.ZV(), StringTable.bgV())}{StringTable.Elk()}{Path.Combine(StringTable.ZV(), StringTable.bgv())}{StringTable.aRH()}";

        public string DrawingName
        {
            get => drawingName;
            set => SetProperty(ref drawingName, value);
        }

        public string SelectedPaperSize
        {
            get => selectedPaperSize;
            set => SetProperty(ref selectedPaperSize, value);
        }

        public string? SelectedDeleteName
        {
            get => selectedDeleteName;
            set => SetProperty(ref selectedDeleteName, value);
        }

        private async Task SaveAsync()
        {
            // An input that reduces to an empty bare file name stops here with a message, before
            // the JSON file is touched.
            var drawingName = FieldNotesCoverDialogViewModel.ToBareFileName(DrawingName);
            if (drawingName.Length == 0)
            {
                await showMessageAsync(StringTable.rp(), StringTable.Fls());
                return;
            }

            // An empty or whitespace-only selection normalizes to an empty string and is rejected.
            var unit = NormalizeUnit(SelectedPaperSize);
            if (unit.Length == 0)
            {
                await showMessageAsync(StringTable.rp(), StringTable.FlT());
                return;
            }

            try
            {
                var root = FieldNotesCoverDialogViewModel.ReadJsonObject(StringTable.Chw(), true)!;
                var drawings = FieldNotesCoverDialogViewModel.EnsureArray(root, StringTable.ElL());
                // Earlier entries with the same name, compared ignoring case, are removed first.
                // Saving an existing name therefore replaces it instead of adding a duplicate.
                RemoveUserDrawings(drawings, drawingName);
                // The same bare name is stored under two keys, and the normalized unit under a
                // third.
                drawings.Add(new JsonObject
                {
                    [StringTable.bXJ()] = drawingName,
                    [StringTable.CzX()] = drawingName,
                    [StringTable.BNP()] = unit
                });
                FieldNotesCoverDialogViewModel.WriteJsonObject(StringTable.Chw(), root);
                // A missing support file only produces a warning. The entry stays saved.
                ReportMissingDrawing(drawingName);
                // Clearing the inputs and reloading lets the new name appear in the delete list.
                DrawingName = string.Empty;
                SelectedPaperSize = string.Empty;
                RefreshDeleteNames();
                await showMessageAsync(StringTable.rp(), $"{StringTable.Flt()}{Path.Combine(SupportFileLocator.Shared.SupportFilesRoot, StringTable.bgV())}{StringTable.BbD()}{drawingName}{StringTable.FlU()}");
            }
            catch (Exception ex)
            {
                setResultMessage($"{StringTable.Flu()}{ex.Message}");
                await showMessageAsync(StringTable.rp(), $"{StringTable.FlV()}{ex.Message}");
            }
        }

        private async Task DeleteAsync()
        {
            var drawingName = SelectedDeleteName?.Trim() ?? string.Empty;
            if (drawingName.Length == 0)
            {
                await showMessageAsync(StringTable.rp(), StringTable.FlQ());
                return;
            }

            try
            {
                var root = FieldNotesCoverDialogViewModel.ReadJsonObject(StringTable.Chw(), false)!;
                var drawings = FieldNotesCoverDialogViewModel.EnsureArray(root, StringTable.ElL());
                // The document is written back even when nothing matched and the count is zero.
                var removedCount = RemoveUserDrawings(drawings, drawingName);
                FieldNotesCoverDialogViewModel.WriteJsonObject(StringTable.Chw(), root);
                RefreshDeleteNames();
                await showMessageAsync(StringTable.rp(), removedCount > 0
                    ? $"{StringTable.blt()}{removedCount}{StringTable.FlR()}{drawingName}{StringTable.blZ()}"
                    : StringTable.Flq());
            }
            catch (Exception ex)
            {
                setResultMessage($"{StringTable.Flr()}{ex.Message}");
                await showMessageAsync(StringTable.rp(), $"{StringTable.FlS()}{ex.Message}");
            }
        }

        private void RefreshDeleteNames()
        {
            // The list is cleared before loading, so a failed read leaves it empty instead of
            // stale.
            DeleteNames.Clear();
            try
            {
                var root = FieldNotesCoverDialogViewModel.ReadJsonObject(StringTable.Chw(), false);
                foreach (var drawing in FieldNotesCoverDialogViewModel.GetArray(root, StringTable.ElL()))
                {
                    var name = FieldNotesCoverDialogViewModel.GetStringValue(drawing, StringTable.bXJ());
                    // Entries whose name value is empty are skipped and are neither listed nor
                    // checked.
                    if (name.Length > 0)
                    {
                        DeleteNames.Add(name);
                        ReportMissingDrawing(name);
                    }
                }

                // If no names were loaded, FirstOrDefault sets the selection to null, and
                // DeleteAsync then rejects it as empty.
                SelectedDeleteName = DeleteNames.FirstOrDefault();
            }
            catch (FileNotFoundException ex)
            {
                setResultMessage(StringTable.Ell() + ex.FileName);
            }
            catch (Exception ex)
            {
                setResultMessage(StringTable.ElM() + ex.Message);
            }
        }

        private void ReportMissingDrawing(string drawingName)
        {
            // Only the Shared kind is checked. When it cannot be resolved, the warning also
            // includes the path that ResolveSupportPath reports.
            if (!SupportFileLocator.Shared.TryResolveKindFile(SupportFileKind.Shared, drawingName, out _))
                setResultMessage(StringTable.Elm() + drawingName + StringTable.ElG() + SupportFileLocator.Shared.ResolveSupportPath(drawingName, false));
        }

        private static int RemoveUserDrawings(JsonArray drawings, string drawingName)
        {
            var removed = 0;
            // Iterating backwards keeps RemoveAt from shifting entries that are still unvisited.
            // For [A, b, a] and "a", index 2 is removed, index 1 is skipped, index 0 is removed,
            // and the method returns 2.
            for (var i = drawings.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(FieldNotesCoverDialogViewModel.GetStringValue(drawings[i], StringTable.bXJ()), drawingName, StringComparison.OrdinalIgnoreCase))
                    continue;

                drawings.RemoveAt(i);
                removed++;
            }

            return removed;
        }

        private static string NormalizeUnit(string value)
        {
            // The value is checked against three prefixes, ignoring case, and the first match
            // returns its canonical form. Any other value is returned trimmed, so custom units
            // pass through unchanged.
            if (value.StartsWith(StringTable.aHH(), StringComparison.OrdinalIgnoreCase))
                return StringTable.aHH();
            if (value.StartsWith(StringTable.WR(), StringComparison.OrdinalIgnoreCase))
                return StringTable.WR();
            if (value.StartsWith(StringTable.CIe(), StringComparison.OrdinalIgnoreCase))
                return StringTable.CIe();

            return value.Trim();
        }
    }
}
