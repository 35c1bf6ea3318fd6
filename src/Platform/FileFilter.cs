/*
 * Builds a fixed filter from user-supplied extension filters and file-name patterns, then tests
 * file names against it. Create passes each raw extension filter through AddFilterValue, which
 * splits it into tokens and sorts each token into the all-files flag, alias-expanded extensions,
 * normalized extensions or wildcard patterns. Raw file-name patterns are only trimmed and
 * de-duplicated. Matches checks, in order, the all-files flag, the file's lower-cased extension
 * against the set, and then each wildcard pattern. Two summaries report the filter, one as typed
 * and one normalized and sorted.
 */
using System.Text.RegularExpressions;

namespace Platform;

public sealed class FileFilter
{
    private static readonly Regex CommandFilterPattern = new(@"-(?:ext|include)\(([^)]*)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Filter values meaning every file, compared case-insensitively after trimming spaces and
    /// quotes, so "ALL" or '*.*' qualify.
    /// </summary>
    private static readonly HashSet<string> AllFilesExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".*", "*.*",
        "all", "allfiles",
        "all_files"
    };

    /// <summary>
    /// Named aliases that expand to one or more extensions; a whole filter or a single token equal
    /// to a key adds all of its extensions, e.g. "protools" adds .ptb and .ptx.
    /// </summary>
    private static readonly Dictionary<string, string[]> MusicAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mxl"] = [".mxl"],
        ["mid"] = [".mid"],
        ["midi"] = [".mid"],
        ["aiff"] = [".aiff"],
        ["aif"] = [".aiff"],
        ["m3u"] = [".m3u"],
        ["playlist"] = [".m3u"],
        ["mp3"] = [".mp3"],
        ["ptx"] = [".ptx"],
        ["protools"] = [".ptb", ".ptx"],
        ["pro-session"] = [".itpt"],
        ["mbl"] = [".mbl"],
        ["axml"] = [".mxl", ".xml"],
        ["finale"] = [".mxl", ".xml"],
        ["m4a"] = [".m4a"],
        ["ptb"] = [".ptb"],
        ["musicbee-library"] = [".mbl", ".mbp"],
        ["music"] = [".mxl", ".xml", ".m4a", ".ptb", ".mbl", ".mbp"]
    };

    private FileFilter(
        IReadOnlyList<string> requestedFilters,
        IReadOnlySet<string> extensions,
        IReadOnlyList<string> patterns,
        bool allowAllFiles)
    {
        RequestedFilters = requestedFilters;
        Extensions = extensions;
        Patterns = patterns;
        AllowAllFiles = allowAllFiles;
    }

    public IReadOnlyList<string> RequestedFilters { get; }
    public IReadOnlySet<string> Extensions { get; }
    public IReadOnlyList<string> Patterns { get; }
    public bool AllowAllFiles { get; }
    /// <summary>
    /// Raw values in the order given, blank ones included, joined with semicolons.
    /// </summary>
    public string RequestedFilterSummary => RequestedFilters.Count == 0
        ? "none"
        : string.Join(";", RequestedFilters);
    /// <summary>
    /// Canonical form: "*.*" first when all files pass, then extensions and then patterns, each
    /// sorted case-insensitively, e.g. {.mp3, .mid} gives ".mid;.mp3".
    /// </summary>
    public string NormalizedFilterSummary
    {
        get
        {
            var parts = new List<string>();
            if (AllowAllFiles)
            {
                parts.Add("*.*");
            }

            parts.AddRange(Extensions.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            parts.AddRange(Patterns.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            return parts.Count == 0 ? "none" : string.Join(";", parts);
        }
    }

    /// <summary>
    /// Every raw value is recorded in RequestedFilters even if it adds nothing to the filter; a
    /// null sequence counts as empty.
    /// </summary>
    public static FileFilter Create(
        IEnumerable<string> extensionFilters,
        IEnumerable<string>? fileNamePatterns = null)
    {
        var requestedFilters = new List<string>();
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var patterns = new List<string>();
        var allowAllFiles = false;

        foreach (var rawFilter in extensionFilters ?? Array.Empty<string>())
        {
            requestedFilters.Add(rawFilter);
            AddFilterValue(rawFilter, extensions, patterns, ref allowAllFiles);
        }

        foreach (var rawPattern in fileNamePatterns ?? Array.Empty<string>())
        {
            requestedFilters.Add(rawPattern);
            var trimmedPattern = NormalizePattern(rawPattern);
            // File-name patterns are not tokenized: each whole trimmed value becomes one pattern
            // unless it is an all-files value, blank, or a case-insensitive duplicate.
            if (IsAllFilesFilter(trimmedPattern))
            {
                allowAllFiles = true;
            }
            else if (!string.IsNullOrWhiteSpace(trimmedPattern) && !patterns.Contains(trimmedPattern, StringComparer.OrdinalIgnoreCase))
            {
                patterns.Add(trimmedPattern);
            }
        }

        return new FileFilter(requestedFilters, extensions, patterns, allowAllFiles);
    }

    /// <summary>
    /// Turns a token into a lower-case dotted extension or an empty string. One leading '*' is
    /// dropped, a value starting with '.' is kept as is, and a bare value needs 1 to 16 letters,
    /// digits, '+', '-' or '_'. E.g. "*.MP3" gives ".mp3", "Mid" gives ".mid", and "a.b" gives
    /// empty.
    /// </summary>
    public static string NormalizeExtension(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmedValue = value.Trim().Trim('"', '\'');
        if (trimmedValue.StartsWith("*", StringComparison.Ordinal))
        {
            trimmedValue = trimmedValue[1..];
        }

        if (trimmedValue.StartsWith(".", StringComparison.Ordinal))
        {
            return trimmedValue.ToLowerInvariant();
        }

        if (!IsPlainExtensionToken(trimmedValue))
        {
            return string.Empty;
        }

        return "." + trimmedValue.ToLowerInvariant();
    }

    /// <summary>
    /// Only the last path segment is tested, and only its final extension, so "x.tar.gz" is checked
    /// as ".gz". Patterns use simple '*' and '?' wildcards and ignore case.
    /// </summary>
    public bool Matches(string fileName)
    {
        if (AllowAllFiles)
        {
            return true;
        }

        var name = Path.GetFileName(fileName);
        var extension = NormalizeFileExtension(name);
        if (!string.IsNullOrWhiteSpace(extension) && Extensions.Contains(extension))
        {
            return true;
        }

        return Patterns.Any(pattern => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true));
    }

    /// <summary>
    /// Classifies one raw filter, adding to the caller's extension set and pattern list and
    /// possibly setting the all-files flag.
    /// </summary>
    private static void AddFilterValue(
        string rawFilter,
        HashSet<string> extensions,
        List<string> patterns,
        ref bool allowAllFiles)
    {
        if (string.IsNullOrWhiteSpace(rawFilter))
        {
            return;
        }

        var trimmedFilter = rawFilter.Trim().Trim('"', '\'');
        // An all-files value, or "*.*" anywhere in the filter, sets the flag and stops all further
        // parsing, so "*.mp3;*.*" accepts every file.
        if (IsAllFilesFilter(trimmedFilter) || trimmedFilter.Contains("*.*", StringComparison.Ordinal))
        {
            allowAllFiles = true;
            return;
        }

        // A whole-filter alias match returns early and skips the token loop.
        if (MusicAliases.TryGetValue(trimmedFilter, out var aliasExtensions))
        {
            foreach (var extension in aliasExtensions)
            {
                extensions.Add(extension);
            }

            return;
        }

        foreach (Match match in CommandFilterPattern.Matches(trimmedFilter))
        {
            var normalizedFilterGroup = NormalizeExtension(match.Value);
            if (!string.IsNullOrWhiteSpace(normalizedFilterGroup))
            {
                extensions.Add(normalizedFilterGroup);
            }
        }

        // Each token is tried in order as an all-files value, an alias, an extension, then a
        // wildcard pattern. E.g. "song*.mp3" fails as an extension but becomes a pattern, while
        // "notes.txt" has no wildcard and is dropped.
        foreach (var token in SplitFilterTokens(trimmedFilter))
        {
            if (IsAllFilesFilter(token))
            {
                allowAllFiles = true;
                continue;
            }

            if (MusicAliases.TryGetValue(token, out var aliasTokenExtensions))
            {
                foreach (var extension in aliasTokenExtensions)
                {
                    extensions.Add(extension);
                }

                continue;
            }

            var normalizedExtension = NormalizeExtension(token);
            if (!string.IsNullOrWhiteSpace(normalizedExtension))
            {
                extensions.Add(normalizedExtension);
                continue;
            }

            if (!ContainsWildcard(token))
            {
                continue;
            }

            var pattern = NormalizePattern(token);
            if (!string.IsNullOrWhiteSpace(pattern) && !patterns.Contains(pattern, StringComparer.OrdinalIgnoreCase))
            {
                patterns.Add(pattern);
            }
        }
    }

    /// <summary>
    /// Brackets become spaces so "(mp3)" or "[midi]" yield bare tokens; e.g. "mp3, *.wav|[midi]"
    /// splits into "mp3", "*.wav" and "midi".
    /// </summary>
    private static IEnumerable<string> SplitFilterTokens(string value)
    {
        return value
            .Replace('(', ' ')
            .Replace(')', ' ')
            .Replace('[', ' ')
            .Replace(']', ' ')
            .Split([';', ',', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string NormalizePattern(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Trim('"', '\'');
    }

    /// <summary>
    /// Exceptions of the listed kinds from Path.GetExtension become an empty extension, so such
    /// names can match only through patterns.
    /// </summary>
    private static string NormalizeFileExtension(string fileName)
    {
        try
        {
            return Path.GetExtension(fileName).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    private static bool IsAllFilesFilter(string value)
    {
        var normalizedValue = value.Trim().Trim('"', '\'');
        return AllFilesExtensions.Contains(normalizedValue);
    }

    private static bool IsPlainExtensionToken(string value)
    {
        return value.Length is > 0 and <= 16
            && value.All(character => char.IsLetterOrDigit(character) || character is '+' or '-' or '_')
            && !value.Contains('/');
    }

    private static bool ContainsWildcard(string value)
    {
        return value.Contains('*', StringComparison.Ordinal) || value.Contains('?', StringComparison.Ordinal);
    }
}
