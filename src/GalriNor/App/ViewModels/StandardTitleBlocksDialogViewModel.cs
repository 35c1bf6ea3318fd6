/*
 * A dialog view model for adding and removing standard title block entries that live as objects in
 * one array of a JSON file. Save checks the name and description, parses four numeric fields plus
 * the reference scale using the invariant culture, and appends a new object only when the template
 * choice and every number are valid. Delete removes every entry whose name matches the selection,
 * ignoring case. After each successful change the file is written back and LoadTemplateNames
 * rebuilds DeleteNames from it. The JSON reading, writing and lookup helpers are static members of
 * FieldNotesCoverDialogViewModel.
 */
using GalriNor.App.Helpers;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Threading.Tasks;
using Alignment;
using Platform;
using static global::Localization.StringTable;

namespace GalriNor.App.ViewModels
{
    public sealed class StandardTitleBlocksDialogViewModel : ViewModelBase
    {
        private const string TemplateFileName = "StdTitleBlock.json";
        private readonly Func<string, string, Task> showMessageAsync;
        private readonly Action<string> log;
        private const string DefaultReferenceScale = "1000";
        private readonly ICommand saveCommand;
        private readonly ICommand deleteCommand;
        private readonly ICommand closeCommand;
        private string drawingName = string.Empty;
        private string description = string.Empty;
        private string width = string.Empty;
        private string height = string.Empty;
        private string scaleBarDeltaX = string.Empty;
        private string scaleBarDeltaY = string.Empty;
        private string selectedTemplate = string.Empty;
        private string? selectedDeleteName;
        /// <summary>
        /// Holds the three template choices in the same order the Is…Template properties test them.
        /// Each entry comes from the string table.
        /// </summary>
        private readonly ObservableCollection<string> templates = new ObservableCollection<string>
        {
            BtP(),
            aph(),
            Btq()
        };
        private readonly ObservableCollection<string> deleteNames = new ObservableCollection<string>();

        /// <summary>
        /// Both delegates are stored unchecked and called without null tests. LoadTemplateNames
        /// runs here synchronously, so the JSON file is read as soon as the dialog model is built.
        /// A read failure is logged rather than thrown, so construction still completes.
        /// </summary>
        public StandardTitleBlocksDialogViewModel(Func<string, string, Task> showMessage, Action<string> logMessage)
        {
            showMessageAsync = showMessage;
            log = logMessage;
            saveCommand = new AsyncRelayCommand(OnSave);
            deleteCommand = new AsyncRelayCommand(OnDelete);
            closeCommand = new RelayCommand(OnClose);
            LoadTemplateNames();
        }

        public event Action<bool>? RequestClose;

        public ObservableCollection<string> Templates => templates;

        public ObservableCollection<string> DeleteNames => deleteNames;

        public ICommand SaveCommand => saveCommand;

        public ICommand DeleteCommand => deleteCommand;

        public ICommand CloseCommand => closeCommand;

        public string DrawingName
        {
            get
            {
                return drawingName;
            }
            set
            {
                SetProperty(ref drawingName, value);
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                SetProperty(ref description, value);
            }
        }

        public string Width
        {
            get
            {
                return width;
            }
            set
            {
                SetProperty(ref width, value);
            }
        }

        public string Height
        {
            get
            {
                return height;
            }
            set
            {
                SetProperty(ref height, value);
            }
        }

        public string ScaleBarDeltaX
        {
            get
            {
                return scaleBarDeltaX;
            }
            set
            {
                SetProperty(ref scaleBarDeltaX, value);
            }
        }

        public string ScaleBarDeltaY
        {
            get
            {
                return scaleBarDeltaY;
            }
            set
            {
                SetProperty(ref scaleBarDeltaY, value);
            }
        }

        /// <summary>
        /// Read-only and raises no change notification; SaveTemplateAsync parses it like the
        /// user-entered fields.
        /// </summary>
        public string ReferenceScale
        {
            get
            {
                return mh();
            }
        }

        public string SelectedTemplate
        {
            get
            {
                return selectedTemplate;
            }
            set
            {
                // The three flags are raised only when SetProperty reports a real change, so
                // radio-style bindings refresh together.
                if (SetProperty(ref selectedTemplate, value))
                {
                    OnPropertyChanged(nameof(IsDenrTemplate));
                    OnPropertyChanged(nameof(IsLraTemplate));
                    OnPropertyChanged(nameof(IsUserDefineTemplate));
                }
            }
        }

        public bool IsDenrTemplate
        {
            get
            {
                return string.Equals(SelectedTemplate, BtP(), StringComparison.OrdinalIgnoreCase);
            }
            // Setting false is ignored, so unchecking one option never clears SelectedTemplate;
            // only setting another option to true moves the selection.
            set
            {
                if (value)
                {
                    SelectedTemplate = BtP();
                }
            }
        }

        public bool IsLraTemplate
        {
            get
            {
                return string.Equals(SelectedTemplate, aph(), StringComparison.OrdinalIgnoreCase);
            }
            set
            {
                if (value)
                {
                    SelectedTemplate = aph();
                }
            }
        }

        public bool IsUserDefineTemplate
        {
            get
            {
                return string.Equals(SelectedTemplate, Btq(), StringComparison.OrdinalIgnoreCase);
            }
            set
            {
                if (value)
                {
                    SelectedTemplate = Btq();
                }
            }
        }

        public string? SelectedDeleteName
        {
            get
            {
                return selectedDeleteName;
            }
            set
            {
                SetProperty(ref selectedDeleteName, value);
            }
        }

        private async Task DeleteTemplateAsync()
        {
            // Null or whitespace-only selections both end up as "", which shows a message and
            // stops before the file is touched.
            string text = SelectedDeleteName?.Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                await showMessageAsync(BdO(), FlQ());
                return;
            }
            try
            {
                // Delete and load pass false as the second argument, while save passes true.
                JsonObject jsonObject = FieldNotesCoverDialogViewModel.ReadJsonObject(CWc(), false);
                JsonArray jsonArray = FieldNotesCoverDialogViewModel.EnsureArray(jsonObject, Chu());
                int num = 0;
                // Walks backwards so RemoveAt does not shift the entries that are still to be
                // checked; every duplicate name is removed and counted. For example, entries [A,
                // b, B] with "b" selected remove indices 2 and 1, giving num = 2.
                for (int num2 = jsonArray.Count - 1; num2 >= 0; num2--)
                {
                    if (string.Equals(FieldNotesCoverDialogViewModel.GetStringValue(jsonArray[num2], bXJ()), text, StringComparison.OrdinalIgnoreCase))
                    {
                        jsonArray.RemoveAt(num2);
                        num++;
                    }
                }
                // The file is written back even when num is 0 and nothing was removed.
                FieldNotesCoverDialogViewModel.WriteJsonObject(CWc(), jsonObject);
                LoadTemplateNames();
                // When num is 0 a separate message is shown instead of the count.
                await showMessageAsync(BdO(), ((num > 0) ? (blt() + num + FlR() + text + blZ()) : Flq()));
            }
            catch (Exception ex)
            {
                log(Flv() + ex.Message);
                await showMessageAsync(BdO(), FlW() + ex.Message);
            }
        }

        private async Task SaveTemplateAsync()
        {
            string text = FieldNotesCoverDialogViewModel.ToBareFileName(DrawingName);
            string text2 = Description.Trim();
            // DrawingName is first reduced by ToBareFileName; Description is only trimmed. Either
            // one coming out empty stops the save before any number is parsed.
            if (text.Length == 0 || text2.Length == 0)
            {
                await showMessageAsync(BdO(), Flw());
                return;
            }
            // All four fields are parsed before any one is checked, so several bad fields each
            // show their own message in turn.
            double? num = await ParseValueAsync(Width, Btj());
            double? num2 = await ParseValueAsync(Height, YI());
            double? num3 = await ParseValueAsync(ScaleBarDeltaX, FlX());
            double? num4 = await ParseValueAsync(ScaleBarDeltaY, Flx());
            // Only the two templates tested here can be saved; the third choice (Btq) or an empty
            // selection is rejected at this point.
            if (!IsDenrTemplate && !IsLraTemplate)
            {
                await showMessageAsync(BdO(), FlY());
                return;
            }
            double? num5 = await ParseValueAsync(ReferenceScale, Fly());
            // If any parse failed, its message has already been shown, so the method ends here
            // silently and leaves the inputs as they are.
            if (num.HasValue && num2.HasValue && num3.HasValue && num4.HasValue && num5.HasValue)
            {
                try
                {
                    JsonObject jsonObject = FieldNotesCoverDialogViewModel.ReadJsonObject(CWc(), true);
                    JsonArray item = FieldNotesCoverDialogViewModel.EnsureArray(jsonObject, Chu());
                    item.Add(new JsonObject
                    {
                        [bXJ()] = text,
                        [CzX()] = text2,
                        [Bto()] = (IsLraTemplate ? aph() : BtP()),
                        [Btj()] = num.Value,
                        [YI()] = num2.Value,
                        [Btl()] = num3.Value,
                        [Btm()] = num4.Value,
                        [BtO()] = num5.Value
                    });
                    FieldNotesCoverDialogViewModel.WriteJsonObject(CWc(), jsonObject);
                    EnsureSupportFile(text);
                    // Inputs are cleared only after the file write succeeds, so a failed save
                    // keeps what the user typed.
                    ClearInputs();
                    LoadTemplateNames();
                    await showMessageAsync(BdO(), FlZ());
                }
                catch (Exception ex)
                {
                    log(Flz() + ex.Message);
                    await showMessageAsync(BdO(), FMA() + ex.Message);
                }
            }
        }

        private void LoadTemplateNames()
        {
            // Cleared first, so if reading fails the list stays empty rather than stale;
            // SelectedDeleteName is not reset on that path.
            DeleteNames.Clear();
            try
            {
                JsonObject jsonObject = FieldNotesCoverDialogViewModel.ReadJsonObject(CWc(), false);
                JsonArray jsonArray = FieldNotesCoverDialogViewModel.GetArray(jsonObject, Chu());
                foreach (JsonNode item in jsonArray)
                {
                    string text = FieldNotesCoverDialogViewModel.GetStringValue(item, bXJ());
                    // Entries with no name, or an empty one, are skipped and never offered for
                    // deletion.
                    if (text.Length > 0)
                    {
                        DeleteNames.Add(text);
                        EnsureSupportFile(text);
                    }
                }
                // Picks the first name, or null when the file holds no named entries.
                SelectedDeleteName = DeleteNames.FirstOrDefault();
            }
            catch (FileNotFoundException ex)
            {
                log(ElN() + ex.FileName);
            }
            catch (Exception ex2)
            {
                log(Eln() + ex2.Message);
            }
        }

        private async Task<double?> ParseValueAsync(string text, string fieldName)
        {
            // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point
            // and an exponent, but no thousands separator. For example "1.5" gives 1.5, "1e3"
            // gives 1000, and "1,5" fails.
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }
            // Returns null after showing a message that names the field; callers treat null as
            // "stop without saving".
            await showMessageAsync(BdO(), FMa() + fieldName + aRH());
            return null;
        }

        private void EnsureSupportFile(string name)
        {
            // Only logs the name and the path from ResolveSupportPath when the support file cannot
            // be resolved; it creates nothing. It runs for each loaded name and for each new save.
            if (!SupportFileLocator.Shared.TryResolveKindFile(SupportFileKind.Shared, name, out _))
            {
                log(ElO() + name + ElG() + SupportFileLocator.Shared.ResolveSupportPath(name, false));
            }
        }

        private void ClearInputs()
        {
            DrawingName = string.Empty;
            Description = string.Empty;
            Width = string.Empty;
            Height = string.Empty;
            ScaleBarDeltaX = string.Empty;
            ScaleBarDeltaY = string.Empty;
            // An empty SelectedTemplate makes all three Is…Template flags false.
            SelectedTemplate = string.Empty;
        }

        private Task OnSave(object? parameter)
        {
            return SaveTemplateAsync();
        }

        private Task OnDelete(object? parameter)
        {
            return DeleteTemplateAsync();
        }

        private void OnClose(object? parameter)
        {
            // Always passes false; with no subscriber the null-conditional call does nothing.
            RequestClose?.Invoke(false);
        }
    }
}
