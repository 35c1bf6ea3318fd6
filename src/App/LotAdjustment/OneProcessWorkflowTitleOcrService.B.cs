/*
 * Pairs a title OCR extraction with title text fields and a fallback directory.
 */
using GalriNor.App.Models.Survey;

namespace App.LotAdjustment;

public sealed record TitleOcrRecord(
    TitleOcrExtractionResult Extraction,
    string RegistrationStatus,
    string TitleType,
    string TitleNumber,
    string TitleDate,
    string IssuedTo,
    string FallbackDirectory);
