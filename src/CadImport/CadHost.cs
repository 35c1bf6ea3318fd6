/*
 * Reads a text DXF file into the CAD document model. The file is split into code/value pairs, and
 * then the layer table, the block definitions and the entity sections are each scanned from those
 * pairs. A JSON sidecar with the same path and a .sccad extension supplies drawing settings and
 * extra layers. ImportAsync runs these steps in that order, does the CPU-bound parsing on the
 * thread pool and checks the cancellation token between phases. Blocks are parsed before entities
 * because inserts look up blocks by name, and recoverable failures are recorded in one shared
 * ImportReport instead of aborting the import. The final layer list merges sidecar, table and
 * referenced layers, so layer names used by imported entities, attributes and block contents all
 * have an entry.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Platform;
using SkiaSharp;
using GalriNor.App;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace CadImport;

/// <summary>
/// Imports the metadata and renderable geometry needed by SeltaNo's CAD document model.
/// </summary>
public sealed class CadHost {
    /// <summary>
    /// Only sidecars whose schemaVersion equals this value are accepted; a sidecar without a
    /// schemaVersion property passes validation, see ValidateSidecarSchema.
    /// </summary>
    private const int SupportedSidecarSchemaVersion = 1;

    /// <summary>
    /// Shared options for deserializing the sidecar: camel-case names with case-insensitive
    /// matching, so property keys bind regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions SidecarJsonOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Reads a text DXF asynchronously and reports loading progress.</summary>
    public async Task<CadDxfImportResult> ImportAsync(
        string filePath,
        IProgress<ProgressReport>? progress = null,
        CancellationToken cancellationToken = default) {
        // Progress is reported before the read so a caller can show the file name while a large
        // file loads; progress may be null, hence the conditional calls throughout.
        progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.reading"), Path.GetFileName(filePath)));
        // The whole file is read into memory as one string; cancellation is honoured during the
        // read and checked again right after it.
        string content = await File.ReadAllTextAsync(filePath, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Every phase below reads the same pair list, and the token is checked between phases, so
        // a cancel takes effect at the next phase boundary rather than in the middle of a phase.
        ParsedDxfContent parsed = await Task.Run(() => {
            progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.parsing"), DxfReaderTexts.Get("progress.splittingPairs"), 10d, null, null));
            List<DxfPair> pairs = ParsePairs(content);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.parsingTables"), DxfReaderTexts.Get("progress.extractingLayers"), 25d, null, null));
            // Layer table parsing takes no diagnostics; its layers are merged later with sidecar
            // and referenced layers in ResolveRenderableLayers.
            List<CadLayer> layers = ParseTables(pairs);
            cancellationToken.ThrowIfCancellationRequested();
            // One ImportReport collects counters and messages from the block and entity phases and
            // is returned to the caller as Diagnostics.
            ImportReport diagnostics = new();
            progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.parsingBlocks"), DxfReaderTexts.Get("progress.extractingBlocks"), 40d, null, null));
            // Blocks must be parsed before entities: ParseEntities builds its name lookup from
            // this list, so an insert whose block failed to parse finds no target and is skipped.
            List<ScBlockDefinition> blocks = ParseBlockDefinitions(pairs, diagnostics);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.parsingEntities"), DxfReaderTexts.Get("progress.extractingEntities"), 55d, null, null));
            List<ScEntity> entities = ParseEntities(pairs, blocks, diagnostics);
            cancellationToken.ThrowIfCancellationRequested();
            return new ParsedDxfContent(layers, diagnostics, blocks, entities);
        }, cancellationToken);
        // Both count arguments are the imported entity count; 85 percent marks the end of parsing,
        // before the sidecar step.
        progress?.Report(ProgressReport.Create(DxfReaderTexts.Get("progress.importedEntities"), DxfReaderTexts.Get("progress.countEntities"), 85d, parsed.Entities.Count, parsed.Entities.Count));
        // The sidecar load takes no cancellation token; a missing or broken sidecar does not throw
        // for the listed I/O and format errors but comes back as a result with flags and a
        // warning.
        CadDxfSidecarLoadResult sidecarLoad = await LoadSidecarAsync(filePath);
        // Settings are only taken from a sidecar that loaded; on a failed load the result carries
        // an empty document, which is reported through Sidecar but not applied here.
        CadDxfSidecarDocument? sidecarDocument = sidecarLoad.Loaded ? sidecarLoad.Document : null;
        // Sidecar layers are passed first, so they take precedence over table layers with the same
        // name; an empty or missing sidecar layer list contributes nothing.
        List<CadLayer> resolvedLayers = ResolveRenderableLayers(
            sidecarDocument?.Layers is { Count: > 0 }
                ? CopyLayers(sidecarDocument.Layers)
                : new List<CadLayer>(),
            parsed.TableLayers,
            parsed.Entities,
            parsed.BlockDefinitions,
            parsed.Diagnostics);
        // Each sidecar section falls back to a default-constructed instance when the sidecar is
        // absent or omits it, so the result never holds null settings objects.
        CadSidecarDrawingSettings sidecarSettings = sidecarDocument?.DrawingSettings ?? new CadSidecarDrawingSettings();
        CadViewportDocument sidecarViewport = sidecarDocument?.Viewport ?? new CadViewportDocument();
        GridSettings sidecarGridSettings = sidecarDocument?.GridSettings ?? new GridSettings();
        OsnapSettings sidecarSnapSettings = sidecarDocument?.SnapSettings ?? new OsnapSettings();
        // Blank sidecar strings fall back to lookup texts: the drawing name to the DXF file name
        // without extension, the current layer to layer 0, and colour and line type to their
        // by-layer texts. Line weights pass through CadLineWeight normalisation.
        return new CadDxfImportResult {
            DrawingName = string.IsNullOrWhiteSpace(sidecarDocument?.DrawingName)
                ? Path.GetFileNameWithoutExtension(filePath)
                : sidecarDocument.DrawingName,
            SourceFilePath = filePath,
            Entities = parsed.Entities,
            BlockDefinitions = parsed.BlockDefinitions,
            Layers = resolvedLayers,
            CurrentLayer = string.IsNullOrWhiteSpace(sidecarSettings.CurrentLayer) ? DxfReaderTexts.Get("layer.0") : sidecarSettings.CurrentLayer,
            CurrentColor = string.IsNullOrWhiteSpace(sidecarSettings.CurrentColor) ? DxfReaderTexts.Get("color.byLayer") : sidecarSettings.CurrentColor,
            CurrentLineType = string.IsNullOrWhiteSpace(sidecarSettings.CurrentLineType) ? DxfReaderTexts.Get("cad.dxf.byLayer") : sidecarSettings.CurrentLineType,
            CurrentLineWeight = CadLineWeight.Normalize(sidecarSettings.CurrentLineWeight),
            DefaultLineWeight = CadLineWeight.ToNonNegative(sidecarSettings.DefaultLineWeight),
            LineWeightDisplayEnabled = sidecarSettings.LineWeightDisplayEnabled,
            Viewport = sidecarViewport,
            GridSettings = sidecarGridSettings,
            SnapSettings = sidecarSnapSettings,
            Sidecar = sidecarLoad.Document,
            SidecarPath = sidecarLoad.Path,
            SidecarFound = sidecarLoad.Found,
            SidecarLoaded = sidecarLoad.Loaded,
            SidecarLoadFailed = sidecarLoad.Failed,
            SidecarLoadWarning = sidecarLoad.Warning,
            SidecarLoadErrorDetail = sidecarLoad.ErrorDetail,
            Diagnostics = parsed.Diagnostics
        };
    }

    /// <summary>
    /// Looks for a sidecar beside the DXF by swapping the extension, so plan.dxf becomes plan.sccad
    /// in the same folder. A missing file gives a Missing result. Empty files, schema problems,
    /// JSON errors and the listed I/O and access errors give an error result. Other exception types
    /// propagate to ImportAsync.
    /// </summary>
    private static async Task<CadDxfSidecarLoadResult> LoadSidecarAsync(string dxfFilePath) {
        string sidecarPath = Path.ChangeExtension(dxfFilePath, ".sccad");

        try {
            if (!File.Exists(sidecarPath)) {
                return CadDxfSidecarLoadResult.Missing(sidecarPath);
            }

            FileInfo fileInfo = new(sidecarPath);
            // A zero-length file is reported as a format error through the catch below, not as a
            // missing sidecar.
            if (fileInfo.Length == 0) {
                throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_file_is_empty"));
            }

            string json = await File.ReadAllTextAsync(sidecarPath);
            // Schema validation runs before deserialization, so an unsupported schemaVersion is
            // rejected even when the rest of the document would bind.
            ValidateSidecarSchema(json);
            CadDxfSidecarDocument? document = JsonSerializer.Deserialize<CadDxfSidecarDocument>(json, SidecarJsonOptions);
            // Guards a null result from the deserializer, which is reported as a format error.
            if (document is null) {
                throw new InvalidDataException(DxfReaderTexts.Get("cadDxfImport.invalidSidecarFormat"));
            }

            return CadDxfSidecarLoadResult.FromDocument(sidecarPath, document);
        } catch (FileNotFoundException) {
            return CadDxfSidecarLoadResult.Missing(sidecarPath);
        } catch (Exception exc) when (exc is JsonException or InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException) {
            return CadDxfSidecarLoadResult.FromError(sidecarPath, exc);
        }
    }

    /// <summary>
    /// Checks cheap shape rules before a full parse: after leading whitespace the text must start
    /// with '[' or '{', and the root must be an object. schemaVersion is optional; when present it
    /// must be a JSON number that fits an int and equals SupportedSidecarSchemaVersion. For
    /// example, {"schemaVersion": "1"} fails as an invalid schema because the value is a string,
    /// and {"schemaVersion": 2} fails as unsupported.
    /// </summary>
    private static void ValidateSidecarSchema(string json) {
        string trimmed = json.TrimStart();
        if (string.IsNullOrWhiteSpace(trimmed)) {
            throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_file_is_empty"));
        }

        // An array passes this first-character check but is rejected by the root-kind check below;
        // anything else fails here before JsonDocument.Parse, whose own errors surface as
        // JsonException.
        char firstCharacter = trimmed[0];
        if (firstCharacter != '[' && firstCharacter != '{') {
            throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_invalid_format"));
        }

        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_root_must_be_object"));
        }

        // The lookup ignores case, so SchemaVersion or SCHEMAVERSION also count as the version
        // property.
        if (!TryGetProperty(root, "schemaVersion", out JsonElement schemaVersion)) {
            return;
        }

        // TryGetInt32 fails for fractional or out-of-range numbers, so 1.5 is an invalid schema
        // rather than being rounded.
        if (schemaVersion.ValueKind != JsonValueKind.Number || !schemaVersion.TryGetInt32(out int version)) {
            throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_invalid_schema"));
        }

        if (version != SupportedSidecarSchemaVersion) {
            throw new InvalidDataException(DxfReaderTexts.Get("msg.sccad_unsupported_schema", version));
        }
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case; the element must be an object,
    /// which ValidateSidecarSchema checks before calling. JsonElement.TryGetProperty is
    /// case-sensitive, so this linear scan is used instead.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value) {
        foreach (JsonProperty property in element.EnumerateObject()) {
            if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static List<DxfPair> ParsePairs(string content) {
        // Normalise newlines first, then split once.  Per-line dispatching is safe
        // because every DXF pair is exactly two physical lines (code / value).
        string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<DxfPair> result = new();

        // The bound i + 1 < lines.Length guarantees that a value line exists for every code line
        // read.
        for (int i = 0; i + 1 < lines.Length; i += 2) {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) {
                continue;
            }

            result.Add(new DxfPair(code, lines[i + 1], i + 1));
        }

        return result;
    }

    /// <summary>
    /// Scans for a table-start pair immediately followed by a code-2 pair naming the layer table,
    /// then reads every layer record up to the end-of-table marker. Each record spans from its
    /// code-0 marker to the next code-0 pair. Tables of other kinds are passed over because their
    /// second pair does not match.
    /// </summary>
    private static List<CadLayer> ParseTables(IReadOnlyList<DxfPair> pairs) {
        List<CadLayer> layers = new();

        for (int i = 0; i < pairs.Count - 1; i++) {
            if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.table"))
                || !IsPair(pairs[i + 1], 2, DxfReaderTexts.Get("cad.dxf.layer"))) {
                continue;
            }

            // Skip the table marker and its name pair; i now points at the first record of the
            // table.
            i += 2;
            while (i < pairs.Count && !IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.endTab"))) {
                if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.layer"))) {
                    i++;
                    continue;
                }

                // The record body runs from the pair after the marker up to, but not including,
                // the next code-0 pair; setting i to that index resumes the loop at the next
                // record or at the end-of-table marker.
                int layerEnd = FindNextEntity(pairs, i + 1);
                CadLayer? layer = ExtractLayer(pairs, i + 1, layerEnd);
                if (layer is not null) {
                    layers.Add(layer);
                }

                i = layerEnd;
            }
        }

        // If no parsed layer is flagged current, the first one in file order becomes current; an
        // empty table leaves the list empty.
        if (layers.Count > 0 && layers.All(layer => !layer.IsCurrent)) {
            layers[0].IsCurrent = true;
        }

        return layers;
    }

    /// <summary>
    /// Reads one layer record from pairs[start..end), where later pairs overwrite earlier ones for
    /// the same code. Defaults apply when a code is missing or does not parse: the layer 0 name,
    /// white, by-layer line type, line weight -3, on, not frozen and plottable.
    /// </summary>
    private static CadLayer ExtractLayer(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end) {
        string name = DxfReaderTexts.Get("layer.0");
        string colorName = DxfReaderTexts.Get("color.white");
        string lineTypeName = DxfReaderTexts.Get("cad.dxf.byLayer");
        float lineWeight = -3f;
        bool isOn = true;
        bool isFrozen = false;
        bool isPlotEnabled = true;

        for (int i = start; i < end; i++) {
            DxfPair pair = pairs[i];
            switch (pair.Code) {
                case 2:
                    name = string.IsNullOrWhiteSpace(pair.Value) ? DxfReaderTexts.Get("layer.0") : pair.Value.Trim();
                    break;
                case 6:
                    lineTypeName = string.IsNullOrWhiteSpace(pair.Value) ? DxfReaderTexts.Get("cad.dxf.byLayer") : pair.Value.Trim();
                    break;
                // A negative colour number marks the layer as off, while its absolute value still
                // picks the colour, so -5 gives the same colour name as 5 with IsOn false.
                case 62:
                    if (TryParseInt(pair.Value, out int colorNumber)) {
                        isOn = colorNumber >= 0;
                        colorName = DxfExporter.ColorIndexToName(Math.Abs(colorNumber));
                    }
                    break;
                // Only bit 1 of the flags is read, as frozen; other bits are ignored.
                case 70:
                    if (TryParseInt(pair.Value, out int flags)) {
                        isFrozen = (flags & 1) == 1;
                    }
                    break;
                case 370:
                    if (TryParseInt(pair.Value, out int lineWeightValue)) {
                        lineWeight = DxfExporter.CodeToLineWeight(lineWeightValue);
                    }
                    break;
                // Any nonzero plot flag enables plotting; 0 disables it.
                case 290:
                    if (TryParseInt(pair.Value, out int plotFlag)) {
                        isPlotEnabled = plotFlag != 0;
                    }
                    break;
            }
        }

        return new CadLayer(name, colorName, lineTypeName, lineWeight) {
            IsOn = isOn,
            IsFrozen = isFrozen,
            IsPlotEnabled = isPlotEnabled
        };
    }

    /// <summary>
    /// Finds each block-section start and hands every block record to ExtractBlockDefinition in
    /// file order, passing the blocks found so far so that nested inserts can resolve earlier
    /// definitions. A block that throws a recoverable exception or comes back null is counted as
    /// skipped, and the scan moves on from its end marker.
    /// </summary>
    private static List<ScBlockDefinition> ParseBlockDefinitions(
        IReadOnlyList<DxfPair> pairs,
        ImportReport diagnostics) {
        List<ScBlockDefinition> blocks = new();

        for (int i = 0; i < pairs.Count - 1; i++) {
            if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.section"))
                || !IsPair(pairs[i + 1], 2, DxfReaderTexts.Get("cad.dxf.blocks"))) {
                continue;
            }

            // Set whenever a block section is found, so the report shows whether the file had a
            // blocks section at all, even one with no usable blocks.
            diagnostics.ContainsBlockSection = true;
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.bLOCKSSection"));

            // Move past the section marker and its name pair to the first record.
            i += 2;
            while (i < pairs.Count && !IsPair(pairs[i], 0, DxfReaderTexts.Get("section.endsec"))) {
                if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.block"))) {
                    i++;
                    continue;
                }

                // A block ends at the end-block marker or, if that is missing, at the end of the
                // section, so a truncated block cannot read past its section.
                int blockEnd = FindBlockDefinitionEnd(pairs, i + 1);
                ScBlockDefinition? block;
                try {
                    block = ExtractBlockDefinition(pairs, i + 1, blockEnd, blocks, diagnostics);
                } catch (Exception exc) when (IsRecoverableImportException(exc)) {
                    // The error is tied to the line of the block marker, not to the pair that
                    // failed, because the exception carries no position.
                    diagnostics.AddErrorMessage(DxfReaderTexts.Get("cad.dxf.block"), pairs[i].LineNumber, exc);
                    block = null;
                }

                if (block is not null) {
                    blocks.Add(block);
                    diagnostics.BlocksImported++;
                } else {
                    diagnostics.BlocksSkipped++;
                }

                // i now sits on the end-block or end-section marker; the loop's own checks step
                // past the first and stop on the second.
                i = blockEnd;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Reads the block header (the pairs before the first code-0 pair), then the block's entities
    /// and attribute definitions, and moves all of them so that coordinates are relative to the
    /// base point. Anonymous names are still fully extracted, so their messages and entity counters
    /// appear, before the block is dropped.
    /// </summary>
    private static ScBlockDefinition? ExtractBlockDefinition(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        IReadOnlyList<ScBlockDefinition> existingBlocks,
        ImportReport diagnostics) {
        // The header ends at the first code-0 pair after the block marker, which is where the
        // block's first entity or its end marker starts.
        int headerEnd = FindFirstEntityAfterHandleSection(pairs, start);
        string entityTextHandle = GetString(pairs, start, headerEnd, 2, DxfReaderTexts.Get("cad.dxf.defaultValue"));
        // Code 2 is tried first for the name, and code 3 only when that is blank; a name blank in
        // both falls back to the unnamed-block text.
        if (string.IsNullOrWhiteSpace(entityTextHandle))
        {
            entityTextHandle = GetString(pairs, start, headerEnd, 3, DxfReaderTexts.Get("cad.dxf.defaultValue"));
        }

        entityTextHandle = string.IsNullOrWhiteSpace(entityTextHandle) ? DxfReaderTexts.Get("cad.dxf.unnamedBlock") : entityTextHandle.Trim();
        // Only X and Y of the base point are read; Z is fixed at 0.
        ScPoint basePoint = new(
            GetFloat(pairs, start, headerEnd, 10, 0f),
            GetFloat(pairs, start, headerEnd, 20, 0f),
            0f);
        string description = GetString(pairs, start, headerEnd, 1, DxfReaderTexts.Get("cad.dxf.defaultValue"));
        diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.extractedBlockEntityTextHandle", entityTextHandle));

        // Only blocks parsed earlier are visible to this block's inserts, and on duplicate names
        // (ignoring case) the first definition wins. An insert of a block defined later in the
        // file is therefore skipped.
        Dictionary<string, ScBlockDefinition> embeddedBlocks = existingBlocks
            .GroupBy(block => block.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Passing the block name as the last argument selects the ExtractEntities overload that
        // returns attribute definitions along with entities and treats the content as embedded.
        BlockContent content = ExtractEntities(pairs, headerEnd, end, embeddedBlocks, diagnostics, entityTextHandle);
        List<ScEntity> entities = content.Entities;
        List<ScBlockAttributeDefinition> attributes = content.AttributeDefinitions;

        // Block geometry is stored relative to the block's base point.
        if (MathF.Abs(basePoint.X) > float.Epsilon || MathF.Abs(basePoint.Y) > float.Epsilon) {
            // The shift is skipped when the base point is at the origin. Entities are moved in
            // place, while attribute definitions are rebuilt through MoveTo; for example, base
            // (10,5) moves an entity point at (12,5) to (2,0).
            foreach (ScEntity entity in entities) {
                entity.Translate(-basePoint.X, -basePoint.Y);
            }

            attributes = attributes.Select(definition => definition.MoveTo(
                definition.Position.Translate(-basePoint.X, -basePoint.Y)))
                .ToList();
        }

        // Names starting with '*' are anonymous; returning null makes the caller count the block
        // as skipped, and any insert naming it will not find it.
        if (entityTextHandle.StartsWith("*", StringComparison.Ordinal)) {
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.skippingAnonymousBlockDefinitionName", entityTextHandle));
            return null;
        }

        // Blocks are created on the default block layer text, whatever layer pairs appear in the
        // header.
        return new ScBlockDefinition(entityTextHandle, basePoint, entities, description, DxfReaderTexts.Get("block.defaultLayer"), true, attributes);
    }

    /// <summary>
    /// Walks the entity records of one block body. A code-0 pair starts each record, and other
    /// pairs between records are skipped one at a time. Attribute definitions are kept apart from
    /// drawable entities, and every other record goes through the guarded ExtractEntity with
    /// embedded handling turned on and the block name for diagnostics.
    /// </summary>
    private static BlockContent ExtractEntities(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        IReadOnlyDictionary<string, ScBlockDefinition> blocks,
        ImportReport diagnostics,
        string blockName) {
        List<ScEntity> entities = new();
        List<ScBlockAttributeDefinition> attributeDefinitions = new();
        int i = start;
        while (i < end) {
            if (pairs[i].Code != 0) {
                i++;
                continue;
            }

            string entityType = pairs[i].Value.Trim().ToUpperInvariant();
            // Stopping at an end-block or end-section marker keeps the walk inside the current
            // block or section.
            if (entityType == DxfReaderTexts.Get("cad.dxf.endBlk") || entityType == DxfReaderTexts.Get("section.endsec")) {
                break;
            }

            // A polyline's record runs past its vertex records and their sequence end, so the next
            // record starts after the sequence end; other types end at the next code-0 pair.
            int next = entityType == DxfReaderTexts.Get("cad.dxf.polyline")
                ? FindSequenceEnd(pairs, i + 1)
                : FindNextEntity(pairs, i + 1);

            if (entityType == DxfReaderTexts.Get("cad.dxf.attDef")) {
                ScBlockAttributeDefinition? attributeDefinition = ExtractAttributeDefinition(pairs, i + 1, next, diagnostics, pairs[i].LineNumber);
                if (attributeDefinition is not null) {
                    attributeDefinitions.Add(attributeDefinition);
                    diagnostics.AttributeDefinitionsImported++;
                    diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.attributeDefinitionBlockAtTextHeightRotation", blockName, attributeDefinition.Tag, attributeDefinition.Height.ToString(CultureInfo.InvariantCulture), attributeDefinition.Height.ToString(CultureInfo.InvariantCulture), attributeDefinition.Position.X.ToString(CultureInfo.InvariantCulture), attributeDefinition.Position.Y.ToString(CultureInfo.InvariantCulture), attributeDefinition.RotationDegrees.ToString(CultureInfo.InvariantCulture)));
                } else {
                    // A tagless or failing attribute definition is counted as a skipped entity.
                    diagnostics.EntitiesSkipped++;
                }

                i = next;
                continue;
            }

            ScEntity? entity = ExtractEntity(pairs, i + 1, next, entityType, blocks, diagnostics, true, null, blockName, pairs[i].LineNumber);
            if (entity is not null) {
                // XData is read from the same record range and only attached when at least one
                // item parsed.
                CadXData xData = ExtractXData(pairs, i + 1, next);
                if (xData.Items.Count > 0) {
                    entity.SetXData(xData);
                }

                entities.Add(entity);
                diagnostics.EntitiesImported++;
            } else {
                diagnostics.EntitiesSkipped++;
            }

            i = next;
        }

        return new BlockContent(entities, attributeDefinitions);
    }

    /// <summary>
    /// Finds each entities-section start and extracts its records using a case-insensitive lookup
    /// of all parsed blocks, with the first definition winning on duplicate names. Several entities
    /// sections are appended in file order.
    /// </summary>
    private static List<ScEntity> ParseEntities(
        IReadOnlyList<DxfPair> pairs,
        IReadOnlyList<ScBlockDefinition> blocks,
        ImportReport diagnostics) {
        List<ScEntity> entities = new();

        Dictionary<string, ScBlockDefinition> blockLookup = blocks
            .GroupBy(block => block.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < pairs.Count - 1; i++) {
            if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.section"))
                || !IsPair(pairs[i + 1], 2, DxfReaderTexts.Get("cad.dxf.entities"))) {
                continue;
            }

            i += 2;
            // The section end is the end-section marker or the end of the pairs; i is set to it so
            // that the for loop's increment moves past it.
            int end = FindSectionEnd(pairs, i);
            entities.AddRange(ExtractEntities(pairs, i, end, blockLookup, diagnostics, false));
            i = end;
        }

        return entities;
    }

    /// <summary>
    /// The same record walk as the block overload, for top-level content. When
    /// expandEmbeddedInserts is false, as ParseEntities passes, an insert may be followed by
    /// attribute records and a sequence end. These are gathered into attribute references and
    /// consumed with the insert, so they are not read again as standalone entities.
    /// </summary>
    private static List<ScEntity> ExtractEntities(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        IReadOnlyDictionary<string, ScBlockDefinition> blocks,
        ImportReport diagnostics,
        bool expandEmbeddedInserts) {
        List<ScEntity> entities = new();

        int i = start;
        while (i < end) {
            if (pairs[i].Code != 0) {
                i++;
                continue;
            }

            string entityType = pairs[i].Value.Trim().ToUpperInvariant();
            if (entityType == DxfReaderTexts.Get("cad.dxf.endBlk") || entityType == DxfReaderTexts.Get("section.endsec")) {
                break;
            }

            int next = entityType == DxfReaderTexts.Get("cad.dxf.polyline") ? FindSequenceEnd(pairs, i + 1) : FindNextEntity(pairs, i + 1);
            // insertEnd starts equal to next and only grows when attribute records were consumed;
            // the entity itself is still read from i + 1 to next, so attribute pairs do not leak
            // into the insert's own fields.
            int insertEnd = next;
            List<ScBlockAttributeReference> attributeReferences = new();
            if (!expandEmbeddedInserts && entityType == DxfReaderTexts.Get("cad.dxf.insert")) {
                // ExtractAttributeReferences starts at the code-0 pair right after the insert and
                // hands back next unchanged when no attribute or sequence-end record follows.
                int attributesEnd = ExtractAttributeReferences(pairs, next, end, attributeReferences, diagnostics);
                if (attributesEnd > next) {
                    insertEnd = attributesEnd;
                }
            }

            ScEntity? entity = ExtractEntity(
                pairs,
                i + 1,
                next,
                entityType,
                blocks,
                diagnostics,
                expandEmbeddedInserts,
                attributeReferences,
                null,
                pairs[i].LineNumber);
            if (entity is not null) {
                // XData comes from the insert's own pairs only, not from its attribute records.
                CadXData xData = ExtractXData(pairs, i + 1, next);
                if (xData.Items.Count > 0) {
                    entity.SetXData(xData);
                }

                entities.Add(entity);
                diagnostics.EntitiesImported++;
            } else {
                diagnostics.EntitiesSkipped++;
            }

            // Jumping to insertEnd skips the consumed attribute and sequence-end records.
            i = insertEnd;
        }

        return entities;
    }

    /// <summary>
    /// Reads consecutive attribute records from start, appending each parsed reference to
    /// attributes, until a different record type appears; a sequence-end record is consumed and
    /// ends the run. Returns the index of the first unconsumed record, or start itself when nothing
    /// was consumed. For example, insert, attrib, attrib, seqend, line yields the index of the line
    /// record.
    /// </summary>
    private static int ExtractAttributeReferences(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        List<ScBlockAttributeReference> attributes,
        ImportReport diagnostics) {
        int i = start;
        bool consumedReferences = false;
        // The scan stops at end or at the first pair that does not open a record.
        while (i < end && pairs[i].Code == 0) {
            string entityType = pairs[i].Value.Trim().ToUpperInvariant();
            if (entityType == DxfReaderTexts.Get("cad.dxf.attrib")) {
                int next = FindNextEntity(pairs, i + 1);
                ScBlockAttributeReference? attribute = ExtractAttributeReference(pairs, i + 1, next, diagnostics, pairs[i].LineNumber);
                if (attribute is not null) {
                    attributes.Add(attribute);
                    diagnostics.AttributeReferencesImported++;
                } else {
                    // Attribute records without a tag, or ones that throw, are counted as skipped
                    // entities.
                    diagnostics.EntitiesSkipped++;
                }

                i = next;
                consumedReferences = true;
                continue;
            }

            if (entityType == DxfReaderTexts.Get("cad.dxf.seqend")) {
                // The sequence-end record's own pairs are skipped by jumping to the next code-0
                // pair.
                i = FindNextEntity(pairs, i + 1);
                consumedReferences = true;
                break;
            }

            break;
        }

        return consumedReferences ? i : start;
    }

    /// <summary>
    /// Dispatches on the upper-cased entity type text, comparing it ordinally with the lookup texts
    /// in order; the first match wins. Unmatched types return null and are tallied in
    /// UnsupportedEntityTypes unless they are marker records. For an entity that is produced, the
    /// first code-48 pair with a positive value sets its line-type scale; zero, negative and
    /// unparsable values are passed over and the scan continues.
    /// </summary>
    private static ScEntity? ExtractEntity(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        string entityType,
        IReadOnlyDictionary<string, ScBlockDefinition> blocks,
        ImportReport diagnostics,
        bool expandEmbeddedInserts,
        IReadOnlyList<ScBlockAttributeReference>? attributes = null,
        string? blockName = null) {
        ScEntity? result = entityType switch {
            _ when entityType == DxfReaderTexts.Get("cad.dxf.leader") => ExtractLeader(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.line") => ExtractLine(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.polyline") => ExtractPolyline(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.lwPolyline") => ExtractLwPolyline(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.circle") => ExtractCircle(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.arc") => ExtractArc(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.ellipse") => ExtractEllipse(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.point") => ExtractPoint(pairs, start, end),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.xLine") => ExtractConstructionLine(pairs, start, end, false),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.rayLine") => ExtractConstructionLine(pairs, start, end, true),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.text") => ExtractText(pairs, start, end, diagnostics, expandEmbeddedInserts, blockName),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.mText") => ExtractMText(pairs, start, end, diagnostics, expandEmbeddedInserts, blockName),
            _ when entityType == DxfReaderTexts.Get("cad.dxf.insert") => ExtractInsert(pairs, start, end, blocks, diagnostics, expandEmbeddedInserts, attributes ?? Array.Empty<ScBlockAttributeReference>()),
            _ => null
        };

        if (result is null && !IsKnownMetadataEntity(entityType)) {
            // Counts per type, so three unknown records of the same type leave 3 under that key.
            diagnostics.UnsupportedEntityTypes[entityType] = diagnostics.UnsupportedEntityTypes.TryGetValue(entityType, out int count) ? count + 1 : 1;
        }

        if (result is not null) {
            for (int i = start; i < end; i++) {
                if (pairs[i].Code != 48) {
                    continue;
                }

                if (TryParseDouble(pairs[i].Value, out double linetype) && linetype > 0d) {
                    result.SetLineTypeScale((float)linetype);
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Guarded entry used by both record walks. It wraps the dispatcher, records a skipped-geometry
    /// message for supported types that produced nothing, rejects entities whose bounds or points
    /// are not finite, and turns any exception other than OutOfMemoryException into an error
    /// message at the record's line. Every failure case returns null, so the caller only counts a
    /// skip.
    /// </summary>
    private static ScEntity? ExtractEntity(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        string entityType,
        IReadOnlyDictionary<string, ScBlockDefinition> blocks,
        ImportReport diagnostics,
        bool expandEmbeddedInserts,
        IReadOnlyList<ScBlockAttributeReference>? attributes,
        string? blockName,
        int entityLineNumber) {
        try {
            ScEntity? entity = ExtractEntity(
                pairs,
                start,
                end,
                entityType,
                blocks,
                diagnostics,
                expandEmbeddedInserts,
                attributes,
                blockName);

            if (entity is null) {
                // Unsupported types were already tallied in UnsupportedEntityTypes, so only
                // supported types get the incomplete-data message; a circle with radius 0 lands
                // here, for example.
                if (IsSupportedEntityType(entityType)) {
                    diagnostics.AddSkippedGeometry(entityType, entityLineNumber, DxfReaderTexts.Get("cad.dxf.entityDataIncomplete"));
                }

                return null;
            }

            // HasRenderableGeometry runs after extraction, so an entity with non-finite bounds or
            // points is dropped with its reason instead of reaching the drawing.
            if (!HasRenderableGeometry(entity, out string geometryReason)) {
                diagnostics.AddSkippedGeometry(entityType, entityLineNumber, geometryReason);
                return null;
            }

            return entity;
        } catch (Exception exc) when (IsRecoverableImportException(exc)) {
            diagnostics.AddErrorMessage(entityType, entityLineNumber, exc);
            return null;
        }
    }

    /// <summary>
    /// Wraps attribute-definition extraction so that one bad record becomes an error message at its
    /// line and a null, which the block walk counts as a skipped entity.
    /// </summary>
    private static ScBlockAttributeDefinition? ExtractAttributeDefinition(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        ImportReport diagnostics,
        int entityLineNumber) {
        try {
            return ExtractAttributeDefinition(pairs, start, end);
        } catch (Exception exc) when (IsRecoverableImportException(exc)) {
            diagnostics.AddErrorMessage(DxfReaderTexts.Get("cad.dxf.attDef"), entityLineNumber, exc);
            return null;
        }
    }

    /// <summary>
    /// Same guard for the attribute references that follow an insert.
    /// </summary>
    private static ScBlockAttributeReference? ExtractAttributeReference(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        ImportReport diagnostics,
        int entityLineNumber) {
        try {
            return ExtractAttributeReference(pairs, start, end);
        } catch (Exception exc) when (IsRecoverableImportException(exc)) {
            diagnostics.AddErrorMessage(DxfReaderTexts.Get("cad.dxf.attrib"), entityLineNumber, exc);
            return null;
        }
    }

    /// <summary>
    /// Checks the entity's cached bounds first and then every point it reports; both must be
    /// finite. An exception while asking for them is not rethrown: its type name and message,
    /// joined by the separator text, become the reason.
    /// </summary>
    private static bool HasRenderableGeometry(ScEntity entity, out string reason) {
        try {
            if (!HasBounds(entity.GetCachedBounds())) {
                reason = DxfReaderTexts.Get("cad.dxf.missingRenderableGeometry");
                return false;
            }

            foreach (ScPoint point in entity.GetPoints()) {
                if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) {
                    reason = DxfReaderTexts.Get("cad.dxf.nonFiniteGeometryCoordinates");
                    return false;
                }
            }
        } catch (Exception exc) when (IsRecoverableImportException(exc)) {
            reason = exc.GetType().Name + DxfReaderTexts.Get("cad.inventoryValuesSeparator") + exc.Message;
            return false;
        }

        // The reason is empty only on success.
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds a line from 10/20 and 11/21. Z values are not read and missing coordinates default to
    /// 0, so a record with no coordinates gives a zero-length line at the origin, which
    /// HasRenderableGeometry then checks.
    /// </summary>
    private static ScEntity ExtractLine(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint start3d = new(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        ScPoint end3d = new(GetDouble(pairs, start, end, 11, 0), GetDouble(pairs, start, end, 21, 0), 0);

        return new ScLine(start3d, end3d, common.Layer, common.Color, common.LineType, common.LineWeight);
    }

    /// <summary>
    /// Collects leader vertices from repeated 10/20/30 groups: each new 10 flushes the vertex built
    /// so far, and a final flush after the loop adds the last one. A vertex needs both X and Y, so
    /// a group missing Y is dropped, and fewer than two vertices gives null. For example, 10=0,
    /// 20=0, 10=5, 20=5 gives the points (0,0) and (5,5).
    /// </summary>
    private static ScEntity? ExtractLeader(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        List<ScPoint> points = new();
        double? x = null;
        double? y = null;
        double z = 0;
        // Code 40 is read as the leader scale and floored at 0.001, so a zero or negative value
        // cannot collapse it.
        float scale = MathF.Max(GetFloat(pairs, start, end, 40, 1f), 0.001f);

        for (int i = start; i < end; i++) {
            DxfPair pair = pairs[i];
            if (pair.Code == 10 && TryParseDouble(pair.Value, out double px)) {
                AddLwPolylineVertex(points, ref x, ref y, ref z);
                x = px;
            } else if (pair.Code == 20 && TryParseDouble(pair.Value, out double py)) {
                y = py;
            } else if (pair.Code == 30 && TryParseDouble(pair.Value, out double pz)) {
                z = pz;
            }
        }

        AddLwPolylineVertex(points, ref x, ref y, ref z);
        if (points.Count < 2) {
            return null;
        }

        return new ScLeader(points, scale, common.Layer, common.Color, common.LineType, common.LineWeight);
    }

    /// <summary>
    /// Adds the pending vertex when both X and Y were seen, then clears the pending state, with Z
    /// falling back to 0 for the next vertex. Called on every 10 pair, including the first, when
    /// nothing is pending yet.
    /// </summary>
    private static void AddLwPolylineVertex(List<ScPoint> points, ref double? x, ref double? y, ref double z) {
        if (x is not null && y is not null) {
            points.Add(new ScPoint(x.Value, y.Value, z));
        }

        x = null;
        y = null;
        z = 0;
    }

    /// <summary>
    /// The point position comes from 10/20; code 30 is read separately as an elevation and passed
    /// to the entity instead of going into the point's Z.
    /// </summary>
    private static ScEntity? ExtractPoint(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint point = new(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        double elevation = GetFloat(pairs, start, end, 30, 0f);

        return new ScPointEntity(point, common.Layer, common.Color, common.LineType, common.LineWeight, null, elevation);
    }

    /// <summary>
    /// Builds an unbounded line or, when bounded is true as passed for the ray type, a ray, from a
    /// base point 10/20 and a direction 11/21. The direction is passed as read, without
    /// normalising, and a missing direction gives (0,0).
    /// </summary>
    private static ScEntity? ExtractConstructionLine(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        bool bounded) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint point = new(
            GetDouble(pairs, start, end, 10, 0),
            GetDouble(pairs, start, end, 20, 0),
            0);
        float dirX = GetFloat(pairs, start, end, 11, 0f);
        float dirY = GetFloat(pairs, start, end, 21, 0f);

        return new ScConstructionLine(point, dirX, dirY, bounded, common.Layer, common.Color, common.LineType, common.LineWeight);
    }

    /// <summary>
    /// Parses a lightweight polyline whose vertices repeat as 10/20/30 groups, each optionally
    /// followed by a 42 bulge. The bulge is reset on every flush, so it belongs to the vertex whose
    /// 10 came before it, and a 42 seen before the first 10 is discarded. Code 43 sets the constant
    /// width, with negatives clamped to 0 and the last one winning; bit 1 of code 70 closes the
    /// shape. Fewer than two vertices gives null.
    /// </summary>
    private static ScEntity? ExtractLwPolyline(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        List<LwPolylineVertex> vertices = new();
        double? x = null;
        double? y = null;
        double z = 0;
        float bulge = 0f;
        bool isClosed = false;
        float constantWidth = 0f;

        for (int i = start; i < end; i++) {
            DxfPair pair = pairs[i];
            if (pair.Code == 10 && TryParseDouble(pair.Value, out double px)) {
                AddLwPolylineVertex(vertices, ref x, ref y, ref z, ref bulge);
                x = px;
            } else if (pair.Code == 20 && TryParseDouble(pair.Value, out double py)) {
                y = py;
            } else if (pair.Code == 30 && TryParseDouble(pair.Value, out double pz)) {
                z = pz;
            } else if (pair.Code == 42 && TryParseFloat(pair.Value, out float vertexBulge)) {
                bulge = vertexBulge;
            } else if (pair.Code == 43 && TryParseFloat(pair.Value, out float width)) {
                constantWidth = MathF.Max(0f, width);
            } else if (pair.Code == 70 && TryParseInt(pair.Value, out int flags)) {
                isClosed = (flags & 1) == 1;
            }
        }

        AddLwPolylineVertex(vertices, ref x, ref y, ref z, ref bulge);

        if (vertices.Count < 2) {
            return null;
        }

        return new ScPolyline(
            vertices.Select(vertex => vertex.Point),
            common.Layer,
            common.Color,
            common.LineType,
            common.LineWeight,
            isClosed,
            constantWidth,
            null,
            vertices.Select(vertex => vertex.Bulge));
    }

    /// <summary>
    /// Same flush rule as the leader overload, but it also resets the bulge so the next vertex
    /// starts flat.
    /// </summary>
    private static void AddLwPolylineVertex(List<LwPolylineVertex> vertices, ref double? x, ref double? y, ref double z, ref float bulge) {
        if (x is not null && y is not null) {
            vertices.Add(new LwPolylineVertex(new ScPoint(x.Value, y.Value, z), bulge));
        }

        x = null;
        y = null;
        z = 0;
        bulge = 0f;
    }

    /// <summary>
    /// Reads a classic polyline. The header is the pairs before the first code-0 pair and holds
    /// flags and widths; each vertex record after it supplies 10/20/30 and a 42 bulge. Unlike the
    /// other extractors, vertex Z is kept.
    /// </summary>
    private static ScEntity? ExtractPolyline(IReadOnlyList<DxfPair> pairs, int start, int end) {
        int headerEnd = FindNextEntity(pairs, start);
        EntityCommonData common = ExtractCommon(pairs, start, headerEnd);
        bool isClosed = false;
        float constantWidth = 0;
        List<LwPolylineVertex> vertices = new();

        for (int i = start; i < headerEnd; i++) {
            DxfPair pair = pairs[i];
            if (pair.Code == 70 && TryParseInt(pair.Value, out int flags)) {
                isClosed = (flags & 1) == 1;
                continue;
            }

            // Codes 40 and 41 both feed one constant width, with the largest parsed value winning;
            // because it starts at 0, negative widths never lower it. For example, 40=0.5 and
            // 41=1.2 give 1.2.
            if (pair.Code != 40 && pair.Code != 41) {
                continue;
            }

            if (TryParseFloat(pair.Value, out float width)) {
                constantWidth = MathF.Max(constantWidth, width);
            }
        }

        for (int i = headerEnd; i < end; i++) {
            // Records other than vertices, such as the sequence end, are passed over; end comes
            // from FindSequenceEnd, so the range covers all vertex records.
            if (!IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.vertex"))) {
                continue;
            }

            int vertexEnd = FindNextEntity(pairs, i + 1);
            vertices.Add(new LwPolylineVertex(new ScPoint(
                GetDouble(pairs, i + 1, vertexEnd, 10, 0),
                GetDouble(pairs, i + 1, vertexEnd, 20, 0),
                GetDouble(pairs, i + 1, vertexEnd, 30, 0)),
                GetFloat(pairs, i + 1, vertexEnd, 42, 0f)));
            // Setting i to vertexEnd - 1 lets the for loop's increment land exactly on the next
            // record marker.
            i = vertexEnd - 1;
        }

        return vertices.Count < 2 ? null : new ScPolyline(
            vertices.Select(vertex => vertex.Point),
            common.Layer,
            common.Color,
            common.LineType,
            common.LineWeight,
            isClosed,
            constantWidth,
            null,
            vertices.Select(vertex => vertex.Bulge));
    }

    /// <summary>
    /// Samples an elliptical arc into evenly spaced points. startAngle and sweep are in radians,
    /// and rotationDegrees rotates the local axes around center. The segment count is the sweep
    /// divided by 0.08726647, rounded up and clamped to 12..192, and the list holds segments + 1
    /// points, including both ends. For example, a sweep of 2.0 gives ceil(22.9) = 23 segments and
    /// 24 points, while a sweep of 1.0 gives 12 after the clamp.
    /// </summary>
    private static IReadOnlyList<ScPoint> CreateEllipsePoints(
        ScPoint center,
        float majorRadius,
        float minorRadius,
        float rotationDegrees,
        float startAngle,
        float sweep) {
        int segments = Math.Clamp((int)MathF.Ceiling(MathF.Abs(sweep) / 0.08726647f), 12, 192);
        List<ScPoint> points = new(segments + 1);
        float rotation = rotationDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        for (int i = 0; i <= segments; i++) {
            float angle = startAngle + sweep * i / segments;
            float localX = MathF.Cos(angle) * majorRadius;
            float localY = MathF.Sin(angle) * minorRadius;
            // Local coordinates are rotated by the standard 2D rotation and then offset by the
            // centre; Z is 0.
            points.Add(new ScPoint(center.X + localX * cos - localY * sin, center.Y + localX * sin + localY * cos, 0f));
        }

        return points;
    }

    /// <summary>
    /// Returns end minus start, wrapped into a non-negative value by whole turns of Tau: start 5
    /// and end 1 give -4 + 6.2832 = 2.2832. Equal angles give 0, not a full turn.
    /// </summary>
    private static float CounterClockwiseSweep(float startAngle, float endAngle) {
        float sweep = endAngle - startAngle;
        while (sweep < 0f) {
            sweep += MathF.Tau;
        }

        return sweep;
    }

    /// <summary>
    /// A circle needs a positive radius from code 40; a zero or missing radius gives null, which
    /// the guard reports as incomplete data.
    /// </summary>
    private static ScEntity? ExtractCircle(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint center = new(
            GetDouble(pairs, start, end, 10, 0),
            GetDouble(pairs, start, end, 20, 0),
            0);
        float radius = GetFloat(pairs, start, end, 40, 0);

        return radius <= 0 ? null : new ScCircle(
            center,
            radius,
            common.Layer,
            common.Color,
            common.LineType,
            common.LineWeight);
    }

    /// <summary>
    /// Angles 50 and 51 are in degrees; the sweep is end minus start, with 360 added once when it
    /// is negative. For example, start 350 and end 10 give -340 + 360 = 20.
    /// </summary>
    private static ScEntity? ExtractArc(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint center = new(
            GetDouble(pairs, start, end, 10, 0),
            GetDouble(pairs, start, end, 20, 0),
            0);
        float radius = GetFloat(pairs, start, end, 40, 0);
        float startAngle = GetFloat(pairs, start, end, 50, 0);
        float sweep = GetFloat(pairs, start, end, 51, 0) - startAngle;
        if (sweep < 0) {
            sweep += 360f;
        }

        return radius <= 0 ? null : new ScArc(
            center,
            radius,
            startAngle,
            sweep,
            common.Layer,
            common.Color,
            common.LineType,
            common.LineWeight);
    }

    /// <summary>
    /// Code 11/21 is the major-axis vector from the centre, and code 40 is the minor-to-major
    /// ratio, default 1. For example, axis (3,4) with ratio 0.5 gives major radius 5, minor radius
    /// 2.5 and a rotation of about 53.13 degrees. Parameters 41 and 42 are in radians, and a
    /// missing 42 means a full turn. A full sweep yields an ScEllipse; anything shorter yields an
    /// open polyline sampled by CreateEllipsePoints.
    /// </summary>
    private static ScEntity? ExtractEllipse(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint center = new(
            GetDouble(pairs, start, end, 10, 0),
            GetDouble(pairs, start, end, 20, 0),
            0);
        float majorAxisX = GetFloat(pairs, start, end, 11, 0);
        float majorAxisY = GetFloat(pairs, start, end, 21, 0);
        float majorRadius = MathF.Sqrt(majorAxisX * majorAxisX + majorAxisY * majorAxisY);
        float minorRadius = MathF.Abs(GetFloat(pairs, start, end, 40, 1));
        // An axis of length 0.01 or less, or a zero ratio, gives null; the ratio's sign was
        // already dropped by MathF.Abs.
        if (majorRadius <= 0.01f || minorRadius <= 0) {
            return null;
        }

        float minorRadiusMeasured = majorRadius * minorRadius;
        float rotation = MathF.Atan2(majorAxisY, majorAxisX) * 180f / MathF.PI;
        float startAngle = GetFloat(pairs, start, end, 41, 0);
        float endAngle = HasPair(pairs, start, end, 42)
            ? GetFloat(pairs, start, end, 42, 0)
            : MathF.Tau;
        float sweep = CounterClockwiseSweep(startAngle, endAngle);
        // 6.2830853 lies slightly below Tau, so a full-turn sweep that loses a little to float
        // rounding still yields a closed ellipse.
        if (sweep >= 6.2830853f) {
            return new ScEllipse(center, majorRadius, minorRadiusMeasured, rotation, common.Layer, common.Color, common.LineType, common.LineWeight);
        }

        IReadOnlyList<ScPoint> points = CreateEllipsePoints(center, majorRadius, minorRadiusMeasured, rotation, startAngle, sweep);
        return points.Count >= 2
            ? new ScPolyline(points, common.Layer, common.Color, common.LineType, common.LineWeight, false, 0f, null, null)
            : null;
    }

    /// <summary>
    /// Builds single-line text, with codes 72 and 73 choosing the justification. When an 11/21
    /// alignment point exists and the justification is not left-baseline, the text is placed at
    /// that point. Inside blocks, an alignment point more than 100 units from 10/20 is ignored and
    /// the justification is reset. Aligned and fit justifications become left-baseline text, with
    /// height or width computed from the segment between the two points.
    /// </summary>
    private static ScEntity? ExtractText(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        ImportReport diagnostics,
        bool expandEmbeddedInserts,
        string? blockName) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        TextHorizontalJustification startAlign = DxfExporter.HorizontalJustificationFromCode((int)GetFloat(pairs, start, end, 72, 0f));
        TextVerticalJustification startValign = DxfExporter.VerticalJustificationFromCode((int)GetFloat(pairs, start, end, 73, 0f));
        bool hasAlignPoint = HasPair(pairs, start, end, 11) && HasPair(pairs, start, end, 21);
        ScPoint firstPoint = new(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        ScPoint alignPoint = new(GetDouble(pairs, start, end, 11, 0), GetDouble(pairs, start, end, 21, 0), 0);
        bool usesAlignPoint = hasAlignPoint
            && (startAlign != TextHorizontalJustification.Left || startValign != TextVerticalJustification.Baseline);
        // expandEmbeddedInserts is true only for block content, so this distance check never
        // applies to top-level text.
        bool alignPointTooFar = expandEmbeddedInserts && usesAlignPoint && IsDistantAlignPoint(firstPoint, alignPoint);
        ScPoint insertionPoint = usesAlignPoint && !alignPointTooFar ? alignPoint : firstPoint;
        string value = GetString(pairs, start, end, 1, DxfReaderTexts.Get("cad.dxf.defaultValue"));
        // Height defaults to 12 when code 40 is missing and is floored at 0.001.
        float height = MathF.Max(GetFloat(pairs, start, end, 40, 12), 0.001f);
        float rotation = NormalizeAngle(GetFloat(pairs, start, end, 50, 0));
        string textStyle = GetString(pairs, start, end, 7, DxfReaderTexts.Get("style.standard"));
        float targetWidth = GetTextWidthFactor(pairs, start, end);
        // The fit is attempted only when the alignment point is both present and accepted.
        bool hasAlignedSegment = !alignPointTooFar && hasAlignPoint
            && (startAlign == TextHorizontalJustification.Aligned || startAlign == TextHorizontalJustification.Fit);
        if (hasAlignedSegment
            && TryApplyAlignedTextFit(
                value, firstPoint, alignPoint, startAlign,
                ref insertionPoint, ref height,
                ref rotation, ref targetWidth)) {
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.adjustedSegmentedMTextRun", startAlign, SanitizeDxfText(value), firstPoint.X.ToString(CultureInfo.InvariantCulture), firstPoint.Y.ToString(CultureInfo.InvariantCulture), alignPoint.X.ToString(CultureInfo.InvariantCulture), alignPoint.Y.ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture), targetWidth.ToString(CultureInfo.InvariantCulture)));
            // After a successful fit, the insertion point is the first point and the rotation
            // follows the segment, so the justification must fall back to left-baseline to avoid
            // shifting the text a second time.
            startAlign = TextHorizontalJustification.Left;
            startValign = TextVerticalJustification.Baseline;
        }

        // A rejected distant alignment point left the text at 10/20, so its justification is reset
        // to match that anchor.
        if (alignPointTooFar) {
            startAlign = TextHorizontalJustification.Left;
            startValign = TextVerticalJustification.Baseline;
        }

        // Bits 4 and 2 of code 71 are passed in the same order the attribute path uses for its
        // upside-down and backwards flags.
        int textFlags = (int)GetFloat(pairs, start, end, 71, 0);
        ScDText text = new(insertionPoint, value, height, common.Layer, common.Color, common.LineType, common.LineWeight, null);
        text.SetRotationDegrees(rotation);
        text.SetTextProperties(textStyle, DxfReaderTexts.Get("font.romans"), DxfReaderTexts.Get("font.normal"), targetWidth, 0f, (textFlags & 4) == 4, (textFlags & 2) == 2, startAlign, startValign, ScText.ToAttachmentPoint(startAlign, startValign));

        // Block text gets a detailed placement message that includes the raw 72/73 codes and
        // whether the alignment point was dropped.
        if (expandEmbeddedInserts) {
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.extractedEntityCodeInsertAtMUnderlinedoversizeExplodedimensionMTextAligndimension", blockName ?? string.Empty, SanitizeDxfText(value), firstPoint.X.ToString(CultureInfo.InvariantCulture), firstPoint.Y.ToString(CultureInfo.InvariantCulture), alignPoint.X.ToString(CultureInfo.InvariantCulture), alignPoint.Y.ToString(CultureInfo.InvariantCulture), (int)GetFloat(pairs, start, end, 72, 0), (int)GetFloat(pairs, start, end, 73, 0), alignPointTooFar, insertionPoint.X.ToString(CultureInfo.InvariantCulture), insertionPoint.Y.ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture)));
        }

        return text;
    }

    /// <summary>
    /// Builds multi-line text. The value is gathered from every code 1 and 3 pair in file order and
    /// stripped of inline formatting; a leading height or width override in that formatting scales
    /// the base height or sets the width factor. Width comes from code 41 or defaults to 80 times
    /// the height, rotation from code 50 or the 11/21 direction, and attachment from code 71 with
    /// default 1. Line spacing comes from code 44, with default 1.5 and floor 0.1.
    /// </summary>
    private static ScEntity? ExtractMText(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        ImportReport diagnostics,
        bool expandEmbeddedInserts,
        string? blockName) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        ScPoint insertionPoint = new(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        MTextContent content = ParseMTextContent(CollectMTextValue(pairs, start, end), diagnostics);
        float height = MathF.Max(GetFloat(pairs, start, end, 40, 12f), 0.001f);
        // For example, code 40 = 2.5 with a leading relative height of 2 gives height 5, and then
        // a fallback width of 400.
        height = MathF.Max(height * content.LeadingHeightScale, 0.001f);
        float referenceWidth = GetMTextReferenceWidth(pairs, start, end, height);
        float rotation = GetMTextRotation(pairs, start, end);
        string textStyle = GetString(pairs, start, end, 7, DxfReaderTexts.Get("style.standard"));
        TextAttachmentPoint attachmentPoint = DxfExporter.AttachmentPointFromCode((int)GetFloat(pairs, start, end, 71, 1f));
        float lineSpacing = MathF.Max(0.1f, GetFloat(pairs, start, end, 44, 1.5f));
        int drawingDirection = (int)GetFloat(pairs, start, end, 72, 1f);
        ScMText text = new(insertionPoint, content.Text, height, referenceWidth, common.Layer, common.Color, common.LineType, common.LineWeight, null);
        ((ScText)text).SetRotationDegrees(rotation);
        // Only drawing direction 3 is recognised, and it maps to upside-down; other values leave
        // the text as is.
        bool isUpsideDown = drawingDirection == 3;
        (TextHorizontalJustification horizontal, TextVerticalJustification vertical) = ScText.ToJustifications(attachmentPoint);
        text.SetTextProperties(textStyle, DxfReaderTexts.Get("font.romans"), DxfReaderTexts.Get("font.normal"), content.LeadingWidthFactor, 0f, isUpsideDown, false, horizontal, vertical, attachmentPoint);
        // Only paragraph 0 gets a format, carrying the horizontal justification derived from the
        // attachment and the parsed line spacing.
        text.SetParagraphFormat(0, new CadMTextParagraphFormat {
            ParagraphIndex = 0,
            Alignment = text.HorizontalJustification,
            LineSpacingFactor = lineSpacing
        });

        if (expandEmbeddedInserts) {
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.extractedMTextEntity", blockName ?? string.Empty, SanitizeDxfText(content.Text), insertionPoint.X.ToString(CultureInfo.InvariantCulture), insertionPoint.Y.ToString(CultureInfo.InvariantCulture), referenceWidth.ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture), rotation.ToString(CultureInfo.InvariantCulture)));
        }

        return text;
    }

    /// <summary>
    /// Resolves an insert against the visible block lookup and builds a block reference. A missing
    /// or unknown block name counts as a skipped insert and returns null, which the guarded caller
    /// also reports as incomplete data. Attribute references collected after the insert are moved
    /// from world space into block-local space: insert point, rotation and scale are undone, the
    /// block base point is subtracted, the insert rotation is subtracted from their own, and their
    /// height is divided by the mean absolute scale.
    /// </summary>
    private static ScEntity? ExtractInsert(
        IReadOnlyList<DxfPair> pairs,
        int start,
        int end,
        IReadOnlyDictionary<string, ScBlockDefinition> blocks,
        ImportReport diagnostics,
        bool expandEmbeddedInserts,
        IReadOnlyList<ScBlockAttributeReference> attributes) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        string blockName = GetString(pairs, start, end, 2, DxfReaderTexts.Get("cad.dxf.defaultValue")).Trim();
        ScPoint insertPoint = new(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        float xScale = GetFloat(pairs, start, end, 41, 1f);
        // A missing Y scale defaults to 1, independent of the X scale.
        float yScale = GetFloat(pairs, start, end, 42, 1f);
        // Rotation is normalised to [0, 360), so -90 is stored as 270.
        float rotation = NormalizeAngle(GetFloat(pairs, start, end, 50, 0f));
        diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.insertReferencesBlock", blockName, insertPoint.X.ToString(CultureInfo.InvariantCulture), insertPoint.Y.ToString(CultureInfo.InvariantCulture), xScale.ToString(CultureInfo.InvariantCulture), yScale.ToString(CultureInfo.InvariantCulture), rotation.ToString(CultureInfo.InvariantCulture)));

        // The lookup ignores case, so a block named in any casing resolves.
        if (string.IsNullOrWhiteSpace(blockName) || !blocks.TryGetValue(blockName, out ScBlockDefinition? block)) {
            diagnostics.InsertsSkipped++;
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.targetBlockUnavailableAfterDxfImport", blockName));
            return null;
        }

        diagnostics.InsertsImported++;
        // For example, scales 2 and -4 give (2 + 4) / 2 = 3, so an attribute of height 6 is stored
        // as 2.
        float uniformScale = TransformUniformLength(xScale, yScale);

        // Local function that captures block, insertPoint, the scales and rotation from this call,
        // and logs each transformed attribute.
        ScBlockAttributeReference TransformAttribute(ScBlockAttributeReference attribute) {
            float height = attribute.Height / uniformScale;
            ScPoint localPosition = TransformInsertPoint(attribute.Position, insertPoint, xScale, yScale, rotation)
                .Translate(-block.BasePoint.X, -block.BasePoint.Y);
            float localRotation = NormalizeAngle(attribute.RotationDegrees - rotation);
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.insertAttributeTransformed", blockName, attribute.Tag, attribute.Height.ToString(CultureInfo.InvariantCulture), xScale.ToString(CultureInfo.InvariantCulture), yScale.ToString(CultureInfo.InvariantCulture), attribute.Height.ToString(CultureInfo.InvariantCulture), attribute.Position.X.ToString(CultureInfo.InvariantCulture), attribute.Position.Y.ToString(CultureInfo.InvariantCulture), attribute.RotationDegrees.ToString(CultureInfo.InvariantCulture)));
            return attribute.WithPositionRotationHeight(localPosition, localRotation, height);
        }

        // The collection expression runs the transform once per attribute, so each message is
        // logged exactly once rather than on every enumeration.
        IReadOnlyList<ScBlockAttributeReference> materializedAttributes = [.. attributes.Select(TransformAttribute)];
        ScBlockReference reference = new(
            block,
            insertPoint,
            xScale,
            yScale,
            rotation,
            common.Layer,
            common.Color,
            common.LineType,
            common.LineWeight,
            materializedAttributes);
        diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.insertEntityTargetBlockInsertPoint", blockName, block.BasePoint.X.ToString(CultureInfo.InvariantCulture), block.BasePoint.Y.ToString(CultureInfo.InvariantCulture), reference.GetDefinitionEntityCount(), reference.GetVisibleAttributeCount()));
        return reference;
    }

    /// <summary>
    /// Maps a world point into the insert's unrotated, unscaled frame: subtract the insert point,
    /// rotate by minus the insert rotation, then divide by the signed scales, treating any scale
    /// within 0.001 of zero as 1. Example: insert (10,0), rotation 90, scales 2 and 2, point
    /// (10,4); the offset (0,4) rotates to (4,0) and divides to (2,0).
    /// </summary>
    private static ScPoint TransformInsertPoint(ScPoint value, ScPoint insertPoint, float scaleX, float scaleY, float rotationDegrees) {
        float normalizedScaleX = MathF.Abs(scaleX) <= 0.001f ? 1f : scaleX;
        float normalizedScaleY = MathF.Abs(scaleY) <= 0.001f ? 1f : scaleY;
        float angle = -rotationDegrees * MathF.PI / 180f;
        float dx = value.X - insertPoint.X;
        float dy = value.Y - insertPoint.Y;
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        float rotatedX = dx * cos - dy * sin;
        float rotatedY = dx * sin + dy * cos;
        return new ScPoint(rotatedX / normalizedScaleX, rotatedY / normalizedScaleY, 0f);
    }

    /// <summary>
    /// Mean of the absolute scales, each near-zero scale replaced by 1, with the result floored at
    /// 0.001; used to divide attribute heights.
    /// </summary>
    private static float TransformUniformLength(float scaleX, float scaleY) {
        float normalizedScaleX = MathF.Abs(scaleX) <= 0.001f ? 1f : MathF.Abs(scaleX);
        float normalizedScaleY = MathF.Abs(scaleY) <= 0.001f ? 1f : MathF.Abs(scaleY);
        return MathF.Max((normalizedScaleX + normalizedScaleY) / 2f, 0.001f);
    }

    /// <summary>
    /// Builds an attribute definition; a record with a blank tag returns null. Flag bit 1 being
    /// clear is passed as the first boolean, and bits 2, 4 and 8 follow in that order.
    /// </summary>
    private static ScBlockAttributeDefinition? ExtractAttributeDefinition(IReadOnlyList<DxfPair> pairs, int start, int end) {
        AttributeTextData data = ExtractAttributeTextData(pairs, start, end, includePrompt: true);
        if (string.IsNullOrWhiteSpace(data.Tag)) {
            return null;
        }

        int flags = data.Flags;
        return new ScBlockAttributeDefinition(
            data.Tag,
            data.Prompt,
            data.Value,
            data.Position,
            data.Height,
            data.RotationDegrees,
            data.Common.Layer,
            data.Common.Color,
            data.Common.LineType,
            data.Common.LineWeight,
            data.StyleName,
            (flags & 1) == 0,
            (flags & 2) == 2,
            (flags & 4) == 4,
            (flags & 8) == 8,
            data.HorizontalJustification,
            data.VerticalJustification,
            ScText.ToAttachmentPoint(data.HorizontalJustification, data.VerticalJustification),
            data.IsUpsideDown,
            data.IsBackwards,
            data.WidthFactor,
            null,
            DxfReaderTexts.Get("font.romans"),
            DxfReaderTexts.Get("font.normal"));
    }

    /// <summary>
    /// Builds an attribute reference under the same rules, but without a prompt and using only flag
    /// bit 1.
    /// </summary>
    private static ScBlockAttributeReference? ExtractAttributeReference(IReadOnlyList<DxfPair> pairs, int start, int end) {
        AttributeTextData data = ExtractAttributeTextData(pairs, start, end, includePrompt: false);
        if (string.IsNullOrWhiteSpace(data.Tag)) {
            return null;
        }

        return new ScBlockAttributeReference(
            data.Tag,
            data.Value,
            data.Position,
            data.Height,
            data.RotationDegrees,
            data.Common.Layer,
            data.Common.Color,
            data.Common.LineType,
            data.Common.LineWeight,
            data.StyleName,
            (data.Flags & 1) == 0,
            data.HorizontalJustification,
            data.VerticalJustification,
            ScText.ToAttachmentPoint(data.HorizontalJustification, data.VerticalJustification),
            data.IsUpsideDown,
            data.IsBackwards,
            data.WidthFactor,
            null,
            DxfReaderTexts.Get("font.romans"),
            DxfReaderTexts.Get("font.normal"));
    }

    /// <summary>
    /// Shared reader for attribute definitions and references. Vertical justification prefers code
    /// 74 and falls back to 73. The position is the 11/21 alignment point when present and the
    /// justification is anything but left-baseline, otherwise 10/20. The tag is code 2, the prompt
    /// code 3 when requested, the value code 1 and the flags code 70, while bits 4 and 2 of code 71
    /// give upside-down and backwards.
    /// </summary>
    private static AttributeTextData ExtractAttributeTextData(IReadOnlyList<DxfPair> pairs, int start, int end, bool includePrompt) {
        EntityCommonData common = ExtractCommon(pairs, start, end);
        TextHorizontalJustification horizontalJustification = DxfExporter.HorizontalJustificationFromCode((int)GetFloat(pairs, start, end, 72, 0));
        int verticalCode = HasPair(pairs, start, end, 74) ? 74 : 73;
        TextVerticalJustification verticalJustification = DxfExporter.VerticalJustificationFromCode((int)GetFloat(pairs, start, end, verticalCode, 0));
        bool hasAlignPoint = HasPair(pairs, start, end, 11) && HasPair(pairs, start, end, 21);
        ScPoint position = hasAlignPoint && !(horizontalJustification == TextHorizontalJustification.Left && verticalJustification == TextVerticalJustification.Baseline)
            ? new ScPoint(GetDouble(pairs, start, end, 11, 0), GetDouble(pairs, start, end, 21, 0), 0)
            : new ScPoint(GetDouble(pairs, start, end, 10, 0), GetDouble(pairs, start, end, 20, 0), 0);
        int textFlags = (int)GetFloat(pairs, start, end, 71, 0);
        return new AttributeTextData(
            GetString(pairs, start, end, 2, DxfReaderTexts.Get("cad.dxf.defaultValue")),
            includePrompt ? GetString(pairs, start, end, 3, DxfReaderTexts.Get("cad.dxf.defaultValue")) : string.Empty,
            GetString(pairs, start, end, 1, DxfReaderTexts.Get("cad.dxf.defaultValue")),
            position,
            MathF.Max(GetFloat(pairs, start, end, 40, 12), 0.001f),
            NormalizeAngle(GetFloat(pairs, start, end, 50, 0)),
            GetString(pairs, start, end, 7, DxfReaderTexts.Get("style.standard")),
            GetTextWidthFactor(pairs, start, end),
            (int)GetFloat(pairs, start, end, 70, 0),
            (textFlags & 4) == 4,
            (textFlags & 2) == 2,
            horizontalJustification,
            verticalJustification,
            common);
    }

    /// <summary>
    /// Gathers the layer, colour, line type and line weight shared by all entities. Later pairs
    /// override earlier ones, unlike GetString and GetFloat, which return the first match. Blank
    /// layer or line type text falls back to layer 0 or by-layer, and a colour's sign is dropped,
    /// so -1 and 1 give the same name.
    /// </summary>
    private static EntityCommonData ExtractCommon(IReadOnlyList<DxfPair> pairs, int start, int end) {
        EntityCommonData common = new();
        for (int i = start; i < end; i++) {
            DxfPair pair = pairs[i];
            switch (pair.Code) {
                case 8:
                    common.Layer = string.IsNullOrWhiteSpace(pair.Value) ? DxfReaderTexts.Get("layer.0") : pair.Value.Trim();
                    break;
                case 62:
                    if (TryParseInt(pair.Value, out int colorNumber)) {
                        common.Color = DxfExporter.ColorIndexToName(Math.Abs(colorNumber));
                    }
                    break;
                case 6:
                    common.LineType = string.IsNullOrWhiteSpace(pair.Value) ? DxfReaderTexts.Get("cad.dxf.byLayer") : pair.Value.Trim();
                    break;
                case 370:
                    if (TryParseInt(pair.Value, out int lineWeight)) {
                        common.LineWeight = DxfExporter.CodeToLineWeight(lineWeight);
                    }
                    break;
            }
        }

        return common;
    }

    /// <summary>
    /// Collects extended-data items that follow an application-name pair (1001). Pairs before the
    /// first 1001 are ignored; a later 1001 replaces the name, but items keep accumulating in the
    /// same list. Strings (1000) and handles (1005) are kept raw, while 1040, 1070 and 1071 values
    /// that fail to parse are dropped.
    /// </summary>
    private static CadXData ExtractXData(IReadOnlyList<DxfPair> pairs, int start, int end) {
        CadXData xData = new();
        bool hasApp = false;

        for (int i = start; i < end; i++) {
            DxfPair pair = pairs[i];
            if (pair.Code == 1001) {
                hasApp = true;
                // A blank application name falls back to the lookup text rather than staying
                // empty.
                xData.ApplicationName = string.IsNullOrWhiteSpace(pair.Value) ? DxfReaderTexts.Get("cad.dxf.sccad") : pair.Value.Trim();
                continue;
            }

            if (!hasApp) {
                continue;
            }

            switch (pair.Code) {
                case 1000:
                    xData.Items.Add(CadXDataItem.FromString(pair.Value));
                    break;
                case 1005:
                    xData.Items.Add(CadXDataItem.FromHandle(pair.Value));
                    break;
                case 1040:
                    if (TryParseDouble(pair.Value, out double doubleValue)) {
                        xData.Items.Add(CadXDataItem.FromDouble(doubleValue));
                    }
                    break;
                case 1070:
                    if (TryParseInt(pair.Value, out int intValue)) {
                        xData.Items.Add(CadXDataItem.FromInteger(intValue));
                    }
                    break;
                case 1071:
                    if (TryParseInt(pair.Value, out int flagValue)) {
                        xData.Items.Add(CadXDataItem.FromLongInteger(flagValue));
                    }
                    break;
            }
        }

        return xData;
    }

    /// <summary>
    /// Merges layers by case-insensitive name, first seen wins: sidecar layers, then table layers,
    /// then a created layer for each name used by entities, attributes or block contents but not
    /// yet known. Layer 0 is added if absent, one layer is made current if none is, and the result
    /// lists layer 0 first and the rest by name, ignoring case.
    /// </summary>
    private static List<CadLayer> ResolveRenderableLayers(
        List<CadLayer> sidecarLayers,
        List<CadLayer> tableLayers,
        List<ScEntity> entities,
        List<ScBlockDefinition> blocks,
        ImportReport diagnostics) {
        Dictionary<string, CadLayer> layersByName = new(StringComparer.OrdinalIgnoreCase);
        foreach (CadLayer layer in sidecarLayers) {
            AddLayerIfMissing(layersByName, layer);
        }

        foreach (CadLayer layer in tableLayers) {
            AddLayerIfMissing(layersByName, layer);
        }

        foreach (string layerName in EnumerateReferencedLayerNames(entities, blocks)) {
            if (!layersByName.ContainsKey(layerName)) {
                layersByName[layerName] = CreateMissingLayer(layerName);
                // Each created layer is reported once, because the dictionary check runs before
                // insertion while the enumeration can yield the same name many times.
                diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.createdMissingLayer", layerName));
            }
        }

        // A layer 0 added here is marked current.
        if (!layersByName.ContainsKey(DxfReaderTexts.Get("layer.0"))) {
            layersByName[DxfReaderTexts.Get("layer.0")] = new CadLayer(DxfReaderTexts.Get("layer.0"), DxfReaderTexts.Get("color.white"), DxfReaderTexts.Get("cad.dxf.byLayer"), 0f) {
                IsCurrent = true
            };
        }

        // Only reached when nothing is current, so an existing current layer is never overridden.
        if (layersByName.Values.All(layer => !layer.IsCurrent)) {
            layersByName[DxfReaderTexts.Get("layer.0")].IsCurrent = true;
        }

        return layersByName.Values
            .OrderBy(layer => layer.Name.Equals(DxfReaderTexts.Get("layer.0"), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(layer => layer.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A name known to LayerStandards gets its standard settings; any other name gets white,
    /// by-layer and line weight 0.
    /// </summary>
    private static CadLayer CreateMissingLayer(string layerName) {
        if (!LayerStandards.TryGetLayerSpec(layerName, out LayerInfo spec)) {
            return new CadLayer(layerName, DxfReaderTexts.Get("color.white"), DxfReaderTexts.Get("cad.dxf.byLayer"), 0f);
        }

        return spec.ToCadLayer();
    }

    /// <summary>
    /// Blank names become layer 0 and other names are trimmed before lookup; the first layer with a
    /// name keeps it and later duplicates are ignored. A copy is stored, so renaming it does not
    /// touch the caller's layer.
    /// </summary>
    private static void AddLayerIfMissing(Dictionary<string, CadLayer> layersByName, CadLayer layer) {
        string name = string.IsNullOrWhiteSpace(layer.Name) ? DxfReaderTexts.Get("layer.0") : layer.Name.Trim();
        if (layersByName.ContainsKey(name)) {
            return;
        }

        CadLayer copy = CopyLayer(layer);
        copy.Name = name;
        layersByName[name] = copy;
    }

    /// <summary>
    /// Lazily yields trimmed layer names from top-level entities, their attribute references, block
    /// entities and block attribute definitions; duplicates are yielded and left for the caller to
    /// de-duplicate.
    /// </summary>
    private static IEnumerable<string> EnumerateReferencedLayerNames(IEnumerable<ScEntity> entities, IEnumerable<ScBlockDefinition> blocks) {
        foreach (ScEntity entity in entities) {
            foreach (string layerName in EnumerateEntityLayerNames(entity)) {
                yield return layerName;
            }
        }

        foreach (ScBlockDefinition block in blocks) {
            foreach (ScEntity entity in block.Entities) {
                foreach (string layerName in EnumerateEntityLayerNames(entity)) {
                    yield return layerName;
                }
            }

            foreach (ScBlockAttributeDefinition definition in block.AttributeDefinitions) {
                if (!string.IsNullOrWhiteSpace(definition.LayerName)) {
                    yield return definition.LayerName.Trim();
                }
            }
        }
    }

    /// <summary>
    /// Yields the entity's own layer and, for block references, the layers of its attribute
    /// references; blank names are skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateEntityLayerNames(ScEntity entity) {
        if (!string.IsNullOrWhiteSpace(entity.LayerName)) {
            yield return entity.LayerName.Trim();
        }

        if (entity is ScBlockReference reference) {
            foreach (ScBlockAttributeReference attribute in reference.Attributes) {
                if (!string.IsNullOrWhiteSpace(attribute.LayerName)) {
                    yield return attribute.LayerName.Trim();
                }
            }
        }
    }

    /// <summary>
    /// Copies layers and guarantees a non-empty list with a current layer: an empty input yields a
    /// single current layer 0, and otherwise the first copy becomes current when none is.
    /// </summary>
    private static List<CadLayer> CopyLayers(IEnumerable<CadLayer> layers) {
        List<CadLayer> copies = layers.Select(CopyLayer).ToList();
        if (copies.Count == 0) {
            copies.Add(new CadLayer(DxfReaderTexts.Get("layer.0"), DxfReaderTexts.Get("color.white"), DxfReaderTexts.Get("cad.dxf.byLayer"), 0f) {
                IsCurrent = true
            });
        }

        if (copies.All(layer => !layer.IsCurrent)) {
            copies[0].IsCurrent = true;
        }

        return copies;
    }

    /// <summary>
    /// Copies the name, colour, line type, weight and state flags into a new layer, so edits to the
    /// result do not affect the source.
    /// </summary>
    private static CadLayer CopyLayer(CadLayer layer) {
        return new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight) {
            IsOn = layer.IsOn,
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = layer.IsCurrent
        };
    }

    /// <summary>
    /// Returns the index of the next code-0 pair at or after start, or pairs.Count when there is
    /// none; the block header ends there.
    /// </summary>
    private static int FindFirstEntityAfterHandleSection(IReadOnlyList<DxfPair> pairs, int start) {
        for (int i = start; i < pairs.Count; i++) {
            if (pairs[i].Code == 0) {
                return i;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// Returns the index of the next code-0 pair at or after start, or pairs.Count; record ranges
    /// are built as [start, this index).
    /// </summary>
    private static int FindNextEntity(IReadOnlyList<DxfPair> pairs, int start) {
        for (int i = start; i < pairs.Count; i++) {
            if (pairs[i].Code == 0) {
                return i;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// Finds the end-section marker, or returns pairs.Count if the section is never closed.
    /// </summary>
    private static int FindSectionEnd(IReadOnlyList<DxfPair> pairs, int start) {
        for (int i = start; i < pairs.Count; i++) {
            if (IsPair(pairs[i], 0, DxfReaderTexts.Get("section.endsec"))) {
                return i;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// Stops at whichever comes first, the end-block or the end-section marker, and returns that
    /// marker's index.
    /// </summary>
    private static int FindBlockDefinitionEnd(IReadOnlyList<DxfPair> pairs, int start) {
        for (int i = start; i < pairs.Count; i++) {
            if (IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.endBlk"))) {
                return i;
            }

            if (IsPair(pairs[i], 0, DxfReaderTexts.Get("section.endsec"))) {
                return i;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// Used for polylines: returns the index of the record after the sequence end, so the range
    /// includes the sequence-end record itself. An end-section marker met first ends the range
    /// there, and finding no marker gives pairs.Count.
    /// </summary>
    private static int FindSequenceEnd(IReadOnlyList<DxfPair> pairs, int start) {
        for (int i = start; i < pairs.Count; i++) {
            if (IsPair(pairs[i], 0, DxfReaderTexts.Get("cad.dxf.seqend"))) {
                return FindNextEntity(pairs, i + 1);
            }

            if (IsPair(pairs[i], 0, DxfReaderTexts.Get("section.endsec"))) {
                return i;
            }
        }

        return pairs.Count;
    }

    /// <summary>
    /// Returns the first pair with the code whose value parses as a finite float; unparsable
    /// occurrences are skipped, so a later one can still win. No match gives defaultValue.
    /// </summary>
    private static float GetFloat(IReadOnlyList<DxfPair> pairs, int start, int end, int code, float defaultValue = 0f) {
        for (int i = start; i < end; i++) {
            if (pairs[i].Code == code && TryParseFloat(pairs[i].Value, out float value)) {
                return value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Double version of GetFloat, with the same first-parsable rule.
    /// </summary>
    private static double GetDouble(IReadOnlyList<DxfPair> pairs, int start, int end, int code, double defaultValue = 0d) {
        for (int i = start; i < end; i++) {
            if (pairs[i].Code == code && TryParseDouble(pairs[i].Value, out double value)) {
                return value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Width factor from code 41, falling back to 1 when the pair is missing or its value is 0.0001
    /// or less, so a zero or negative factor cannot squash text.
    /// </summary>
    private static float GetTextWidthFactor(IReadOnlyList<DxfPair> pairs, int start, int end) {
        if (!HasPair(pairs, start, end, 41)) {
            return 1f;
        }

        float widthFactor = GetFloat(pairs, start, end, 41, 1f);
        return widthFactor > 0.0001f ? widthFactor : 1f;
    }

    /// <summary>
    /// MText reference width from code 41, otherwise 80 times the height; the MathF.Max only
    /// matters for non-positive heights, which callers floor to 0.001. For example, height 2.5
    /// gives 200.
    /// </summary>
    private static float GetMTextReferenceWidth(IReadOnlyList<DxfPair> pairs, int start, int end, float height) {
        float fallback = MathF.Max(height * 80f, height);
        if (!HasPair(pairs, start, end, 41)) {
            return fallback;
        }

        float width = GetFloat(pairs, start, end, 41, fallback);
        return width > 0.001f ? width : fallback;
    }

    /// <summary>
    /// Returns the first value with the code, untrimmed and even when blank, so callers test
    /// IsNullOrWhiteSpace and trim for themselves.
    /// </summary>
    private static string GetString(IReadOnlyList<DxfPair> pairs, int start, int end, int code, string defaultValue = "") {
        for (int i = start; i < end; i++) {
            if (pairs[i].Code == code) {
                return pairs[i].Value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Concatenates code 1 and 3 values in file order with no separator; finding no parts gives an
    /// empty string.
    /// </summary>
    private static string CollectMTextValue(IReadOnlyList<DxfPair> pairs, int start, int end) {
        List<string> parts = new();
        for (int i = start; i < end; i++) {
            int code = pairs[i].Code;
            if (code == 1 || code == 3) {
                parts.Add(pairs[i].Value);
            }
        }

        return parts.Count != 0 ? string.Concat(parts) : string.Empty;
    }

    /// <summary>
    /// Code 50 wins when present; otherwise a nonzero 11/21 direction gives the angle, so (0,1)
    /// gives 90 and (-1,0) gives 180. With no usable source the rotation is 0.
    /// </summary>
    private static float GetMTextRotation(IReadOnlyList<DxfPair> pairs, int start, int end) {
        if (HasPair(pairs, start, end, 50)) {
            return NormalizeAngle(GetFloat(pairs, start, end, 50, 0f));
        }

        if (HasPair(pairs, start, end, 11) && HasPair(pairs, start, end, 21)) {
            float directionX = GetFloat(pairs, start, end, 11, 1f);
            float directionY = GetFloat(pairs, start, end, 21, 0f);
            if (MathF.Abs(directionX) > float.Epsilon || MathF.Abs(directionY) > float.Epsilon) {
                return NormalizeAngle(MathF.Atan2(directionY, directionX) * 180f / MathF.PI);
            }
        }

        return 0f;
    }

    /// <summary>
    /// Fits text to the segment from firstPoint to alignPoint. The ratio is the segment length over
    /// the measured text length, clamped to 0.001..1000; fit scales the width factor and aligned
    /// scales the height. It returns false without changing anything when the segment is 0.01 or
    /// shorter or the measurement is unusable. Example: segment (0,0)-(10,0) and measured length 5
    /// give ratio 2 and rotation 0, so a fit width factor of 1 becomes 2.
    /// </summary>
    private static bool TryApplyAlignedTextFit(
        string text,
        ScPoint firstPoint,
        ScPoint alignPoint,
        TextHorizontalJustification justification,
        ref ScPoint insertionPoint,
        ref float height,
        ref float rotation,
        ref float widthFactor) {
        float targetLength = ScPoint.Distance(firstPoint, alignPoint);
        if (targetLength <= 0.01f) {
            return false;
        }

        float measuredLength = MeasureText(text, height, widthFactor);
        if (measuredLength <= 0.01f || !float.IsFinite(measuredLength)) {
            return false;
        }

        float ratio = Math.Clamp(targetLength / measuredLength, 0.001f, 1000f);
        insertionPoint = firstPoint;
        rotation = NormalizeAngle(MathF.Atan2(alignPoint.Y - firstPoint.Y, alignPoint.X - firstPoint.X) * 180f / MathF.PI);
        if (justification == TextHorizontalJustification.Fit) {
            widthFactor = MathF.Max(widthFactor * ratio, 0.01f);
        } else {
            height = MathF.Max(height * ratio, 0.001f);
        }

        return true;
    }

    /// <summary>
    /// Measures the text's advance with SkiaSharp, using the typeface looked up by the font text, a
    /// cap-height-based text size and the width factor as horizontal scale. Carriage-return text is
    /// removed and line feeds become spaces, so multi-line text is measured as one run.
    /// </summary>
    private static float MeasureText(string text, float height, float widthFactor) {
        using SKTypeface typeface = SKTypeface.FromFamilyName(DxfReaderTexts.Get("font.romans"));
        using SKPaint paint = new() {
            TextSize = ScText.GetCapHeightScale(height, typeface),
            TextScaleX = MathF.Max(widthFactor, 0.01f),
            Typeface = typeface
        };
        string measured = text
            .Replace(DxfReaderTexts.Get("cad.dxf.carriageReturn"), string.Empty, StringComparison.Ordinal)
            .Replace("\n", DxfReaderTexts.Get("cad.dxf.space"), StringComparison.Ordinal);
        return paint.MeasureText(measured);
    }

    /// <summary>
    /// Strips inline MText formatting in one pass and records leading overrides. Braces are
    /// dropped, \P becomes a line feed, \~ becomes a space, and escaped backslashes and braces are
    /// kept literally. Toggle codes K, L and O are dropped, and stacked text \S keeps its argument
    /// with '#' and '^' turned into '/', so \S1#2; gives 1/2. Codes that take an argument are
    /// removed up to ';'. Unknown codes keep their character but lose the backslash.
    /// </summary>
    private static MTextContent ParseMTextContent(string value, ImportReport diagnostics) {
        if (string.IsNullOrEmpty(value)) {
            return new MTextContent(string.Empty, 1f, 1f);
        }

        StringBuilder builder = new(value.Length);
        bool hasVisibleText = false;
        float leadingHeightScale = 1f;
        float leadingWidthFactor = 1f;
        int removedCodes = 0;
        int unknownCodes = 0;
        for (int i = 0; i < value.Length; i++) {
            char character = value[i];
            if (character == '{' || character == '}') {
                removedCodes++;
                continue;
            }

            if (character != '\\') {
                builder.Append(character);
                // Whitespace does not count as visible, so a height or width override after
                // leading spaces or paragraph breaks still counts as leading.
                hasVisibleText |= !char.IsWhiteSpace(character);
                continue;
            }

            // A lone trailing backslash is kept as text.
            if (i + 1 >= value.Length) {
                builder.Append(character);
                hasVisibleText = true;
                continue;
            }

            char code = value[++i];
            switch (code) {
                case 'P':
                case 'p':
                    builder.Append('\n');
                    continue;
                case '~':
                    builder.Append(' ');
                    hasVisibleText = true;
                    continue;
                case '\\':
                case '{':
                case '}':
                    builder.Append(code);
                    hasVisibleText = true;
                    continue;
                case 'K':
                case 'L':
                case 'O':
                case 'k':
                case 'l':
                case 'o':
                    removedCodes++;
                    continue;
                case 'S':
                case 's':
                    string stacked = ReadFormatArgument(value, ref i);
                    builder.Append(stacked.Replace('#', '/').Replace('^', '/'));
                    hasVisibleText = true;
                    removedCodes++;
                    continue;
                case 'A':
                case 'C':
                case 'F':
                case 'H':
                case 'Q':
                case 'T':
                case 'W':
                case 'a':
                case 'c':
                case 'f':
                case 'h':
                case 'q':
                case 't':
                case 'w':
                    string argument = ReadFormatArgument(value, ref i);
                    // Only overrides before any visible character apply, because the whole entity
                    // gets one height and one width factor; later ones are simply removed. For
                    // example, \W0.8;Text yields Text with a leading width factor of 0.8.
                    if (!hasVisibleText) {
                        if ((code == 'H' || code == 'h') && TryParseRelativeScale(argument, out float heightScale)) {
                            leadingHeightScale = heightScale;
                        } else if ((code == 'W' || code == 'w') && TryParsePositive(argument, out float widthFactor)) {
                            leadingWidthFactor = MathF.Max(widthFactor, 0.01f);
                        }
                    }

                    removedCodes++;
                    continue;
            }

            // An unknown code is counted and its character is kept without the backslash, so \Z
            // yields Z.
            unknownCodes++;
            builder.Append(code);
            hasVisibleText = true;
        }

        // A count of removed and unknown codes is logged only when either is nonzero.
        if (removedCodes > 0 || unknownCodes > 0) {
            diagnostics.AddMessage(DxfReaderTexts.Get("cad.dxf.mTextFormattingRemoved", removedCodes, unknownCodes));
        }

        // Carriage-return text is removed from the result as the final step.
        return new MTextContent(
            builder.ToString().Replace(DxfReaderTexts.Get("cad.dxf.carriageReturn"), string.Empty, StringComparison.Ordinal),
            leadingHeightScale,
            leadingWidthFactor);
    }

    /// <summary>
    /// Reads from the character after the code up to the next ';'. index is left on the ';' so the
    /// caller's loop increment moves past it; with no ';', the rest of the string is the argument,
    /// and index is left on the last character to end the caller's loop.
    /// </summary>
    private static string ReadFormatArgument(string value, ref int index) {
        int argumentStart = index + 1;
        int terminator = value.IndexOf(';', argumentStart);
        if (terminator < 0) {
            index = value.Length - 1;
            return value.Substring(argumentStart);
        }

        index = terminator;
        return value.Substring(argumentStart, terminator - argumentStart);
    }

    /// <summary>
    /// Accepts only values ending in the relative-scale suffix text, ignoring case, then drops the
    /// last character and requires a positive finite number; without the suffix, scale is 1 and the
    /// result is false.
    /// </summary>
    private static bool TryParseRelativeScale(string value, out float scale) {
        string trimmed = value.Trim();
        if (!trimmed.EndsWith(DxfReaderTexts.Get("cad.dxf.relativeScaleSuffix"), StringComparison.OrdinalIgnoreCase)) {
            scale = 1f;
            return false;
        }

        return TryParsePositive(trimmed.Substring(0, trimmed.Length - 1), out scale);
    }

    /// <summary>
    /// Invariant-culture parse that also rejects NaN, infinities, zero and negative values.
    /// </summary>
    private static bool TryParsePositive(string value, out float result) {
        return float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            && float.IsFinite(result)
            && result > 0f;
    }

    /// <summary>
    /// An alignment point more than 100 drawing units from the first point counts as distant.
    /// </summary>
    private static bool IsDistantAlignPoint(ScPoint firstPoint, ScPoint alignPoint) {
        return ScPoint.Distance(firstPoint, alignPoint) > 100f;
    }

    /// <summary>
    /// Prepares text for a one-line diagnostic: carriage returns, line feeds and the paragraph
    /// token (matched ignoring case) become spaces, and the result is cut to 40 characters.
    /// </summary>
    private static string SanitizeDxfText(string value) {
        string sanitized = value
            .Replace(DxfReaderTexts.Get("cad.dxf.carriageReturn"), DxfReaderTexts.Get("cad.dxf.space"), StringComparison.Ordinal)
            .Replace("\n", DxfReaderTexts.Get("cad.dxf.space"), StringComparison.Ordinal)
            .Replace(DxfReaderTexts.Get("cad.dxf.paragraphToken"), DxfReaderTexts.Get("cad.dxf.space"), StringComparison.OrdinalIgnoreCase);
        return sanitized.Length > 40 ? sanitized.Substring(0, 40) : sanitized;
    }

    /// <summary>
    /// True when any pair in [start, end) has the code, whether or not its value parses.
    /// </summary>
    private static bool HasPair(IReadOnlyList<DxfPair> pairs, int start, int end, int code) {
        for (int i = start; i < end; i++) {
            if (pairs[i].Code == code) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps degrees into [0, 360): -30 gives 330, 370 gives 10 and 360 gives 0.
    /// </summary>
    private static float NormalizeAngle(float degrees) {
        float normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }

    /// <summary>
    /// Matches the code exactly and the value after trimming and ignoring case, so padded or
    /// lower-case markers still match.
    /// </summary>
    private static bool IsPair(DxfPair pair, int code, string value) {
        return pair.Code == code && pair.Value.Trim().Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bounds are usable only when all four edges are finite.
    /// </summary>
    private static bool HasBounds(SKRect bounds) {
        return float.IsFinite(bounds.Left)
            && float.IsFinite(bounds.Top)
            && float.IsFinite(bounds.Right)
            && float.IsFinite(bounds.Bottom);
    }

    /// <summary>
    /// Every exception except OutOfMemoryException is recovered from during import and turned into
    /// a diagnostic.
    /// </summary>
    private static bool IsRecoverableImportException(Exception exception) {
        return exception is not OutOfMemoryException;
    }

    /// <summary>
    /// Marker record types that return no entity but are not reported as unsupported.
    /// </summary>
    private static bool IsKnownMetadataEntity(string entityType) {
        return entityType == DxfReaderTexts.Get("cad.dxf.seqend")
            || entityType == DxfReaderTexts.Get("cad.dxf.vertex")
            || entityType == DxfReaderTexts.Get("cad.dxf.endBlk")
            || entityType == DxfReaderTexts.Get("section.endsec");
    }

    /// <summary>
    /// The same thirteen types that ExtractEntity dispatches; a null result for one of them means
    /// incomplete data rather than an unsupported type.
    /// </summary>
    private static bool IsSupportedEntityType(string entityType) {
        return entityType is not null
            && (entityType == DxfReaderTexts.Get("cad.dxf.line")
                || entityType == DxfReaderTexts.Get("cad.dxf.text")
                || entityType == DxfReaderTexts.Get("cad.dxf.leader")
                || entityType == DxfReaderTexts.Get("cad.dxf.circle")
                || entityType == DxfReaderTexts.Get("cad.dxf.insert")
                || entityType == DxfReaderTexts.Get("cad.dxf.arc")
                || entityType == DxfReaderTexts.Get("cad.dxf.rayLine")
                || entityType == DxfReaderTexts.Get("cad.dxf.point")
                || entityType == DxfReaderTexts.Get("cad.dxf.xLine")
                || entityType == DxfReaderTexts.Get("cad.dxf.mText")
                || entityType == DxfReaderTexts.Get("cad.dxf.polyline")
                || entityType == DxfReaderTexts.Get("cad.dxf.lwPolyline")
                || entityType == DxfReaderTexts.Get("cad.dxf.ellipse"));
    }

    /// <summary>
    /// Integer parse of the trimmed value with invariant culture, so padded values are accepted.
    /// </summary>
    private static bool TryParseInt(string value, out int result) {
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Float parse that also rejects NaN and infinities, so such values fall back to defaults in
    /// GetFloat.
    /// </summary>
    private static bool TryParseFloat(string value, out float result) {
        return float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            && float.IsFinite(result);
    }

    /// <summary>
    /// Double counterpart of TryParseFloat, with the same finite check.
    /// </summary>
    private static bool TryParseDouble(string value, out double result) {
        return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            && double.IsFinite(result);
    }

    /// <summary>
    /// Carries the results of the background parse back to ImportAsync.
    /// </summary>
    private sealed record ParsedDxfContent {
        public ParsedDxfContent(
            List<CadLayer> tableLayers,
            ImportReport diagnostics,
            List<ScBlockDefinition> blockDefinitions,
            List<ScEntity> entities) {
            TableLayers = tableLayers;
            Diagnostics = diagnostics;
            BlockDefinitions = blockDefinitions;
            Entities = entities;
        }

        public List<CadLayer> TableLayers { get; }

        public ImportReport Diagnostics { get; }

        public List<ScBlockDefinition> BlockDefinitions { get; }

        public List<ScEntity> Entities { get; }
    }

    /// <summary>
    /// Entities and attribute definitions extracted from one block body.
    /// </summary>
    private sealed record BlockContent {
        public BlockContent(
            List<ScEntity> entities,
            List<ScBlockAttributeDefinition> attributeDefinitions) {
            Entities = entities;
            AttributeDefinitions = attributeDefinitions;
        }

        public List<ScEntity> Entities { get; }

        public List<ScBlockAttributeDefinition> AttributeDefinitions { get; }
    }

    /// <summary>
    /// One DXF group: the integer code, the raw untrimmed value and the 1-based line number of the
    /// code line, used in error messages.
    /// </summary>
    private readonly record struct DxfPair {
        public DxfPair(
            int code,
            string value,
            int lineNumber) {
            Code = code;
            Value = value;
            LineNumber = lineNumber;
        }

        public int Code { get; }

        public string Value { get; }

        public int LineNumber { get; }
    }

    /// <summary>
    /// A polyline vertex together with its bulge value, kept paired until the ScPolyline is built.
    /// </summary>
    private readonly record struct LwPolylineVertex {
        public LwPolylineVertex(ScPoint point, float bulge) {
            Point = point;
            Bulge = bulge;
        }

        public ScPoint Point { get; }

        public float Bulge { get; }
    }

    /// <summary>
    /// Plain text from ParseMTextContent, with the leading height scale and width factor found
    /// before any visible character; both are 1 when no override was given.
    /// </summary>
    private sealed record MTextContent {
        public MTextContent(string text, float leadingHeightScale, float leadingWidthFactor) {
            Text = text;
            LeadingHeightScale = leadingHeightScale;
            LeadingWidthFactor = leadingWidthFactor;
        }

        public string Text { get; }

        public float LeadingHeightScale { get; }

        public float LeadingWidthFactor { get; }
    }

    /// <summary>
    /// Values shared by attribute definitions and references, read in one pass by
    /// ExtractAttributeTextData.
    /// </summary>
    private sealed record AttributeTextData {
        public AttributeTextData(
            string tag,
            string prompt,
            string value,
            ScPoint position,
            float height,
            float rotationDegrees,
            string styleName,
            float widthFactor,
            int flags,
            bool isUpsideDown,
            bool isBackwards,
            TextHorizontalJustification horizontalJustification,
            TextVerticalJustification verticalJustification,
            EntityCommonData common) {
            Tag = tag;
            Prompt = prompt;
            Value = value;
            Position = position;
            Height = height;
            RotationDegrees = rotationDegrees;
            StyleName = styleName;
            WidthFactor = widthFactor;
            Flags = flags;
            IsUpsideDown = isUpsideDown;
            IsBackwards = isBackwards;
            HorizontalJustification = horizontalJustification;
            VerticalJustification = verticalJustification;
            Common = common;
        }

        public string Tag { get; }

        public string Prompt { get; }

        public string Value { get; }

        public ScPoint Position { get; }

        public float Height { get; }

        public float RotationDegrees { get; }

        public string StyleName { get; }

        public float WidthFactor { get; }

        public int Flags { get; }

        public bool IsUpsideDown { get; }

        public bool IsBackwards { get; }

        public TextHorizontalJustification HorizontalJustification { get; }

        public TextVerticalJustification VerticalJustification { get; }

        public EntityCommonData Common { get; }
    }

    /// <summary>
    /// Mutable holder filled by ExtractCommon; its initial values are the defaults for entities
    /// without those pairs, including line weight -1.
    /// </summary>
    private sealed class EntityCommonData {
        public string Layer { get; set; } = DxfReaderTexts.Get("layer.0");

        public string Color { get; set; } = DxfReaderTexts.Get("color.byLayer");

        public string LineType { get; set; } = DxfReaderTexts.Get("cad.dxf.byLayer");

        public float LineWeight { get; set; } = -1;
    }

    /// <summary>
    /// Outcome of the sidecar load, in one of three shapes: missing (only Path set, Document null),
    /// loaded (Found and Loaded, with a document) or failed (Found and Failed, with an empty
    /// document, a warning and an error detail).
    /// </summary>
    private sealed class CadDxfSidecarLoadResult {
        public string Path { get; private init; } = string.Empty;

        public CadDxfSidecarDocument? Document { get; private init; }

        public bool Found { get; private init; }

        public bool Loaded { get; private init; }

        public bool Failed { get; private init; }

        public string Warning { get; private init; } = string.Empty;

        public string ErrorDetail { get; private init; } = string.Empty;

        public static CadDxfSidecarLoadResult Missing(string path) => new() {
            Path = path
        };

        public static CadDxfSidecarLoadResult FromDocument(string path, CadDxfSidecarDocument document) => new() {
            Path = path,
            Document = document,
            Found = true,
            Loaded = true
        };

        /// <summary>
        /// The error detail joins the exception type name and message with the separator text, the
        /// same format HasRenderableGeometry uses for geometry errors.
        /// </summary>
        public static CadDxfSidecarLoadResult FromError(string path, Exception exception) => new() {
            Path = path,
            Document = new CadDxfSidecarDocument(),
            Found = true,
            Failed = true,
            Warning = DxfReaderTexts.Get("cad.DxfImport.SidecarLoadFailed"),
            ErrorDetail = exception.GetType().Name + DxfReaderTexts.Get("cad.inventoryValuesSeparator") + exception.Message
        };
    }
}
