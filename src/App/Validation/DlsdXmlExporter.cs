/*
 * Turns a CAD drawing and its sidecar metadata into a survey XML document, then writes it to a
 * file, to a caller-supplied writer, or through a project-file fallback. Each export first merges
 * metadata into one case-insensitive dictionary, taken from the sidecar, from a companion text
 * file near the output and from a survey-info record. It then checks that the boundary polylines
 * are usable before building anything. Corrections from a boundary calculator feed the tie lines
 * and boundary courses. A set of parity values is stored back into the sidecar before the file is
 * written. BuildSurveyInfo reads the same sidecar sources without writing anything and reports
 * where each value came from.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Boundary;
using CadImport;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;

namespace App.Validation;

public sealed class DlsdXmlExporter
{
    /// <summary>
    /// Every number written to the XML or parsed from metadata uses this culture, so the output
    /// does not change with the device locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Layer names and metadata keys are matched without regard to case throughout, so "abc" and
    /// "ABC" name the same layer.
    /// </summary>
    private static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// The order here is the order of the metadata child elements written by AppendMetadata.
    /// HasUsableLotIdentifier also treats a non-blank value under any one of these keys as enough
    /// to export.
    /// </summary>
    private static readonly string[] ExportableSurveyKeys =
    [
        StringTable.buj(),
        StringTable.bTC(),
        StringTable.bur(),
        StringTable.buS(),
        StringTable.bus(),
        StringTable.bug(),
        StringTable.aAN(),
        StringTable.BFZ(),
        StringTable.buK(),
        StringTable.bpG(),
        StringTable.buo(),
        StringTable.buQ(),
        StringTable.buk(),
        StringTable.buL(),
        StringTable.bul(),
        StringTable.buM(),
        StringTable.bum(),
        StringTable.buN(),
        StringTable.bun(),
        StringTable.bUN()
    ];
    /// <summary>
    /// Layers that make up the plain lot export. When corrections are off, only polylines on these
    /// layers are validated and written.
    /// </summary>
    private static readonly HashSet<string> LotLayers = new(KeyComparer)
    {
        StringTable.jG(),
        StringTable.jF(),
        StringTable.jq()
    };
    /// <summary>
    /// Superset of LotLayers with three more layers. It is used when corrections are included, by
    /// the alternate export, and by GetOrderedLayerPolylines for the layered document.
    /// </summary>
    private static readonly HashSet<string> ValidationLayers = new(KeyComparer)
    {
        StringTable.jG(),
        StringTable.jH(),
        StringTable.jF(),
        StringTable.jq(),
        StringTable.jI(),
        StringTable.jJ()
    };

    /// <summary>
    /// Reports four sidecar metadata values, each with the name of the source that supplied it,
    /// plus polyline counts for four layers. A missing or blank key yields the given fallback value
    /// and fallback source. The leading flag is true unless the first resolved value equals
    /// StringTable.iy() ignoring case. Nothing is written to the drawing or the sidecar.
    /// </summary>
    public CadXmlExportMetadata BuildSurveyInfo(CadDrawing drawing, CadNodSidecarData sidecar)
    {
        Dictionary<string, SourcedValue> entries = BuildSourcedEntries(sidecar);
        XmlMetadataValue ldcAvailability = ResolveSourcedValue(entries, StringTable.bUM(), StringTable.iZ(), StringTable.bUm());
        XmlMetadataValue lineCount = ResolveSourcedValue(entries, StringTable.bUN(), string.Empty, StringTable.bUn());
        XmlMetadataValue correctionRequest = ResolveSourcedValue(entries, StringTable.apP(), StringTable.WI(), StringTable.bUm());
        XmlMetadataValue referenceValue = ResolveSourcedValue(entries, StringTable.bUO(), string.Empty, StringTable.bUn());

        return new CadXmlExportMetadata(
            !ldcAvailability.Value.Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase),
            ldcAvailability,
            lineCount,
            correctionRequest,
            referenceValue,
            CountPolylineLayer(drawing, StringTable.jF()),
            CountPolylineLayer(drawing, StringTable.jH()),
            CountPolylineLayer(drawing, StringTable.jI()),
            CountPolylineLayer(drawing, StringTable.jJ()));
    }

    /// <summary>
    /// Runs the main export in a fixed order: metadata assembly, identifier check, precision
    /// adjustment, layer selection, validation, correction calculation, parity record, then
    /// document build and write. Every early failure returns a Failure result with a message and
    /// writes no file. The parity values are stored in the sidecar before the write, so they remain
    /// even when the write then fails.
    /// </summary>
    public DlsdXmlExportResult ExportDlsdXml(CadDrawing drawing, CadNodSidecarData sidecar, DlsdExportInput output)
    {
        if (string.IsNullOrWhiteSpace(output.OutputFilePath))
        {
            return DlsdXmlExportResult.Failure(StringTable.bUo());
        }

        // Later sources win here. The sidecar values come first, and LoadCompanionValues
        // overwrites any key found in the companion file. ApplySurveyInfoValues then fills only
        // keys that are still blank, apart from the barangay code and the composed location text.
        Dictionary<string, string> entries = BuildMetadataEntries(sidecar);
        LoadCompanionValues(entries, output.OutputFilePath);
        ApplySurveyInfoValues(entries);

        // Passes when at least one exportable survey key has a non-blank value. An entirely blank
        // metadata set stops the export here.
        if (!HasUsableLotIdentifier(entries))
        {
            return DlsdXmlExportResult.Failure(StringTable.bUP());
        }

        // Runs before the polylines are collected, so any change it makes to the drawing or
        // sidecar is reflected in everything below.
        ParcelPrecision.AdjustParcelPrecision(drawing, sidecar, true, false);

        // Corrections are included only when the resolved value equals StringTable.WI() ignoring
        // case. The default that CreateMetadataDefaults seeds for this key is StringTable.Wg().
        bool includeCorrections = ResolveValue(entries, StringTable.apP(), StringTable.Bqh())
            .Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        bool cadAlreadyAppliesCorrections = CadAlreadyAppliesCorrections(sidecar, entries);
        // Overwrites whatever the metadata held, so the entries passed to the calculator carry the
        // resolved flag rather than the stored one.
        entries[StringTable.bUM()] = cadAlreadyAppliesCorrections
            ? StringTable.iZ()
            : StringTable.iy();

        // Each precision is taken from the first of its keys that holds an integer, clamped to
        // 0–8, or is 2 when none of them parse.
        int distancePrecision = ResolvePrecision(entries, StringTable.BNZ(), StringTable.bUp(), StringTable.bUQ(), StringTable.bUq());
        int coordinatePrecision = ResolvePrecision(entries, StringTable.BNz(), StringTable.bUR(), StringTable.akv(), StringTable.bUr());

        // The layer set decides both which polylines are validated here and which document shape
        // is built below. ValidationLayers goes with the layered document, LotLayers with the lot
        // document.
        HashSet<string> allowedLayers = includeCorrections ? ValidationLayers : LotLayers;
        List<ScPolyline> lotBoundaries = drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => allowedLayers.Contains(polyline.LayerName))
            .ToList();

        // With no polylines on the allowed layers, the failure message lists those layer names
        // joined by the list separator.
        if (lotBoundaries.Count == 0)
        {
            string supportedValidationLayers = string.Join(StringTable.iR(), allowedLayers);
            return DlsdXmlExportResult.Failure(StringTable.bUS() + supportedValidationLayers + StringTable.aRH());
        }

        // Fugitive values are required here (second argument true). All problems are collected,
        // but only the first eight go into the message.
        List<string> validationProblems = CollectValidationProblems(lotBoundaries, true);
        if (validationProblems.Count > 0)
        {
            return DlsdXmlExportResult.Failure(StringTable.bUs() + string.Join(StringTable.bjk(), validationProblems.Take(8)));
        }

        // The calculator receives the selected polylines, the merged metadata and the output path.
        // It returns the resolver that AppendTieLine and AppendBoundaryCourses query per lot,
        // point and segment, and its Messages are passed through to the result.
        LdcCorrectionResolver corrections = new LdcBoundaryCalculator().CalculateFromPolylines(drawing, lotBoundaries, entries, output.OutputFilePath, cadAlreadyAppliesCorrections, includeCorrections);
        // On the lot path the line-count entry is replaced by the actual number of polylines on
        // layer StringTable.jF(). Both the parity record and the metadata element for that key
        // then report the drawing rather than the stored value.
        if (!includeCorrections)
        {
            int correctionLineCount = drawing.Entities
                .OfType<ScPolyline>()
                .Count(polyline => polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase));
            entries[StringTable.bUN()] = correctionLineCount.ToString(Invariant);
        }

        // Parity values recorded into the sidecar: the line count, the display path, whether
        // corrections were included, a fixed marker and a UTC timestamp in invariant format.
        Dictionary<string, string> parityValues = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.bUN()] = ResolveValue(entries, StringTable.bUN(), StringTable.Bqh()),
            [StringTable.bUt()] = output.DisplayPath
        };
        parityValues[StringTable.bUU()] = includeCorrections ? StringTable.WI() : StringTable.Wg();
        parityValues[StringTable.boR()] = StringTable.axg();
        parityValues[StringTable.bor()] = DateTimeOffset.UtcNow.ToString(Invariant);
        SidecarStore.StoreValueSet(sidecar, StringTable.bUT(), parityValues, true);

        // The layered document carries closure records (last argument true). The lot document
        // never does, but it may carry traverse records instead.
        XDocument document = includeCorrections
            ? BuildLayeredDocument(drawing, entries, distancePrecision, coordinatePrecision, corrections, true)
            : BuildLotDocument(drawing, entries, distancePrecision, coordinatePrecision, corrections);
        if (!TryWriteDocument(document, output, out string writeFailureMessage))
        {
            return DlsdXmlExportResult.Failure(writeFailureMessage);
        }

        // Counts polylines on layer StringTable.bPw() for the result object. This is the same
        // layer that AppendTraverseRecords and AppendClosureRecords read.
        int correctionLayerCount = drawing.Entities
            .OfType<ScPolyline>()
            .Count(polyline => polyline.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase));

        const bool successful = true;
        return new DlsdXmlExportResult(
            successful,
            StringTable.bUu() + lotBoundaries.Count + StringTable.bUV() + output.DisplayPath + StringTable.aRH(),
            output.DisplayPath,
            lotBoundaries.Count,
            correctionLayerCount,
            corrections.Messages);
    }

    /// <summary>
    /// Variant of ExportDlsdXml that always includes corrections. It forces the correction entry
    /// and the CAD-applied entry on, and validates every ValidationLayers polyline without
    /// requiring a fugitive value. It stores a fuller, mostly fixed parity record under its own
    /// sidecar name and always builds the layered document without closure records. The metadata
    /// assembly, identifier check, precision resolution and write steps match the main export.
    /// </summary>
    public DlsdXmlExportResult ExportDlsdXmlAlternate(CadDrawing drawing, CadNodSidecarData sidecar, DlsdExportInput output)
    {
        if (string.IsNullOrWhiteSpace(output.OutputFilePath))
        {
            return DlsdXmlExportResult.Failure(StringTable.bUv());
        }

        Dictionary<string, string> entries = BuildMetadataEntries(sidecar);
        LoadCompanionValues(entries, output.OutputFilePath);
        ApplySurveyInfoValues(entries);

        if (!HasUsableLotIdentifier(entries))
        {
            return DlsdXmlExportResult.Failure(StringTable.bUW());
        }

        ParcelPrecision.AdjustParcelPrecision(drawing, sidecar, true, false);

        // These are set after ApplySurveyInfoValues, so they overwrite any sidecar or
        // companion-file value for the two keys.
        entries[StringTable.apP()] = StringTable.WI();
        entries[StringTable.bUM()] = StringTable.iZ();

        int distancePrecision = ResolvePrecision(entries, StringTable.BNZ(), StringTable.bUp(), StringTable.bUQ(), StringTable.bUq());
        int coordinatePrecision = ResolvePrecision(entries, StringTable.BNz(), StringTable.bUR(), StringTable.akv(), StringTable.bUr());

        List<ScPolyline> surveyBoundaries = drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => ValidationLayers.Contains(polyline.LayerName))
            .ToList();

        if (surveyBoundaries.Count == 0)
        {
            string supportedLayers = string.Join(StringTable.iR(), ValidationLayers);
            return DlsdXmlExportResult.Failure(StringTable.bUw() + supportedLayers + StringTable.aRH());
        }

        // false: polylines without a second extended-data value still pass, unlike in the main
        // export.
        List<string> validationProblems = CollectValidationProblems(surveyBoundaries, false);
        if (validationProblems.Count > 0)
        {
            return DlsdXmlExportResult.Failure(StringTable.bUX() + string.Join(StringTable.bjk(), validationProblems.Take(8)));
        }

        // Both flags are passed as true, matching the forced entries above.
        LdcCorrectionResolver corrections = new LdcBoundaryCalculator().CalculateFromPolylines(drawing, surveyBoundaries, entries, output.OutputFilePath, true, true);

        // Apart from the line count, the display path and the timestamp, every value here is
        // fixed, so repeated exports differ only in those three.
        Dictionary<string, string> parityValues = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.aYW(),
            [StringTable.bUY()] = StringTable.bUy(),
            [StringTable.bUZ()] = StringTable.bUz(),
            [StringTable.buA()] = StringTable.bua(),
            [StringTable.bUM()] = StringTable.iZ(),
            [StringTable.apP()] = StringTable.WI(),
            [StringTable.bUN()] = ResolveValue(entries, StringTable.bUN(), StringTable.Bqh()),
            [StringTable.bUt()] = output.DisplayPath,
            [StringTable.bUU()] = StringTable.buB(),
            [StringTable.boR()] = StringTable.aYW(),
            [StringTable.bSH()] = StringTable.bub()
        };
        parityValues[StringTable.bor()] = DateTimeOffset.UtcNow.ToString(Invariant);
        SidecarStore.StoreValueSet(sidecar, StringTable.bUx(), parityValues, true);

        // false: no closure records are written, even when the traverse setting would allow them.
        XDocument document = BuildLayeredDocument(drawing, entries, distancePrecision, coordinatePrecision, corrections, false);
        if (!TryWriteDocument(document, output, out string writeFailureMessage))
        {
            return DlsdXmlExportResult.Failure(writeFailureMessage);
        }

        int correctionLayerCount = drawing.Entities
            .OfType<ScPolyline>()
            .Count(polyline => polyline.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase));

        const bool successful = true;
        return new DlsdXmlExportResult(
            successful,
            StringTable.buC() + surveyBoundaries.Count + StringTable.bUV() + output.DisplayPath + StringTable.aRH(),
            output.DisplayPath,
            surveyBoundaries.Count,
            correctionLayerCount,
            corrections.Messages);
    }

    /// <summary>
    /// Creates the parent directory when the path has one, then writes the whole byte image at
    /// once, replacing any existing file.
    /// </summary>
    private static void WriteDocumentToFile(XDocument document, string path)
    {
        string? directoryPath = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        File.WriteAllBytes(path, BuildDocumentBytes(document));
    }

    /// <summary>
    /// Round-trips the XDocument through an XmlDocument so that an explicit declaration node can be
    /// inserted before the root. Version, encoding and standalone come from the document's own
    /// declaration, or from fixed defaults when it has none.
    /// </summary>
    private static byte[] BuildDocumentBytes(XDocument document)
    {
        XmlDocument xmlDocument = new();
        using (XmlReader reader = document.CreateReader())
        {
            xmlDocument.Load(reader);
        }

        XDeclaration? sourceDeclaration = document.Declaration;
        XmlDeclaration declaration = xmlDocument.CreateXmlDeclaration(
            sourceDeclaration?.Version ?? StringTable.aZu(),
            sourceDeclaration?.Encoding ?? StringTable.buc(),
            sourceDeclaration?.Standalone ?? StringTable.buD());
        // Inserted before the document element so that it becomes the first node of the saved
        // output.
        xmlDocument.InsertBefore(declaration, xmlDocument.DocumentElement);

        using MemoryStream output = new();
        // UTF8Encoding(true) writes a byte-order mark at the start, and a buffer size of -1
        // selects the default. leaveOpen keeps the memory stream usable after the writer is
        // disposed; disposing the writer flushes all text into the stream before ToArray reads it.
        using (StreamWriter writer = new(output, new UTF8Encoding(true), -1, leaveOpen: true))
        {
            xmlDocument.Save(writer);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Returns true with an empty message on success. A supplied FileWriter receives the document,
    /// and no file or validation step runs here. Otherwise the file is written and then reread. An
    /// XmlException produces a message with its line and position. I/O and access errors first try
    /// the project-file fallback, but only when no FileWriter was used. Any other exception type is
    /// not caught.
    /// </summary>
    private static bool TryWriteDocument(XDocument document, DlsdExportInput output, out string message)
    {
        try
        {
            if (output.FileWriter is not null)
            {
                output.FileWriter.Render(document);
            }
            else
            {
                WriteDocumentToFile(document, output.OutputFilePath);
                // Rereading the saved file catches malformed output at export time; any problem
                // surfaces as the XmlException handled below.
                ValidateXmlFile(output.OutputFilePath);
            }

            message = string.Empty;
            return true;
        }
        catch (XmlException exception)
        {
            message = StringTable.bud() + output.DisplayPath + StringTable.buE() + exception.LineNumber + StringTable.bue() + exception.LinePosition + StringTable.bIz() + exception.Message + StringTable.Bbb();
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The fallback is tried only on the direct file path; a failure through a FileWriter
            // is reported as it is.
            if (output.FileWriter is null && TryWriteDocumentToProjectFile(document, output.OutputFilePath))
            {
                message = string.Empty;
                return true;
            }

            message = StringTable.buF() + output.DisplayPath + StringTable.bIz() + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Public stream variant. It writes the same byte image BuildDocumentBytes produces,
    /// declaration and byte-order mark included, then reads the in-memory document through once.
    /// Null arguments throw before anything is written. The stream is neither flushed nor disposed
    /// here.
    /// </summary>
    public static void WriteDocument(XDocument document, Stream outputStream)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(outputStream);

        byte[] documentBytes = BuildDocumentBytes(document);
        outputStream.Write(documentBytes, 0, documentBytes.Length);
        // Runs after the bytes are already written, so an exception from it leaves the stream
        // holding the full output.
        ValidateDocument(document);
    }

    /// <summary>
    /// Returns true only when AndroidSafProjectFileService.CanAccess accepts the path with the
    /// encoded text and the document then reads through without error. Any exception from either
    /// step becomes false, so the caller reports the original I/O error instead.
    /// </summary>
    private static bool TryWriteDocumentToProjectFile(XDocument document, string projectFilePath)
    {
        try
        {
            string content = EncodeDocument(document);
            if (!AndroidSafProjectFileService.CanAccess(projectFilePath, content))
            {
                return false;
            }

            ValidateDocument(document);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the saved file from end to end with character checking on, DTDs prohibited and no
    /// resolver. This tests only well-formedness, not conformance to any schema. An error throws
    /// XmlException for the caller.
    /// </summary>
    private static void ValidateXmlFile(string path)
    {
        XmlReaderSettings settings = new()
        {
            CheckCharacters = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        using XmlReader reader = XmlReader.Create(path, settings);
        // The empty loop body is deliberate: reading every node is what triggers the checks.
        while (reader.Read())
        {
        }
    }

    /// <summary>
    /// Decoding the UTF-8 bytes keeps the byte-order mark as a leading U+FEFF character, so it is
    /// removed to give plain text. Output without a mark, or empty output, is returned unchanged.
    /// </summary>
    private static string EncodeDocument(XDocument document)
    {
        string content = Encoding.UTF8.GetString(BuildDocumentBytes(document));
        if (content.Length <= 0 || content[0] != '\uFEFF')
        {
            return content;
        }

        return content.Substring(1, content.Length - 1);
    }

    /// <summary>
    /// Walks every node of the in-memory document through an XmlReader and throws if the reader
    /// rejects any of it.
    /// </summary>
    private static void ValidateDocument(XDocument document)
    {
        using XmlReader reader = document.CreateReader();
        while (reader.Read())
        {
        }
    }

    /// <summary>
    /// Builds the lot-only document. The metadata block comes first, then lot records with their
    /// tie lines and courses, then lines, texts and traverse records, all added to the root in that
    /// order.
    /// </summary>
    private static XDocument BuildLotDocument(
        CadDrawing drawing,
        Dictionary<string, string> entries,
        int distancePrecision,
        int coordinatePrecision,
        LdcCorrectionResolver corrections)
    {
        XElement root = new(StringTable.buG());
        XDocument document = new(
            new XDeclaration(StringTable.aZu(), StringTable.buc(), StringTable.buD()),
            root);

        XElement metadata = new(StringTable.eM());
        root.Add(metadata);
        AppendMetadata(metadata, entries);
        AppendLotRecords(root, drawing, entries, distancePrecision, coordinatePrecision, corrections);
        AppendLines(root, drawing);
        AppendTexts(root, drawing, coordinatePrecision);
        AppendTraverseRecords(root, drawing, entries);

        return document;
    }

    /// <summary>
    /// Builds the layered document. Unlike the lot document, the layer records and their courses
    /// are placed inside the metadata element, after the metadata values. Lines, texts and the
    /// optional closure records go on the root.
    /// </summary>
    private static XDocument BuildLayeredDocument(
        CadDrawing drawing,
        Dictionary<string, string> entries,
        int distancePrecision,
        int coordinatePrecision,
        LdcCorrectionResolver corrections,
        bool includeClosureRecords)
    {
        XElement root = new(StringTable.buG());
        XDocument document = new(
            new XDeclaration(StringTable.aZu(), StringTable.buc(), StringTable.buD()),
            root);

        XElement metadata = new(StringTable.eM());
        root.Add(metadata);
        AppendMetadata(metadata, entries);
        AppendLayerRecords(metadata, drawing, entries, distancePrecision, corrections);
        AppendLines(root, drawing);
        AppendTexts(root, drawing, coordinatePrecision);
        if (includeClosureRecords)
        {
            AppendClosureRecords(root, drawing, entries, distancePrecision, coordinatePrecision, true);
        }

        return document;
    }

    /// <summary>
    /// Writes one child per exportable key, in array order, using the key as the element name. A
    /// missing or blank value is written as StringTable.BBk(), so every key is always present.
    /// </summary>
    private static void AppendMetadata(XElement metadata, Dictionary<string, string> entries)
    {
        foreach (string key in ExportableSurveyKeys)
        {
            metadata.Add(new XElement(key, ResolveValue(entries, key, StringTable.BBk())));
        }
    }

    /// <summary>
    /// Fills blank survey fields, normalizes the barangay code and rebuilds the location text. Each
    /// of the four location names takes the first non-blank of two keys. Only when all four are
    /// non-blank is the composed text written, and it then replaces any existing value under that
    /// key.
    /// </summary>
    private static void ApplySurveyInfoValues(Dictionary<string, string> entries)
    {
        FillFromSurveyInfoRecord(entries);
        if (entries.TryGetValue(StringTable.bug(), out string? barangayCode))
        {
            // Runs after FillFromSurveyInfoRecord, so a code filled in from the location catalog
            // is normalized too.
            entries[StringTable.bug()] = NormalizeBarangayCode(barangayCode);
        }

        string barangay = ResolveValue(entries, StringTable.WA(), ResolveValue(entries, StringTable.vz(), StringTable.Bqh()));
        string municipality = ResolveValue(entries, StringTable.WB(), ResolveValue(entries, StringTable.buH(), StringTable.Bqh()));
        string province = ResolveValue(entries, StringTable.WC(), ResolveValue(entries, StringTable.Wb(), StringTable.Bqh()));
        string island = ResolveValue(entries, StringTable.WD(), ResolveValue(entries, StringTable.Wc(), StringTable.Bqh()));
        if (!string.IsNullOrWhiteSpace(barangay) && !string.IsNullOrWhiteSpace(municipality) && !string.IsNullOrWhiteSpace(province) && !string.IsNullOrWhiteSpace(island))
        {
            entries[StringTable.aAN()] = StringTable.buh() + barangay.Trim() + StringTable.buI() + municipality.Trim() + StringTable.bui() + province.Trim() + StringTable.buJ() + island.Trim();
        }
    }

    /// <summary>
    /// Passes the current entries through SurveyInfoRecord and back, then copies only those listed
    /// keys that are still blank here, so values already present always win. Three further keys
    /// each take the first non-blank of two alternate keys. Location codes are resolved last.
    /// </summary>
    private static void FillFromSurveyInfoRecord(Dictionary<string, string> entries)
    {
        Dictionary<string, string> surveyInfo = SurveyInfoRecord.FromDictionary(entries).ToDictionary(true);
        CopyIfMissing(entries, surveyInfo, StringTable.buj());
        CopyIfMissing(entries, surveyInfo, StringTable.bTC());
        CopyIfMissing(entries, surveyInfo, StringTable.aAN());
        CopyIfMissing(entries, surveyInfo, StringTable.BFZ());
        CopyIfMissing(entries, surveyInfo, StringTable.buK());
        CopyIfMissing(entries, surveyInfo, StringTable.buk());
        CopyIfMissing(entries, surveyInfo, StringTable.buL());
        CopyIfMissing(entries, surveyInfo, StringTable.bul());
        CopyIfMissing(entries, surveyInfo, StringTable.buM());
        CopyIfMissing(entries, surveyInfo, StringTable.bum());
        CopyIfMissing(entries, surveyInfo, StringTable.buN());
        CopyIfMissing(entries, surveyInfo, StringTable.bun());
        CopyIfMissing(entries, surveyInfo, StringTable.bUN());
        SetIfMissing(entries, StringTable.bpG(), ResolveValue(entries, StringTable.MP(), ResolveValue(entries, StringTable.buO(), StringTable.Bqh())));
        SetIfMissing(entries, StringTable.buo(), ResolveValue(entries, StringTable.buP(), ResolveValue(entries, StringTable.bup(), StringTable.Bqh())));
        SetIfMissing(entries, StringTable.buQ(), ResolveValue(entries, StringTable.buq(), ResolveValue(entries, StringTable.buR(), StringTable.Bqh())));
        ResolveLocationCodes(entries);
    }

    /// <summary>
    /// Looks up the four administrative codes in the location catalog by name. It does so only when
    /// at least one code is blank and all four names are present. Each level is searched within the
    /// previous one, and if any level has no match nothing is written. Matched codes fill only
    /// blank keys.
    /// </summary>
    private static void ResolveLocationCodes(Dictionary<string, string> entries)
    {
        if (!string.IsNullOrWhiteSpace(ResolveValue(entries, StringTable.bur(), StringTable.Bqh())) &&
            !string.IsNullOrWhiteSpace(ResolveValue(entries, StringTable.buS(), StringTable.Bqh())) &&
            !string.IsNullOrWhiteSpace(ResolveValue(entries, StringTable.bus(), StringTable.Bqh())) &&
            !string.IsNullOrWhiteSpace(ResolveValue(entries, StringTable.bug(), StringTable.Bqh())))
        {
            return;
        }

        string regionName = ResolveValue(entries, StringTable.vZ(), ResolveValue(entries, StringTable.FF(), StringTable.Bqh()));
        string provinceName = ResolveValue(entries, StringTable.WC(), ResolveValue(entries, StringTable.Wb(), StringTable.Bqh()));
        string municipalityName = ResolveValue(entries, StringTable.WB(), ResolveValue(entries, StringTable.buH(), StringTable.Bqh()));
        string barangayName = ResolveValue(entries, StringTable.WA(), ResolveValue(entries, StringTable.vz(), StringTable.Bqh()));
        if (string.IsNullOrWhiteSpace(regionName) || string.IsNullOrWhiteSpace(provinceName) || string.IsNullOrWhiteSpace(municipalityName) || string.IsNullOrWhiteSpace(barangayName))
        {
            return;
        }

        SurveyLocationCatalog catalog = new();
        SurveyLocationItem? region = FindRegion(catalog, regionName);
        SurveyLocationItem? province = catalog.FindByName(catalog.ProvincesOf(region), provinceName);
        SurveyLocationItem? municipality = catalog.FindByName(catalog.MunicipalitiesOf(province), municipalityName);
        SurveyLocationItem? barangay = catalog.FindByName(catalog.BarangaysOf(municipality), barangayName);
        if (region is null || province is null || municipality is null || barangay is null)
        {
            return;
        }

        SurveyLocationSelection selection = catalog.BuildSelection(region, province, municipality, barangay, ResolveValue(entries, StringTable.WD(), ResolveValue(entries, StringTable.Wc(), StringTable.Bqh())), false);
        SetIfMissing(entries, StringTable.bur(), selection.RegionId);
        SetIfMissing(entries, StringTable.buS(), selection.ProvinceId);
        SetIfMissing(entries, StringTable.bus(), selection.MunicipalityId);
        SetIfMissing(entries, StringTable.bug(), selection.BrgyCode);
    }

    private static SurveyLocationItem? FindRegion(SurveyLocationCatalog catalog, string regionName)
    {
        // Tries the exact name first, then the name with any parenthetical tail removed.
        return catalog.FindByName(catalog.Regions(), regionName) ?? catalog.FindByName(catalog.Regions(), StripParenthetical(regionName));
    }

    /// <summary>
    /// Removes a trailing parenthetical, so "Region X (North)" gives "Region X". A string that
    /// starts with "(" or contains none is only trimmed.
    /// </summary>
    private static string StripParenthetical(string value)
    {
        string trimmed = value.Trim();
        int openIndex = trimmed.IndexOf('(', StringComparison.Ordinal);
        if (openIndex <= 0)
        {
            return trimmed;
        }

        return trimmed.Substring(0, openIndex).TrimEnd();
    }

    /// <summary>
    /// Copies the source value only when the key exists there, and only into a blank destination
    /// entry, via SetIfMissing.
    /// </summary>
    private static void CopyIfMissing(Dictionary<string, string> destination, IReadOnlyDictionary<string, string> source, string key)
    {
        if (source.TryGetValue(key, out string? value))
        {
            SetIfMissing(destination, key, value);
        }
    }

    /// <summary>
    /// Leaves the entry alone when the new value is blank or the existing value is non-blank;
    /// otherwise it stores the trimmed value. Repeated calls for the same key therefore keep the
    /// first non-blank value.
    /// </summary>
    private static void SetIfMissing(Dictionary<string, string> entries, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !string.IsNullOrWhiteSpace(ResolveValue(entries, key, StringTable.Bqh())))
        {
            return;
        }

        entries[key] = value.Trim();
    }

    /// <summary>
    /// Reads "key: value" lines from the first companion file that exists, trying the output's
    /// folder first and then its parent, and stops after that file. Each line is split at its first
    /// colon, so "Name: A:B" gives key "Name" and value "A:B". Lines with no colon, with a colon at
    /// the start, or with a blank key or value are skipped. A later line overrides an earlier one
    /// with the same key.
    /// </summary>
    private static void LoadCompanionValues(Dictionary<string, string> entries, string outputPath)
    {
        foreach (string candidatePath in EnumerateCompanionFiles(outputPath))
        {
            if (!File.Exists(candidatePath))
            {
                continue;
            }

            foreach (string line in File.ReadLines(candidatePath))
            {
                int separatorIndex = line.IndexOf(':', StringComparison.Ordinal);
                if (separatorIndex > 0)
                {
                    string key = line.Substring(0, separatorIndex).Trim();
                    string value = line.Substring(separatorIndex + 1).Trim();
                    if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                    {
                        entries[key] = value;
                    }
                }
            }

            // Returning here means a file in the parent folder is ignored whenever the output
            // folder has one.
            return;
        }
    }

    /// <summary>
    /// Yields nothing when the output path has no directory part. The parent candidate is added
    /// only when the folder has a parent. Paths are produced lazily as LoadCompanionValues asks for
    /// them.
    /// </summary>
    private static IEnumerable<string> EnumerateCompanionFiles(string startPath)
    {
        string? directory = Path.GetDirectoryName(startPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            yield break;
        }

        yield return Path.Combine(directory, StringTable.Euw());

        DirectoryInfo? parent = Directory.GetParent(directory);
        if (parent != null)
        {
            yield return Path.Combine(parent.FullName, StringTable.Euw());
        }
    }

    /// <summary>
    /// Keeps only the digits. A ten-digit result whose seventh digit is 0 loses that digit:
    /// "12-3456-0789" gives "1234560789" and then "123456789". Any other digit string is returned
    /// as it is. With no digits at all, the trimmed input is returned.
    /// </summary>
    private static string NormalizeBarangayCode(string value)
    {
        string digits = new(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 10 && digits[6] == '0')
        {
            return digits.Substring(0, 6) + digits.Substring(7, digits.Length - 7);
        }

        if (!string.IsNullOrWhiteSpace(digits))
        {
            return digits;
        }

        return value.Trim();
    }

    /// <summary>
    /// Writes lot records for three layers in a fixed order, with each layer's polylines sorted by
    /// the letter index of their lot number. The first and third layers number their records 1, 2,
    /// 3 in that order; the second uses the letter index of the lot number instead. Each record is
    /// followed by one tie line and its boundary courses. No resultant segment lookup is shared on
    /// this path.
    /// </summary>
    private static void AppendLotRecords(
        XElement root,
        CadDrawing drawing,
        Dictionary<string, string> entries,
        int distancePrecision,
        int coordinatePrecision,
        LdcCorrectionResolver corrections)
    {
        (string LayerName, string ElementName, bool NumberSequentially)[] lotLayers =
        [
            (StringTable.jG(), StringTable.jG(), true),
            (StringTable.jF(), StringTable.jF(), false),
            (StringTable.jq(), StringTable.BZW(), true)
        ];

        foreach ((string layerName, string elementName, bool numberSequentially) in lotLayers)
        {
            List<ScPolyline> polylines = drawing.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(polyline => GetLetterIndex(GetXDataValue(GetXDataValues(polyline), 0)))
                .ToList();

            int lineNo = 1;
            // Course elements take the record element name plus a fixed suffix.
            string courseElementName = elementName + StringTable.buT();
            foreach (ScPolyline polyline in polylines)
            {
                List<string> xdataValues = GetXDataValues(polyline);
                string lotNumber = GetXDataValue(xdataValues, 0);
                string hasFugitive = GetXDataValue(xdataValues, 1);
                string sequence = numberSequentially
                    ? (lineNo++).ToString(Invariant)
                    : GetLetterIndex(lotNumber).ToString(Invariant);
                string lotId = BuildLotId(polyline.LayerName, sequence);

                // The area is written twice, once with each formatting argument.
                XElement lotElement = new(
                    elementName,
                    new XElement(StringTable.but(), lotId),
                    new XElement(StringTable.cS(), lotNumber),
                    new XElement(StringTable.jC(), hasFugitive),
                    new XElement(StringTable.HH(), FormatVertices(polyline, null)),
                    new XElement(StringTable.hT(), FormatFixed(ComputeArea(polyline), 0)),
                    new XElement(StringTable.BHo(), FormatFixed(ComputeArea(polyline), 8)));
                root.Add(lotElement);

                // The tie line starts at a reference point and ends at the polyline's first
                // vertex; validation has already ensured at least three vertices. Each reference
                // coordinate comes from the first of two keys, falling back to the second, then 0.
                // The distance flag true sends distances through FormatRounded, and the correction
                // lookup uses the lot number itself.
                AppendTieLine(root, courseElementName, lotNumber, string.Empty, ResolveNumber(entries, StringTable.BrT(), StringTable.buN()), ResolveNumber(entries, StringTable.Brt(), StringTable.bun()), polyline.Vertices[0], distancePrecision, coordinatePrecision, true, corrections, null, false);
                AppendBoundaryCourses(root, courseElementName, polyline, lotNumber, string.Empty, distancePrecision, coordinatePrecision, true, corrections, null, false, false);
            }
        }
    }

    /// <summary>
    /// Turns the last character of a lot number into a small sort and sequence number: a digit
    /// gives its value, a letter its position in the alphabet. "12B" gives 2, "7" gives 7 and "15"
    /// gives 5. Empty strings and any other trailing character give 0.
    /// </summary>
    private static int GetLetterIndex(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        char last = value[value.Length - 1];
        if (char.IsDigit(last))
        {
            return last - '0';
        }

        if (!char.IsLetter(last))
        {
            return 0;
        }

        return char.ToUpperInvariant(last) - 'A' + 1;
    }

    /// <summary>
    /// Writes a record, a tie line and boundary courses for each ValidationLayers polyline, in
    /// GetOrderedLayerPolylines order. Polylines with a blank or placeholder lot number are
    /// skipped. The layer counter has already advanced for them, so record indexes still count
    /// skipped polylines. The resultant segment lookup is shared across all polylines, so segments
    /// stored for earlier polylines remain in it for later ones.
    /// </summary>
    private static void AppendLayerRecords(
        XElement parent,
        CadDrawing drawing,
        Dictionary<string, string> entries,
        int precision,
        LdcCorrectionResolver corrections)
    {
        Dictionary<string, int> layerCounters = new(KeyComparer);
        Dictionary<string, LdcCorrectedSegmentData> resultantSegmentLookup = new(StringComparer.OrdinalIgnoreCase);

        foreach (ScPolyline polyline in GetOrderedLayerPolylines(drawing))
        {
            // Per-layer 1-based index, used by BuildLayerLotId when no composite id applies.
            int layerIndex = IncrementCounter(layerCounters, polyline.LayerName);
            string recordElementName = GetRecordElementName(polyline.LayerName);
            string courseElementName = GetCourseElementName(polyline.LayerName);
            IReadOnlyList<ScPoint> vertices = polyline.Vertices;
            List<string> xdataValues = GetXDataValues(polyline);
            string lotNumber = GetXDataValue(xdataValues, 0);
            if (string.IsNullOrWhiteSpace(lotNumber) || lotNumber.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string hasFugitive = GetXDataValue(xdataValues, 1);
            // Only three layers carry a point label. It is read from the third extended-data value
            // after prefix stripping, and placeholder labels become empty.
            string pointLabel = HasPointLabel(polyline.LayerName)
                ? NormalizePointLabel(StripPrefix(GetXDataValue(xdataValues, 2)))
                : string.Empty;
            string lotId = BuildLayerLotId(polyline.LayerName, lotNumber, pointLabel, layerIndex);
            string formattedLotNumber = FormatLotNumber(polyline.LayerName, lotNumber);

            XElement recordElement = new(
                recordElementName,
                new XElement(StringTable.but(), lotId),
                new XElement(StringTable.cS(), formattedLotNumber),
                new XElement(StringTable.tp(), pointLabel),
                new XElement(StringTable.jC(), hasFugitive),
                new XElement(StringTable.HH(), FormatVertices(vertices, 2)),
                new XElement(StringTable.hT(), FormatFixed(ComputeArea(polyline), 0)),
                new XElement(StringTable.BHo(), FormatFixed(ComputeArea(polyline), 8)));
            parent.Add(recordElement);

            // The reference keys are read in the opposite order from AppendLotRecords. The raw lot
            // number is used for the correction lookup, while the formatted one is written.
            AppendTieLine(parent, courseElementName, formattedLotNumber, pointLabel, ResolveNumber(entries, StringTable.buN(), StringTable.BrT()), ResolveNumber(entries, StringTable.bun(), StringTable.Brt()), vertices[0], precision, precision, false, corrections, lotNumber, true);
            // Because the shared lookup is passed, courses on layer StringTable.jF() store
            // reciprocal segments. GetLayerOrder ranks that layer before StringTable.jI() and
            // StringTable.jJ(), so its stored segments are already in the lookup when those layers
            // are processed. Reordering the layers would change what the lookup holds at each
            // point.
            AppendBoundaryCourses(parent, courseElementName, polyline, lotNumber, pointLabel, precision, precision, false, corrections, resultantSegmentLookup, false, true);
        }
    }

    /// <summary>
    /// Sorts by layer rank, then by the numeric sequence in the third extended-data value, then by
    /// the leading number of the lot, then by its suffix, then by spatial draw order. Values
    /// without a number sort after all numbered ones. Equal keys keep the drawing's order because
    /// LINQ ordering is stable.
    /// </summary>
    private static IEnumerable<ScPolyline> GetOrderedLayerPolylines(CadDrawing drawing)
    {
        return drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => ValidationLayers.Contains(polyline.LayerName))
            .OrderBy(polyline => GetLayerOrder(polyline.LayerName))
            .ThenBy(GetSequenceKey)
            .ThenBy(GetLotNumberKey)
            .ThenBy(GetLotSuffix, StringComparer.OrdinalIgnoreCase)
            .ThenBy(polyline => polyline.SpatialDrawOrder);
    }

    /// <summary>
    /// Writes the course from the reference point to a target vertex as corners 0 to 1. If a stored
    /// correction exists for the lot and point, it replaces the computed values: the distance is
    /// taken directly, and the bearing by rotating the corrected azimuth between the same two
    /// points.
    /// </summary>
    private static void AppendTieLine(
        XElement parent,
        string elementName,
        string lotNumber,
        string pointLabel,
        double referenceY,
        double referenceX,
        ScPoint target,
        int distancePrecision,
        int coordinatePrecision,
        bool fixedDistance,
        LdcCorrectionResolver corrections,
        string? correctionLotNumber = null,
        bool padDegrees = true)
    {
        ScPoint reference = new(referenceX, referenceY, 0d);
        double distance = Distance(reference, target);
        double azimuth = Bearing(reference, target);
        if (corrections.TryGetCorrectionByLotAndPoint(correctionLotNumber ?? lotNumber, target, out LdcCorrectedSegmentData correctedSegment))
        {
            if (correctedSegment.HasDistanceCorrection)
            {
                distance = correctedSegment.Distance;
            }

            // A bearing correction is applied only when a corrected bearing object is present as
            // well as flagged.
            if (correctedSegment.HasBearingCorrection && correctedSegment.Bearing is not null)
            {
                azimuth = GeoMath.RotateBearing(correctedSegment.Bearing.Azimuth, reference, target);
            }
        }

        DmsCoordinate bearing = ToDms(azimuth, false, padDegrees);
        parent.Add(new XElement(
            elementName,
            new XElement(StringTable.cS(), lotNumber),
            new XElement(StringTable.tp(), pointLabel),
            new XElement(StringTable.buU(), 0),
            new XElement(StringTable.buu(), 1),
            new XElement(StringTable.IA(), bearing.Hemisphere),
            new XElement(StringTable.buV(), bearing.Degree),
            new XElement(StringTable.buv(), bearing.Minute),
            new XElement(StringTable.Ib(), bearing.EastWest),
            new XElement(StringTable.IC(), FormatDistance(distance, distancePrecision, fixedDistance)),
            new XElement(StringTable.hZ(), FormatCoordinate(referenceY, coordinatePrecision)),
            new XElement(StringTable.hz(), FormatCoordinate(referenceX, coordinatePrecision))));
    }

    /// <summary>
    /// Writes one course element per corner segment, from its start corner to its end corner, using
    /// the start point's coordinates. Distance and azimuth come from SegmentCorrector, given the
    /// segment's correction index and the vertex count. Courses are stored back as reciprocal
    /// segments only on layer StringTable.jF(), and only when a lookup was passed.
    /// </summary>
    private static void AppendBoundaryCourses(
        XElement parent,
        string elementName,
        ScPolyline polyline,
        string lotNumber,
        string pointLabel,
        int distancePrecision,
        int coordinatePrecision,
        bool fixedDistance,
        LdcCorrectionResolver corrections,
        Dictionary<string, LdcCorrectedSegmentData>? resultantSegmentLookup = null,
        bool reverse = false,
        bool padDegrees = true)
    {
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        IReadOnlyList<DlsdCornerSegment> segments = GetCornerSegments(polyline, reverse);
        for (int index = 0; index < segments.Count; index++)
        {
            DlsdCornerSegment segment = segments[index];
            ScPoint start = segment.Start;
            ScPoint end = segment.End;
            PolarMeasurement measurement = SegmentCorrector.ResolveCorrectedSegment(start, end, polyline.LayerName, lotNumber, pointLabel, segment.CorrectionSegmentIndex, vertices.Count, corrections, resultantSegmentLookup);
            double distance = measurement.Distance;
            double azimuth = measurement.Azimuth;
            DmsCoordinate bearing = ToDms(azimuth, false, padDegrees);

            parent.Add(new XElement(
                elementName,
                new XElement(StringTable.cS(), FormatLotNumber(polyline.LayerName, lotNumber)),
                new XElement(StringTable.tp(), pointLabel),
                new XElement(StringTable.buU(), segment.FromCorner),
                new XElement(StringTable.buu(), segment.ToCorner),
                new XElement(StringTable.IA(), bearing.Hemisphere),
                new XElement(StringTable.buV(), bearing.Degree),
                new XElement(StringTable.buv(), bearing.Minute),
                new XElement(StringTable.Ib(), bearing.EastWest),
                new XElement(StringTable.IC(), FormatDistance(distance, distancePrecision, fixedDistance)),
                new XElement(StringTable.hZ(), FormatCoordinate(GetY(start), coordinatePrecision)),
                new XElement(StringTable.hz(), FormatCoordinate(GetX(start), coordinatePrecision))));

            if (polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) && resultantSegmentLookup != null)
            {
                SegmentCorrector.StoreReciprocalSegments(resultantSegmentLookup, start, end, distance, azimuth);
            }
        }
    }

    /// <summary>
    /// Builds one segment per entry in CornerIndexing's index list for the chosen direction. The
    /// position in that list becomes the correction segment index.
    /// </summary>
    private static IReadOnlyList<DlsdCornerSegment> GetCornerSegments(ScPolyline polyline, bool reverse)
    {
        IReadOnlyList<int> indices = CornerIndexing.GetIndexList(polyline, reverse);
        List<DlsdCornerSegment> segments = [];
        for (int index = 0; index < indices.Count; index++)
        {
            EdgeLink link = CornerIndexing.GetLocatedCornerSegment(polyline, index, reverse);
            segments.Add(new DlsdCornerSegment(link.Start, link.End, link.FromCorner, link.ToCorner, index));
        }

        return segments;
    }

    /// <summary>
    /// Emits one element per line entity on layer StringTable.bnZ(). Its start and end coordinates
    /// are held as a single text value at full invariant precision.
    /// </summary>
    private static void AppendLines(XElement root, CadDrawing drawing)
    {
        foreach (ScLine line in drawing.Entities.OfType<ScLine>().Where(candidate => candidate.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase)))
        {
            string text = StringTable.buw() + FormatCoordinateText(GetX(line.Start)) + StringTable.bDQ() + FormatCoordinateText(GetY(line.Start)) + StringTable.BBj() + FormatCoordinateText(GetX(line.End)) + StringTable.bDQ() + FormatCoordinateText(GetY(line.End)) + StringTable.Bbb();
            root.Add(new XElement(StringTable.buW(), new XElement(StringTable.HH(), text)));
        }
    }

    /// <summary>
    /// Emits each text on layer StringTable.bbI() with its insertion point and its angle measured
    /// the other way round. A rotation of 30 becomes 360 - 30 = 330 before normalizing and rounding
    /// to a whole number.
    /// </summary>
    private static void AppendTexts(XElement root, CadDrawing drawing, int coordinatePrecision)
    {
        foreach (ScText text in drawing.Entities.OfType<ScText>().Where(candidate => candidate.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase)))
        {
            root.Add(new XElement(
                StringTable.atx(),
                new XElement(StringTable.BRo(), text.TextString),
                new XElement(StringTable.hZ(), FormatCoordinateText(GetY(text.InsertionPoint))),
                new XElement(StringTable.hz(), FormatCoordinateText(GetX(text.InsertionPoint))),
                new XElement(StringTable.KF(), FormatRounded(NormalizeAngle(360d - text.RotationDegrees), 0))));
        }
    }

    /// <summary>
    /// Runs only when the traverse switch equals StringTable.iZ(). Each polyline on layer
    /// StringTable.bPw() with at least two points yields a numbered record of area, path length,
    /// misclosure, ratio and closing deltas, followed by its courses. Numbering starts at 1 and
    /// counts only the records written.
    /// </summary>
    private static void AppendTraverseRecords(XElement root, CadDrawing drawing, Dictionary<string, string> entries)
    {
        if (!ResolveValue(entries, StringTable.buX(), StringTable.Bqh()).Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        bool includeSeconds = ResolveValue(entries, StringTable.BnE(), StringTable.Bqh()) == StringTable.bPm();
        // Falls back to 2 when the setting is missing or not an integer. Where FormatRoundedFixed
        // is used, the value is clamped to 0–8.
        int precision = int.TryParse(ResolveValue(entries, StringTable.BnF(), StringTable.Bqh()), NumberStyles.Integer, Invariant, out int parsedPrecision) ? parsedPrecision : 2;
        int recordNo = 1;
        foreach (ScPolyline polyline in drawing.Entities.OfType<ScPolyline>().Where(candidate => candidate.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase)))
        {
            // A closed polyline gets its first point repeated at the end, so its last-to-first gap
            // below is usually zero.
            List<ScPoint> points = GetClosedVertices(polyline);
            if (points.Count < 2)
            {
                continue;
            }

            double pathLength = ComputePathLength(points);
            double area = ComputeArea(polyline);
            double deltaY = GetY(points[points.Count - 1]) - GetY(points[0]);
            double deltaX = GetX(points[points.Count - 1]) - GetX(points[0]);
            double closure = Math.Sqrt(deltaY * deltaY + deltaX * deltaX);
            // The ratio is truncated: a path of 1000 with a closure of 0.25 gives 4000. A zero
            // closure gives 0 instead of dividing.
            int ratio = closure > 0d ? (int)(pathLength / closure) : 0;
            // Without a stored survey date, the current date in invariant format is used.
            string surveyDate = ResolveValue(entries, StringTable.BFZ(), DateTime.Today.ToString(Invariant));

            root.Add(new XElement(
                StringTable.bux(),
                new XElement(StringTable.cS(), recordNo.ToString(Invariant)),
                new XElement(StringTable.hT(), FormatFixed(area, 2)),
                new XElement(StringTable.buY(), StringTable.n()),
                new XElement(StringTable.buy(), StringTable.n()),
                new XElement(StringTable.BFZ(), surveyDate + StringTable.buZ()),
                new XElement(StringTable.gJ(), FormatFixed(pathLength, precision)),
                new XElement(StringTable.buz(), FormatFixed(closure, precision)),
                new XElement(StringTable.bVA(), ratio.ToString(Invariant)),
                new XElement(StringTable.bVa(), FormatRoundedFixed(deltaY, precision)),
                new XElement(StringTable.bVB(), FormatRoundedFixed(deltaX, precision)),
                new XElement(StringTable.BHo(), StringTable.n()),
                new XElement(StringTable.bVb(), StringTable.n()),
                new XElement(StringTable.but(), StringTable.BBQ() + recordNo)));
            AppendTraverseCourses(root, points, recordNo, precision, includeSeconds);
            recordNo++;
        }
    }

    /// <summary>
    /// Writes the courses of one traverse. The first course sits at the first point with blank
    /// bearing and distance. Each middle point gets a course numbered from 2 onward, and a closing
    /// course leads to the last point. Each bearing is the reverse of the forward bearing, so 45
    /// becomes (45 + 180) % 360 = 225. At least two points are needed; with exactly two, the middle
    /// loop does not run.
    /// </summary>
    private static void AppendTraverseCourses(XElement root, IReadOnlyList<ScPoint> points, int recordNo, int precision, bool includeSeconds)
    {
        int lastIndex = points.Count - 1;
        ScPoint first = points[0];
        ScPoint last = points[points.Count - 1];
        root.Add(CreateCourseElement(recordNo, 1, StringTable.n(), StringTable.n(), includeSeconds ? StringTable.n() : null, StringTable.n(), first, StringTable.n(), StringTable.n(), precision));

        for (int index = 1; index < lastIndex; index++)
        {
            ScPoint previous = points[index - 1];
            ScPoint current = points[index];
            double deltaX = GetX(current) - GetX(previous);
            double deltaY = GetY(current) - GetY(previous);
            double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            (string degrees, string minutes, string? seconds) = ToDegreeMinuteStrings((Bearing(previous, current) + 180d) % 360d, includeSeconds);
            root.Add(CreateCourseElement(recordNo, index + 1, degrees, minutes, seconds, FormatRounded(length, precision), current, FormatRoundedFixed(deltaX, precision), FormatRoundedFixed(deltaY, precision), precision));
        }

        ScPoint beforeLast = points[lastIndex - 1];
        double closingDeltaX = GetX(last) - GetX(beforeLast);
        double closingDeltaY = GetY(last) - GetY(beforeLast);
        double closingLength = Math.Sqrt(closingDeltaX * closingDeltaX + closingDeltaY * closingDeltaY);
        (string closingDegrees, string closingMinutes, string? closingSeconds) = ToDegreeMinuteStrings((Bearing(beforeLast, last) + 180d) % 360d, includeSeconds);
        // The closing course reuses course number 1.
        root.Add(CreateCourseElement(recordNo, 1, closingDegrees, closingMinutes, closingSeconds, FormatRounded(closingLength, precision), last, FormatRoundedFixed(closingDeltaX, precision), FormatRoundedFixed(closingDeltaY, precision), precision));
    }

    /// <summary>
    /// Clamps digits to 0–8, rounds half away from zero and prints the invariant form. 12.5 with 0
    /// digits gives "13", and -0.004 with 2 digits prints "0".
    /// </summary>
    private static string FormatRoundedFixed(double value, int digits)
    {
        digits = Math.Clamp(digits, 0, 8);
        double rounded = Math.Round(value, digits, MidpointRounding.AwayFromZero);
        if (rounded == 0d)
        {
            // Avoids printing a negative zero.
            rounded = 0d;
        }

        return rounded.ToString(Invariant);
    }

    /// <summary>
    /// The seconds element is added only when a value is given, so records without seconds lack
    /// that element rather than holding an empty one. The point coordinates are printed at full
    /// precision.
    /// </summary>
    private static XElement CreateCourseElement(int recordNo, int courseNo, string degrees, string minutes, string? second, string distance, ScPoint point, string deltaX, string deltaY, int precision)
    {
        XElement course = new(
            StringTable.bVC(),
            new XElement(StringTable.cS(), recordNo.ToString(Invariant)),
            new XElement(StringTable.buU(), courseNo.ToString(Invariant)),
            new XElement(StringTable.buV(), degrees),
            new XElement(StringTable.buv(), minutes));
        if (second != null)
        {
            course.Add(new XElement(StringTable.bVc(), second));
        }

        course.Add(
            new XElement(StringTable.IC(), distance),
            new XElement(StringTable.hZ(), GetY(point).ToString(Invariant)),
            new XElement(StringTable.hz(), GetX(point).ToString(Invariant)),
            new XElement(StringTable.bVD(), deltaX),
            new XElement(StringTable.YG(), deltaY));
        return course;
    }

    /// <summary>
    /// Splits a decimal angle into whole degrees, minutes and optional seconds, carrying rounding
    /// overflow upward. Without seconds, 123.9999 gives 59.994 minutes, which rounds to 60 and
    /// carries to 124 degrees 0 minutes. A carry past 359 wraps to 0. Seconds are null when not
    /// requested.
    /// </summary>
    private static (string Degrees, string Minutes, string? Seconds) ToDegreeMinuteStrings(double angle, bool includeSeconds)
    {
        int degrees = (int)angle;
        double fraction = angle - degrees;
        int minutes;
        int seconds = 0;
        if (includeSeconds)
        {
            double totalMinutes = fraction * 60d;
            minutes = (int)totalMinutes;
            // Seconds that round to 60 carry into minutes, and the check below may carry again
            // into degrees.
            seconds = (int)Math.Round((totalMinutes - minutes) * 60d);
            if (seconds >= 60)
            {
                seconds = 0;
                minutes++;
            }
        }
        else
        {
            minutes = (int)Math.Round(fraction * 60d);
        }

        if (minutes >= 60)
        {
            minutes = 0;
            degrees++;
            if (degrees >= 360)
            {
                degrees = 0;
            }
        }

        return (degrees.ToString(Invariant), minutes.ToString(Invariant), includeSeconds ? seconds.ToString(Invariant) : null);
    }

    /// <summary>
    /// Writes closure records like AppendTraverseRecords, but for the layered document. Numbering
    /// starts at 1, the lot number comes from the polyline's extended data, and zeros fill fields
    /// that traverse records write as StringTable.n(). When seconds are included, distances use
    /// fixed formatting and a ratio element is added. The only call in this class passes true.
    /// </summary>
    private static void AppendClosureRecords(XElement root, CadDrawing drawing, Dictionary<string, string> entries, int distancePrecision, int coordinatePrecision, bool includeSeconds)
    {
        if (!ResolveValue(entries, StringTable.buX(), StringTable.Bqh()).Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        int recordNo = 0;
        foreach (ScPolyline polyline in drawing.Entities.OfType<ScPolyline>().Where(candidate => candidate.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase)))
        {
            List<ScPoint> points = GetClosedVertices(polyline);
            if (points.Count < 2)
            {
                continue;
            }

            recordNo++;
            double pathLength = ComputePathLength(points);
            double closure = Distance(points[points.Count - 1], points[0]);
            double deltaY = GetY(points[points.Count - 1]) - GetY(points[0]);
            double deltaX = GetX(points[points.Count - 1]) - GetX(points[0]);
            string surveyDate = ResolveValue(entries, StringTable.BFZ(), DateTime.Today.ToString(Invariant));

            XElement record = new(
                StringTable.bux(),
                new XElement(StringTable.cS(), GetXDataValue(GetXDataValues(polyline), 0)),
                new XElement(StringTable.hT(), FormatFixed(ComputeArea(polyline), 2)),
                new XElement(StringTable.buY(), 0),
                new XElement(StringTable.buy(), 0),
                new XElement(StringTable.BFZ(), surveyDate + StringTable.buZ()),
                new XElement(StringTable.gJ(), FormatDistance(pathLength, distancePrecision, !includeSeconds)),
                new XElement(StringTable.buz(), FormatDistance(closure, distancePrecision, !includeSeconds)));
            if (includeSeconds)
            {
                // The ratio is rounded to even: a path of 1000 and a closure of 0.3 give 3333. A
                // closure of 1e-7 or less gets StringTable.n() instead.
                string ratio = closure <= 1e-07
                    ? StringTable.n()
                    : Math.Round(pathLength / closure, 0, MidpointRounding.ToEven).ToString(Invariant);
                record.Add(new XElement(StringTable.bVA(), ratio));
            }

            record.Add(
                new XElement(StringTable.bVa(), FormatDistance(deltaY, distancePrecision, !includeSeconds)),
                new XElement(StringTable.bVB(), FormatDistance(deltaX, distancePrecision, !includeSeconds)),
                new XElement(StringTable.BHo(), 0),
                new XElement(StringTable.bVb(), 0),
                new XElement(StringTable.but(), StringTable.BBQ() + recordNo));
            root.Add(record);
            AppendClosureCourses(root, points, distancePrecision, coordinatePrecision, includeSeconds);
        }
    }

    /// <summary>
    /// Writes a starting course from corner 0 to 1 at the first point, with zero bearing and
    /// distance, then one course per segment. The last segment points back to corner 1, so five
    /// points forming a closed ring of four corners give 1→2, 2→3, 3→4, 4→1. Empty input writes
    /// nothing.
    /// </summary>
    private static void AppendClosureCourses(XElement root, IReadOnlyList<ScPoint> points, int distancePrecision, int coordinatePrecision, bool includeSeconds)
    {
        if (points.Count == 0)
        {
            return;
        }

        ScPoint first = points[0];
        root.Add(new XElement(
            StringTable.bVC(),
            new XElement(StringTable.buU(), 0),
            new XElement(StringTable.buu(), 1),
            new XElement(StringTable.IA(), string.Empty),
            new XElement(StringTable.buV(), 0),
            new XElement(StringTable.buv(), 0),
            includeSeconds ? new XElement(StringTable.bVc(), 0) : null,
            new XElement(StringTable.Ib(), string.Empty),
            new XElement(StringTable.IC(), FormatDistance(0d, distancePrecision, true)),
            new XElement(StringTable.hZ(), FormatCoordinate(GetY(first), coordinatePrecision)),
            new XElement(StringTable.hz(), FormatCoordinate(GetX(first), coordinatePrecision))));

        for (int index = 1; index < points.Count; index++)
        {
            ScPoint previous = points[index - 1];
            ScPoint current = points[index];
            // Seconds are requested from the quadrant conversion exactly when the seconds element
            // is written.
            DmsCoordinate bearing = ToDms(Bearing(previous, current), includeSeconds, true);
            int toCorner = index == points.Count - 1 ? 1 : index + 1;
            root.Add(new XElement(
                StringTable.bVC(),
                new XElement(StringTable.buU(), index),
                new XElement(StringTable.buu(), toCorner),
                new XElement(StringTable.IA(), bearing.Hemisphere),
                new XElement(StringTable.buV(), bearing.Degree),
                new XElement(StringTable.buv(), bearing.Minute),
                includeSeconds ? new XElement(StringTable.bVc(), bearing.Second) : null,
                new XElement(StringTable.Ib(), bearing.EastWest),
                new XElement(StringTable.IC(), FormatRounded(Distance(previous, current), distancePrecision)),
                new XElement(StringTable.hZ(), FormatCoordinate(GetY(current), coordinatePrecision)),
                new XElement(StringTable.hz(), FormatCoordinate(GetX(current), coordinatePrecision))));
        }
    }

    /// <summary>
    /// Flattens the sourced entries to plain strings, keeping the same case-insensitive key
    /// matching.
    /// </summary>
    private static Dictionary<string, string> BuildMetadataEntries(CadNodSidecarData sidecar)
    {
        return BuildSourcedEntries(sidecar).ToDictionary(
            entry => entry.Key,
            entry => entry.Value.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Layers the metadata so that later sources override earlier ones for the same key. The order
    /// is top-level key-value data, each named dictionary, each SeltaNoData item that is a
    /// dictionary or JSON object, the defaults and sidecar records, and finally the
    /// StringTable.boq() dictionary again, so its values win. Each value records a source name,
    /// with the dictionary or item key appended where there is one.
    /// </summary>
    private static Dictionary<string, SourcedValue> BuildSourcedEntries(CadNodSidecarData sidecar)
    {
        Dictionary<string, SourcedValue> entries = new(StringComparer.OrdinalIgnoreCase);
        AddObjectValues(sidecar.KeyValueData, entries, StringTable.bVd());

        foreach (KeyValuePair<string, Dictionary<string, object>> dictionary in sidecar.Dictionaries)
        {
            AddObjectValues(dictionary.Value, entries, StringTable.bVE() + dictionary.Key);
        }

        foreach (KeyValuePair<string, object> item in sidecar.SeltaNoData)
        {
            AddObjectValues(item.Value, entries, StringTable.bVe() + item.Key);
        }

        AddSourcedSidecarValues(sidecar, entries);
        if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out Dictionary<string, object>? seltaNo))
        {
            AddObjectValues(seltaNo, entries, StringTable.bVF());
        }

        return entries;
    }

    /// <summary>
    /// Applies the same layering as AddSourcedSidecarValues to a plain string dictionary. Defaults
    /// and well-known values are merged only when non-blank. The two named records are merged even
    /// when blank, so a blank in either of them overwrites a default.
    /// </summary>
    internal static void AddSidecarValues(CadNodSidecarData sidecar, Dictionary<string, string> destination)
    {
        MergeValues(destination, CreateMetadataDefaults(), false);
        MergeValues(destination, SidecarStore.CollectStringValues(sidecar, StringTable.pl()), true);
        MergeValues(destination, SidecarStore.CollectStringValues(sidecar, StringTable.aYc()), true);
        MergeValues(destination, SidecarStore.CollectWellKnownValues(sidecar), false);
    }

    /// <summary>
    /// Same four sources and flags as AddSidecarValues, each tagged with its own source name.
    /// </summary>
    private static void AddSourcedSidecarValues(CadNodSidecarData sidecar, Dictionary<string, SourcedValue> destination)
    {
        MergeSourcedValues(destination, CreateMetadataDefaults(), StringTable.bVf(), false);
        MergeSourcedValues(destination, SidecarStore.CollectStringValues(sidecar, StringTable.pl()), StringTable.bVG(), true);
        MergeSourcedValues(destination, SidecarStore.CollectStringValues(sidecar, StringTable.aYc()), StringTable.bVg(), true);
        MergeSourcedValues(destination, SidecarStore.CollectWellKnownValues(sidecar), StringTable.bVH(), false);
    }

    /// <summary>
    /// Checks the listed sidecar records in order; the first one with a non-blank value for
    /// StringTable.bUM() decides. The result is true unless that value equals StringTable.iy()
    /// ignoring case. If no record has one, the merged entries decide the same way, with a missing
    /// value counting as StringTable.iZ().
    /// </summary>
    private static bool CadAlreadyAppliesCorrections(CadNodSidecarData sidecar, IReadOnlyDictionary<string, string> entries)
    {
        foreach (string recordName in new[]
        {
            StringTable.bVh(),
            StringTable.bUT(),
            StringTable.bUx(),
            StringTable.bOb(),
            StringTable.pl(),
            StringTable.axi(),
            StringTable.aYc()
        })
        {
            string value = ResolveValue(SidecarStore.CollectSurveyValues(sidecar, recordName), StringTable.bUM(), string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return !value.Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase);
            }
        }

        return !ResolveValue(entries, StringTable.bUM(), StringTable.iZ()).Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Baseline settings, merged first so that any sidecar value can override them. They seed eight
    /// keys, among them the precision keys read by ResolvePrecision, the keys AppendTraverseRecords
    /// reads and the correction switch.
    /// </summary>
    private static Dictionary<string, string> CreateMetadataDefaults()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.BNz()] = StringTable.aZr(),
            [StringTable.BNZ()] = StringTable.aZr(),
            [StringTable.Bnb()] = StringTable.bPM(),
            [StringTable.BnE()] = StringTable.bPM(),
            [StringTable.BnF()] = StringTable.aZr(),
            [StringTable.buX()] = StringTable.iZ(),
            [StringTable.bUM()] = StringTable.iZ(),
            [StringTable.apP()] = StringTable.Wg()
        };
    }

    /// <summary>
    /// Overwrites existing keys. When includeEmpty is false, blank source values leave the
    /// destination untouched. Null values are stored as empty strings.
    /// </summary>
    private static void MergeValues(Dictionary<string, string> destination, IReadOnlyDictionary<string, string> source, bool includeEmpty)
    {
        foreach (KeyValuePair<string, string> item in source)
        {
            if (!string.IsNullOrWhiteSpace(item.Value) || includeEmpty)
            {
                destination[item.Key] = item.Value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Same as MergeValues, but wraps each value together with the given source name.
    /// </summary>
    private static void MergeSourcedValues(Dictionary<string, SourcedValue> destination, IReadOnlyDictionary<string, string> source, string sourceName, bool includeEmpty)
    {
        foreach (KeyValuePair<string, string> item in source)
        {
            if (!string.IsNullOrWhiteSpace(item.Value) || includeEmpty)
            {
                destination[item.Key] = new SourcedValue(item.Value ?? string.Empty, sourceName);
            }
        }
    }

    /// <summary>
    /// A missing or blank value gives the fallback with its fallback source; otherwise the result
    /// is the trimmed value with its recorded source.
    /// </summary>
    private static XmlMetadataValue ResolveSourcedValue(IReadOnlyDictionary<string, SourcedValue> entries, string key, string fallback, string fallbackSource)
    {
        if (!entries.TryGetValue(key, out SourcedValue entry) || string.IsNullOrWhiteSpace(entry.Value))
        {
            return new XmlMetadataValue(fallback, fallbackSource);
        }

        return new XmlMetadataValue(entry.Value.Trim(), entry.Source);
    }

    private static int CountPolylineLayer(CadDrawing drawing, string layerName)
    {
        return drawing.Entities.OfType<ScPolyline>().Count(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasUsableLotIdentifier(Dictionary<string, string> entries)
    {
        return ExportableSurveyKeys.Any(key => entries.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Records each problem separately, so one polyline can contribute several. The checks are:
    /// fewer than three vertices, a non-finite coordinate, a blank lot number (first extended-data
    /// value) and, optionally, a blank second value. Each message starts with the layer name and
    /// handle.
    /// </summary>
    private static List<string> CollectValidationProblems(IEnumerable<ScPolyline> polylines, bool requireFugitiveValue = true)
    {
        List<string> problems = [];
        foreach (ScPolyline polyline in polylines)
        {
            string label = polyline.LayerName + StringTable.bVI() + polyline.Handle;
            if (polyline.Vertices.Count < 3)
            {
                problems.Add(label + StringTable.bVi());
            }

            if (polyline.Vertices.Any(point => !IsFinite(GetX(point)) || !IsFinite(GetY(point))))
            {
                problems.Add(label + StringTable.bVJ());
            }

            List<string> xdataValues = GetXDataValues(polyline);
            if (string.IsNullOrWhiteSpace(GetXDataValue(xdataValues, 0)))
            {
                problems.Add(label + StringTable.bVj());
            }

            if (requireFugitiveValue && string.IsNullOrWhiteSpace(GetXDataValue(xdataValues, 1)))
            {
                problems.Add(label + StringTable.bVK());
            }
        }

        return problems;
    }

    /// <summary>
    /// Copies a plain dictionary or a JSON object into the destination under the given source name,
    /// overwriting existing keys. Any other shape, including a JSON array or null, adds nothing.
    /// </summary>
    private static void AddObjectValues(object? source, Dictionary<string, SourcedValue> destination, string sourceName)
    {
        if (source is Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> item in dictionary)
            {
                destination[item.Key] = new SourcedValue(ConvertValue(item.Value), sourceName);
            }

            return;
        }

        if (source is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            destination[property.Name] = new SourcedValue(ConvertValue(property.Value), sourceName);
        }
    }

    /// <summary>
    /// Converts a value to text: null becomes empty, a JSON string its content, other JSON its raw
    /// text. Everything else goes through invariant conversion, so 1.5 becomes "1.5" regardless of
    /// locale.
    /// </summary>
    private static string ConvertValue(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => Convert.ToString(value, Invariant) ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the key is missing or the value is blank.
    /// Keys match by the dictionary's own comparer.
    /// </summary>
    private static string ResolveValue(IReadOnlyDictionary<string, string> entries, string key, string fallback = "")
    {
        if (!entries.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Trim();
    }

    /// <summary>
    /// Tries the first key, then the second, in invariant form with thousands separators and
    /// exponents allowed, so "1,234.5" parses as 1234.5. If neither parses, the result is 0.
    /// </summary>
    private static double ResolveNumber(Dictionary<string, string> entries, string key, string fallbackKey)
    {
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        if (double.TryParse(ResolveValue(entries, key, StringTable.Bqh()), styles, Invariant, out double parsed))
        {
            return parsed;
        }

        return double.TryParse(ResolveValue(entries, fallbackKey, StringTable.Bqh()), styles, Invariant, out parsed)
            ? parsed
            : 0d;
    }

    /// <summary>
    /// Returns the first value that parses as an integer, clamped to 0–8: "12" gives 8 and "-1"
    /// gives 0. If none parse, the default is 2.
    /// </summary>
    private static int ResolvePrecision(Dictionary<string, string> entries, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (int.TryParse(ResolveValue(entries, key, StringTable.Bqh()), NumberStyles.Integer, Invariant, out int parsed))
            {
                return Math.Clamp(parsed, 0, 8);
            }
        }

        return 2;
    }

    /// <summary>
    /// Returns the new count, with a missing counter starting from 0, so the first call for a layer
    /// gives 1.
    /// </summary>
    private static int IncrementCounter(Dictionary<string, int> counters, string layerName)
    {
        counters.TryGetValue(layerName, out int nextIndex);
        nextIndex++;
        counters[layerName] = nextIndex;
        return nextIndex;
    }

    /// <summary>
    /// Keeps only string items (group code 1000) with non-blank text, trimmed and in order. Blank
    /// items are dropped, so every position after a blank shifts down by one.
    /// </summary>
    private static List<string> GetXDataValues(ScEntity entity)
    {
        if (entity.XData.Items.Count == 0)
        {
            return [];
        }

        return entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();
    }

    /// <summary>
    /// When the first value starts with StringTable.Bbh() and yields a named field for positions 0
    /// to 2, that field is used. Otherwise the positional value is used, and an out-of-range index
    /// gives an empty string.
    /// </summary>
    private static string GetXDataValue(IReadOnlyList<string> values, int index)
    {
        if (values.Count > 0 && TryReadJsonField(values[0], index, out string? jsonValue))
        {
            return jsonValue ?? string.Empty;
        }

        if (index < 0 || index >= values.Count)
        {
            return string.Empty;
        }

        return values[index];
    }

    private static string StripPrefix(string value)
    {
        // Removes one leading StringTable.bVk() prefix, ignoring case, then trims. Other values
        // are only trimmed.
        if (value.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase))
        {
            int prefixLength = StringTable.bVk().Length;
            return value.Substring(prefixLength, value.Length - prefixLength).Trim();
        }

        return value.Trim();
    }

    private static string NormalizePointLabel(string value)
    {
        string normalized = value.Trim();
        if (!IsPlaceholderLabel(normalized))
        {
            return normalized;
        }

        return string.Empty;
    }

    /// <summary>
    /// Values treated as empty point labels, compared ignoring case.
    /// </summary>
    private static bool IsPlaceholderLabel(string value)
    {
        return value.Equals(StringTable.aNx(), StringComparison.OrdinalIgnoreCase) ||
            value.Equals(StringTable.bST(), StringComparison.OrdinalIgnoreCase) ||
            value.Equals(StringTable.bSt(), StringComparison.OrdinalIgnoreCase) ||
            value.Equals(StringTable.BBk(), StringComparison.OrdinalIgnoreCase) ||
            value.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up position 0, 1 or 2 through a list of candidate property names, tried in list order.
    /// The first matching property ends the search; if its value is blank, the method returns false
    /// without trying later names. Text that does not start with the marker or fails to parse as
    /// JSON also returns false, and so does any other index.
    /// </summary>
    private static bool TryReadJsonField(string text, int index, out string? result)
    {
        result = null;
        if (!text.TrimStart().StartsWith(StringTable.Bbh(), StringComparison.Ordinal))
        {
            return false;
        }

        string[] fieldNames = index switch
        {
            0 => [StringTable.bVL(), StringTable.cS(), StringTable.bVl(), StringTable.aKM(), StringTable.bVM()],
            1 => [StringTable.bVm(), StringTable.jC(), StringTable.bVN(), StringTable.bAY(), StringTable.bTC()],
            2 => [StringTable.bVn(), StringTable.tp(), StringTable.WJ(), StringTable.bVO()],
            _ => Array.Empty<string>()
        };
        if (fieldNames.Length == 0)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            foreach (string fieldName in fieldNames)
            {
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (property.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString()
                            : property.Value.ToString();
                        return !string.IsNullOrWhiteSpace(result);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// Two layers get a fixed prefix in front of the lot number, after their own decorations are
    /// removed; if removal leaves nothing, the trimmed original is used. All other layers get the
    /// trimmed lot number. Blank input is returned unchanged.
    /// </summary>
    private static string FormatLotNumber(string layerName, string lotNumber)
    {
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return lotNumber;
        }

        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            string stripped = StripLayerDecorations(lotNumber, layerName);
            return StringTable.bSr() + (string.IsNullOrWhiteSpace(stripped) ? lotNumber.Trim() : stripped);
        }

        if (layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            string stripped = StripLayerDecorations(lotNumber, layerName);
            return StringTable.bSS() + (string.IsNullOrWhiteSpace(stripped) ? lotNumber.Trim() : stripped);
        }

        return lotNumber.Trim();
    }

    /// <summary>
    /// Removes the layer's own pattern, ignoring case, then replaces matches of a shared pattern
    /// with StringTable.bDQ() and trims.
    /// </summary>
    private static string StripLayerDecorations(string value, string layerName)
    {
        string stripped = value.Trim();
        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            stripped = Regex.Replace(stripped, StringTable.bSv(), string.Empty, RegexOptions.IgnoreCase);
        }
        else if (layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            stripped = Regex.Replace(stripped, StringTable.bSV(), string.Empty, RegexOptions.IgnoreCase);
        }

        return Regex.Replace(stripped, StringTable.bPI(), StringTable.bDQ()).Trim();
    }

    /// <summary>
    /// Joins a layer prefix with the sequence. Unknown layers use the layer name itself as the
    /// prefix.
    /// </summary>
    private static string BuildLotId(string layerName, string sequence)
    {
        if (layerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.BBx() + sequence;
        }

        if (layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.aZl() + sequence;
        }

        if (layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.BBX() + sequence;
        }

        return layerName + sequence;
    }

    /// <summary>
    /// On layer StringTable.jF(), when both the lot number and the point label start with digits
    /// that fit an int, the id combines the two: lot "12A" with label "3" uses "12" and "3".
    /// Otherwise the id is the layer prefix plus the per-layer index, with StringTable.aZl() as the
    /// prefix for any other layer.
    /// </summary>
    private static string BuildLayerLotId(string layerName, string lotNumber, string pointLabel, int layerIndex)
    {
        if (layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(GetLeadingDigits(lotNumber), NumberStyles.Integer, Invariant, out _) &&
            int.TryParse(GetLeadingDigits(pointLabel), NumberStyles.Integer, Invariant, out _))
        {
            return StringTable.aZl() + GetLeadingDigits(lotNumber) + StringTable.BBu() + GetLeadingDigits(pointLabel);
        }

        string prefix;
        if (layerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            prefix = StringTable.BBu();
        }
        else if (layerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            prefix = StringTable.BBx();
        }
        else if (layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            prefix = StringTable.BBX();
        }
        else
        {
            prefix = StringTable.aZl();
        }

        return $"{prefix}{layerIndex}";
    }

    private static bool HasPointLabel(string layerName)
    {
        return layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) ||
            layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) ||
            layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// StringTable.jI() and StringTable.jJ() records share the StringTable.jF() element name, and
    /// StringTable.jq() maps to its own name. Every other layer uses the layer name itself.
    /// </summary>
    private static string GetRecordElementName(string layerName)
    {
        if (layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.BZW();
        }

        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) || layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.jF();
        }

        return layerName;
    }

    /// <summary>
    /// Three layers have their own course element name; all others share one.
    /// </summary>
    private static string GetCourseElementName(string layerName)
    {
        if (layerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bVo();
        }

        if (layerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bVP();
        }

        if (layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.bVp();
        }

        return StringTable.bVQ();
    }

    /// <summary>
    /// Rank used for the layered output; StringTable.jq() ranks before StringTable.jF(). Unknown
    /// layers get 99 and sort last.
    /// </summary>
    private static int GetLayerOrder(string layerName)
    {
        if (layerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (layerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        if (layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        return 99;
    }

    /// <summary>
    /// Reads the number at the start of the third extended-data value after prefix stripping. No
    /// leading digits, or too many to fit an int, give int.MaxValue, so such polylines sort last.
    /// </summary>
    private static int GetSequenceKey(ScPolyline polyline)
    {
        if (!int.TryParse(GetLeadingDigits(StripPrefix(GetXDataValue(GetXDataValues(polyline), 2))), NumberStyles.Integer, Invariant, out int sequence))
        {
            return int.MaxValue;
        }

        return sequence;
    }

    /// <summary>
    /// Reads the leading digits of the lot number the same way: without them the key is
    /// int.MaxValue.
    /// </summary>
    private static int GetLotNumberKey(ScPolyline polyline)
    {
        if (!int.TryParse(GetLeadingDigits(GetXDataValue(GetXDataValues(polyline), 0)), NumberStyles.Integer, Invariant, out int lotNumber))
        {
            return int.MaxValue;
        }

        return lotNumber;
    }

    /// <summary>
    /// Returns what follows the leading digits, trimmed: "12A" gives "A" and "12" gives an empty
    /// string.
    /// </summary>
    private static string GetLotSuffix(ScPolyline polyline)
    {
        string lotNumber = GetXDataValue(GetXDataValues(polyline), 0);
        string digits = GetLeadingDigits(lotNumber);
        if (digits.Length >= lotNumber.Length)
        {
            return string.Empty;
        }

        return lotNumber.Substring(digits.Length, lotNumber.Length - digits.Length).Trim();
    }

    /// <summary>
    /// Returns the run of digits at the start: "12A" gives "12" and "A12" gives an empty string.
    /// </summary>
    private static string GetLeadingDigits(string value)
    {
        int length = 0;
        while (length < value.Length && char.IsDigit(value[length]))
        {
            length++;
        }

        if (length != 0)
        {
            return value.Substring(0, length);
        }

        return string.Empty;
    }

    private static string FormatVertices(ScPolyline polyline, int? precision)
    {
        return FormatVertices(polyline.Vertices, precision);
    }

    /// <summary>
    /// Joins the vertices with the first one repeated at the end, so the ring is closed, and wraps
    /// them in fixed start and end text. An empty list gives a fixed text instead. With no
    /// precision, coordinates use full invariant text.
    /// </summary>
    private static string FormatVertices(IReadOnlyList<ScPoint> vertices, int? precision)
    {
        if (vertices.Count == 0)
        {
            return StringTable.bVq();
        }

        List<string> formatted = vertices.Select(point => FormatVertex(point, precision)).ToList();
        formatted.Add(FormatVertex(vertices[0], precision));
        return StringTable.bVR() + string.Join(StringTable.iR(), formatted) + StringTable.bVr();
    }

    private static string FormatVertex(ScPoint point, int? precision)
    {
        if (!precision.HasValue)
        {
            return FormatCoordinateText(GetX(point)) + StringTable.bDQ() + FormatCoordinateText(GetY(point));
        }

        return FormatFixed(GetX(point), precision.Value) + StringTable.bDQ() + FormatFixed(GetY(point), precision.Value);
    }

    /// <summary>
    /// Shoelace area measured from the first vertex as origin, which keeps the products small for
    /// large map coordinates. The polygon is closed implicitly and the sign is dropped. For the
    /// square (0,0),(2,0),(2,2),(0,2) the sum is 8, giving 4.
    /// </summary>
    private static double ComputeArea(ScPolyline polyline)
    {
        double doubleArea = 0d;
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        if (vertices.Count == 0)
        {
            return 0d;
        }

        double originX = GetX(vertices[0]);
        double originY = GetY(vertices[0]);
        for (int index = 0; index < vertices.Count; index++)
        {
            ScPoint current = vertices[index];
            ScPoint next = index == vertices.Count - 1 ? vertices[0] : vertices[index + 1];
            doubleArea += (GetX(current) - originX) * (GetY(next) - originY) - (GetX(next) - originX) * (GetY(current) - originY);
        }

        return Math.Abs(doubleArea) / 2d;
    }

    /// <summary>
    /// Sums the distances between consecutive points; fewer than two points give 0.
    /// </summary>
    private static double ComputePathLength(IReadOnlyList<ScPoint> points)
    {
        double length = 0d;
        for (int index = 1; index < points.Count; index++)
        {
            length += Distance(points[index - 1], points[index]);
        }

        return length;
    }

    /// <summary>
    /// Copies the vertices and, for a closed polyline whose ends are more than 0.0001 apart,
    /// repeats the first vertex at the end. Open polylines and rings that already end where they
    /// start are returned as they are.
    /// </summary>
    private static List<ScPoint> GetClosedVertices(ScPolyline polyline)
    {
        List<ScPoint> points = polyline.Vertices.ToList();
        if (polyline.IsClosed && points.Count > 0 && Distance(points[0], points[points.Count - 1]) > 0.0001)
        {
            points.Add(points[0]);
        }

        return points;
    }

    private static double Bearing(ScPoint start, ScPoint end)
    {
        return GeoMath.Bearing(start, end);
    }

    /// <summary>
    /// Converts an azimuth into hemisphere, degrees, minutes, seconds and east-west parts through
    /// GeoMath, all printed in invariant form.
    /// </summary>
    private static DmsCoordinate ToDms(double azimuth, bool includeSeconds = false, bool padDegrees = true)
    {
        DegreeMinuteSecond dms = GeoMath.QuadrantToDms(azimuth, includeSeconds);
        return new DmsCoordinate(
            dms.NS,
            padDegrees ? dms.Degree.ToString(Invariant) : dms.Degree.ToString(Invariant),
            dms.Minute.ToString(Invariant),
            dms.Second.ToString(Invariant),
            dms.EW);
    }

    /// <summary>
    /// The third argument chooses the rounding formatter when true and the fixed formatter when
    /// false.
    /// </summary>
    private static string FormatDistance(double value, int digits, bool rounded)
    {
        if (!rounded)
        {
            return FormatFixed(value, digits);
        }

        return FormatRounded(value, digits);
    }

    private static string FormatRounded(double value, int digits)
    {
        return GeoMath.FormatRounded(value, digits);
    }

    private static string FormatFixed(double value, int digits)
    {
        return value.ToString(Invariant);
    }

    /// <summary>
    /// Clamps digits to 0–10 and rounds half away from zero, so 12.5 with 0 digits gives "13" and
    /// -12.5 gives "-13".
    /// </summary>
    private static string FormatCoordinate(double value, int digits)
    {
        digits = Math.Clamp(digits, 0, 10);
        return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString(Invariant);
    }

    private static string FormatCoordinateText(double value)
    {
        return value.ToString(Invariant);
    }

    private static double Distance(ScPoint start, ScPoint end)
    {
        return GeoMath.Distance(start, end);
    }

    private static double GetX(ScPoint point)
    {
        return point.PreciseX;
    }

    private static double GetY(ScPoint point)
    {
        return point.PreciseY;
    }

    private static double NormalizeAngle(double angle)
    {
        return GeoMath.NormalizeAngle(angle);
    }

    /// <summary>
    /// True for ordinary numbers; NaN and both infinities fail.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Text parts of a quadrant bearing, ready for XML output.
    /// </summary>
    private readonly record struct DmsCoordinate(string Hemisphere, string Degree, string Minute, string Second, string EastWest);

    /// <summary>
    /// A metadata value paired with the name of the source that supplied it; BuildSurveyInfo uses
    /// it to report where each value came from.
    /// </summary>
    private readonly record struct SourcedValue(string Value, string Source);
}
