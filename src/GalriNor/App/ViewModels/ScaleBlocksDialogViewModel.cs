/*
 * Lists a drawing's block groups from a BlockReferenceGrouper and shows details for one selected
 * group. On apply, it parses the scale text and passes it to the grouper, with either the selected
 * block name or null for all blocks. loadedBlocks and BlockOptions are filled together in the same
 * order, so SelectedBlockIndex points into both. LoadBlocks runs in the constructor, from the
 * refresh command, and after a successful apply; the last two keep the previously selected block
 * name where it still exists. The close command raises RequestClose with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CadImport;
using Geometry;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Bloklara Olcek Ver modalinin ViewModel - lists the block types of the drawing and
    /// scales the references of one block type, or of all of them, to a given scale.
    /// </summary>
    public sealed class ScaleBlocksDialogViewModel : ViewModelBase
    {
        private readonly CadDrawing drawing;
        private readonly BlockReferenceGrouper blockReferenceService;
        private readonly Func<string, string, Task> showInfoDialog;
        private readonly Action<string> writeCommandLine;
        private readonly Action invalidateCanvas;
        /// <summary>
        /// Holds the same groups as blockOptions, in the same order, so one index is valid in both.
        /// </summary>
        private readonly List<BlockGroup> loadedBlocks = new();
        private readonly ObservableCollection<string> blockOptions;
        private readonly ObservableCollection<string> scaleOptions;
        private readonly ICommand refreshCommand;
        private readonly ICommand applyScaleCommand;
        private readonly ICommand closeCommand;
        private bool selectAllBlocks;
        /// <summary>
        /// -1 means nothing is selected, which is also the state when the drawing yields no groups.
        /// </summary>
        private int selectedBlockIndex = -1;
        private string selectedBlockText = "-";
        private string totalBlocksText = "0";
        private string scaleText = "1,00";
        /// <summary>
        /// Backing delegate for RequestClose; the close command invokes it with false, and nothing
        /// happens if no one has subscribed.
        /// </summary>
        private Action<bool> requestClose;

        public ScaleBlocksDialogViewModel(
            CadDrawing settings,
            Func<string, string, Task> showInfoDialog,
            Action invalidateCanvas = null,
            Action<string> writeCommandLine = null,
            BlockReferenceGrouper scaleBlockReferencesService = null)
        {
            this.drawing = settings;
            // A default grouper is created when the caller supplies none.
            blockReferenceService = scaleBlockReferencesService ?? new BlockReferenceGrouper();
            this.showInfoDialog = showInfoDialog;
            this.writeCommandLine = writeCommandLine;
            this.invalidateCanvas = invalidateCanvas;
            blockOptions = new ObservableCollection<string>();
            // Both forms are accepted by ApplyScaleAsync, because a trailing x is dropped and a
            // comma becomes a dot; for example, "0,25X" is read as 0.25.
            scaleOptions = new ObservableCollection<string>
            {
                "0,01X",
                "0,25X",
                "0,5X",
                "1X",
                "1,00",
                "10X",
                "4X",
                "4,0"
            };

            refreshCommand = new RelayCommand(_ => LoadBlocks(true));
            applyScaleCommand = new AsyncRelayCommand(_ => ApplyScaleAsync());
            closeCommand = new RelayCommand(_ => requestClose?.Invoke(false));
            // The first load passes false, so no name is preferred and the first group, if any, is
            // selected.
            LoadBlocks(false);
        }

        /// <summary>
        /// Explicit accessors store the handlers in the requestClose field that the close command
        /// invokes.
        /// </summary>
        public event Action<bool> RequestClose
        {
            add => requestClose += value;
            remove => requestClose -= value;
        }

        public ObservableCollection<string> BlockOptions => blockOptions;

        public ObservableCollection<string> ScaleOptions => scaleOptions;

        public ICommand RefreshCommand => refreshCommand;

        public ICommand ApplyScaleCommand => applyScaleCommand;

        public ICommand CloseCommand => closeCommand;

        public bool SelectAllBlocks
        {
            get => selectAllBlocks;
            set
            {
                if (SetProperty(ref selectAllBlocks, value))
                {
                    OnPropertyChanged(nameof(IsBlockSelectionEnabled));
                    // Unticking select-all rebuilds the text for whatever index is currently
                    // selected.
                    SelectedBlockText = value ? "Tum Bloklar" : BuildSelectedBlockText();
                }
            }
        }

        public bool IsBlockSelectionEnabled => !SelectAllBlocks;

        public int SelectedBlockIndex
        {
            get => selectedBlockIndex;
            set
            {
                if (SetProperty(ref selectedBlockIndex, value))
                {
                    SelectedBlockText = SelectAllBlocks ? "Tum Bloklar" : BuildSelectedBlockText();
                }
            }
        }

        public string SelectedBlockText
        {
            get => selectedBlockText;
            // A null value is stored as an empty string, so a cleared field fails the whitespace
            // check in ApplyScaleAsync.
            set => SetProperty(ref selectedBlockText, value ?? string.Empty);
        }

        public string TotalBlocksText
        {
            get => totalBlocksText;
            set => SetProperty(ref totalBlocksText, value ?? string.Empty);
        }

        public string ScaleText
        {
            get => scaleText;
            set => SetProperty(ref scaleText, value ?? string.Empty);
        }

        private void LoadBlocks(bool refresh)
        {
            // The name is read before the lists are cleared, because GetSelectedBlockName indexes
            // loadedBlocks.
            string preferredBlockName = refresh ? GetSelectedBlockName() : null;
            loadedBlocks.Clear();
            blockOptions.Clear();

            List<BlockGroup> blocks = blockReferenceService
                .GroupBlocks(drawing)
                .ToList();
            loadedBlocks.AddRange(blocks);
            foreach (BlockGroup block in loadedBlocks)
            {
                blockOptions.Add($"{block.BlockName} ({block.Count})");
            }

            // The name match ignores case; if the block no longer exists, selection falls back to
            // index 0, or to -1 when the list is empty.
            int preferredIndex = preferredBlockName is null
                ? -1
                : loadedBlocks.FindIndex(block => block.BlockName.Equals(preferredBlockName, StringComparison.OrdinalIgnoreCase));
            SelectedBlockIndex = preferredIndex >= 0 ? preferredIndex : blockOptions.Count > 0 ? 0 : -1;
            TotalBlocksText = $"Toplam {loadedBlocks.Count} tip blok bulundu";
            // This rebuild runs unconditionally because SetProperty raises no change when the
            // index is unchanged, while the group's count or scale may have changed after an
            // apply.
            SelectedBlockText = SelectAllBlocks ? "Tum Bloklar" : BuildSelectedBlockText();
        }

        private async Task ApplyScaleAsync()
        {
            if (string.IsNullOrWhiteSpace(ScaleText))
            {
                await showInfoDialog("Ölçek değeri girilmedi", "Ölçek değerini girin.");
                return;
            }

            // The text is read with the invariant culture after a trailing x is dropped and a comma
            // is turned into a dot, so both work as the decimal separator. Zero and negative values
            // are refused along with non-numbers.
            string normalizedScale = ScaleText.Trim().TrimEnd('X', 'x').Trim().Replace(',', '.');
            if (!double.TryParse(normalizedScale, NumberStyles.Float, CultureInfo.InvariantCulture, out double targetScale) || targetScale <= 0d)
            {
                await showInfoDialog("Hatalı ölçek", "Sayısal bir ölçek değeri girin.");
                return;
            }

            // With select-all on, the index is not checked, since no single group is needed.
            if (!SelectAllBlocks && (SelectedBlockIndex < 0 || SelectedBlockIndex >= loadedBlocks.Count))
            {
                await showInfoDialog("Blok seçilmedi", "Bir blok seçin veya tüm blokları seçeneğini işaretleyin.");
                return;
            }

            // A null filter tells the grouper to cover all block names.
            string blockNameFilter = SelectAllBlocks ? null : loadedBlocks[SelectedBlockIndex].BlockName;
            // The return value is treated as the number of affected references; zero or less shows
            // a message and skips the redraw, the command-line output and the reload.
            int changedCount = blockReferenceService.CountBlocksAtScale(drawing, blockNameFilter, targetScale);
            if (changedCount <= 0)
            {
                await showInfoDialog("Blok bulunamadı", "Seçili bloklar DWG içinde bulunamadı.");
                return;
            }

            // The canvas is invalidated before the dialog is awaited, and the list reloads only
            // after it closes, so the new scales appear once the message is dismissed.
            invalidateCanvas?.Invoke();
            WriteRenamerCommandLine(changedCount, targetScale);
            await showInfoDialog("Bloklara Olçek Ver", $"{changedCount} blok ölçeklendirildi: {targetScale:0.###}");
            LoadBlocks(true);
        }

        private string BuildSelectedBlockText()
        {
            if (SelectedBlockIndex < 0 || SelectedBlockIndex >= loadedBlocks.Count)
            {
                return "-";
            }

            BlockGroup block = loadedBlocks[SelectedBlockIndex];
            // A 0.001 tolerance decides between one scale and a range; for example, min 1 and max
            // 1.0004 show the current scale, while min 1 and max 2 show 1x-2x.
            string scale = Math.Abs(block.MinScale - block.MaxScale) < 0.001d
                ? $"Ölçek: {block.CurrentScale:0.###}x"
                : $"Ölçek: {block.MinScale:0.###}x-{block.MaxScale:0.###}x";
            return $"{block.BlockName} ({block.Count}) - {scale}";
        }

        private string GetSelectedBlockName()
        {
            return SelectedBlockIndex >= 0 && SelectedBlockIndex < loadedBlocks.Count
                ? loadedBlocks[SelectedBlockIndex].BlockName
                : null;
        }

        private void WriteRenamerCommandLine(int changedCount, double targetScale)
        {
            // Output is skipped entirely when no command-line writer was given.
            if (writeCommandLine is null)
            {
                return;
            }

            writeCommandLine(">>> -blok <<<");
            string blockWord = changedCount == 1 ? "blok ölçeklendirildi" : "blok ölçeklendirildi";
            writeCommandLine($"{changedCount} {blockWord}.");
            // Invariant culture keeps a dot separator here, so 0.5 prints as 0.5, while the dialog
            // message uses the current culture's format.
            writeCommandLine("Yeni ölçek: " + targetScale.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
