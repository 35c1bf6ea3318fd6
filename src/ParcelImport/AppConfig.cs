namespace ParcelImport;

/// <summary>
/// File names, content types and messages of the OCR service.
/// </summary>
public static class AppConfig
{
    public const string GoogleVisionApiKeyFileName = "GoogleVisionApiKey.txt";
    public const string GoogleVisionApiKeyPortablePrefix = "portable:";
    public const string JpegMimeType = "image/jpeg";
    public const string JsonContentType = "application/json";
    /// <summary>
    /// These message constants hold a key equal to the constant's own name, not the message text
    /// itself.
    /// </summary>
    public const string MobileApiKeyRequiredMessage = "MobileApiKeyRequiredMessage";
    public const string OctetStreamMimeType = "application/octet-stream";
    public const string PdfMimeType = "application/pdf";
    public const string PngMimeType = "image/png";
    public const string TiffMimeType = "image/tiff";
    public const string VisionApiKeyRequiredMessage = "VisionApiKeyRequiredMessage";
}
