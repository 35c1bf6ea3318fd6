/*
 * Reads the NOD sidecar of an opened CAD file through the entity importer, merges its data and
 * registered applications into the open document, and records a localized import summary on the
 * command line. Cancellation reaches the caller, while any other failure is only recorded as a
 * message. An immutable color option type sits alongside.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CadImport;
using Localization;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        private async Task ImportNodSidecarAsync(string filePath, CadOpenDocument document, CancellationToken cancellationToken)
        {
            try
            {
                CadNodSidecarReadResult sidecar = await cadEntityImporter.ReadNodSidecarAsync(filePath, cancellationToken);
                // With neither sidecar data nor registered applications there is nothing to merge,
                // so the document is left untouched and nothing is logged.
                if (!sidecar.NodSidecarData.HasData && sidecar.RegisteredApplications.Count == 0)
                {
                    return;
                }

                MergeSidecarData(document, sidecar.NodSidecarData, sidecar.RegisteredApplications);

                // A sidecar holding only registered applications is merged without a summary line.
                if (sidecar.NodSidecarData.HasData)
                {
                    ImportStatistics diagnostics = sidecar.Diagnostics;
                    CommandLineService.Record(
                        $"{StringTable.GetNodImportSummaryStart()}{diagnostics.NodXRecordsImported}" +
                        $"{StringTable.GetNodImportPluginDictionariesLabel()}{diagnostics.PluginNodDictionariesImported}" +
                        $"{StringTable.GetNodImportPluginValuesLabel()}{diagnostics.PluginNodValuesImported}" +
                        $"{StringTable.GetNodImportForeignEntriesLabel()}{diagnostics.ForeignNodEntriesImported}" +
                        $"{StringTable.GetNodImportCarrierLabel()}{(diagnostics.MetadataCarrierRestored ? StringTable.GetNodImportCarrierRestoredText() : StringTable.GetString16681())}" +
                        $"{StringTable.GetNodImportSummaryEnd()}");
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the general handler below does not log cancellation as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // The failure is recorded, not rethrown, so it does not propagate to the caller.
                CommandLineService.Record(string.Concat(StringTable.GetNodSidecarImportFailedPrefix(), ex.Message));
            }
        }
    }

    /// <summary>
    /// Name, color text and brush key are all fixed at construction.
    /// </summary>
    public sealed class SketchColorOption
    {
        public SketchColorOption(string name, string color, string brushKey)
        {
            Name = name;
            Color = color;
            BrushKey = brushKey;
        }

        public string Name { get; }
        public string Color { get; }
        public string BrushKey { get; }
    }
}
