/*
 * Adds a certificate to a returned drawing and records the outcome in the drawing's sidecar.
 * Certify first asks the Alignment strategy for the certification mode and an optional external
 * DXF name. In AI-managed mode it only writes a note to the sidecar and leaves the drawing
 * untouched. Otherwise it works out an insertion point from the plot settings and the template
 * frame data in data/dxf_templates.json. It then lets the strategy insert the frame into the
 * cloned drawing, and records the mode, file, entity count and point in the sidecar's
 * certification section.
 */
using System.Globalization;
using System.Text.Json;
using Alignment;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;
using AlignmentCertificationService = Alignment.CertificationService;

namespace Subdivision;

/// <summary>
/// 返し図への証明書挿入。
/// AI連携運用なら注記のみ記録し、それ以外は証明書図枠を挿入して sidecar に記録する。
/// </summary>
public sealed class CertificationService
{
    public const string CertificationTag = "Certification";

    private const double DefaultOffsetMm = 1000;

    /// <summary>
    /// Added to the insertion point after being multiplied by plotScale / CertificationScale, so at
    /// a plot scale of 1000 it applies unchanged.
    /// </summary>
    private const double CertificationOffsetX = -89.8545;

    private const double CertificationOffsetY = 122.3783;

    /// <summary>
    /// Used as the plot scale when settings.PlotScale is zero or negative, as the default template
    /// height, and as the divisor for the offset ratio.
    /// </summary>
    private const double CertificationScale = 1000;

    private readonly SupportFileLocator _resolver;

    private readonly AlignmentCertificationService _generationStrategy;
    public CertificationService(SupportFileLocator? resolver = null, AlignmentCertificationService? generationStrategy = null)
    {
        // With no arguments, the service uses the shared locator and a strategy built with a null
        // argument.
        _resolver = resolver ?? SupportFileLocator.Shared;
        _generationStrategy = generationStrategy ?? new AlignmentCertificationService(null);
    }


    /// <summary>証明書を挿入し、ノードへ注記を付記する。</summary>
    public SurveyReturnsCertificationResult Certify(
        CadDrawing clonedDrawing,
        CadNodSidecarData sidecar,
        SurveyPlottingSettings settings,
        string? titleBlockName,
        string? boundaryTitleDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(clonedDrawing);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Besides the mode, this also yields externalDxfName through the out parameter, and both
        // results drive every later step.
        var mode = _generationStrategy.ResolveCertificationMode(sidecar, boundaryTitleDirectory, out var externalDxfName);
        if (mode == PlanCertificationMode.AiManaged)
        {
            // A blank name falls back to the fixed AI-managed text; otherwise the name itself
            // becomes the note and the message text.
            var aiNote = string.IsNullOrWhiteSpace(externalDxfName)
                ? "証明書図面：AI連携運用（Jw-cad AI返し専用ウィンドウ上で証明書の作成・印刷を実行）。レジストを自動記入しない。"
                : externalDxfName;
            // Passing a null insertion point makes the registry record the Manual insertion state
            // and omit the point keys.
            WriteCertificationRegistry(
                sidecar,
                PlanCertificationMode.AiManaged,
                aiNote,
                insertionPoint: null,
                entityCount: 0);
            return new SurveyReturnsCertificationResult(
                Inserted: false,
                Message: "証明書図面は" + aiNote,
                Mode: PlanCertificationMode.AiManaged,
                InsertionPoint: null,
                EntityCount: 0,
                Warnings: Array.Empty<string>());
        }

        // The point is computed before insertion because both the insertion call and the registry
        // need it.
        var insertionPoint = ResolvePlacementBasePoint(sidecar, settings, titleBlockName);

        var insertion = _generationStrategy.InsertCertification(
            clonedDrawing,
            sidecar,
            mode,
            insertionPoint,
            boundaryTitleDirectory,
            true);

        // The registry is written after insertion so that it can store the entity count the
        // strategy reports.
        WriteCertificationRegistry(sidecar, mode, externalDxfName, insertionPoint, insertion.EntityCount);

        string message = $"証明書DXF図枠（{_generationStrategy.ModeDescription(mode)}）を挿入しました。"
            + $" 挿入点 X={insertionPoint.PreciseX.ToString("0.###", CultureInfo.InvariantCulture)}"
            + $" Y={insertionPoint.PreciseY.ToString("0.###", CultureInfo.InvariantCulture)}。";
        if (!string.IsNullOrWhiteSpace(externalDxfName))
        {
            message += $" {externalDxfName}";
        }

        return new SurveyReturnsCertificationResult(
            Inserted: true,
            Message: message,
            Mode: mode,
            InsertionPoint: insertionPoint,
            EntityCount: insertion.EntityCount,
            Warnings: insertion.Warnings);
    }

    private ScPoint ResolvePlacementBasePoint(CadNodSidecarData sidecar, SurveyPlottingSettings settings, string? titleBlockName)
    {
        // Worked example with PlotScale 500 and the default frame (204.5491, 58.0022, 1000):
        // scaleFactor = 0.5 adds (102.27455, 29.0011), and scaleRatio = 0.5 adds (-44.92725,
        // 61.18915). The result is the centre plus (57.3473, 90.19025).
        var placementBasePoint = PlotScaleCalculator.GetEffectiveCenter(settings);
        var plotScale = settings.PlotScale > 0 ? settings.PlotScale : CertificationScale;
        var templateFrame = ResolveTemplateFrameSizeMm(titleBlockName);
        // A zero template height would divide by zero, so the factor falls back to 1.
        var scaleFactor = templateFrame.Height == 0 ? 1 : plotScale / templateFrame.Height;
        var offsetX = placementBasePoint.PreciseX
            + templateFrame.X * scaleFactor;
        var offsetY = placementBasePoint.PreciseY
            + templateFrame.Y * scaleFactor;
        var scaleRatio = plotScale / CertificationScale;
        return new ScPoint(
            offsetX + CertificationOffsetX * scaleRatio,
            offsetY + CertificationOffsetY * scaleRatio,
            0);
    }

    /// <summary>
    /// Returns the template frame's X/Y offsets and size. It falls back to (204.5491, 58.0022,
    /// 1000) when the file is missing, has no "templates" array, has no matching entry, or when
    /// reading throws.
    /// </summary>
    private (double X, double Y, double Height) ResolveTemplateFrameSizeMm(string? titleBlockName)
    {
        try
        {
            string dataFile = _resolver.ResolveWithFallback("data/dxf_templates.json", false);
            if (!File.Exists(dataFile)) return (204.5491, 58.0022, CertificationScale);
            using var stream = File.OpenRead(dataFile);
            using var document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("templates", out var templates) || templates.ValueKind != JsonValueKind.Array)
            {
                return (204.5491, 58.0022, CertificationScale);
            }
            foreach (var template in templates.EnumerateArray())
            {
                var name = GetString(template, "name");
                var baseName = GetString(template, "baseName");
                // The match is case-insensitive on either "name" or "baseName", and the first
                // matching entry wins. A null titleBlockName throws here, and the catch turns that
                // into the defaults.
                if (!titleBlockName!.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    !titleBlockName.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Each property falls back to its own default when it is missing or unparsable.
                return (
                    Number(template, "frameOffsetXMm", 204.5491),
                    Number(template, "frameOffsetYMm", 58.0022),
                    Number(template, "size", CertificationScale));
            }
        }
        catch
        {
            return (204.5491, 58.0022, CertificationScale);
        }

        return (204.5491, 58.0022, CertificationScale);
    }


    /// <summary>証明書挿入結果を sidecar へ記録する。</summary>
    private static void WriteCertificationRegistry(
        CadNodSidecarData sidecar,
        PlanCertificationMode mode,
        string? externalDxfName,
        ScPoint? insertionPoint,
        int entityCount)
    {
        // Keys are case-insensitive. The timestamp is taken in UTC and written with its offset.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadNodSidecarData.DrawingEditVersionKey] = CadNodSidecarData.DrawingEditVersionValue,
            [CadNodSidecarData.CertificationSourceTypeKey] = CadNodSidecarData.CertificationSourceTypeValue,
            [CadNodSidecarData.CertificationModeKey] = mode.ToString(),
            [CadNodSidecarData.CertificationFileKey] = externalDxfName!,
            [CadNodSidecarData.CertificationEntityCountKey] = entityCount.ToString(CultureInfo.InvariantCulture),
            [CadNodSidecarData.CertificationInsertionStateKey] = insertionPoint == null
                ? CadNodSidecarData.CertificationInsertionStateManual
                : CadNodSidecarData.CertificationInsertionStateInserted,
            [CadNodSidecarData.CertificationInsertedAtKey] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:sszzz"),
        };

        // The point is stored with four decimals, while the message shows three.
        if (insertionPoint is { } point)
        {
            values[CadNodSidecarData.CertificationInsertionPointXKey] = point.PreciseX.ToString("0.####", CultureInfo.InvariantCulture);
            values[CadNodSidecarData.CertificationInsertionPointYKey] = point.PreciseY.ToString("0.####", CultureInfo.InvariantCulture);
        }

        SidecarStore.StoreValueSet(sidecar, CadNodSidecarData.CertificationSectionName, values, true);
    }

    /// <summary>
    /// Yields an empty string for a missing or non-string property, so the name comparison never
    /// sees null.
    /// </summary>
    private static string GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }
        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Accepts either a JSON number or a string parsed in invariant culture with thousands
    /// separators, so "1,000" gives 1000. Anything else returns the fallback.
    /// </summary>
    private static double Number(JsonElement element, string propertyName, double fallback)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String &&
            double.TryParse(value.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number)) return number;
        return fallback;
    }
}
