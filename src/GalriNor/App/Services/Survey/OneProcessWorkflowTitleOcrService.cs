using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.LotAdjustment;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using ParcelImport;
using Subdivision;
using TiePoints;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// The title step of the one-process workflow: every rendered page of the title goes through OCR,
/// the title fields are extracted from the pages that gave text, and the reviewed record is saved
/// as a JSON file beside the drawing, with its path kept in the drawing's sidecar data.
/// </summary>
public sealed class OneProcessWorkflowTitleOcrService
{
    /// <summary>
    /// These codes are returned in place of display text. NoText covers both a page that gave blank
    /// text and a run where no page gave text.
    /// </summary>
    private const string NoTitlePages = nameof(NoTitlePages);
    private const string NoText = nameof(NoText);
    private const string NoDrawingFolder = nameof(NoDrawingFolder);
    private const string SidecarListName = "TitleOcr";
    private const string JsonFileName = "TitleTechDesc.json";

    private readonly VisionOcrService ocr;
    private readonly TitleOcrExtractor extractor;

    public OneProcessWorkflowTitleOcrService(VisionOcrService? ocr = null, TitleOcrExtractor? extractor = null)
    {
        this.ocr = ocr ?? new VisionOcrService();
        this.extractor = extractor ?? new TitleOcrExtractor();
    }

    public async Task<OneProcessWorkflowTitleOcrRunResult> RunOcrAsync(
        IReadOnlyList<string>? pagePaths,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Blank paths are dropped before numbering, so page numbers count only the kept paths. For
        // example, ["a", " ", "b"] gives pages 1 and 2.
        IReadOnlyList<string> paths = (pagePaths ?? Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (paths.Count == 0)
        {
            return OneProcessWorkflowTitleOcrRunResult.CreateFailed(NoTitlePages);
        }

        var pages = new List<TitleOcrPageItem>();
        int failed = 0;
        for (int i = 0; i < paths.Count; i++)
        {
            // Cancellation is checked once per page, before its OCR starts, and it throws rather
            // than returning the pages done so far.
            cancellationToken.ThrowIfCancellationRequested();
            var page = new TitleOcrPageItem { FilePath = paths[i], PageNumber = i + 1 };
            progress?.Report(page.PageNumber.ToString(CultureInfo.InvariantCulture) + "/" + paths.Count.ToString(CultureInfo.InvariantCulture) + ": " + Path.GetFileName(page.FilePath));
            try
            {
                if (!ocr.IsSupportedImage(page.FilePath))
                {
                    // An unsupported image records its own path as the error, so it counts as a
                    // failed page without any OCR call.
                    page.ErrorMessage = page.FilePath;
                }
                else
                {
                    OcrVisionResult vision = await ocr.RecognizeTextAsync(page.FilePath, cancellationToken).ConfigureAwait(false);
                    page.OcrText = vision.Text ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(page.OcrText))
                    {
                        page.ErrorMessage = NoText;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
            {
                page.ErrorMessage = ex.Message;
            }

            if (!string.IsNullOrWhiteSpace(page.ErrorMessage))
            {
                failed++;
                progress?.Report(page.DisplayName + ": " + page.ErrorMessage);
            }
            pages.Add(page);
        }

        // Only pages without an error reach the extractor. Failed pages still go back in the
        // result's page list.
        List<TitleOcrPageItem> completed = pages.Where(page => string.IsNullOrWhiteSpace(page.ErrorMessage)).ToList();
        if (completed.Count == 0)
        {
            return OneProcessWorkflowTitleOcrRunResult.CreateFailed(NoText, pages, 0, failed);
        }

        TitleOcrExtractionResult extraction = extractor.Extract(completed);
        return OneProcessWorkflowTitleOcrRunResult.CreateSucceeded(
            extraction,
            pages,
            completed.Count,
            failed,
            completed.Count.ToString(CultureInfo.InvariantCulture) + "/" + pages.Count.ToString(CultureInfo.InvariantCulture));
    }

    public OneProcessWorkflowTitleOcrSaveResult SaveTitleOcrResult(CadOpenDocument document, TitleOcrRecord record)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(record);
        // The drawing's own path comes first, then the bridge source path, then the record's
        // fallback folder.
        string? source = string.IsNullOrWhiteSpace(document.FilePath) ? document.BridgeSourceFilePath : document.FilePath;
        string? folder = string.IsNullOrWhiteSpace(source) ? record.FallbackDirectory : Path.GetDirectoryName(source);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return OneProcessWorkflowTitleOcrSaveResult.CreateFailed(NoDrawingFolder);
        }

        // The file name is fixed, so a later save to the same folder overwrites the earlier JSON.
        string path = Path.Combine(folder, JsonFileName);
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return OneProcessWorkflowTitleOcrSaveResult.CreateFailed(ex.Message);
        }

        // The sidecar values are written only after the JSON write succeeded, so a failed write
        // leaves the sidecar as it was.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["JsonPath"] = path,
            ["RegistrationStatus"] = record.RegistrationStatus ?? string.Empty,
            ["TitleType"] = record.TitleType ?? string.Empty,
            ["TitleNumber"] = record.TitleNumber ?? string.Empty,
            ["TitleDate"] = record.TitleDate ?? string.Empty,
            ["IssuedTo"] = record.IssuedTo ?? string.Empty,
            ["SavedUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        SidecarStore.StoreValueSet(document.NodSidecarData, SidecarListName, values, false);
        // Marks the drawing changed so the new sidecar values are saved with it.
        document.Engine.MarkDirty();
        return new OneProcessWorkflowTitleOcrSaveResult(true, path, path);
    }
}
