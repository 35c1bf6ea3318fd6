/*
 * Builds the text configuration and the command-line argument list for an external GNSS
 * positioning solver from a project's processing profiles, stations and product files.
 * EnsureBuiltInProfiles seeds a project with copies of a fixed set of profiles and repairs the
 * active profile id. GetActiveProfile calls it first, so the profile list is non-empty before it
 * is indexed. BuildRtklibConfig starts from a profile's raw text or a supplied config and rewrites
 * it one key at a time through ReplaceOrAppendConfigLine, so a later write to the same key
 * replaces an earlier one. ValidateProfile reports problems as warning strings instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Localization;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;
/// <summary>
/// Holds no per-call state. The only data besides the static method-family table is the
/// per-instance built-in profile list.
/// </summary>
public sealed class RtklibConfigBuilder
{
    /// <summary>
    /// Returns the same list instance that EnsureBuiltInProfiles copies from, so callers get the
    /// originals rather than clones and should not edit them.
    /// </summary>
    public IReadOnlyList<GnssProcessingProfile> BuiltInProfiles => s_builtInProfiles;
    /// <summary>
    /// Requires a non-null ProcessingProfiles list whose entries all have non-null ProfileId
    /// values, because Equals is called on each one. A built-in is added only when no profile with
    /// its id exists, ignoring case. An existing profile with that id is left as the project has
    /// it, and repeated calls add nothing new.
    /// </summary>
    public void EnsureBuiltInProfiles(GnssProject project)
    {
        foreach (var profile in BuiltInProfiles)
        {
            if (!project.ProcessingProfiles.Any(item => item.ProfileId.Equals(profile.ProfileId, StringComparison.OrdinalIgnoreCase)))
            {
                project.ProcessingProfiles.Add(CloneProfile(profile));
            }
        }
        // A blank or dangling active id is reset to the id of the first built-in profile. The loop
        // above guarantees a profile with that id exists, so the reset always points at a real
        // entry.
        if (string.IsNullOrWhiteSpace(project.ActiveProcessingProfileId) || project.ProcessingProfiles.All(profile => !profile.ProfileId.Equals(project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase)))
            project.ActiveProcessingProfileId = StringTable.DAN();
    }
    public GnssProcessingProfile GetActiveProfile(GnssProject project)
    {
        this.EnsureBuiltInProfiles(project);
        // After EnsureBuiltInProfiles the list holds at least the built-ins, so the index-0
        // fallback cannot fail on an empty list.
        return project.ProcessingProfiles.FirstOrDefault(p => p.ProfileId.Equals(project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase)) ?? project.ProcessingProfiles[0];
    }
    /// <summary>
    /// The supplied config is used only when the profile has no raw text. The order of writes
    /// matters: profile fields and fixed keys come first, then OptionOverrides, then the
    /// precise-product flag, then rover and base station lines. A station value therefore wins over
    /// an override for the same key, and an override wins over the fixed keys.
    /// </summary>
    public string BuildRtklibConfig(string config, GnssProcessingProfile profile, GnssStation? baseStation = null, GnssStation? roverStation = null)
    {
        var text = string.IsNullOrWhiteSpace(profile.RawConfigText) ? config : profile.RawConfigText;
        text = ReplaceOrAppendConfigLine(text, StringTable.DAn(), MapPositioningMode(profile.RtklibPositioningMode));
        text = ReplaceOrAppendConfigLine(text, StringTable.DAO(), FormatFrequency(profile.FrequencyCount));
        text = ReplaceOrAppendConfigLine(text, StringTable.DAo(), NormalizeSolutionType(profile.SolutionType));
        // Unparsable elevation text falls back to the default used by the built-in profiles. For
        // example, "15.0" is written as "15".
        text = ReplaceOrAppendConfigLine(text, StringTable.DAP(), FormatNumber(profile.ElevationMaskDegrees, StringTable.cWg()));
        text = ReplaceOrAppendConfigLine(text, StringTable.DAp(), StringTable.DAQ());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAq(), StringTable.DAQ());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAR(), NormalizeAmbiguityMode(profile.AmbiguityResolutionMode));
        text = ReplaceOrAppendConfigLine(text, StringTable.DAr(), StringTable.DAS());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAs(), StringTable.DAS());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAT(), FormatNumber(profile.AmbiguityValidationThreshold, StringTable.aav()));
        // Only two output formats can be written; any other profile value is replaced by the
        // second one.
        text = ReplaceOrAppendConfigLine(text, StringTable.DAt(), profile.OutputCoordinateFormat.Equals(StringTable.DAU(), StringComparison.OrdinalIgnoreCase) ? StringTable.DAU() : StringTable.DAu());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAV(), StringTable.DAS());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAv(), StringTable.DAS());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAW(), StringTable.DAw());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAX(), StringTable.DAx());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAY(), StringTable.DAy());
        text = ReplaceOrAppendConfigLine(text, StringTable.DAZ(), StringTable.DAz());
        text = ReplaceOrAppendConfigLine(text, StringTable.DaA(), StringTable.bIB());
        // Overrides run after the fixed keys so they can replace them. Blank keys are skipped,
        // keys are trimmed, and a null value becomes an empty setting.
        foreach (var (key, value) in profile.OptionOverrides)
        {
            if (!string.IsNullOrWhiteSpace(key))
                text = ReplaceOrAppendConfigLine(text, key.Trim(), value ?? string.Empty);
        }
        // This is triggered only when at least one product file has one of the two recognised
        // extensions. UsePreciseProducts alone does not set it.
        if (HasPreciseProductFiles(profile))
            text = ReplaceOrAppendConfigLine(text, StringTable.Daa(), StringTable.DaB());
        // Antenna heights are written with the invariant culture, so 1.5 becomes "1.5" even when
        // the current culture uses a decimal comma.
        if (roverStation is not null)
        {
            text = ReplaceOrAppendConfigLine(text, StringTable.Dab(), StringTable.DaC());
            text = ReplaceOrAppendConfigLine(text, StringTable.Dac(), roverStation.AntennaType);
            text = ReplaceOrAppendConfigLine(text, StringTable.DaD(), roverStation.AntennaHeight.ToString(CultureInfo.InvariantCulture));
            text = ReplaceOrAppendConfigLine(text, StringTable.Dad(), StringTable.n());
            text = ReplaceOrAppendConfigLine(text, StringTable.DaE(), StringTable.n());
        }
        if (baseStation is not null)
        {
            text = ReplaceOrAppendConfigLine(text, StringTable.Dae(), baseStation.AntennaType);
            text = ReplaceOrAppendConfigLine(text, StringTable.DaF(), baseStation.AntennaHeight.ToString(CultureInfo.InvariantCulture));
            text = ReplaceOrAppendConfigLine(text, StringTable.Daf(), StringTable.n());
            text = ReplaceOrAppendConfigLine(text, StringTable.DaG(), StringTable.n());
            // When a base position can be resolved, the position-type key and three
            // invariant-culture ECEF numbers are written. Otherwise only the position-type key is
            // set, to the other value.
            if (TryGetBaseCoordinate(baseStation, out var x, out var y, out var z))
            {
                text = ReplaceOrAppendConfigLine(text, StringTable.Dag(), StringTable.DAU());
                text = ReplaceOrAppendConfigLine(text, StringTable.DaH(), x.ToString(CultureInfo.InvariantCulture));
                text = ReplaceOrAppendConfigLine(text, StringTable.Dah(), y.ToString(CultureInfo.InvariantCulture));
                text = ReplaceOrAppendConfigLine(text, StringTable.DaI(), z.ToString(CultureInfo.InvariantCulture));
            }
            else
                text = ReplaceOrAppendConfigLine(text, StringTable.Dag(), StringTable.DaC());
        }
        return text;
    }
    /// <summary>
    /// The profile supplies only the time window and trace level; mode, frequency, solution and
    /// elevation arrive already formatted and are added as given. The order is fixed: flag and
    /// mode, flag and frequency, optional start, end, interval and trace, then solution, then
    /// elevation, then products. A start or end is emitted only when both its date and its time are
    /// non-blank, and trace only when the level is above zero. Blank product entries are dropped,
    /// but a blank mode, frequency or solution is still added.
    /// </summary>
    public IReadOnlyList<string> BuildCommandArguments(GnssProcessingProfile profile, string mode, string freq, string solution, string elevation, IEnumerable<string> products)
    {
        List<string> list = [StringTable.Dai(), mode, StringTable.cvE(), freq];
        if (!string.IsNullOrWhiteSpace(profile.StartDate) && !string.IsNullOrWhiteSpace(profile.StartTime))
            list.AddRange([StringTable.cVY(), profile.StartDate, profile.StartTime]);
        if (!string.IsNullOrWhiteSpace(profile.EndDate) && !string.IsNullOrWhiteSpace(profile.EndTime))
            list.AddRange([StringTable.cVy(), profile.EndDate, profile.EndTime]);
        if (!string.IsNullOrWhiteSpace(profile.TimeIntervalSeconds))
            list.AddRange([StringTable.cVZ(), profile.TimeIntervalSeconds]);
        if (profile.TraceLevel > 0)
            list.AddRange([StringTable.DaJ(), profile.TraceLevel.ToString(CultureInfo.InvariantCulture)]);
        list.Add(solution);
        if (!string.IsNullOrWhiteSpace(elevation))
            list.Add(elevation);
        list.AddRange(products.Where(p => !string.IsNullOrWhiteSpace(p)));
        return list;
    }
    /// <summary>
    /// The key is added as given and only the values go through QuoteArgument before everything is
    /// joined with the separator.
    /// </summary>
    public string JoinArguments(string key, IEnumerable<string> values)
    {
        var sep = StringTable.bDQ();
        var list = new List<string> { key };
        list.AddRange(values.Select(QuoteArgument));
        return string.Join(sep, list.ToArray());
    }
    /// <summary>
    /// An empty result means no warnings. The mode check uses the same trim-and-lowercase
    /// normalisation as MapPositioningMode, and lookup in the family table ignores case. The second
    /// warning applies only to the one workflow kind that asks for precise products but lists no
    /// files.
    /// </summary>
    public IReadOnlyList<string> ValidateProfile(GnssProcessingProfile profile)
    {
        var w = new List<string>();
        if (!s_methodFamilies.ContainsKey(NormalizeKey(profile.RtklibPositioningMode)))
            w.Add(profile.Name + StringTable.Daj() + profile.RtklibPositioningMode + StringTable.DaK());
        if (profile.WorkflowKind.Equals(StringTable.Dak(), StringComparison.OrdinalIgnoreCase) && profile.UsePreciseProducts && profile.ProductFilePaths.Count == 0)
            w.Add(profile.Name + StringTable.DaL());
        return w;
    }
    /// <summary>
    /// The key is left-aligned in an 18-character field, so an 8-character key gets 10 padding
    /// spaces and a longer key is not cut. Only the first line whose left-trimmed start begins with
    /// the key, ignoring case, is replaced; later matches stay as they are. A blank input yields
    /// just the new line. The output is joined with Environment.NewLine and ends with one.
    /// </summary>
    internal static string ReplaceOrAppendConfigLine(string text, string prefix, string value)
    {
        var line = $"{prefix,-18}{StringTable.Dal()}{value}";
        // The text gets a StringTable substitution before being split on '\n', so line endings are
        // normalised before lines are compared.
        var list = string.IsNullOrWhiteSpace(text) ? new List<string>() : text.Replace(StringTable.bTe(), StringTable.bjk(), StringComparison.Ordinal).Split('\n').ToList();
        var i = list.FindIndex(l => l.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) list[i] = line;
        else list.Add(line);
        return string.Join(Environment.NewLine, list.Where(l => l is not null)) + Environment.NewLine;
    }
    /// <summary>
    /// The product list and override dictionary are copied, so editing a project's profile does not
    /// change the built-in list. The dictionary is rebuilt with a case-insensitive comparer
    /// whatever the source used.
    /// </summary>
    private static GnssProcessingProfile CloneProfile(GnssProcessingProfile profile) => new()
    {
        ProfileId = profile.ProfileId,
        Name = profile.Name,
        WorkflowKind = profile.WorkflowKind,
        RtklibPositioningMode = profile.RtklibPositioningMode,
        FrequencyCount = profile.FrequencyCount,
        SolutionType = profile.SolutionType,
        ElevationMaskDegrees = profile.ElevationMaskDegrees,
        AmbiguityResolutionMode = profile.AmbiguityResolutionMode,
        AmbiguityValidationThreshold = profile.AmbiguityValidationThreshold,
        OutputCoordinateFormat = profile.OutputCoordinateFormat,
        TraceLevel = profile.TraceLevel,
        StartDate = profile.StartDate,
        StartTime = profile.StartTime,
        EndDate = profile.EndDate,
        EndTime = profile.EndTime,
        TimeIntervalSeconds = profile.TimeIntervalSeconds,
        UsePreciseProducts = profile.UsePreciseProducts,
        IsAdvanced = profile.IsAdvanced,
        RawConfigText = profile.RawConfigText,
        ProductFilePaths = [.. profile.ProductFilePaths],
        OptionOverrides = new Dictionary<string, string>(profile.OptionOverrides, StringComparer.OrdinalIgnoreCase),
    };
    /// <summary>
    /// Two aliases map to one canonical mode, and two other names are each mapped to a replacement
    /// value. Any other input is passed through trimmed and lowercased, and null becomes an empty
    /// string through NormalizeKey.
    /// </summary>
    private static string MapPositioningMode(string mode) =>
        NormalizeKey(mode) switch
        {
            var m when m == StringTable.DaM() || m == StringTable.Dam() => StringTable.DaM(),
            var m when m == StringTable.DaN() => StringTable.DaO(),
            var m when m == StringTable.Dan() => StringTable.Dao(),
            var other => other,
        };
    private static string NormalizeKey(string mode) => (mode ?? string.Empty).Trim().ToLowerInvariant();
    /// <summary>
    /// Two recognised values pass through in lowercase, and every other input, including an empty
    /// one, becomes the default solution type.
    /// </summary>
    private static string NormalizeSolutionType(string text)
    {
        var value = text.Trim().ToLowerInvariant();
        return value == StringTable.crP()
            ? StringTable.crP()
            : value == StringTable.DaP() ? StringTable.DaP() : StringTable.Dap();
    }
    /// <summary>
    /// Groups of aliases collapse to three canonical ambiguity modes, and an unrecognised value
    /// falls back to the fourth mode, which is the one the built-in profiles use.
    /// </summary>
    private static string NormalizeAmbiguityMode(string text)
    {
        var value = text.Trim().ToLowerInvariant();
        return value switch
        {
            var v when v == StringTable.DAQ() || v == StringTable.CaO() => StringTable.DAQ(),
            var v when v == StringTable.Daq() || v == StringTable.DaR() => StringTable.DaR(),
            var v when v == StringTable.DaS() || v == StringTable.DaQ() || v == StringTable.Dar() => StringTable.DaS(),
            _ => StringTable.Das(),
        };
    }
    /// <summary>
    /// Out-of-range counts are clamped before mapping. A count of 0 or less is treated as 1, 5 is
    /// treated as 3, and 2 takes the default branch.
    /// </summary>
    private static string FormatFrequency(int level) => Math.Clamp(level, 1, 3) switch { 1 => StringTable.DaT(), 3 => StringTable.Dat(), _ => StringTable.DaU() };
    /// <summary>
    /// Parsing uses the invariant culture with Float style, which allows no thousands separators.
    /// "10,5" therefore fails and returns the fallback, while "10.50" is written back as "10.5".
    /// </summary>
    private static string FormatNumber(string text, string fallback) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value.ToString(CultureInfo.InvariantCulture) : fallback;
    /// <summary>
    /// Each axis walks its own fallback chain (known, approximate, plain, then the nested ECEF
    /// coordinate), so x and y can come from different sources. If any axis is still NaN, the
    /// geodetic coordinates are converted instead, with the height chain ending at 0.0. When the
    /// latitude or longitude is missing it returns false, and the out values are not used by the
    /// caller.
    /// </summary>
    private static bool TryGetBaseCoordinate(GnssStation station, out double x, out double y, out double z)
    {
        x = station.KnownEcefX ?? station.ApproxEcefX ?? station.EcefX ?? station.EcefCoordinate.X ?? double.NaN;
        y = station.KnownEcefY ?? station.ApproxEcefY ?? station.EcefY ?? station.EcefCoordinate.Y ?? double.NaN;
        z = station.KnownEcefZ ?? station.ApproxEcefZ ?? station.EcefZ ?? station.EcefCoordinate.Z ?? double.NaN;
        if (!double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z)) return true;
        var latitude = station.KnownLatitude ?? station.Latitude ?? station.GeographicCoordinate.Latitude;
        var longitude = station.KnownLongitude ?? station.Longitude ?? station.GeographicCoordinate.Longitude;
        if (latitude.HasValue && longitude.HasValue)
        {
            (x, y, z) = CoordinateConverter.GeodeticToEcef(latitude.Value, longitude.Value, station.KnownEllipsoidalHeight ?? station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight ?? station.OrthometricHeight ?? 0.0);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Path.GetExtension includes the leading dot, and the comparison ignores case.
    /// </summary>
    private static bool HasPreciseProductFiles(GnssProcessingProfile profile) => profile.ProductFilePaths.Any(path => new[] { StringTable.cXT(), StringTable.cXt() }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Blank values become a fixed placeholder. Only a space triggers quoting, so a value
    /// containing a tab but no space is returned unquoted.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return StringTable.cUl();
        if (!value.Contains(' ', StringComparison.Ordinal))
            return value;
        return StringTable.BBK() + value + StringTable.BBK();
    }
    /// <summary>
    /// Aliases share a family number, for example both spellings that MapPositioningMode merges
    /// carry the same number. ValidateProfile checks only whether a key is present.
    /// </summary>
    private static readonly Dictionary<string, int> s_methodFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.DBK()] = 0, [StringTable.DBk()] = 1, [StringTable.DBL()] = 1, [StringTable.DBH()] = 2, [StringTable.Dav()] = 3, [StringTable.Dam()] = 4, [StringTable.DaM()] = 4, [StringTable.cud()] = 5, [StringTable.DaO()] = 6, [StringTable.DaN()] = 6, [StringTable.Dao()] = 7, [StringTable.Dan()] = 7
    };
    /// <summary>
    /// Nine profiles are listed, and the first one's id is the default active id used by
    /// EnsureBuiltInProfiles. Most share the same frequency count, ambiguity mode and validation
    /// threshold. The advanced ones carry OptionOverrides that BuildRtklibConfig applies after the
    /// fixed keys, and the last two request precise products with a zero-style threshold taken from
    /// StringTable.
    /// </summary>
    private readonly IReadOnlyList<GnssProcessingProfile> s_builtInProfiles =
    [
        new() { ProfileId = StringTable.DAN(), Name = StringTable.Dau(), WorkflowKind = StringTable.DaV(), RtklibPositioningMode = StringTable.Dav(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAU() },
        new() { ProfileId = StringTable.DaW(), Name = StringTable.Daw(), WorkflowKind = StringTable.DaV(), RtklibPositioningMode = StringTable.Dav(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAU(), IsAdvanced = true, OptionOverrides = new(StringComparer.OrdinalIgnoreCase) { [StringTable.DaX()] = StringTable.Dax(), [StringTable.DaY()] = StringTable.Day(), [StringTable.Daa()] = StringTable.DaZ(), [StringTable.Daz()] = StringTable.JL(), [StringTable.DBA()] = StringTable.DBa(), [StringTable.DBB()] = StringTable.aZT(), [StringTable.DBb()] = StringTable.DBC() } },
        new() { ProfileId = StringTable.DBc(), Name = StringTable.DBD(), WorkflowKind = StringTable.DaV(), RtklibPositioningMode = StringTable.Dav(), FrequencyCount = 2, SolutionType = StringTable.DaP(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAU(), UsePreciseProducts = true, IsAdvanced = true, OptionOverrides = new(StringComparer.OrdinalIgnoreCase) { [StringTable.DaX()] = StringTable.Dax(), [StringTable.DaY()] = StringTable.Day(), [StringTable.Daa()] = StringTable.DaZ(), [StringTable.DBA()] = StringTable.DBa(), [StringTable.DBB()] = StringTable.aZT(), [StringTable.DBb()] = StringTable.DBC() } },
        new() { ProfileId = StringTable.DBd(), Name = StringTable.DBE(), WorkflowKind = StringTable.DaV(), RtklibPositioningMode = StringTable.Dav(), FrequencyCount = 2, SolutionType = StringTable.DaP(), ElevationMaskDegrees = StringTable.aZT(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAU(), TraceLevel = 2, UsePreciseProducts = true, IsAdvanced = true, OptionOverrides = new(StringComparer.OrdinalIgnoreCase) { [StringTable.DaX()] = StringTable.Dax(), [StringTable.DaY()] = StringTable.Day(), [StringTable.Daa()] = StringTable.DaZ(), [StringTable.DBA()] = StringTable.DBa(), [StringTable.DAR()] = StringTable.Das(), [StringTable.DAr()] = StringTable.DAS(), [StringTable.DAs()] = StringTable.DAS(), [StringTable.DBB()] = StringTable.cWg(), [StringTable.DBb()] = StringTable.DBC(), [StringTable.DBe()] = StringTable.Hh(), [StringTable.DBF()] = StringTable.Hh() } },
        new() { ProfileId = StringTable.DBf(), Name = StringTable.DBG(), WorkflowKind = StringTable.DBg(), RtklibPositioningMode = StringTable.DBH(), FrequencyCount = 2, SolutionType = StringTable.DaP(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAu() },
        new() { ProfileId = StringTable.DBH(), Name = StringTable.DBh(), WorkflowKind = StringTable.DBg(), RtklibPositioningMode = StringTable.DBH(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAu() },
        new() { ProfileId = StringTable.Dam(), Name = StringTable.DBI(), WorkflowKind = StringTable.DBi(), RtklibPositioningMode = StringTable.Dam(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.cWg(), AmbiguityResolutionMode = StringTable.Das(), AmbiguityValidationThreshold = StringTable.aav(), OutputCoordinateFormat = StringTable.DAu() },
        new() { ProfileId = StringTable.Dao(), Name = StringTable.DBJ(), WorkflowKind = StringTable.Dak(), RtklibPositioningMode = StringTable.Dao(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.aZT(), AmbiguityResolutionMode = StringTable.DAQ(), AmbiguityValidationThreshold = StringTable.n(), OutputCoordinateFormat = StringTable.DAu(), UsePreciseProducts = true },
        new() { ProfileId = StringTable.DaO(), Name = StringTable.DBj(), WorkflowKind = StringTable.Dak(), RtklibPositioningMode = StringTable.DaO(), FrequencyCount = 2, SolutionType = StringTable.Dap(), ElevationMaskDegrees = StringTable.aZT(), AmbiguityResolutionMode = StringTable.DAQ(), AmbiguityValidationThreshold = StringTable.n(), OutputCoordinateFormat = StringTable.DAu(), UsePreciseProducts = true },
    ];
}
