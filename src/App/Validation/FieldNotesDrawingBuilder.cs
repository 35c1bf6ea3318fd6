/*
 * Builds paged, adjusted field-note content into a live CAD drawing. Observation lines come from
 * the first readable candidate file, either a path stored in the sidecar or one derived from the
 * active document. If no file can be read, the lines are built from survey observations instead.
 * The lines are split into pages of 25 rows. Each page gets row texts plus a block reference to a
 * cover-page support drawing, and the first page can also get a companion template panel. Support
 * drawings are loaded, their nested block definitions are rebuilt onto one layer, and the result
 * is wrapped into a single definition. Attribute values come from merged sidecar sections, page
 * numbers and an alias table. The drawing is changed only after every input has been gathered, and
 * metadata is then written back to the sidecar.
 */
using Alignment;
using App.LotAdjustment;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using Platform;
using Subdivision;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
namespace App.Validation {
    /// <summary>
    /// The only fields are collaborators set by the constructors. Each build keeps its working data
    /// in locals and in the private records below, so the builder itself carries nothing from one
    /// build to the next.
    /// </summary>
    public sealed class FieldNotesDrawingBuilder {
        /// <summary>
        /// This sidecar section serves two purposes. It is searched for a stored source path, and
        /// it is merged into the attribute values after the CoverPage, IterationPlan and two other
        /// sections, so its values override theirs.
        /// </summary>
        private const string FieldNotesSection = "FieldNotes";
        private const string FieldNotesTextKey = "FieldNotes_text";
        private const string FieldNotesShortName = "ScFn";
        private const string FieldNotesReportCode = "FncDenr";
        /// <summary>
        /// This is the maximum number of rows per page. It sets the page count and, in
        /// CreateRowTexts, how far a short page's first row is shifted.
        /// </summary>
        private const int LinesPerPage = 25;
        /// <summary>
        /// The value is negative because each later row is placed 4.8 units lower. CreateRowTexts
        /// uses its absolute value to account for the unused rows of a short page.
        /// </summary>
        private const double RowSpacing = -4.8;
        /// <summary>
        /// This height is used when the cover page's measured height is zero, negative or NaN.
        /// </summary>
        private const double DefaultPageHeight = 170D;
        /// <summary>
        /// This gap is added to a measured cover height so that stacked pages do not touch.
        /// </summary>
        private const double PageGap = 5D;
        private readonly SupportFileLocator supportFiles;
        private readonly CadHost cadHost;
        private readonly EntityCollections entityCollections;
        private readonly SupportDrawingResolver supportDrawingResolver;
        private readonly SupportDrawingLoader supportDrawingLoader;

        /// <summary>
        /// Uses the shared locator. The loader and resolver are created by the other constructor
        /// from their null arguments.
        /// </summary>
        public FieldNotesDrawingBuilder() : this(SupportFileLocator.Shared, new CadHost(), new EntityCollections(), null, null) { }

        public FieldNotesDrawingBuilder(
            SupportFileLocator supportFileLocator,
            CadHost host,
            EntityCollections collections,
            SupportDrawingLoader? supportDrawingLoader = null,
            SupportDrawingResolver? supportDrawingResolver = null) {
            supportFiles = supportFileLocator;
            cadHost = host;
            entityCollections = collections;
            // The default resolver is built on the same locator, so a drawing it resolves lives
            // under the same SupportFilesRoot that Android preparation copies into.
            this.supportDrawingResolver = supportDrawingResolver ?? new SupportDrawingResolver(supportFiles);
            this.supportDrawingLoader = supportDrawingLoader ?? new SupportDrawingLoader(null);
        }

        /// <summary>
        /// Steps run in a fixed order: adjust precision, load lines, require the cover page,
        /// optionally load the template, lay out pages in memory, then change the drawing. Every
        /// failure return happens before the undo checkpoint, so a failed build adds and removes
        /// nothing.
        /// </summary>
        public async Task<FieldNotesDrawingResult>
            BuildFieldNotesDrawingAsync(CadDrawing drawing,
              CadNodSidecarData sidecarData,
              string? activeDocumentPath,
              ScPoint basePoint) {
            ArgumentNullException.ThrowIfNull(drawing);
            ArgumentNullException.ThrowIfNull(sidecarData);
            // This runs before any check, so the precision adjustment happens even when the method
            // later returns a failure.
            ParcelPrecision.AdjustParcelPrecision(drawing, sidecarData, true, false);
            var lineLoad = await LoadFieldNoteLinesAsync(drawing, sidecarData, activeDocumentPath);
            if (!lineLoad.Success) {
                return FieldNotesDrawingResult.Failure(lineLoad.Message, lineLoad.Messages);
            }
            // A successful load with zero lines is still a failure, because at least one page is
            // needed for the layout below.
            if (lineLoad.Lines.Count == 0) {
                return FieldNotesDrawingResult.Failure("Field notes source drawing has no adjusted observation lines.", lineLoad.Messages);
            }
            // The cover page is mandatory. The template looked up later is optional and only
            // produces messages when it is missing.
            var coverResolve =
                await ResolveSupportDrawingAsync("LC_Coverpage.dwg",
                        lineLoad.Messages);
            if (!coverResolve.Exists) {
                return FieldNotesDrawingResult.Failure("LC_Coverpage.dwg is not available. " + coverResolve.BuildMissingMessage(), lineLoad.Messages);
            }
            // Only I/O, access and invalid-data errors become a failure result; any other
            // exception from the loader propagates to the caller.
            SupportDrawing coverPage;
            try
            {
                coverPage = await LoadSupportDrawingAsync(coverResolve.Path, "LC_Coverpage.dwg");
            }
            catch (Exception e) when(e is IOException or
                                      UnauthorizedAccessException or
                                      InvalidDataException)
            {
                return FieldNotesDrawingResult.Failure("Unable to load LC_Coverpage.dwg: " + e.Message, lineLoad.Messages);
            }
            // These values are built once and shared by the template lookup and by every wrapper
            // reference on every page.
            var attributes = BuildSidecarAttributes(sidecarData);
            SupportDrawing? template = null;
            // The template name depends on the OBSpath attribute and the operator JSON, and it
            // falls back to a fixed name.
            var templateName = ResolveDrawingTemplateName(attributes, lineLoad.Messages);
            var templateResolve = await ResolveSupportDrawingAsync(templateName, lineLoad.Messages);
            // If the template is missing or unreadable, `template` stays null. The pages are still
            // built, just without the companion insert.
            if (templateResolve.Exists)
            {
                try
                {
                    template = await LoadSupportDrawingAsync(templateResolve.Path, templateName);
                }
                catch (Exception e) when(e is IOException or
                                          UnauthorizedAccessException or
                                          InvalidDataException)
                {
                    lineLoad.Messages.Add("Ignored support drawing '" + Path.GetFileName(templateResolve.Path) + "' because it could not be read: " + e.Message);
                }
            }
            else
            {
                lineLoad.Messages.Add("Ignored support drawing '" + templateName + "'. The field notes drawing will be created without a matching support panel.");
            }

            // The count is rounded up so a partial last page is included. For example, 53 lines
            // gives ceil(53 / 25.0) = 3 pages holding 25, 25 and 3 rows. It is at least 1, because
            // an empty list returned earlier.
            var pageCount =
                (int)Math.Ceiling(lineLoad.Lines.Count /
                                   (double)LinesPerPage);
            // The pitch between pages comes from the cover drawing's own size. For example, a
            // cover 160 units tall gives a pitch of 165.
            var pageHeight = GetPageHeight(coverPage);
            var entities = new List<ScEntity>();
            var definitions = new List<ScBlockDefinition>();
            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // Pages stack upward from basePoint. With a pitch of 165, the page at index 2
                // starts 330 units above it.
                var pageOrigin =
                    pageIndex == 0
                        ? basePoint
                        : basePoint.Translate(0D, pageHeight * pageIndex);
                var pageLines = lineLoad.Lines.Skip(pageIndex * LinesPerPage).Take(LinesPerPage).ToList();
                entities.AddRange(CreateRowTexts(pageOrigin, pageLines, attributes));
                // The dictionary is case-insensitive, and CreateWrapperReference looks it up by
                // normalized tag. A cover attribute tagged Page_No normalizes to PAGENO and
                // therefore receives the page number instead of any sidecar value.
                var pageValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["PageNo"] = (pageIndex + 1).ToString(CultureInfo.InvariantCulture)
                    , ["FncHdPgNo"] = (pageIndex + 1).ToString(CultureInfo.InvariantCulture)
                };
                // This runs for every page, but names already pending or already in the drawing
                // are skipped, so each definition is queued only once.
                CollectMissingDefinitions(drawing, coverPage, definitions);
                entities.Add(CreateWrapperReference(coverPage, pageOrigin, attributes, pageValues));
                lineLoad.Messages.Add($"FN123 count={pageIndex + 1}, lines={pageLines.Count}, LC_Coverpage.dwg.");
                // The companion panel is inserted only on the first page, at the same origin as
                // that page's cover.
                if (pageIndex == 0 && template is not null) {
                    CollectMissingDefinitions(drawing, template, definitions);
                    entities.Add(CreateWrapperReference(template, pageOrigin, attributes, pageValues));
                    lineLoad.Messages.Add($"FN123 companion insert, block={template.DrawingName}, file={template.SourcePath}.");
                }
            }

            // The checkpoint is recorded before the first change to the drawing. All of the
            // removals and additions below follow it.
            drawing.RecordUndoCheckpoint();
            // When a template is loaded, its wrapper name is passed so that earlier inserts of
            // that block are removed too. A null name disables that match.
            RemovePreviousFieldNotes(drawing, template?.WrapperDefinition.Name);
            // Layers are merged before any entity is added, so every layer the new entities name
            // already exists.
            MergeLayers(drawing, coverPage, template, entities);
            // Definitions are added before the entities that reference them.
            // CollectMissingDefinitions queued nested definitions ahead of their wrapper.
            foreach (var definition in definitions) {
                drawing.AddBlockDefinition(definition);
            }
            foreach (var entity in entities) {
                drawing.AddEntityInternal(entity);
            }
            // Metadata records the source, the raw row count and the last page number. The
            // completion time is written as UTC in the round-trip "o" format.
            var metadata =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [
                        "CompiledHandle"] =
                        StringTable.axf(),
                    [
                        "DimFnPageCount"] =
                        StringTable.LookupString23841(),
                    ["FncBatSourcePath"] =
                        lineLoad
                            .SourceDescription,
                    [
                        "FncBatRawCount"] =
                        lineLoad.Lines.Count.ToString(CultureInfo.InvariantCulture),
                    [
                        "FncBatLastFnPage"] =
                        pageCount.ToString(
                            CultureInfo.InvariantCulture),
                    ["FncBatCompletedUtc"] = DateTimeOffset.UtcNow.ToString("o")
                };
            // The metadata is stored under the section named by StringTable.axf(), the same key
            // used for the first metadata entry.
            SidecarStore.StoreValueSet(sidecarData, StringTable.axf(), metadata,
                           true);
            drawing.MarkDirty();
            lineLoad.Messages.Add($"Created {pageCount} adjusted field note page(s).");
            lineLoad.Messages.Add($"Stored {pageCount} adjusted field note" +
                                 $" page(s), {lineLoad.Lines.Count} observation" +
                                 $" row(s), and FN123" +
                                 $" metadata in the live drawing.");
            return new FieldNotesDrawingResult(true, $"Created {pageCount} adjusted field note page(s).",
                                  pageCount, lineLoad.Lines.Count, lineLoad.Messages);
        }

        /// <summary>
        /// Candidate paths are tried in order, and the first one that exists and reads without an
        /// I/O or access error supplies the lines. Only when every candidate fails does it build
        /// lines from the survey observations with SettingOutReportSelectionMode.All. Messages from
        /// both routes are collected into the one result.
        /// </summary>
        private async Task<FieldNotesLineLoadResult>
             LoadFieldNoteLinesAsync(CadDrawing drawing,
               CadNodSidecarData sidecarData,
               string? activeDocumentPath) {
            var messages = new List<string>();
            foreach (var candidate in EnumerateFieldNotesSourcePaths(sidecarData, activeDocumentPath)) {
                // A missing file is skipped without adding a message; only read errors are
                // reported.
                if (!File.Exists(candidate)) {
                    continue;
                }
                try {
                    var lines =
                        await ReadLinesAsync(candidate);
                    messages.Add($"Field notes source drawing: {candidate}.");
                    return new FieldNotesLineLoadResult(true,
                                                        string.Empty,
                                                        lines,
                                                        candidate,
                                                        messages);
                } catch (Exception e) when(e is IOException or
                                            UnauthorizedAccessException) {
                    // A file that exists but cannot be read is reported, and the loop moves on to
                    // the next candidate.
                    messages.Add("Ignored adjusted field notes DWG '" + candidate + StringTable.bIz() + e.Message);
                }
            }
            var buildResult =
                entityCollections.BuildFieldNotes(drawing, sidecarData,
                        SettingOutReportSelectionMode.All);
            // Adapter messages are added before the build's own message, so they appear first in
            // the result.
            if (buildResult.AdapterMessages is not null) {
                messages.AddRange(buildResult.AdapterMessages);
            }
            if (!buildResult.Success) {
                // On failure the lines are an empty list, so callers can still read Count.
                return new FieldNotesLineLoadResult(false, buildResult.Message, new List<string>(),
                                                    "Survey observations",
                                                    messages);
            }
            messages.Add(buildResult.Message);
            return new FieldNotesLineLoadResult(
                true, string.Empty, buildResult.FieldNoteLines.ToList(),
                "Survey observations", messages);
        }

        /// <summary>
        /// The stored sidecar path is yielded first, if it is not blank, even when there is no
        /// active document. The derived path comes second. For example, an active path
        /// C:\jobs\site.dwg gives the directory C:\jobs plus "site" plus the suffix from
        /// StringTable.EhN().
        /// </summary>
        private static IEnumerable<string>
            EnumerateFieldNotesSourcePaths(CadNodSidecarData sidecarData,
              string? activeDocumentPath) {
            if (SidecarStore.CollectStringValues(sidecarData, FieldNotesSection).TryGetValue(
                    FieldNotesTextKey, out var storedPath) &&
                !string.IsNullOrWhiteSpace(storedPath)) {
                yield return storedPath;
            }
            if (string.IsNullOrWhiteSpace(activeDocumentPath)) {
                yield break;
            }

            var directory = Path.GetDirectoryName(activeDocumentPath);
            var fileName =
                Path.GetFileNameWithoutExtension(activeDocumentPath);
            // If the active path has no directory or no file name part, no derived candidate is
            // produced.
            if (string.IsNullOrWhiteSpace(directory) ||
                string.IsNullOrWhiteSpace(fileName)) {
                yield break;
            }

            yield return Path.Combine(directory, fileName + StringTable.EhN());
        }

        /// <summary>
        /// The whole file is read into memory as text lines, with line terminators removed and
        /// empty lines kept.
        /// </summary>
        private static async Task<List<string>> ReadLinesAsync(string path) {
            var lines = new List<string>();
            // Read, write and delete sharing lets the file be opened while another process still
            // has it open for writing.
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // UTF-8 is the default encoding, but byte-order-mark detection is on, so a file with a
            // BOM is read in the encoding that mark indicates.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            // ReadLineAsync returns null at the end of the stream, which stops the loop.
            while (await reader.ReadLineAsync() is { } line) {
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// The first resolution is returned as-is unless the drawing is missing and the platform is
        /// Android. In that case support files are prepared into SupportFilesRoot and the name is
        /// resolved again. If preparation throws one of the listed errors, the original missing
        /// result is returned with an added message.
        /// </summary>
        private async Task<SupportDrawingResolveResult>
            ResolveSupportDrawingAsync(
                string drawingName,
                List<string> messages) {
            var resolved = supportDrawingResolver.ResolveSupportDrawing(drawingName);
            if (resolved.Exists ||
                !OperatingSystem.IsAndroid()) {
                return resolved;
            }

            try {
                messages.Add(StringTable.LookupString23855() + drawingName + StringTable.LookupString23856() + supportFiles.SupportFilesRoot + StringTable.LookupString23857());
                // The callback only logs file names that contain the drawing name or one of three
                // other fragments. It does not filter what gets copied.
                var preparation =
                     await new SupportFilesPreparer().PrepareSupportFilesAsync(
                         supportFiles.SupportFilesRoot,
                         false,
                         file => {
                             if (file.Contains(drawingName, StringComparison.OrdinalIgnoreCase) ||
                                 file.Contains(StringTable.EVf(), StringComparison.OrdinalIgnoreCase) ||
                                 file.Contains(StringTable.EVG(), StringComparison.OrdinalIgnoreCase) ||
                                 file.Contains(StringTable.EVg(), StringComparison.OrdinalIgnoreCase)) {
                                 messages.Add("Found matching file in Batch_Files: " + file);
                             }
                             return Task.CompletedTask;
                         },
                         default);
                messages.Add($"Copied {preparation.CopiedFileCount} Batch_Files\n item(s) and skipped {preparation.SkippedCount} existing item(s).");
                // This second resolution sees whatever preparation copied. It can still report
                // that the drawing does not exist.
                resolved = supportDrawingResolver.ResolveSupportDrawing(drawingName);
            }
            catch (Exception e) when (e is IOException or
                                                UnauthorizedAccessException or
                                                NotSupportedException or
                                                System.Security.SecurityException) {
                messages.Add(StringTable.LookupString23859() + drawingName + StringTable.bIz() + e.Message);
            }

            return resolved;
        }

        /// <summary>
        /// Turns a loaded file into one wrapper block. Nested definitions are rebuilt first.
        /// Top-level entities are then cloned onto the field-notes layer and relinked to those
        /// rebuilt definitions, and model-space attribute definitions are copied across.
        /// </summary>
        private async Task<SupportDrawing>
            LoadSupportDrawingAsync(
                string path,
                string drawingName)
        {
            var loaded =
                await supportDrawingLoader.LoadAsync(path, default);
            var definitions =
                RebuildDefinitions(loaded.BlockDefinitions);
            // ToDictionary throws if two rebuilt definitions share a name when case is ignored.
            var definitionsByName =
                definitions.ToDictionary(
                    definition => definition.Name,
                    StringComparer.OrdinalIgnoreCase);
            var entities =
                loaded.Entities.Select(
                      entity => CloneIntoFieldNotesLayer(entity, definitionsByName))
                  .ToList();
            var attributeDefinitions =
                loaded.ModelSpaceAttributeDefinitions
                  .Select(CloneAttributeDefinition)
                  .ToList();
            // The wrapper is named after the file. For example, …/LC_Coverpage.dwg gives
            // LC_Coverpage_WRAPPER. Its base point is the origin, and its AllowExplode argument is
            // true.
            var wrapper =
                new ScBlockDefinition(
                    Path.GetFileNameWithoutExtension(path) + "_WRAPPER",
                    new ScPoint(0f, 0f, 0f), entities,
                    "Adjusted field notes wrapper for " +
                        Path.GetFileName(path),
                    StringTable.bPT(), true, attributeDefinitions);
            return new SupportDrawing(drawingName, path, wrapper, definitions, loaded.Layers);
        }

        /// <summary>
        /// The comparison is written as !(height &gt; 0) so that NaN also falls back to the
        /// default. For example, an empty drawing measures 0 high and gets 170, while one measuring
        /// 160 gets 165.
        /// </summary>
        private static double GetPageHeight(SupportDrawing drawing) {
            var bounds = GetBounds(drawing);
            var height = bounds.Height;
            if (!(height > 0D)) {
                return DefaultPageHeight;
            }
            return height + PageGap;
        }

        /// <summary>
        /// Takes the union of every entity's cached bounds and every attribute insertion point.
        /// Attribute text extents are not measured, only their positions.
        /// </summary>
        private static BoundingBox GetBounds(SupportDrawing drawing) {
            BoundingBox? bounds = null;
            foreach (var entity in drawing.WrapperDefinition.Entities) {
                SKRect rect = entity.GetCachedBounds();
                // The first item seeds the box, and each later item widens it through Expand.
                bounds = bounds?.Expand(rect.Left, rect.Top, rect.Right, rect.Bottom) ?? new BoundingBox(rect.Left,
                         rect.Top, rect.Right, rect.Bottom);
            }
            foreach (var attribute in drawing.WrapperDefinition.AttributeDefinitions) {
                bounds = bounds?.Expand(attribute.Position.PreciseX, attribute.Position.PreciseY,
                               attribute.Position.PreciseX, attribute.Position.PreciseY) ??
                         new BoundingBox(attribute.Position.PreciseX, attribute.Position.PreciseY,
                              attribute.Position.PreciseX, attribute.Position.PreciseY);
            }

            // With no entities and no attributes, this zero box gives a height of 0, so the page
            // height falls back to the default.
            return bounds ?? new BoundingBox(0.0, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Rows are anchored to the page bottom. Because the lines are iterated in reverse from the
        /// top row downward, the first line always lands at origin Y + 12.5 and later lines sit
        /// above it.
        /// </summary>
        private static List<ScEntity>
            CreateRowTexts(ScPoint origin, IReadOnlyList<string> lines,
              IReadOnlyDictionary<string, string> attributes) {
            var texts = new List<ScEntity>();
            var left = origin.PreciseX + 7.5;
            var bottom = origin.PreciseY + 12.5;
            var emptyRows =
                (double)(LinesPerPage - lines.Count);
            // For a full page, the top row is at bottom + 115.2, which is 24 × 4.8. For 3 lines,
            // 22 rows are empty, so the start is bottom + 115.2 − 105.6 = bottom + 9.6. The rows
            // then land at +9.6, +4.8 and +0.
            var rowY = bottom +
                         115.2 -
                         emptyRows *
                             Math.Abs(RowSpacing);
            // These are the X offsets of the five columns from the left margin. Any column beyond
            // the fifth is dropped by the loop condition.
            var columnOffsets = new double[] { 0D, 10.5, 116D, 133D, 150D };
            foreach (var line in lines.Reverse()) {
                var columns = SplitColumns(line);
                for (var column = 0; column < columns.Count && column < columnOffsets.Length; column++) {
                    // Surrounding quotes are removed first, then whitespace. A blank column
                    // produces no text but keeps its slot, so the later columns stay aligned.
                    var text = columns[column].Trim('"').Trim();
                    if (string.IsNullOrEmpty(text)) {
                        continue;
                    }
                    // Columns 2 and 3 are moved 12 units right and attached at their right edge,
                    // so their text ends at offsets 128 and 145.
                    var isZenith =
                        column is 2 or 3;
                    var zenithCorrection =
                        isZenith
                            ? 12.0
                            : 0.0;
                    var rowText = new ScDText(
                        new ScPoint(left + columnOffsets[column] + zenithCorrection,
                                    rowY, 0D),
                        text, 2f, StringTable.axf(),
                        StringTable.bHx(), StringTable.bHv(),
                        -1f,
                        null);
                    if (isZenith) {
                        rowText.SetAttachmentPoint(TextAttachmentPoint.Right);
                    }
                    texts.Add(rowText);
                }
                // The row advances even when a line produced no text, for example an empty line,
                // so it still takes up a row.
                rowY += RowSpacing;
            }

            return texts;
        }

        /// <summary>
        /// Splits on commas, but joins a part with the next one when the next starts with one of
        /// two prefixes. For example, parts A, B, C where B starts with a prefix become "A" +
        /// separator + "B" and "C".
        /// </summary>
        private static List<string> SplitColumns(string line) {
            var columns = new List<string>();
            if (string.IsNullOrEmpty(line)) {
                return columns;
            }

            var parts = line.Split(',');
            for (var index = 0; index < parts.Length; index++) {
                var part = parts[index];
                if (index < parts.Length - 1) {
                    var next = parts[index + 1];
                    // The joining test ignores the StringTable.BBK() fragment and surrounding
                    // whitespace. A part that is empty after this removal is never joined.
                    var stripped = part
                                 .Replace(StringTable.BBK(), string.Empty,
                                          StringComparison.Ordinal)
                                 .Trim();
                    var nextTrimmed = next.TrimStart();
                    if (!string.IsNullOrEmpty(stripped) &&
                        (nextTrimmed.StartsWith(StringTable.bXf(),
                                       StringComparison.OrdinalIgnoreCase) ||
                         nextTrimmed.StartsWith(StringTable.aur(), StringComparison.OrdinalIgnoreCase))) {
                        part = part + StringTable.BBj() + next;
                        // The consumed part is skipped. The joined result is not tested again
                        // against the part after it, so at most two parts are joined at a time.
                        index++;
                    }
                }

                columns.Add(part);
            }

            return columns;
        }

        /// <summary>
        /// Queues definitions the drawing lacks, with nested ones before the wrapper so they are
        /// added ahead of it. Names are compared ignoring case against both the drawing and the
        /// pending list. When a name already exists in the drawing, the existing definition is
        /// kept.
        /// </summary>
        private static void CollectMissingDefinitions(
            CadDrawing drawing, SupportDrawing supportDrawing,
            List<ScBlockDefinition> pending) {
            foreach (var nested in supportDrawing.NestedBlockDefinitions) {
                if (drawing.FindBlockDefinition(nested.Name) is null &&
                    pending.All(definition => !definition.Name.Equals(nested.Name, StringComparison.OrdinalIgnoreCase))) {
                    pending.Add(nested);
                }
            }
            if (drawing.FindBlockDefinition(supportDrawing.WrapperDefinition.Name) is null &&
                pending.All(definition => !definition.Name.Equals(supportDrawing.WrapperDefinition.Name, StringComparison.OrdinalIgnoreCase))) {
                pending.Add(supportDrawing.WrapperDefinition);
            }
        }

        /// <summary>
        /// Builds one attribute reference per wrapper attribute definition, copying its position
        /// and style. A page value, matched by normalized tag, takes precedence over the resolved
        /// sidecar value. The reference has scale 1 and rotation 0.
        /// </summary>
        private static ScBlockReference
            CreateWrapperReference(SupportDrawing supportDrawing,
              ScPoint insertionPoint,
              IReadOnlyDictionary<string, string> attributes,
              IReadOnlyDictionary<string, string> pageValues) {
            var references = new List<ScBlockAttributeReference>();
            foreach (var definition in supportDrawing.WrapperDefinition.AttributeDefinitions) {
                var normalizedTag =
                    NormalizeTag(definition.Tag);
                var value =
                    pageValues.TryGetValue(normalizedTag,
                                    out var pageValue)
                        ? pageValue
                        : ResolveAttributeValue(attributes, definition.Tag);
                references.Add(new ScBlockAttributeReference(
                           definition.Tag, value, definition.Position,
                           definition.Height, definition.RotationDegrees,
                           definition.LayerName,
                           definition.ColorName, definition.LineTypeName, definition.LineWeight,
                           definition.StyleName, definition.IsVisible,
                           definition.HorizontalJustification,
                           definition.VerticalJustification,
                           definition.AttachmentPoint, definition.IsUpsideDown,
                           definition.IsBackwards, definition.WidthFactor, null,
                           StringTable.aOp(), StringTable.biJ()));
            }
            return
                new ScBlockReference(supportDrawing.WrapperDefinition, insertionPoint, 1f,
                                      1f, 0f, StringTable.axf(), StringTable.bHx(),
                                      StringTable.bHv(), -1f, references);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an entity matches any of four cases. It is on
        /// either of two layers, is a reference whose name starts with "LC_Coverpage.dwg" and ends
        /// with "_WRAPPER", or is a reference to the given template block.
        /// </summary>
        private static void
            RemovePreviousFieldNotes(CadDrawing drawing,
              string? coverBlockName) {
            // ToList takes a snapshot first, so the drawing's entity collection is not changed
            // while it is being enumerated.
            foreach (var entity in drawing.Entities.Where(entity =>
                            entity.LayerName.Equals(StringTable.axf(), StringComparison.OrdinalIgnoreCase) ||
                            entity.LayerName.Equals(StringTable.bXG(), StringComparison.OrdinalIgnoreCase) ||
                            entity is ScBlockReference wrapperReference &&
                            wrapperReference.BlockName.StartsWith("LC_Coverpage.dwg", StringComparison.OrdinalIgnoreCase) &&
                            wrapperReference.BlockName.EndsWith("_WRAPPER", StringComparison.OrdinalIgnoreCase) ||
                            entity is ScBlockReference coverReference &&
                            !string.IsNullOrWhiteSpace(coverBlockName) &&
                            coverReference.BlockName.Equals(coverBlockName,
                                                   StringComparison.OrdinalIgnoreCase)).ToList()) {
                drawing.RemoveEntity(entity);
            }
            // These calls run only after the entities on these two layer names have been removed.
            drawing.Layers.B(StringTable.axf());
            drawing.Layers.B(StringTable.bXG());
        }

        /// <summary>
        /// Layers are merged in order: cover layers, then template layers, then every distinct
        /// layer name used by the new entities or their attributes.
        /// </summary>
        private static void
            MergeLayers(CadDrawing drawing,
              SupportDrawing coverPage,
              SupportDrawing? coverTemplate,
              IReadOnlyList<ScEntity> entities) {
            foreach (var layer in coverPage.Layers) {
                drawing.Layers.A(layer);
            }
            if (coverTemplate is not null) {
                foreach (var layer in coverTemplate.Layers) {
                    drawing.Layers.A(layer);
                }
            }
            foreach (var layerName in entities.SelectMany(EnumerateLayerNames).Distinct(StringComparer.OrdinalIgnoreCase)) {
                // Names are taken case-insensitively. The field-notes layer gets its own color
                // argument, and every other name gets the default one.
                drawing.
                   Layers.
                   A(layerName.Equals(StringTable.axf(), StringComparison.OrdinalIgnoreCase)
                         ? new CadLayer(StringTable.axf(), StringTable.bvO(), StringTable.bHv(), -1f)
                         : new CadLayer(layerName, StringTable.bHx(), StringTable.bHv(), -1f));
            }
        }

        /// <summary>
        /// Yields the entity's own layer and the layer of each attribute on a block reference.
        /// Blank names are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateLayerNames(ScEntity entity) {
            if (!string.IsNullOrWhiteSpace(entity.LayerName)) {
                yield return entity.LayerName;
            }
            if (entity is ScBlockReference blockReference) {
                foreach (var attribute in blockReference.Attributes) {
                    if (!string.IsNullOrWhiteSpace(attribute.LayerName)) {
                        yield return attribute.LayerName;
                    }
                }
            }
        }

        /// <summary>
        /// Each definition is rebuilt once through the shared memo, and the result is listed in the
        /// same order as the input. ToDictionary throws if two input names differ only by case.
        /// </summary>
        private static IReadOnlyList<ScBlockDefinition>
            RebuildDefinitions(
                IReadOnlyList<ScBlockDefinition> definitions) {
            var sourceByName =
                definitions.ToDictionary(definition => definition.Name,
                                 StringComparer.OrdinalIgnoreCase);
            var rebuilt =
                new Dictionary<string, ScBlockDefinition>(StringComparer
                    .OrdinalIgnoreCase);
            foreach (var definition in definitions) {
                RebuildDefinition(definition, sourceByName, rebuilt);
            }
            var result =
                new List<ScBlockDefinition>();
            result.AddRange(definitions.Select(definition => rebuilt[definition.Name]));
            return new ListReadOnlyWrapper<ScBlockDefinition>(result);
        }

        /// <summary>
        /// A memoized depth-first rebuild. Nested definitions are rebuilt before this one, so the
        /// cloned references point at rebuilt objects. References to names not in the source keep
        /// their original definition.
        /// </summary>
        private static ScBlockDefinition
            RebuildDefinition(ScBlockDefinition definition,
              IReadOnlyDictionary<string, ScBlockDefinition> sourceByName,
              Dictionary<string, ScBlockDefinition> rebuilt) {
            if (rebuilt.TryGetValue(definition.Name, out var result)) {
                return result;
            }
            var nestedDefinitions =
                new Dictionary
                    <string,
                        ScBlockDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var entity in definition.Entities) {
                // A reference to the definition's own name is excluded, which avoids recursing
                // into itself.
                if (entity is ScBlockReference reference &&
                    sourceByName.TryGetValue(reference.BlockName, out var nested) &&
                    !reference.BlockName.Equals(
                        definition.Name,
                        StringComparison.OrdinalIgnoreCase)) {
                    nestedDefinitions[reference.BlockName] = RebuildDefinition(nested, sourceByName, rebuilt);
                }
            }

            var entities =
                definition.Entities.Select(entity => CloneIntoFieldNotesLayer(entity, nestedDefinitions)).ToList();
            var attributeDefinitions =
                definition.AttributeDefinitions
                  .Select(CloneAttributeDefinition)
                  .ToList();
            // A new definition is built from the cloned content, and RestoreState carries over the
            // original Id, creation time and XData.
            result =
                new ScBlockDefinition(definition.Name, definition.BasePoint, entities,
                                       definition.Description, definition.Unit,
                                       definition.AllowExplode, attributeDefinitions);
            result.RestoreState(definition.Id, definition.CreatedAt, definition.XData);
            // The result is stored before returning, so later calls and sibling references reuse
            // the same object.
            rebuilt[definition.Name] = result;
            return result;
        }

        /// <summary>
        /// Works on a clone, so the source entity keeps its layer and definition. A reference is
        /// relinked only when its block name is in the given map.
        /// </summary>
        private static ScEntity
            CloneIntoFieldNotesLayer(ScEntity entity,
              IReadOnlyDictionary<string, ScBlockDefinition> definitionsByName) {
            var clone = entity.Clone();
            clone.SetLayerName(StringTable.axf());
            if (clone is ScBlockReference reference &&
                definitionsByName.TryGetValue(reference.BlockName, out var definition)) {
                reference.ReplaceDefinition(definition);
            }
            return clone;
        }

        /// <summary>
        /// Copies every property except the layer, which is replaced with the field-notes layer.
        /// </summary>
        private static ScBlockAttributeDefinition
            CloneAttributeDefinition(ScBlockAttributeDefinition definition) {
            return
                new ScBlockAttributeDefinition(
                    definition.Tag, definition.Prompt, definition.DefaultValue, definition.Position, definition.Height,
                    definition.RotationDegrees, StringTable.axf(),
                    definition.ColorName, definition.LineTypeName, definition.LineWeight,
                    definition.StyleName, definition.IsVisible, definition.IsConstant,
                    definition.IsVerifiable, definition.IsPreset,
                    definition.HorizontalJustification,
                    definition.VerticalJustification, definition.AttachmentPoint,
                    definition.IsUpsideDown, definition.IsBackwards, definition.WidthFactor,
                    definition.TextWidth, StringTable.aOp(), StringTable.biJ());
        }

        /// <summary>
        /// Looks up the operator key from the OBSpath attribute in the JSON array. For the first
        /// entry whose name equals the key, ignoring case, it returns that entry's trimmed template
        /// value. A missing source, missing array, blank key, no matching entry or blank template
        /// all give the fallback name.
        /// </summary>
        private string
            ResolveDrawingTemplateName(
                IReadOnlyDictionary<string, string> attributes,
                List<string> messages) {
            string operatorKey =
                GetTrimmedValue(attributes, "OBSpath");
            string fallbackName =
                StringTable.bXH();
            try {
                string? source =
                    ReadOperatorSource(messages);
                // A blank source is reported before falling back. A missing array further down
                // falls back without a message.
                if (string.IsNullOrWhiteSpace(source)) {
                    messages.Add(StringTable.bXh() + fallbackName + StringTable.bXI());
                    return fallbackName;
                }

                using var document = JsonDocument.Parse(source);
                var root =
                    document.RootElement;
                if (!root.TryGetProperty(StringTable.Bdp(), out var entries) ||
                    entries.ValueKind != JsonValueKind.Array) {
                    return fallbackName;
                }
                foreach (var entry in entries.EnumerateArray()) {
                    var name =
                        entry.TryGetProperty(StringTable.bXi(), out var nameElement)
                            ? (nameElement.GetString() ??
                               string.Empty)
                            : string.Empty;
                    if (!string.IsNullOrWhiteSpace(operatorKey) &&
                        name.Equals(operatorKey, StringComparison.OrdinalIgnoreCase) &&
                        entry.TryGetProperty(StringTable.bXJ(),
                                          out var templateElement)) {
                        var templateName = templateElement.GetString();
                        return
                            string.IsNullOrWhiteSpace(templateName)
                                ? fallbackName
                                : templateName.Trim();
                    }
                }
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
                // Read errors and malformed JSON are reported, and the fallback name is returned
                // after the catch.
                messages.Add(StringTable.bXj() + fallbackName + StringTable.bXK() + e.Message);
            }
            return
                fallbackName;
        }

        /// <summary>
        /// The resolved support file wins. Otherwise SurveyTextLoader's fallback text is used, with
        /// a message. Null means neither source had content.
        /// </summary>
        private string?
            ReadOperatorSource(
                List<string> messages) {
            var path =
                supportFiles.ResolveWithFallback(StringTable.bXk(), false);
            if (File.Exists(path)) {
                return File.ReadAllText(path);
            }

            var fallback =
                SurveyTextLoader.ReadFallback(StringTable.bXk());
            if (!string.IsNullOrWhiteSpace(fallback)) {
                messages.Add(StringTable.bXL());
                return fallback;
            }
            return null;
        }

        /// <summary>
        /// Merges sidecar values into one case-insensitive map, where later sources overwrite
        /// earlier ones. The order is CoverPage, IterationPlan, two further sections, FieldNotes,
        /// then the custom attribute rows.
        /// </summary>
        internal static Dictionary<string, string> BuildSidecarAttributes(CadNodSidecarData sidecarData)
        {
            Dictionary<string, string> values =
                new(StringComparer.OrdinalIgnoreCase);
            MergeValues(values, SidecarStore.CollectStringValues(sidecarData, "CoverPage"));
            MergeValues(values, SidecarStore.CollectStringValues(sidecarData, "IterationPlan"));
            MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.aXz()));
            MergeValues(values, SidecarStore.CollectStringValues(sidecarData, StringTable.bXl()));
            MergeValues(values, SidecarStore.CollectStringValues(sidecarData, FieldNotesSection));
            foreach (SeltaNoCustomAttributeRow row in SidecarStore.LoadCustomAttributeRows(sidecarData)) {
                // Rows with a blank tag are skipped. A null value becomes empty.
                if (!string.IsNullOrWhiteSpace(row.AttributeTag)) {
                    values[row.AttributeTag] = row.Value ?? string.Empty;
                }
            }
            // This runs after all the merges and is given the same dictionary that is returned.
            SidecarStore.CopyAllValuesInto(sidecarData, values);
            return values;
        }

        private static void MergeValues(
            Dictionary<string, string> target,
            IReadOnlyDictionary<string, string> source) {
            foreach (var pair in source)
            {
                // Existing keys are overwritten, and null values become empty strings.
                target[pair.Key] = pair.Value ?? string.Empty;
            }
        }

        /// <summary>
        /// A non-blank direct value wins. Otherwise the uppercased tag is looked up in the alias
        /// table and the alias key's value is used. In both cases the result is uppercased when
        /// IsUpperCaseTag holds, and it is empty when nothing matches.
        /// </summary>
        private static string ResolveAttributeValue(
            IReadOnlyDictionary<string, string> attributes,
            string tag) {
            var value = GetTrimmedValue(attributes, tag);
            if (!string.IsNullOrWhiteSpace(value)) {
                return IsUpperCaseTag(tag)
                           ? value.ToUpperInvariant()
                           : value;
            }

            // Matching uses ordinal equality against the uppercased tag, and the first matching
            // entry is used.
            var upperTag = tag.ToUpperInvariant();
            (string Tag, string Alias)[] aliases =
            [
                (StringTable.bXm(), StringTable.MP()),
                (StringTable.bXN(), StringTable.bXz()),
                (StringTable.bXR(), StringTable.bxA()),
                (StringTable.bXT(), StringTable.bxa()),
                (StringTable.bXW(), StringTable.vp()),
                (StringTable.bXn(), StringTable.bXn()),
                (StringTable.bXw(), StringTable.BXM()),
                (StringTable.bXt(), StringTable.bTC()),
                (StringTable.bXX(), StringTable.bxB()),
                (StringTable.bXr(), StringTable.WA()),
                (StringTable.bXY(), StringTable.WB()),
                (StringTable.bXS(), StringTable.WC()),
                (StringTable.bXy(), StringTable.WD()),
                (StringTable.bXO(), StringTable.Brs()),
                (StringTable.bXo(), StringTable.Bct()),
                (StringTable.bXs(), StringTable.BXk()),
                (StringTable.bXZ(), StringTable.bph()),
                (StringTable.bXP(), StringTable.bxb()),
                (StringTable.bXx(), StringTable.bxC()),
                (StringTable.bXU(), StringTable.bxc()),
                (StringTable.bXp(), StringTable.bxD()),
                (StringTable.bXu(), StringTable.bxd()),
                (StringTable.bXV(), StringTable.buP()),
                (StringTable.bXQ(), StringTable.bxE()),
                (StringTable.bXq(), StringTable.bxe()),
                (StringTable.bXv(), StringTable.bxF())
            ];
            var aliasTag = string.Empty;
            foreach (var (candidate, alias) in aliases) {
                if (upperTag == candidate) {
                    aliasTag = alias;
                    break;
                }
            }
            // This check comes after the direct lookup, so a stored value for this tag takes
            // precedence over the current local year.
            if (tag.Equals(StringTable.bXn(),
                          StringComparison.OrdinalIgnoreCase)) {
                return DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
            }

            var aliasValue =
                string.IsNullOrWhiteSpace(aliasTag)
                    ? string.Empty
                    : GetTrimmedValue(attributes, aliasTag);
            return IsUpperCaseTag(tag)
                       ? aliasValue.ToUpperInvariant()
                       : aliasValue;
        }

        /// <summary>
        /// Tags are compared in uppercase against the listed names, which are the same names that
        /// have aliases in ResolveAttributeValue.
        /// </summary>
        private static bool IsUpperCaseTag(string tag) {
            var upperTag = tag.ToUpperInvariant();
            string[] upperCaseTags =
            [
                StringTable.bXm(), StringTable.bXw(), StringTable.bXX(),
                StringTable.bXY(), StringTable.bXy(), StringTable.bXN(),
                StringTable.bXO(), StringTable.bXo(), StringTable.bXp(),
                StringTable.bXq(), StringTable.bXR(), StringTable.bXr(),
                StringTable.bXS(), StringTable.bXs(), StringTable.bXT(),
                StringTable.bXt(), StringTable.bXU(), StringTable.bXu(),
                StringTable.bXV(), StringTable.bXv(), StringTable.bXZ()
            ];
            return upperCaseTags.Contains(upperTag);
        }

        /// <summary>
        /// A missing key or a null value both become the empty string. Otherwise the value is
        /// trimmed.
        /// </summary>
        private static string GetTrimmedValue(IReadOnlyDictionary<string, string> values, string key) {
            if (!values.TryGetValue(key, out var value)) {
                return string.Empty;
            }
            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased. For example, "Fnc-Hd Pg_No" becomes
        /// "FNCHDPGNO". A blank tag gives the empty string.
        /// </summary>
        private static string NormalizeTag(string tag) {
            if (string.IsNullOrWhiteSpace(tag)) {
                return string.Empty;
            }
            var builder = new StringBuilder(tag.Length);
            foreach (var character in tag) {
                if (char.IsLetterOrDigit(character)) {
                    builder.Append(char.ToUpperInvariant(character));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// When Success is false, Message explains why and Lines is empty.
        /// </summary>
        private sealed record FieldNotesLineLoadResult(
            bool Success,
            string Message,
            List<string> Lines,
            string SourceDescription,
            List<string> Messages);

        /// <summary>
        /// NestedBlockDefinitions holds the rebuilt definitions, and WrapperDefinition references
        /// them.
        /// </summary>
        private sealed record SupportDrawing(
            string DrawingName,
            string SourcePath,
            ScBlockDefinition WrapperDefinition,
            IReadOnlyList<ScBlockDefinition> NestedBlockDefinitions,
            IReadOnlyList<CadLayer> Layers);

        /// <summary>
        /// Top is the smaller Y and Bottom the larger, so Height is Bottom − Top. For example, (0,
        /// 10, 50, 170) expanded with the point (60, 5) becomes (0, 5, 60, 170), which is 165 high.
        /// </summary>
        private readonly record struct BoundingBox(double Left, double Top,
                                           double Right, double Bottom)
        {
            public double Height
             {
                get {
                    return Bottom - Top;
                }
            }

            public BoundingBox Expand(double left, double top, double right, double bottom) {
                return
                    new
                        BoundingBox(Math.Min(Left, left), Math.Min(Top, top),
                             Math.Max(Right, right),
                             Math.Max(Bottom, bottom));
            }
        }

        /// <summary>
        /// Parses DXF text into attribute definitions. The file is read as code/value line pairs, a
        /// flag tracks whether the scan is inside the block-record table, and each ATTDEF group
        /// there is read up to the next code-0 group.
        /// </summary>
        private static class
            AttributeDefinitionReader {
            public static List<ScBlockAttributeDefinition>
                ReadAttributeDefinitions(string path) {
                string[] lines = File.ReadAllLines(path);
                var groups =
                    new List<DxfGroup>();
                // Lines are taken two at a time. A pair whose code line is not an integer is
                // dropped without re-aligning, and a trailing odd line is ignored.
                for (var index = 0;
                     index + 1 < lines.Length; index += 2) {
                    // Codes are parsed with the invariant culture. Values keep leading spaces but
                    // lose trailing whitespace.
                    if (int.TryParse(lines[index].Trim(),
                                      NumberStyles.Integer,
                                      CultureInfo.InvariantCulture,
                                      out var code)) {
                        groups.Add(new
                                   DxfGroup(code,
                                        lines[index + 1]
                                            .TrimEnd()));
                    }
                }

                var definitions =
                    new List<ScBlockAttributeDefinition>();
                var inBlockRecords =
                    false;
                var position = 0;
                while (position < groups.Count) {
                    if (position + 1 < groups.Count &&
                        groups[position].Code == 0 &&
                        groups[position].Value.Equals(
                            "TABLES",
                            StringComparison.OrdinalIgnoreCase)) {
                        // A code-0 TABLES group turns the flag on only if the group directly after
                        // it is code 2 BLOCK_RECORD. Both groups are consumed.
                        inBlockRecords = groups[position + 1].Code == 2 &&
                            groups[position + 1].Value.Equals(
                                "BLOCK_RECORD",
                                StringComparison.OrdinalIgnoreCase);
                        position += 2;
                        continue;
                    }
                    if (groups[position].Code == 0 &&
                        groups[position].Value.Equals(
                            "ENDTAB",
                            StringComparison.OrdinalIgnoreCase)) {
                        // An ENDTAB closes the table scope. The check below then advances past it.
                        inBlockRecords = false;
                    }
                    if (!inBlockRecords ||
                        groups[position].Code != 0 ||
                        !groups[position].Value.Equals(
                            "ATTDEF",
                            StringComparison.OrdinalIgnoreCase)) {
                        position++;
                        continue;
                    }

                    // The ATTDEF's own groups run up to, but not including, the next code-0 group
                    // or the end of the list.
                    var end = position + 1;
                    while (end < groups.Count && groups[end].Code != 0) {
                        end++;
                    }
                    var definition =
                        ReadAttributeDefinition(groups, position + 1,
                                      end);
                    if (definition is not null) {
                        definitions.Add(definition);
                    }
                    // Parsing resumes at the code-0 group that ended this ATTDEF.
                    position = end;
                }

                return definitions;
            }

            /// <summary>
            /// Reads the groups in [start, end). An ATTDEF without a non-blank tag yields null and
            /// is skipped.
            /// </summary>
            private static ScBlockAttributeDefinition? ReadAttributeDefinition(
                IReadOnlyList<DxfGroup> groups,
                int start,
                int end)
            {
                var tag = ReadValue(groups, start, end, 2, string.Empty);
                if (string.IsNullOrWhiteSpace(tag))
                {
                    return null;
                }

                var defaultValue = ReadValue(groups, start, end, 1, string.Empty);
                var prompt = ReadValue(groups, start, end, 3, string.Empty);
                var layerName = ReadValue(groups, start, end, 8, StringTable.n());
                var styleName = ReadValue(groups, start, end, 7, StringTable.WS());
                // Each numeric value is read with an overload picked by its fallback type. Color
                // defaults to 256, height to 2.5 and width factor to 1.
                var color = ReadValue(groups, start, end, 62, 256);
                var flags = ReadValue(groups, start, end, 70, 0);
                var x = ReadValue(groups, start, end, 10, 0D);
                var y = ReadValue(groups, start, end, 20, 0D);
                var height = ReadValue(groups, start, end, 40, 2.5f);
                var rotation = ReadValue(groups, start, end, 50, 0f);
                var widthFactor = ReadValue(groups, start, end, 41, 1f);
                var horizontal = ReadValue(groups, start, end, 72, 0);
                var vertical = ReadValue(groups, start, end, 73, 0);
                // Only the codes 1 and 2 are recognized horizontally; any other value, including 3
                // to 5, becomes Left.
                var horizontalAlignment = horizontal switch
                {
                    1 => TextHorizontalJustification.Center,
                    2 => TextHorizontalJustification.Right,
                    _ => TextHorizontalJustification.Left
                };
                var verticalAlignment = vertical switch
                {
                    1 => TextVerticalJustification.Bottom,
                    2 => TextVerticalJustification.Middle,
                    3 => TextVerticalJustification.Top,
                    _ => TextVerticalJustification.Baseline
                };
                // Flag bits map as follows: bit 1 set means invisible, bit 2 constant, bit 4
                // verify and bit 8 preset. For example, flags 9 gives an invisible, preset
                // definition.
                return new ScBlockAttributeDefinition(tag, prompt, defaultValue, new ScPoint(x, y, 0D), height, rotation, layerName, GetColorName(color), StringTable.bHv(), -1f, styleName, (flags & 1) == 0, (flags & 2) == 2, (flags & 4) == 4, (flags & 8) == 8, horizontalAlignment, verticalAlignment, ScText.ToAttachmentPoint(horizontalAlignment, verticalAlignment), false, false, widthFactor, null, StringTable.aOp(), StringTable.biJ());
            }

            /// <summary>
            /// Returns the first group with the code in the range, trimmed, or the fallback if
            /// there is none.
            /// </summary>
            private static string ReadValue(
                IReadOnlyList<DxfGroup> groups,
                int start,
                int end,
                int code,
                string fallback = "")
            {
                for (var index = start;
                     index < end; index++)
                {
                    if (groups[index].Code == code)
                    {
                        return groups[index].Value.Trim();
                    }
                }
                return fallback;
            }

            /// <summary>
            /// Returns the fallback when the code is absent or its text is not a float in the
            /// invariant culture.
            /// </summary>
            private static float ReadValue(
                IReadOnlyList<DxfGroup> groups,
                int start,
                int end,
                int code,
                float fallback = 0f) {
                return
                    !float.TryParse(ReadValue(groups, start, end, code,
                                           string.Empty),
                                     NumberStyles.Float,
                                     CultureInfo.InvariantCulture,
                                     out var value)
                        ? fallback
                        : value;
            }

            /// <summary>
            /// Returns the fallback when the code is absent or its text is not a double in the
            /// invariant culture.
            /// </summary>
            private static double ReadValue(
                IReadOnlyList<DxfGroup> groups,
                int start,
                int end,
                int code,
                double fallback = 0) {
                return
                    !double.TryParse(ReadValue(groups, start, end, code,
                                            string.Empty),
                                      NumberStyles.Float,
                                      CultureInfo.InvariantCulture,
                                      out var value)
                        ? fallback
                        : value;
            }

            /// <summary>
            /// Returns the fallback when the code is absent or its text is not an integer in the
            /// invariant culture.
            /// </summary>
            private static int ReadValue(
                IReadOnlyList<DxfGroup> groups,
                int start,
                int end,
                int code,
                int fallback = 0) {
                return
                    !int.TryParse(ReadValue(groups, start, end, code,
                                         string.Empty),
                                   NumberStyles.Integer,
                                   CultureInfo.InvariantCulture,
                                   out var value)
                        ? fallback
                        : value;
            }

            /// <summary>
            /// Maps color indexes 1 to 7 and 256 to names. Any other index, such as 0 or 42,
            /// becomes its decimal text.
            /// </summary>
            private static string
                GetColorName(int colorIndex) {
                return colorIndex switch
                {
                    1 =>
                        "Red",
                    2 =>
                        "Yellow",
                    3 =>
                        "Green",
                    4 => "Cyan",
                    5 =>
                        "Blue",
                    6 =>
                        "Magenta",
                    7 =>
                        StringTable.bvO(),
                    256 =>
                        "ByLayer",
                    _ =>
                        colorIndex
                            .ToString(CultureInfo.InvariantCulture)
                };
            }

            /// <summary>
            /// Holds one parsed DXF code/value pair.
            /// </summary>
            private readonly record struct DxfGroup(int Code, string Value);
        }
    }
}
