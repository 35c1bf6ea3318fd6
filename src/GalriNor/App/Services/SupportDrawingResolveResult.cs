using Collections;
using Localization;
using Platform;

namespace GalriNor.App.Services;

/// <summary>Result of resolving a bundled support drawing share file.</summary>
/// <param name="Exists">True when a candidate file was found on disk.</param>
/// <param name="Path">Absolute path to the resolved file, or empty when missing.</param>
/// <param name="Format">Whether the resolved file has the primary or the fallback format.</param>
/// <param name="BaseName">Requested base name without the extension.</param>
/// <param name="WasFallback">True when the fallback format was used because no primary file existed.</param>
/// <param name="MissingCandidates">All filesystem paths that were checked.</param>
public sealed record SupportDrawingResolveResult(
    bool Exists,
    string Path,
    SupportDrawingMatchKind Format,
    string BaseName,
    bool WasFallback,
    IReadOnlyList<string> MissingCandidates)
{
    /// <summary>
    /// The candidate list is copied into an array, so later changes to the caller's list do not
    /// affect the result.
    /// </summary>
    public static SupportDrawingResolveResult Found(string baseName, string path, SupportDrawingMatchKind format, bool wasFallback, IReadOnlyList<string> missingCandidates) =>
        new(
            Exists: true,
            Path: path,
            Format: format,
            BaseName: baseName,
            WasFallback: wasFallback,
            MissingCandidates: new ArrayReadOnlyList<string>(missingCandidates.ToArray()));

    /// <summary>
    /// A missing result carries an empty path and SupportDrawingMatchKind.Read, and WasFallback is false.
    /// </summary>
    public static SupportDrawingResolveResult NotFound(string baseName, IReadOnlyList<string> missingCandidates) =>
        new(
            false,
            string.Empty,
            SupportDrawingMatchKind.Read,
            baseName,
            false,
            new ArrayReadOnlyList<string>(missingCandidates.ToArray()));

    /// <summary>
    /// The default SupportDrawingMatchKind value gives an empty name rather than the enum member's text.
    /// </summary>
    public string FormatName => Format == default ? string.Empty : Format.ToString();

    /// <summary>
    /// Lists every checked path, joined in search order.
    /// </summary>
    public string BuildMissingMessage() =>
        StringTable.MissingDrawingMessagePrefix() + BaseName + StringTable.MissingDrawingMessageInfix() + string.Join(StringTable.CandidateSeparator(), MissingCandidates);
}
