/*
 * Mutable data holders for title OCR: each page item keeps its file, text and error, and may hold
 * a vision result with the raw response, HTTP status, endpoint, exception type and image byte
 * count. Field warnings pair a field name with a message.
 */
using System.IO;
namespace GalriNor.App.Models.Survey;
public sealed class TitleOcrPageItem
{
    public string FilePath { get; set; } = string.Empty;
    public string OcrText { get; set; } = string.Empty;
    public string RawTextPath { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public TitleOcrVisionResult? VisionResult
    {
        get;
        set;
    }
    public int PageNumber
    {
        get;
        set;
    }

    /// <summary>
    /// Gives labels such as "P3｜scan.png"; a null FilePath becomes empty, so the label ends at the
    /// separator.
    /// </summary>
    public string DisplayName => $"P{PageNumber}｜{System.IO.Path.GetFileName(FilePath ?? string.Empty)}";
}
public sealed class TitleOcrVisionResult
{
    public string FullText { get; set; } = string.Empty;
    public string RawResponseText { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string GoogleErrorMessage { get; set; } = string.Empty;
    public string HttpReasonPhrase { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string RequestEndpoint { get; set; } = string.Empty;
    public int? HttpStatusCode { get; set; }
    public long ImageByteCount
    {
        get;
        set;
    }
}
public sealed class TitleFieldWarning
{
    public string FieldName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Drops the name and separator when FieldName is blank or whitespace; a null Message prints as
    /// empty text.
    /// </summary>
    public override string ToString()
    {
        if (string.IsNullOrWhiteSpace(FieldName))
        {
            return Message ?? string.Empty;
        }
        return $"{FieldName}：{Message ?? string.Empty}";
    }
}
