/*
 * Keeps plot style tables as indented JSON files in one folder, either the folder given to the
 * constructor or a per-platform default. Loading goes through GetStyle or LoadFromFile, and every
 * table saved goes through SaveStyle. Each table is therefore passed through NormalizeTable and
 * gets its Name replaced by the normalized file name. Listing and GetStyle first call
 * EnsureDefaultStyles, which writes the tables from CreateMonochromeTable, CreateGrayscaleTable
 * and CreateDefaultTable only when their files are missing. The create, copy, rename, import and
 * export methods build on these, with ValidateStyleFileName rejecting bad target names that
 * NormalizeStyleFileName would silently repair.
 */
using Alignment;
using Collections;
using Localization;
using System.Text.Json;
using TiePoints;
using Workflows;

namespace PlatformLaunchers;

public sealed class PlotStyleStore : IPlotStyleStore
{
    public const string NoneStyleOption = "None";
    public const string NewStyleOption = "New...";
    public const string DefaultCtbFileName = "SeltaNo.ctb";
    public const string MonochromeCtbFileName = "monochrome.ctb";
    public const string GrayscaleCtbFileName = "grayscale.ctb";

    /// <summary>
    /// PropertyNameCaseInsensitive lets hand-edited or imported JSON bind regardless of property
    /// name casing, and WriteIndented keeps saved files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string customFolder;

    public PlotStyleStore(string? plotStylesFolder = null)
    {
        // A blank folder argument leaves customFolder null, so PlotStylesFolder falls back to the
        // platform default on each access; a given folder is resolved to a full path once.
        customFolder = string.IsNullOrWhiteSpace(plotStylesFolder) ? null! : Path.GetFullPath(plotStylesFolder);
    }

    public string PlotStylesFolder => customFolder ?? GetDefaultPlotStylesFolder();

    public IReadOnlyList<string> ListStyleNames(bool includeNone = true, bool includeNew = true)
    {
        // Defaults are written first so the built-in tables show in the list even in a new or
        // emptied folder.
        EnsureDefaultStyles();
        var list = Directory.EnumerateFiles(PlotStylesFolder, StringTable.eBR())
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .OrderBy(name => GetDisplayLabel(name!), StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();

        // The none option goes first and the new option last, around the file names sorted
        // case-insensitively by their display label.
        if (includeNone)
        {
            list.Insert(0, StringTable.ip());
        }

        if (includeNew)
        {
            list.Add(StringTable.CachedString6670());
        }

        return list;
    }

    public IReadOnlyList<IPlotStyleTableInfo> ListStyles()
    {
        EnsureDefaultStyles();
        var items = new List<IPlotStyleTableInfo>();

        foreach (var path in Directory.EnumerateFiles(PlotStylesFolder, StringTable.eBR()))
        {
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            // Each file is parsed through GetStyle, so an entry reflects the normalized table; the
            // last flag is always true here.
            try
            {
                var table = GetStyle(fileName);
                items.Add(new IPlotStyleTableInfo(
                    fileName,
                    path,
                    GetDescription(table),
                    File.GetLastWriteTime(path),
                    IsReadOnlyStyle(fileName),
                    true));
            }
            catch
            {
                // Keep the list useful even if one style file is malformed.
            }
        }

        var builtIn = new List<IPlotStyleTableInfo>();

        builtIn.AddRange(items.OrderBy(info => GetDisplayLabel(info.Name), StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<IPlotStyleTableInfo>(builtIn);
    }

    public PlotStyleTable GetStyle(string name)
    {
        EnsureDefaultStyles();
        // Blank names fall back to bHn, the same name EnsureDefaultStyles uses for the default
        // table.
        var normalized = NormalizeStyleFileName(name, StringTable.bHn());
        var path = GetStyleDisplayName(normalized);

        // A missing file is created from the default table before reading, so asking for an
        // unknown name creates that style on disk rather than failing.
        if (!File.Exists(path))
        {
            SaveStyle(CreateDefaultTable(normalized));
        }

        var json = File.ReadAllText(path);
        // JSON that deserializes to null falls back to a default table, and the stored Name is
        // overwritten by the file name, so the file name is the table's identity.
        var table = JsonSerializer.Deserialize<PlotStyleTable>(json, JsonOptions) ?? CreateDefaultTable(normalized);
        table.Name = normalized;
        NormalizeTable(table);
        return table;
    }

    public void SaveStyle(PlotStyleTable table)
    {
        Directory.CreateDirectory(PlotStylesFolder);
        // The Name is rewritten on the caller's object, which carries the normalized file name
        // after saving.
        table.Name = NormalizeStyleFileName(table.Name, StringTable.bHn());
        NormalizeTable(table);
        File.WriteAllText(GetStyleDisplayName(table.Name), JsonSerializer.Serialize(table, JsonOptions));
    }

    public PlotStyleTable CreateStyle(string name, PlotStyleMode mode, string? cloneSourceName = null)
    {
        var normalizedName = NormalizeStyleFileName(name, StringTable.EPH());

        // FirstAlt, Second and SecondAlt clone the bHn, eBr and eBS built-ins. ThirdAlt clones a
        // named style, and Third parses cloneSourceName as a file path; each applies only when a
        // source is given and, for Third, when that file exists. Anything else starts from the
        // base table.
        PlotStyleTable table = mode switch
        {
            PlotStyleMode.FirstAlt => GetStyle(StringTable.bHn()).Clone(normalizedName),
            PlotStyleMode.Second => GetStyle(StringTable.eBr()).Clone(normalizedName),
            PlotStyleMode.SecondAlt => GetStyle(StringTable.eBS()).Clone(normalizedName),
            PlotStyleMode.ThirdAlt when !string.IsNullOrWhiteSpace(cloneSourceName) => GetStyle(cloneSourceName!).Clone(normalizedName),
            PlotStyleMode.Third when !string.IsNullOrWhiteSpace(cloneSourceName) && File.Exists(cloneSourceName!) => LoadFromFile(cloneSourceName!, normalizedName),
            _ => CreateBaseTable(normalizedName)
        };

        // The result is saved at once, replacing any style file of the same name.
        SaveStyle(table);
        return table;
    }

    /// <summary>
    /// Copies a style under a new name and returns the new file name, not a path; unlike GetStyle,
    /// a missing source throws instead of being created, and an existing target throws instead of
    /// being overwritten.
    /// </summary>
    public string ResolveStylePath(string sourceName, string targetRequestedName)
    {
        var source = NormalizeStyleFileName(sourceName, StringTable.bHn());
        var target = ValidateStyleFileName(targetRequestedName);

        if (!File.Exists(GetStyleDisplayName(source)))
        {
            throw new FileNotFoundException(StringTable.eBs(), source);
        }

        if (File.Exists(GetStyleDisplayName(target)))
        {
            throw new InvalidOperationException(StringTable.eBT() + target + StringTable.eBt());
        }

        var table = GetStyle(source).Clone(target);
        SaveStyle(table);
        return target;
    }

    public string ResolveAlias(string sourceName, string targetRequestedName)
    {
        var source = NormalizeStyleFileName(sourceName, StringTable.bHn());
        var target = ValidateStyleFileName(targetRequestedName);

        // Renaming a style onto itself, ignoring case, touches no files.
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        var sourcePath = GetStyleDisplayName(source);
        var targetPath = GetStyleDisplayName(target);

        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(StringTable.eBU(), source);
        }

        if (File.Exists(targetPath))
        {
            throw new InvalidOperationException(StringTable.eBT() + target + StringTable.eBt());
        }

        // The copy is saved before the source is deleted, so a failure while saving leaves the
        // original file in place.
        var table = GetStyle(source).Clone(target);
        SaveStyle(table);
        File.Delete(sourcePath);
        return target;
    }

    public void DeleteStyle(string name)
    {
        var normalized = NormalizeStyleFileName(name, StringTable.bHn());
        var path = GetStyleDisplayName(normalized);

        // A missing style is ignored; a deleted built-in is written again on the next
        // EnsureDefaultStyles call.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public string ImportStyle(string sourcePath, string? requestedName = null, bool overwrite = false)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException(StringTable.eBu(), sourcePath);
        }

        // Without a requested name, the source file's name minus its extension is used and then
        // validated like any other target.
        var target = ValidateStyleFileName(requestedName ?? Path.GetFileNameWithoutExtension(sourcePath));
        if (File.Exists(GetStyleDisplayName(target)) && !overwrite)
        {
            throw new InvalidOperationException(StringTable.eBT() + target + StringTable.eBt());
        }

        // Importing parses and resaves the JSON, so the stored file is normalized; CopyStyle below
        // instead copies the stored file unchanged.
        var table = LoadFromFile(sourcePath, target);
        SaveStyle(table);
        return target;
    }

    public void CopyStyle(string sourceName, string destinationPath, bool overwrite = true)
    {
        var normalized = NormalizeStyleFileName(sourceName, StringTable.bHn());
        var source = GetStyleDisplayName(normalized);

        if (!File.Exists(source))
        {
            throw new FileNotFoundException(StringTable.eBU(), normalized);
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new InvalidOperationException(StringTable.eBV());
        }

        // Only the destination's parent folder is created; a bare file name has no directory part
        // and is copied relative to the working directory.
        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        File.Copy(source, destinationPath, overwrite);
    }

    /// <summary>
    /// Returns the full path of the style file inside PlotStylesFolder, normalizing the name first.
    /// </summary>
    public string GetStyleDisplayName(string name)
    {
        return Path.Combine(PlotStylesFolder, NormalizeStyleFileName(name, StringTable.bHn()));
    }

    public bool StyleExists(string name)
    {
        return File.Exists(GetStyleDisplayName(name));
    }

    public bool IsReadOnlyStyle(string name)
    {
        var normalized = NormalizeStyleFileName(name, string.Empty);
        // Only the three names EnsureDefaultStyles writes count as read-only, compared ignoring
        // case.
        return normalized.Equals(StringTable.eBr(), StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(StringTable.eBS(), StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(StringTable.bHn(), StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeStyleFileName(string? name, string fallback)
    {
        // Repairs rather than rejects. For example, "  my/plot " is trimmed to "my/plot", the
        // slash becomes an underscore giving "my_plot", and the bJu extension is appended unless
        // it is already present, ignoring case.
        var cleaned = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            cleaned = cleaned.Replace(invalid, '_');
        }

        return cleaned.EndsWith(StringTable.bJu(), StringComparison.OrdinalIgnoreCase)
            ? cleaned
            : cleaned + StringTable.bJu();
    }

    public static string ValidateStyleFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException(StringTable.eBv());
        }

        var cleaned = name.Trim();
        // Separators are checked along with invalid file name characters, so an accepted target
        // stays a bare file name within the styles folder.
        if (cleaned.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            cleaned.Contains(Path.DirectorySeparatorChar) ||
            cleaned.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new InvalidOperationException(StringTable.eBW());
        }

        var fileName = cleaned.EndsWith(StringTable.bJu(), StringComparison.OrdinalIgnoreCase)
            ? cleaned
            : cleaned + StringTable.bJu();

        // Catches names whose stem is blank once the extension is accounted for, reported with the
        // same message as a blank name.
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(fileName)))
        {
            throw new InvalidOperationException(StringTable.eBv());
        }

        return fileName;
    }

    public void EnsureDefaultStyles()
    {
        Directory.CreateDirectory(PlotStylesFolder);
        // Each built-in is written only when its file is missing, so edited built-ins are kept.
        SaveIfMissing(CreateMonochromeTable());
        SaveIfMissing(CreateGrayscaleTable());
        SaveIfMissing(CreateDefaultTable(StringTable.bHn()));
    }

    private void SaveIfMissing(PlotStyleTable table)
    {
        if (!File.Exists(GetStyleDisplayName(table.Name)))
        {
            SaveStyle(table);
        }
    }

    private PlotStyleTable LoadFromFile(string sourcePath, string normalized)
    {
        var json = File.ReadAllText(sourcePath);
        // Unlike GetStyle, a null result falls back to the bare base table, and the source may be
        // any path outside the styles folder.
        var table = JsonSerializer.Deserialize<PlotStyleTable>(json, JsonOptions) ?? CreateBaseTable(normalized);
        table.Name = normalized;
        NormalizeTable(table);
        return table;
    }

    private static string GetDescription(PlotStyleTable table)
    {
        if (table.Metadata.TryGetValue(StringTable.cEK(), out var description) && description != null)
        {
            var t = description;
            if (!string.IsNullOrWhiteSpace(t))
            {
                return t;
            }
        }

        // Tables reaching here come from GetStyle, so after NormalizeTable the fallback text
        // reports a count of 255.
        return StringTable.eBw() + table.PlotStyles.Count + StringTable.eBX();
    }

    private static PlotStyleTable CreateBaseTable(string name)
    {
        var table = new PlotStyleTable { Name = name };
        table.Metadata[StringTable.eBx()] = StringTable.eBY();
        table.Metadata[StringTable.eBy()] = StringTable.eBZ();

        // Creates one entry per ACI color from 1 to 255, with full screening and the per-color
        // default lineweight. The cIj output color and the two metadata entries are base values
        // that the other factories build on.
        for (var aci = 1; aci <= 255; aci++)
        {
            table.PlotStyles.Add(new PlotStyle
            {
                AciColor = aci,
                OutputColor = StringTable.cIj(),
                LineweightMm = GetDefaultLineweight(aci),
                Screening = 100,
                Description = StringTable.Eol() + aci
            });
        }

        return table;
    }

    private static PlotStyleTable CreateMonochromeTable()
    {
        var table = CreateBaseTable(StringTable.eBr());

        foreach (var style in table.PlotStyles)
        {
            // Every color is mapped to the single output color Eom, with grayscale off.
            style.OutputColor = StringTable.Eom();
            style.Grayscale = false;
        }

        return table;
    }

    private static PlotStyleTable CreateGrayscaleTable()
    {
        var table = CreateBaseTable(StringTable.eBS());

        foreach (var style in table.PlotStyles)
        {
            // Keeps the base output colors and only turns grayscale on for every entry.
            style.Grayscale = true;
        }

        return table;
    }

    private static PlotStyleTable CreateDefaultTable(string name)
    {
        var table = CreateBaseTable(name);
        foreach (var style in table.PlotStyles)
        {
            // ACI 1 to 7 map to Eom and all higher colors keep cIj.
            style.OutputColor = style.AciColor is >= 1 and <= 7 ? StringTable.Eom() : StringTable.cIj();
            style.LineweightMm = GetDefaultLineweight(style.AciColor);
        }

        return table;
    }

    private static void NormalizeTable(PlotStyleTable table)
    {
        // Out-of-range ACI values are dropped, and for duplicates only the first entry per color
        // is kept, e.g. entries for 3, 3 and 300 keep only the first 3.
        var byColor = table.PlotStyles
            .Where(style => style.AciColor is >= 1 and <= 255)
            .GroupBy(style => style.AciColor)
            .ToDictionary(group => group.Key, group => group.First());

        table.PlotStyles.Clear();

        // Rebuilds the list in ACI order 1 to 255, so every table ends with exactly 255 entries. A
        // missing color gets a new entry whose lineweight comes from GetDefaultLineweight and
        // whose other values are left at PlotStyle defaults.
        for (var aci = 1; aci <= 255; aci++)
        {
            if (byColor.TryGetValue(aci, out var style))
            {
                style.AciColor = aci;
                // Screening is clamped to 0 to 100, and negative lineweights are raised to 0.
                style.Screening = Math.Clamp(style.Screening, 0, 100);
                style.LineweightMm = Math.Max(0, style.LineweightMm);
                style.Description = string.IsNullOrWhiteSpace(style.Description) ? StringTable.Eol() + aci : style.Description;
                table.PlotStyles.Add(style);
            }
            else
            {
                table.PlotStyles.Add(new PlotStyle
                {
                    AciColor = aci,
                    LineweightMm = GetDefaultLineweight(aci),
                    Description = StringTable.Eol() + aci
                });
            }
        }

        // An empty lineweight list is refilled from a fresh PlotStyleTable's list before cleanup.
        if (table.LineweightsMm.Count == 0)
        {
            table.LineweightsMm.AddRange(new PlotStyleTable().LineweightsMm);
        }

        // Negative values are removed, duplicates merged and the rest sorted ascending.
        table.LineweightsMm = table.LineweightsMm
            .Where(value => value >= 0)
            .Distinct()
            .OrderBy(value => value)
            .ToList();
    }

    private static double GetDefaultLineweight(int aci)
    {
        // ACI 1 to 9 have their own weights and every other color gets 0.18, e.g. ACI 5 gives 0.13
        // and ACI 42 gives 0.18.
        return aci switch
        {
            1 => 0.18,
            2 => 0.25,
            3 => 0.35,
            4 => 0.18,
            5 => 0.13,
            6 => 0.30,
            7 => 0.25,
            8 => 0.09,
            9 => 0.05,
            _ => 0.18
        };
    }

    private static string GetDisplayLabel(string name)
    {
        // The none option and the three built-ins get fixed labels, and any other name is prefixed
        // with BBi; within this class the label only drives sort order.
        return name switch
        {
            var value when value == StringTable.ip() => StringTable.n(),
            var value when value == StringTable.eBr() => StringTable.JL(),
            var value when value == StringTable.eBS() => StringTable.aZr(),
            var value when value == StringTable.bHn() => StringTable.aav(),
            _ => StringTable.BBi() + name
        };
    }

    private static string GetDefaultPlotStylesFolder()
    {
        // On Android styles live under the support files root; elsewhere they sit under the
        // ApplicationData special folder.
        if (OperatingSystem.IsAndroid())
        {
            return Path.Combine(SupportFileLocator.Shared.SupportFilesRoot, StringTable.bHB());
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, StringTable.ZU(), StringTable.bHB());
    }
}
