/*
 * Carries the outcome of a title OCR run, built by two factories: successes always hold an
 * extraction, failures hold none but can keep the pages and counts gathered so far.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// One Process runner から、PDF→全ページOCR→表題部抽出までの
/// UI非依存処理結果を渡すDTO。
/// </summary>
public sealed record OneProcessWorkflowTitleOcrRunResult(
    bool Success,
    string Message,
    TitleOcrExtractionResult? Extraction,
    IReadOnlyList<TitleOcrPageItem> Pages,
    int SuccessfulPageCount,
    int FailedPageCount,
    string OcrDebugLogPath = "")
{
    /// <summary>
    /// Counts are stored as given, without checking them against Pages.
    /// </summary>
    public static OneProcessWorkflowTitleOcrRunResult CreateSucceeded(
        TitleOcrExtractionResult Extraction,
        IReadOnlyList<TitleOcrPageItem> Pages,
        int SuccessfulPageCount,
        int FailedPageCount,
        string Message,
        string OcrDebugLogPath = "")
    {
        return new OneProcessWorkflowTitleOcrRunResult(
            Success: true,
            Message: Message,
            Extraction: Extraction,
            Pages: Pages,
            SuccessfulPageCount: SuccessfulPageCount,
            FailedPageCount: FailedPageCount,
            OcrDebugLogPath: OcrDebugLogPath);
    }

    /// <summary>
    /// For example, a run aborting after 3 read pages and 1 failed page passes those values;
    /// omitted arguments default to empty or zero.
    /// </summary>
    public static OneProcessWorkflowTitleOcrRunResult CreateFailed(
        string Message,
        IReadOnlyList<TitleOcrPageItem>? pages = null,
        int successfulPageCount = 0,
        int failedPageCount = 0,
        string ocrDebugLogPath = "")
    {
        // A null page list becomes an empty array, so Pages is never null here.
        return new OneProcessWorkflowTitleOcrRunResult(
            Success: false,
            Message: Message,
            Extraction: null,
            Pages: pages ?? Array.Empty<TitleOcrPageItem>(),
            SuccessfulPageCount: successfulPageCount,
            FailedPageCount: failedPageCount,
            OcrDebugLogPath: ocrDebugLogPath);
    }
}
