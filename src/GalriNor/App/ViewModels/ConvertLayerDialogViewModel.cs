/*
 * Builds the list of layers a user can move selected objects onto, and tracks which one is chosen.
 * The constructor fills DestinationLayers once and preselects the survey traverse layer, matched
 * ignoring case, or otherwise the first entry. The two commands do no work themselves; they only
 * raise events for the hosting view to handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels
{
    public sealed class ConvertLayerDialogViewModel : ViewModelBase
    {
        private string selectedDestinationLayer;

        /// <summary>
        /// Passing null leaves out the drawing's own layers, so the list holds only the six
        /// standard survey layers.
        /// </summary>
        public ConvertLayerDialogViewModel()
            : this(null)
        {
        }

        public ConvertLayerDialogViewModel(CadDrawing engine)
        {
            DestinationLayers = new ObservableCollection<string>(GetDestinationLayers(engine));
            // Index 0 always exists, because GetDestinationLayers always returns at least the six
            // standard entries.
            selectedDestinationLayer = DestinationLayers.FirstOrDefault(layer => layer.Equals(GuiStandardLayers.SurveyTraverse, StringComparison.OrdinalIgnoreCase)) ?? DestinationLayers[0];

            SelectObjectsCommand = new RelayCommand(_ => RequestSelectObjects?.Invoke(), _ => true);
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(), _ => true);
        }

        public event Action RequestSelectObjects;

        public event Action RequestClose;

        public ObservableCollection<string> DestinationLayers { get; }

        public ICommand SelectObjectsCommand { get; }

        public ICommand CloseCommand { get; }

        public string SelectedDestinationLayer
        {
            get => selectedDestinationLayer;
            set => SetProperty(ref selectedDestinationLayer, value, nameof(SelectedDestinationLayer));
        }

        /// <summary>
        /// The six standard layers come first in fixed order, then each drawing layer name in the
        /// drawing's order. Blank names are skipped, and so are names already present ignoring
        /// case. For example, drawing layers "Walls" and "WALLS" add only "Walls".
        /// </summary>
        private static IReadOnlyList<string> GetDestinationLayers(CadDrawing engine)
        {
            var layers = new List<string>(6)
            {
                GuiStandardLayers.SurveyTraverse,
                GuiStandardLayers.SurveyControlPoints,
                GuiStandardLayers.SurveySecondaryPoints,
                GuiStandardLayers.SurveyFootPoints,
                GuiStandardLayers.SurveyTempPoints,
                GuiStandardLayers.SurveyMarkerLines
            };

            if (engine != null)
            {
                foreach (var layerName in engine.Layers.Layers.Select(layer => layer.Name).Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    if (!layers.Any(item => item.Equals(layerName, StringComparison.OrdinalIgnoreCase)))
                    {
                        layers.Add(layerName);
                    }
                }
            }

            return layers;
        }
    }
}
