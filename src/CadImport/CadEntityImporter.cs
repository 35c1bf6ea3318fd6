/*
 * Reads DWG or DXF drawings with ACadSharp and converts them into the application's own layers,
 * text styles, block definitions and entities, while collecting import statistics. ReadCadDocument
 * validates the path, picks the reader by file extension and gathers reader notifications.
 * ImportCadDocument then counts the source entities, builds layers, restores registered
 * applications and sidecar data, and creates a block resolver. After that it converts each
 * model-space entity through ConvertEntity. One ImportStatistics instance is passed to nearly
 * every step and updated as they run, so the counts returned with the result come from the whole
 * pipeline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Image;
using ACadSharp.Tables;
using ACadSharp.XData;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport
{
    public sealed partial class CadEntityImporter
    {
        public const string DwgExtension = ".dwg";
        public const string DxfExtension = ".dxf";
        public const string MetadataKeyName = "SELTANO_METADATA";

        private const string AppRegistrationName = "SeltaNo";
        private const string MetadataXDataName = "SeltaNoMetadata";
        private const string MetadataCarrierName = "SeltaNoMetadataCarrier";
        private const int MetadataCarrierVersion = 1;
        private const int MaxCarrierPayloadBytes = 240;
        private const int MaxStringLength = 255;
        private const bool MetadataCarrierEnabled = true;

        /// <summary>
        /// Path.GetExtension keeps the leading dot, and the comparison ignores case. For example,
        /// "site.DXF" yields the Dxf format and true, while "site.dwf" or a path with no extension
        /// yields an empty format and false.
        /// </summary>
        public static bool TryGetFormatFromPath(string path, out string format)
        {
            string extension = Path.GetExtension(path);
            if (extension.Equals(DwgExtension, StringComparison.OrdinalIgnoreCase))
            {
                format = CadImageFormats.Dwg;
                return true;
            }

            if (extension.Equals(DxfExtension, StringComparison.OrdinalIgnoreCase))
            {
                format = CadImageFormats.Dxf;
                return true;
            }

            format = string.Empty;
            return false;
        }

        /// <summary>
        /// Maps any extension other than the two supported ones to the Unknown format instead of
        /// reporting failure.
        /// </summary>
        public static string GetFormatFromPath(string path)
        {
            return TryGetFormatFromPath(path, out string format) ? format : CadImageFormats.Unknown;
        }

        /// <summary>
        /// Plain export with no sidecar data and no foreign application names, and with the
        /// geodetic metadata carrier turned off.
        /// </summary>
        public Task<CadDwgDxfExportResult> ExportDwgDxfAsync(string path, CadDrawing template, string templateName, CancellationToken cancellationToken = default)
        {
            return ExportDwgDxfWithSidecarAsync(path, template, templateName, nodSidecarData: null, foreignApplicationNames: null, nodForeignData: null, useGeodeticMetadataCarrier: false, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// The token passed to Task.Run only stops the work if cancellation comes before it starts.
        /// After that, the writer sees cancellation only through its CancelToken property. The
        /// given path is used as the output directory.
        /// </summary>
        public Task<string> WriteSampleDrawingAsync(string path, CancellationToken cancellationToken = default)
        {
            var job = new SampleDrawingWriter
            {
                OutputDirectory = path,
                CancelToken = cancellationToken
            };
            return Task.Run(() => job.WriteSampleDrawing(), job.CancelToken);
        }

        /// <summary>
        /// Checks run in a fixed order: a blank path, then a missing file, then an unsupported
        /// extension. Each failure throws, so readerMessages is assigned only when a document is
        /// returned.
        /// </summary>
        private static CadDocument ReadCadDocument(string path, out List<string> readerMessages)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("DWG/DXF path cannot be empty.", nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The selected DWG/DXF file was not found.", path);
            }

            var readerNotifications = new List<string>();
            // The handler captures readerNotifications, so every message the reader raises while
            // parsing ends up in the list handed back through readerMessages.
            NotificationEventHandler notificationHandler = (_, args) =>
            {
                // Uses the notification's enum name when the reader supplies no message text.
                string message = args.Message ?? args.Notification.ToString();
                readerNotifications.Add(message);
            };

            if (!TryGetFormatFromPath(path, out string format))
            {
                throw new NotSupportedException("Only .dwg and .dxf files are supported.");
            }

            if (format.Equals(CadImageFormats.Dwg, StringComparison.OrdinalIgnoreCase))
            {
                CadDocument dwgDocument = DwgReader.Read(path, notificationHandler);
                readerMessages = readerNotifications;
                return dwgDocument;
            }

            if (format.Equals(CadImageFormats.Dxf, StringComparison.OrdinalIgnoreCase))
            {
                CadDocument dxfDocument = DxfReader.Read(path, notificationHandler);
                readerMessages = readerNotifications;
                return dxfDocument;
            }

            // Reached only if TryGetFormatFromPath yields a format other than the two checked
            // above.
            throw new NotSupportedException("Only .dwg and .dxf files are supported.");
        }

        /// <summary>
        /// Turns model-space attribute definitions into block attribute definitions placed relative
        /// to the origin. It falls back to the document's full entity collection when there is no
        /// model space, and it drops definitions whose conversion returns null.
        /// </summary>
        private static List<ScBlockAttributeDefinition> CollectAttributeDefinitions(CadDocument document)
        {
            IEnumerable<Entity> entities = document.ModelSpace?.Entities ?? document.Entities;
            var definitions = new List<ScBlockAttributeDefinition>();
            foreach (Entity entity in entities.ToArray())
            {
                if (entity is not AttributeDefinition attribute)
                {
                    continue;
                }

                ScBlockAttributeDefinition? definition = ToBlockAttributeDefinition(attribute, new ScPoint(0d, 0d, 0d));
                if (definition != null)
                {
                    definitions.Add(definition);
                }
            }

            return definitions;
        }

        private static CadDwgDxfImportResult ImportCadDocument(CadDocument document, string path, IReadOnlyList<string> readerMessages, CancellationToken cancellationToken = default, IProgress<ProgressReport>? progress = null)
        {
            // Statistics are built first so the source entity count is known for the early
            // progress reports.
            ImportStatistics statistics = CreateImportMetadata(document, path, readerMessages);
            progress?.Report(ProgressReport.Create(ProgressReport.ImportOpenDocumentStage, ProgressReport.ImportStage, 10d, 0, statistics.SourceEntityCount));
            progress?.Report(ProgressReport.Create(ProgressReport.ImportVectorPrepareStage, ProgressReport.ImportStage, 15d, 0, statistics.SourceEntityCount));
            // Layers with blank names are dropped. If none remain, a default layer "0" is added,
            // and it is the only layer marked current, because ToCadLayer sets IsCurrent to false.
            List<CadLayer> layers = document.Layers
                .Where(l => !string.IsNullOrWhiteSpace(l.Name))
                .Select(ToCadLayer)
                .ToList();
            if (layers.Count == 0)
            {
                layers.Add(new CadLayer("0", "WHITE", "Continuous", 0f) { IsCurrent = true });
            }

            List<string> restoredApplications = ReadRegisteredApplications(document, statistics);
            // The count returned here decides whether metadata carrier entities found in the loop
            // may replace the restored sidecar data.
            CadNodSidecarData restoredNodSidecarData = ReadSidecarFromDocument(document, statistics, out int nodSidecarMetadataCount);

            // The entity list is copied to an array once, so the loop's index and count stay fixed
            // while it runs.
            IReadOnlyList<Entity> sourceEntities = (document.ModelSpace?.Entities ?? document.Entities).ToArray();
            progress?.Report(ProgressReport.Create(ProgressReport.ImportRestoreBlockDefinitionsStage, ProgressReport.ImportStage, 20d, 0, sourceEntities.Count));
            // Block definitions are built before entity conversion, so the resolver already holds
            // them when inserts are converted.
            BlockDefinitionResolver resolver = CreateBlockRegistry(document, statistics);
            var convertedEntities = new List<ScEntity>();
            progress?.Report(ProgressReport.Create(ProgressReport.ImportConvertEntitiesStage, ProgressReport.ImportStage, 25d, 0, sourceEntities.Count));
            for (int index = 0; index < sourceEntities.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Entity entity = sourceEntities[index];
                // Progress is reported for the first entity, every 250th index and the last
                // entity, and is mapped onto the 25–90 range. For example, with 1000 entities,
                // index 250 reports 25 + 65 × 251 / 1000 ≈ 41.3.
                if (index == 0 || index % 250 == 0 || index == sourceEntities.Count - 1)
                {
                    double scPercent = sourceEntities.Count == 0
                        ? 90d
                        : 25d + 65d * (index + 1) / sourceEntities.Count;
                    progress?.Report(ProgressReport.Create(ProgressReport.ImportConvertEntitiesStage, $"Entity {index + 1} / {sourceEntities.Count}", scPercent, index + 1, sourceEntities.Count));
                }

                // Carrier entities are never converted, and each one is counted as skipped. Their
                // payload is used only when the document's sidecar held no metadata. If several
                // carriers appear, each later one replaces the data from the one before.
                if (TryGetMetadataPayload(entity, statistics, out SeltaNoCadMetadataPayload carrierPayload))
                {
                    if (nodSidecarMetadataCount == 0)
                    {
                        restoredNodSidecarData = ToSidecarData(carrierPayload);
                        restoredApplications = NormalizeAppNames(restoredApplications.Concat(carrierPayload.RegisteredApplications));
                        statistics.MetadataCarrierRestored = true;
                    }

                    statistics.MetadataCarrierEntitiesSkipped++;
                    continue;
                }

                // The false argument marks these as top-level entities rather than block
                // attributes for the survey counts.
                IReadOnlyList<ScEntity> converted = ConvertEntity(entity, statistics, resolver, false);
                if (converted.Count == 0)
                {
                    // ConvertEntity has already recorded the unsupported type, so only the skip
                    // count is updated here.
                    statistics.EntitiesSkipped++;
                    continue;
                }

                convertedEntities.AddRange(converted);
                statistics.EntitiesImported += converted.Count;
            }

            // Foreign root entries are gathered after the loop, once restoredNodSidecarData holds
            // its final value, whether it came from the sidecar or from a carrier.
            CollectForeignRootEntries(document, restoredNodSidecarData, statistics);
            WriteForeignEntries(document, restoredNodSidecarData, statistics);
            return new CadDwgDxfImportResult(
                string.IsNullOrWhiteSpace(document.SummaryInfo?.Title) ? Path.GetFileNameWithoutExtension(path) : document.SummaryInfo.Title!,
                path,
                convertedEntities,
                resolver.BlockDefinitions,
                layers,
                restoredApplications,
                restoredNodSidecarData,
                nodSidecarMetadataCount,
                statistics)
            {
                TextStyles = ConvertTextStyles(document)
            };
        }

        /// <summary>
        /// Skips unnamed styles. A width of zero or less becomes 1, and the oblique angle is
        /// converted from radians to degrees, so 0.2618 rad becomes about 15°.
        /// </summary>
        private static List<CadTextStyle> ConvertTextStyles(CadDocument document)
        {
            var styles = new List<CadTextStyle>();
            foreach (TextStyle style in document.TextStyles)
            {
                if (string.IsNullOrWhiteSpace(style.Name))
                {
                    continue;
                }

                (string fontName, string fontStyle) = ResolveFontPair(style);
                styles.Add(new CadTextStyle(style.Name)
                {
                    FontName = fontName,
                    FontStyle = fontStyle,
                    FontFileName = style.Filename ?? string.Empty,
                    Height = ClampToFloat(style.Height),
                    WidthFactor = ClampToFloat(style.Width <= 0 ? 1d : style.Width),
                    ObliqueAngle = ClampToFloat(style.ObliqueAngle * 180d / Math.PI)
                });
            }

            return styles;
        }

        /// <summary>
        /// Reader messages are copied in first, and then every model-space entity is counted by
        /// type.
        /// </summary>
        private static ImportStatistics CreateImportMetadata(CadDocument document, string path, IReadOnlyList<string> readerMessages)
        {
            var metadata = new ImportStatistics
            {
                FileName = Path.GetFileName(path),
                FileSizeBytes = GetFileSizeBytes(path),
                LayerCount = document.Layers.Count,
                BlockCount = document.BlockRecords.Count(IsUserBlockRecord)
            };
            metadata.Messages.AddRange(readerMessages);

            foreach (Entity entity in (document.ModelSpace?.Entities ?? document.Entities).ToArray())
            {
                metadata.CountEntity(entity);
            }

            return metadata;
        }

        /// <summary>
        /// A user block must have a name, have no layout, be loaded, and not use the model-space or
        /// paper-space record names. These are compared without regard to case.
        /// </summary>
        private static bool IsUserBlockRecord(BlockRecord record)
        {
            return !string.IsNullOrWhiteSpace(record.Name)
                && record.Layout == null
                && !record.IsUnloaded
                && !record.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase)
                && !record.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any failure reading the file size gives 0 instead of an exception, so the statistics can
        /// still be built.
        /// </summary>
        private static long GetFileSizeBytes(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Renders model space to a uniquely named temporary PNG, reads the bytes back, and deletes
        /// the file in finally, even when an error occurs. Cancellation is checked only after
        /// saving, so a render already in progress finishes, but its bytes are not returned.
        /// </summary>
        private static byte[] RenderDocumentToPng(CadDocument document, int width, int height, CancellationToken cancellationToken)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), $"seltano38_preview_{Guid.NewGuid():N}.png");
            try
            {
                var exporter = new ImageExporter
                {
                    Configuration =
                    {
                        Width = width,
                        Height = height
                    }
                };
                exporter.Configuration.SetPadding(18);
                exporter.Configuration.BackgroundColor = SixLabors.ImageSharp.Color.ParseHex("#FFFFFFFF");
                exporter.Configuration.FontFamilyName = "Arial";
                exporter.AddModelSpace(document);
                exporter.Save(tempPath, ImageExportFormat.Png);
                cancellationToken.ThrowIfCancellationRequested();

                return File.ReadAllBytes(tempPath);
            }
            finally
            {
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>
        /// A blank name becomes "0" and a missing line type becomes "Continuous". Frozen and locked
        /// states are read from the layer flags.
        /// </summary>
        private static CadLayer ToCadLayer(Layer layer)
        {
            return new CadLayer(
                string.IsNullOrWhiteSpace(layer.Name) ? "0" : layer.Name,
                ColorToName(layer.Color, true),
                layer.LineType?.Name ?? "Continuous",
                LineWeightToValue(layer.LineWeight))
            {
                IsOn = layer.IsOn,
                IsFrozen = layer.Flags.HasFlag(LayerFlags.Frozen),
                IsLocked = layer.Flags.HasFlag(LayerFlags.Locked),
                IsPlotEnabled = layer.PlotFlag,
                IsCurrent = false
            };
        }

        /// <summary>
        /// Converts one source entity into zero or more application entities and applies line type
        /// scale and extended data to each one. Switch arms are tested in order. The attribute arms
        /// come before the TextEntity arm, which would also match them under ACadSharp's type
        /// hierarchy.
        /// </summary>
        private static IReadOnlyList<ScEntity> ConvertEntity(Entity entity, ImportStatistics statistics, BlockDefinitionResolver resolver, bool blockAttribute)
        {
            LayerStyleKey style = CreateLayerStyleKey(entity);
            List<ScEntity> converted = entity switch
            {
                AttributeDefinition definition => ImportAttributeDefinition(definition, style, statistics),
                AttributeEntity attribute => ImportAttributeEntity(attribute, style, statistics),
                TableEntity table => ImportTable(table, style, statistics, resolver),
                Insert insert => ImportInsert(insert, style, statistics, resolver),
                Leader leader => ImportLeader(leader, style, statistics, resolver),
                MultiLeader multiLeader => ImportMultiLeader(multiLeader, style, statistics),
                Dimension dimension => ImportDimension(dimension, style, statistics, resolver),
                Hatch hatch => ImportExploded(hatch, statistics, resolver, LabelResources.CadGeometryHatch),
                Line line => [new ScLine(ToScPoint(line.StartPoint), ToScPoint(line.EndPoint), style.LayerName, style.ColorName, style.LineTypeName, style.LineWeight)],
                LwPolyline lwPolyline => [ConvertLwPolyline(lwPolyline, style)],
                Polyline2D polyline2D => [ConvertPolyline2D(polyline2D, style)],
                Arc arc => [ConvertArc(arc, style)],
                Circle circle => [ConvertCircle(circle, style)],
                MText mText => [ConvertMText(mText, style, statistics)],
                TextEntity text => [ConvertText(text, style, statistics)],
                _ => []
            };

            // An empty result covers both unknown types and handlers that produced nothing. In
            // either case the type is recorded by its object name, and a shared empty array is
            // returned.
            if (converted.Count == 0)
            {
                statistics.CountUnsupportedType(entity.ObjectName);
                return Array.Empty<ScEntity>();
            }

            foreach (ScEntity scEntity in converted)
            {
                // The scale is set only when it is positive and differs from 1 by more than 1e-9.
                // A scale of 0.5 is applied, while 1.0000000001 is left at the default.
                if (entity.LineTypeScale > 0 && Math.Abs(entity.LineTypeScale - 1d) > 0.000000001d)
                {
                    scEntity.SetLineTypeScale((float)entity.LineTypeScale);
                }

                // Every entity produced from one source, such as the pieces of an exploded hatch,
                // gets the same extended data and its own survey count.
                ApplyExtendedData(entity, scEntity, statistics);
                statistics.CountSurveyEntity(scEntity, blockAttribute);
            }

            return converted;
        }

        /// <summary>
        /// Splits an entity's extended data into one primary record and a list of foreign records.
        /// Records with no items are skipped in both places and are not counted.
        /// </summary>
        private static void ApplyExtendedData(Entity entity, ScEntity scEntity, ImportStatistics statistics)
        {
            IDictionary<string, ExtendedData> extendedData = entity.ExtendedData.GetExtendedDataByName();
            if (extendedData.Count == 0)
            {
                return;
            }

            // The SeltaNo application's extended data is primary when present; otherwise the
            // first key in the dictionary is used, so the primary pick depends on that
            // dictionary's enumeration order.
            string primaryAppName = extendedData.ContainsKey(AppRegistrationName)
                ? AppRegistrationName
                : extendedData.Keys.First();
            // When the primary record is empty, no primary XData is set. Its application is still
            // excluded from the foreign list below.
            CadXData? primary = ReadXData(primaryAppName, extendedData[primaryAppName], statistics);
            if (primary != null && primary.Items.Count > 0)
            {
                scEntity.SetXData(primary);
                statistics.XDataImported++;
            }

            var foreign = new List<CadXData>();
            foreach ((string appName, ExtendedData appXData) in extendedData)
            {
                // The comparison ignores case, so an application name that differs from the
                // primary name only in case is also excluded from the foreign list.
                if (appName.Equals(primaryAppName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                CadXData? appData = ReadXData(appName, appXData, statistics);
                if (appData != null && appData.Items.Count > 0)
                {
                    foreign.Add(appData);
                }
            }

            if (foreign.Count > 0)
            {
                scEntity.SetForeignXData(foreign);
                statistics.ForeignXDataImported += foreign.Count;
            }
        }

        /// <summary>
        /// Asks the resolver to build a definition for every block record, including the layout
        /// records.
        /// </summary>
        private static BlockDefinitionResolver CreateBlockRegistry(CadDocument document, ImportStatistics statistics)
        {
            var resolver = new BlockDefinitionResolver(document, statistics);
            foreach (BlockRecord record in document.BlockRecords)
            {
                resolver.GetOrBuildBlockDefinition(record);
            }

            return resolver;
        }
    }
}
