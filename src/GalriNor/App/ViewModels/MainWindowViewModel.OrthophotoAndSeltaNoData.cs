/*
 * Carries several of the main window's commands: copying selected point coordinates to the
 * clipboard in a chosen delimiter, starting a KML export of the active drawing, building satellite
 * imagery download requests from KML options, writing orthophoto placements into the drawing's
 * sidecar and inserting them as raster images, and supplying static field tables for a sectioned
 * data form. Settings changes go into the shared appSettings object and are persisted through
 * settingsStore right after they change. Several steps call delegates that the view assigns, such
 * as the clipboard, option selector, point group selector and canvas size callbacks, so the view
 * must set them before these commands run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Collections;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Terrain;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;
public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each member is given an explicit integer, so the numbers stay fixed if members are reordered
    /// or added.
    /// </summary>
    private enum PointCloudFitMethod
    {
        BestFit = 0,
        Basic = 1,
        HybridFmSaveRecovery = 2
    }


    /// <summary>
    /// Puts text on the system clipboard; set by the view.
    /// </summary>
    public Func<string, Task>? CopyTextToClipboardAsync { get; set; }

    /// <summary>
    /// The order here is the order offered in the option dialog, and the first entry, Comma, is the
    /// fallback for any name that is not recognised.
    /// </summary>
    private static readonly string[] CoordinateCopyDelimiters = ["Comma", "Tab", "Space", "Semicolon"];

    public async Task CopySelectedPointCoordinatesAsync()
    {
        if (!documentService.Clipboard.HasEntities)
        {
            return;
        }

        if (Engine.Selection.SelectedEntities.Count == 0)
        {
            StatusText = "Select one already imported point, GPS, or thermal symbol first.";
            return;
        }

        // The separator is chosen in the option dialog, which opens on the saved choice.
        string? chosenSeparator = ShowOptionSelectorDialogAsync is null
            ? null
            : await ShowOptionSelectorDialogAsync("Copy coordinates", CoordinateCopyDelimiters, NormalizeCoordinateCopyDelimiter(appSettings.CoordinateCopyDelimiter));
        // The choice is null when no option dialog delegate is set or when the dialog returns
        // none, and the command then ends before any setting is changed or saved.
        if (chosenSeparator == null)
        {
            return;
        }

        // The choice is normalized before it is stored, so an unknown name is saved as Comma
        // rather than kept as typed.
        appSettings.CoordinateCopyDelimiter = NormalizeCoordinateCopyDelimiter(chosenSeparator);

        // The settings are saved on every copy, even when the choice matches the stored value.
        settingsStore.Save(appSettings);
        // The stored setting is resolved to the actual delimiter characters and substituted into
        // the copied text, whose values are joined by tabs.
        string separator = ResolveDelimiterValue(appSettings.CoordinateCopyDelimiter);
        // Each selected ScPointEntity gives one line of X then Y, formatted with the invariant
        // culture so the decimal mark is always a period whatever the user's locale. Other
        // selected entities are skipped, and if none are points the text is empty but is still
        // passed on. For example, a point at 1234.5, 678.25 with Semicolon chosen becomes
        // "1234.5;678.25".
        string result = string.Join(Environment.NewLine, Engine.Selection.SelectedEntities
            .OfType<ScPointEntity>()
            .Select(point => string.Join('\t',
                point.Position.PreciseX.ToString(CultureInfo.InvariantCulture),
                point.Position.PreciseY.ToString(CultureInfo.InvariantCulture))));
        // Without a clipboard delegate nothing is copied, yet the status message below is still
        // shown.
        if (CopyTextToClipboardAsync is not null)
        {
            await CopyTextToClipboardAsync(ReplaceSeparators(result, separator));
        }
        StatusText = "Copied selected point, thermal symbol, or GPS attributes to the clipboard.";
    }

    /// <summary>
    /// Returns one of the known separator names, matched ignoring case; anything else is Comma.
    /// </summary>
    private static string NormalizeCoordinateCopyDelimiter(string? delimiter)
        => CoordinateCopyDelimiters.FirstOrDefault(name => string.Equals(name, delimiter?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? CoordinateCopyDelimiters[0];

    /// <summary>
    /// The name is normalized again here, so any unknown or blank input gives a comma. For example,
    /// " tab" trims and matches Tab, which gives a tab character.
    /// </summary>
    private static string ResolveDelimiterValue(string delimiter) => NormalizeCoordinateCopyDelimiter(delimiter) switch
    {
        "Tab" => "\t",
        "Space" => " ",
        "Semicolon" => ";",
        _ => ","
    };

    /// <summary>
    /// Every tab is replaced. The lines hold only invariant-formatted numbers joined by tabs, so
    /// only the joining tabs change.
    /// </summary>
    private static string ReplaceSeparators(string text, string separator) => text.Replace("\t", separator);

    public async Task ExportActiveDocumentToKmlAsync()
    {
        CadOpenDocument pdfDocument = documentService.ActiveDocument;
        // Export needs an open drawing with at least one entity. An empty drawing stops here with
        // a status hint.
        if (pdfDocument == null || pdfDocument.Engine.Entities.Count == 0)
        {
            StatusText = "Export is available after a CAD drawing or entities tag project has been opened.";
            return;
        }

        // The dialog opens on the options stored with the drawing, as the export command does.
        var settings = SidecarStore.CollectStringValues(pdfDocument.NodSidecarData, "KML_OPTS");
        // The dialog receives the drawing's layer names, a default output path worked out from the
        // stored options, the stored options themselves, and the saved Sentinel Hub key.
        var dialog = new ExportToKmlDialogViewModel(
            pdfDocument.Engine.Layers.Layers.Select(layer => layer.Name),
            GetDefaultExportPath(pdfDocument, settings),
            settings,
            appSettings.SentinelHubApiKey);
        string? status = await ExportToKmlAsync(pdfDocument, dialog);
        // A null or blank status means the export was cancelled or not written, so the status
        // message is left unchanged.
        if (string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        StatusText = status;
    }

    /// <summary>
    /// Surface options come from the TIN service for the current engine, so they follow whatever
    /// drawing the engine is showing.
    /// </summary>
    private IReadOnlyList<ViewTin3dSurfaceOption> GetTinSurfaceOptions()
    {
        return tinService.GetSurfaceOptions(Engine);
    }

    private Task<string?> SelectPointGroupAsync(IReadOnlyList<string> groupNames)
    {
        PointGroupSelectorDialogViewModel dialog = new PointGroupSelectorDialogViewModel(groupNames);
        // The null-forgiving call assumes the view has set the dialog delegate; if it is null, the
        // invoke throws a NullReferenceException.
        return ShowPointGroupSelectorDialogAsync!.Invoke(dialog);
    }

    private static MapDataDownloadRequest CreateImageryDownloadRequest(
        MapDataDownloadRequest template,
        KmlExportOptions options,
        MapDataDownloadArea area,
        ImageryProviderKind imagerySource,
        string sentinelHubApiKey)
    {
        // The with expression copies the template and overrides only the listed properties, and
        // all others keep the template's values. Satellite imagery is turned on with the given
        // source and key, DEM, hillshade and every vector feature layer are turned off, and
        // results merge into existing layers. The reference coordinates are written as
        // invariant-culture strings so they read back the same in any locale.
        return template with
        {
            Projection = StringTable.CeU(),
            Datum = options.Datum,
            Zone = options.Zone,
            DoNotUseReferencePoint = options.DoNotUseReferencePoint,
            DrawingNorth = options.ReferenceNorthing.ToString(CultureInfo.InvariantCulture),
            DrawingEast = options.ReferenceEasting.ToString(CultureInfo.InvariantCulture),
            GoogleEarthLatitude = options.ReferenceLatitude.ToString(CultureInfo.InvariantCulture),
            GoogleEarthLongitude = options.ReferenceLongitude.ToString(CultureInfo.InvariantCulture),
            SatelliteImagery = true,
            ImagerySourceOverride = imagerySource,
            SentinelHubApiKey = sentinelHubApiKey,
            DownloadDem = false,
            AddHillshade = false,
            CreateDemPointGrid = false,
            RoadsAndStreets = false,
            Buildings = false,
            WaterFeatures = false,
            AdministrativeBoundaries = false,
            LandUse = false,
            Railways = false,
            MergeWithExistingLayers = true,
            SelectedArea = area
        };
    }

    private void SaveSentinelHubApiKey(string? apiKey)
    {
        // A null key becomes an empty string and surrounding spaces are removed before the
        // comparison.
        string normalizedKey = apiKey?.Trim() ?? string.Empty;
        // The comparison is ordinal, so a change only in letter case still counts as a change and
        // is saved. For example, a stored "abc" with input " abc " is not saved again.
        if (string.Equals(appSettings.SentinelHubApiKey, normalizedKey, StringComparison.Ordinal))
        {
            return;
        }

        appSettings.SentinelHubApiKey = normalizedKey;
        settingsStore.Save(appSettings);
    }

    private static void WriteOrthophotoSidecar(CadNodSidecarData sidecar, IReadOnlyList<OrthophotoPlacementRecord> records)
    {
        // The sidecar's application name is set on each write.
        sidecar.ApplicationName = StringTable.ZU();
        List<Dictionary<string, object>> placements = records
            .Select(record => record.ToDictionary())
            .ToList();
        // The placement entry is stored under a fixed key, so writing again replaces any earlier
        // placement entry instead of adding a second one. The timestamp is the UTC time of this
        // write, and each record becomes one dictionary in the placements list.
        sidecar.SeltaNoData[StringTable.Eiq()] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.EiR()] = StringTable.avy(),
            [StringTable.Eir()] = DateTimeOffset.UtcNow.ToString(),
            [StringTable.EiS()] = true,
            [StringTable.asE()] = StringTable.Eis(),
            [StringTable.EiT()] = placements
        };

        // An existing metadata dictionary is reused, which keeps any keys not set below. A missing
        // one is created with case-insensitive keys and registered before use.
        if (!sidecar.Dictionaries.TryGetValue(StringTable.boq(), out Dictionary<string, object>? metadata))
        {
            metadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            sidecar.Dictionaries[StringTable.boq()] = metadata;
        }

        // The summary fields describe the first record only. With no records the count is "0", the
        // path and datum are empty and the layer falls back to the default layer name.
        OrthophotoPlacementRecord? firstRecord = records.FirstOrDefault();
        metadata[StringTable.Eit()] = StringTable.Eis();
        metadata[StringTable.EiU()] = records.Count.ToString(CultureInfo.InvariantCulture);
        metadata[StringTable.Eiu()] = firstRecord?.SourceFilePath ?? string.Empty;
        metadata[StringTable.EiV()] = firstRecord?.TargetLayer ?? StringTable.CmL();
        metadata[StringTable.Eiv()] = firstRecord?.DatumKey ?? string.Empty;
    }

    /// <summary>
    /// Trailing separators are trimmed before the last folder name is taken, so "C:/data/x/" gives
    /// "x" rather than an empty name. There are three outcomes. A folder with the first known name
    /// whose slash-normalized path also contains the given fragment is used as it is. A folder with
    /// the second known name gets the first name appended as a subfolder. Any other path falls back
    /// to the global support files root.
    /// </summary>
    private static string ResolveSupportDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        string folderName = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.Equals(folderName, StringTable.ZV(), StringComparison.OrdinalIgnoreCase)
            && fullPath.Replace('\\', '/').Contains(StringTable.EiW(), StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        if (string.Equals(folderName, StringTable.ZU(), StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(fullPath, StringTable.ZV());
        }

        return StorageBootstrapper.SupportFilesRoot;
    }

    private IReadOnlyList<ScRasterImage> InsertOrthophotoImages(IReadOnlyList<OrthophotoPlacementRecord> records)
    {
        List<ScRasterImage> images = new List<ScRasterImage>();
        foreach (OrthophotoPlacementRecord record in records)
        {
            // Records without valid coordinates are not placed. Only their file name is logged to
            // the command line, so one bad record does not stop the others.
            if (!record.HasValidCoordinates)
            {
                CommandLineService.Record(StringTable.Eiw() + record.SourceFileName);
            }
            else
            {
                // A blank target layer falls back to the default layer name, and other names are
                // trimmed.
                string layerName = string.IsNullOrWhiteSpace(record.TargetLayer) ? StringTable.CmL() : record.TargetLayer.Trim();
                // The layer is ensured before the image is built, so the image's layer name refers
                // to a registered layer.
                Engine.Layers.EnsureLayer(new CadLayer(layerName, StringTable.bhh(), StringTable.bHv(), -1f));
                // The image is anchored at the insertion easting and northing, and its width and
                // height vectors set its size and rotation in the plane, with z kept at zero. The
                // transparency percentage is narrowed to float.
                ScRasterImage image = new ScRasterImage(
                    record.SourceFilePath,
                    new ScPoint(record.InsertionEasting, record.InsertionNorthing, 0d),
                    new ScPoint(record.WidthVectorX, record.WidthVectorY, 0d),
                    new ScPoint(record.HeightVectorX, record.HeightVectorY, 0d),
                    layerName,
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    (float)record.TransparencyPercent,
                    record.WidthPixels,
                    record.HeightPixels);
                images.Add(image);
            }
        }

        // All placed images go in as one undoable action, so a single undo removes the whole
        // batch. When nothing is placed, no undo entry is made and the view is not zoomed.
        if (images.Count > 0)
        {
            Engine.AddEntitiesWithUndo(images, StringTable.EiX());
            if (records.Any(record => record.HasValidCoordinates))
            {
                (float width, float height) = GetCanvasSize!.Invoke();
                // Zooming to extents needs a positive canvas size, so it is skipped while the
                // canvas has no area. The null-forgiving call assumes the view has set the canvas
                // size delegate.
                if (width > 0f && height > 0f)
                {
                    ZoomExtents(width, height);
                }
            }
        }

        return images;
    }

    /// <summary>
    /// These keys and defaults must match the CreateDataField calls in BuildSeltaNoDataSections.
    /// Each entry is a key, a label and a default value.
    /// </summary>
    private static IReadOnlyList<(string Key, string Label, string DefaultValue)> GetSeltaNoDataFieldDefinitions()
    {
        // Thirty-three entries, each with a key, a label and a default value.
        return new ArrayReadOnlyList<(string, string, string)>(new (string, string, string)[]
        {
            (StringTable.cp(), StringTable.Eix(), StringTable.mh()),
            (StringTable.btB(), StringTable.EiY(), StringTable.aZu()),
            (StringTable.bnv(), StringTable.Eiy(), StringTable.aZu()),
            (StringTable.bOr(), StringTable.EiZ(), StringTable.aZu()),
            (StringTable.bTF(), StringTable.Eiz(), StringTable.aZu()),
            (StringTable.bTj(), StringTable.EJA(), StringTable.aZu()),
            (StringTable.CachedString12878(), StringTable.EJa(), StringTable.aZu()),
            (StringTable.Chl(), StringTable.EJB(), StringTable.aZu()),
            (StringTable.bSD(), StringTable.EJb(), StringTable.aZu()),
            (StringTable.bZq(), StringTable.EJC(), StringTable.aZv()),
            (StringTable.bTK(), StringTable.EJc(), StringTable.Hh()),
            (StringTable.EJD(), StringTable.EJd(), StringTable.aZu()),
            (StringTable.bVT(), StringTable.EJE(), StringTable.aZu()),
            (StringTable.CVh(), StringTable.EJe(), StringTable.aZv()),
            (StringTable.BnA(), StringTable.EJF(), StringTable.n()),
            (StringTable.BNZ(), StringTable.EJf(), StringTable.aZr()),
            (StringTable.BNz(), StringTable.EJG(), StringTable.aav()),
            (StringTable.Bnb(), StringTable.EJg(), StringTable.dtA()),
            (StringTable.Cvd(), StringTable.CachedString6525(), StringTable.Bqh()),
            (StringTable.dgP(), StringTable.EJH(), StringTable.aqz()),
            (StringTable.BnX(), StringTable.EJh(), StringTable.pM()),
            (StringTable.Bny(), StringTable.EJI(), StringTable.CXf()),
            (StringTable.BOA(), StringTable.EJi(), StringTable.CXG()),
            (StringTable.BOB(), StringTable.EJJ(), StringTable.CXg()),
            (StringTable.BOE(), StringTable.EJj(), StringTable.bLI()),
            (StringTable.BOf(), StringTable.EJK(), StringTable.bLg()),
            (StringTable.BOc(), StringTable.EJk(), StringTable.to()),
            (StringTable.BNU(), StringTable.EJL(), StringTable.EJl()),
            (StringTable.BNu(), StringTable.EJM(), StringTable.aZT()),
            (StringTable.BNQ(), StringTable.EJm(), StringTable.BtP()),
            (StringTable.BNW(), StringTable.EJN(), StringTable.CcO()),
            (StringTable.BNX(), StringTable.EJn(), StringTable.CachedText12459()),
            (StringTable.BNY(), StringTable.EJO(), StringTable.ccU())
        });
    }

    private static IReadOnlyList<SeltaNoDataSection> BuildSeltaNoDataSections(IReadOnlyDictionary<string, string> values)
    {
        // Five sections are built, each from a title, a field list and a final argument that is
        // null for all but the last. Each data field is given its key, label, default, an option
        // list or null, and the stored values.
        return new ArrayReadOnlyList<SeltaNoDataSection>(new SeltaNoDataSection[]
        {
            new SeltaNoDataSection(
                StringTable.BNL(),
                new SingleItemList<SeltaNoDataField>(
                    CreateDataField(StringTable.cp(), StringTable.Eix(), StringTable.mh(), new ArrayReadOnlyList<string>(new[]
                    {
                        StringTable.mh(), StringTable.Cvk(), StringTable.CvK(), StringTable.Cvj(), StringTable.CvJ(),
                        StringTable.Cvi(), StringTable.CvI(), StringTable.Hh(), StringTable.bZi(), StringTable.CvM(),
                        StringTable.Cvm(), StringTable.Boc(), StringTable.Cvn(), StringTable.CvN(), StringTable.iE()
                    }), values)),
                null),
            new SeltaNoDataSection(
                StringTable.BNl(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.Cvd(), StringTable.EJo(), StringTable.EJP(), new ArrayReadOnlyList<string>(new[] { StringTable.EJP(), StringTable.EJp(), StringTable.EJQ() }), values),
                    CreateDataField(StringTable.BNQ(), StringTable.EJq(), values.TryGetValue(StringTable.bXg(), out string? storedValue) ? storedValue : StringTable.EJR(), new ArrayReadOnlyList<string>(new[] { StringTable.EJR(), StringTable.EJr() }), values),
                    CreateReadOnlyField(StringTable.Chv(), StringTable.EJS()),
                    CreateReadOnlyField(StringTable.EJs(), StringTable.EJT()),
                    CreateDataField(StringTable.BNW(), StringTable.EJN(), StringTable.CcO(), null, values),
                    CreateDataField(StringTable.BNX(), StringTable.EJn(), StringTable.CachedText12459(), null, values),
                    CreateDataField(StringTable.BNY(), StringTable.EJO(), StringTable.ccU(), null, values),
                    CreateDataField(StringTable.BNU(), StringTable.EJL(), StringTable.EJl(), null, values),
                    CreateDataField(StringTable.BNu(), StringTable.EJM(), StringTable.aZT(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BGL(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.BNz(), StringTable.EJt(), StringTable.aav(), null, values),
                    CreateDataField(StringTable.BNZ(), StringTable.EJU(), StringTable.aZr(), null, values),
                    CreateDataField(StringTable.Bnb(), StringTable.EJu(), StringTable.dtA(), new ArrayReadOnlyList<string>(new[] { StringTable.dtA(), StringTable.dta(), StringTable.EJV() }), values),
                    CreateDataField(StringTable.dgP(), StringTable.EJv(), StringTable.aqz(), new ArrayReadOnlyList<string>(new[] { StringTable.aqz(), StringTable.VM() }), values),
                    CreateDataField(StringTable.BnA(), StringTable.EJW(), StringTable.n(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BGo(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.btB(), StringTable.EiY(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bnv(), StringTable.Eiy(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bOr(), StringTable.EiZ(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bTF(), StringTable.Eiz(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bTj(), StringTable.EJA(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.CachedString12878(), StringTable.EJa(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.Chl(), StringTable.EJB(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bSD(), StringTable.EJb(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bZq(), StringTable.EJC(), StringTable.aZv(), null, values),
                    CreateDataField(StringTable.bTK(), StringTable.EJc(), StringTable.Hh(), null, values),
                    CreateDataField(StringTable.EJD(), StringTable.EJd(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bVT(), StringTable.EJE(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.CVh(), StringTable.EJe(), StringTable.aZv(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BNn(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.BnX(), StringTable.EJh(), StringTable.pM(), new ArrayReadOnlyList<string>(new[] { StringTable.pM(), StringTable.EHb() }), values),
                    CreateDataField(StringTable.Bny(), StringTable.EJI(), StringTable.CXf(), new ArrayReadOnlyList<string>(new[] { StringTable.pN(), StringTable.CXf() }), values),
                    CreateDataField(StringTable.BOA(), StringTable.EJi(), StringTable.CXG(), new ArrayReadOnlyList<string>(new[] { StringTable.CXG(), StringTable.EHC() }), values),
                    CreateDataField(StringTable.BOB(), StringTable.EJJ(), StringTable.CXg(), new ArrayReadOnlyList<string>(new[] { StringTable.CXg(), StringTable.EHc() }), values),
                    CreateDataField(StringTable.BOc(), StringTable.EJk(), StringTable.to(), new ArrayReadOnlyList<string>(new[] { StringTable.to(), StringTable.BZW() }), values),
                    CreateDataField(StringTable.BOE(), StringTable.EJj(), StringTable.bLI(), new ArrayReadOnlyList<string>(new[] { StringTable.bLI(), StringTable.bLg() }), values),
                    CreateDataField(StringTable.BOf(), StringTable.EJK(), StringTable.bLg(), new ArrayReadOnlyList<string>(new[] { StringTable.bLI(), StringTable.bLg() }), values)
                }),
                StringTable.EJw())
        });
    }

    private static IReadOnlyList<(string Key, string Label, string Category)> GetAuxiliaryFieldDefinitions()
    {
        // Twenty-two entries, each with a key and a label, and every entry has the same category
        // value.
        return new ArrayReadOnlyList<(string, string, string)>(new (string, string, string)[]
        {
            (StringTable.bpG(), StringTable.MP(), StringTable.Bqh()),
            (StringTable.MP(), StringTable.EJX(), StringTable.Bqh()),
            (StringTable.buQ(), StringTable.buR(), StringTable.Bqh()),
            (StringTable.buP(), StringTable.EJx(), StringTable.Bqh()),
            (StringTable.buo(), StringTable.EJY(), StringTable.Bqh()),
            (StringTable.CIl(), StringTable.EJy(), StringTable.Bqh()),
            (StringTable.bxd(), StringTable.EJZ(), StringTable.Bqh()),
            (StringTable.bxD(), StringTable.EJz(), StringTable.Bqh()),
            (StringTable.bxc(), StringTable.EjA(), StringTable.Bqh()),
            (StringTable.bxb(), StringTable.Eja(), StringTable.Bqh()),
            (StringTable.bxC(), StringTable.BVt(), StringTable.Bqh()),
            (StringTable.CKF(), StringTable.aUH(), StringTable.Bqh()),
            (StringTable.bXz(), StringTable.EjB(), StringTable.Bqh()),
            (StringTable.bxF(), StringTable.Ejb(), StringTable.Bqh()),
            (StringTable.bxa(), StringTable.EjC(), StringTable.Bqh()),
            (StringTable.bxA(), StringTable.Ejc(), StringTable.Bqh()),
            (StringTable.bxe(), StringTable.EjD(), StringTable.Bqh()),
            (StringTable.bxE(), StringTable.Ejd(), StringTable.Bqh()),
            (StringTable.LoadString18353(), StringTable.FG(), StringTable.Bqh()),
            (StringTable.LoadString18354(), StringTable.Wb(), StringTable.Bqh()),
            (StringTable.LoadString18355(), StringTable.aPj(), StringTable.Bqh()),
            (StringTable.LoadString18356(), StringTable.EjE(), StringTable.Bqh())
        });
    }
}
