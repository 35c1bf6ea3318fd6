using System.Globalization;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// Reads and writes TD table settings stored in the CAD sidecar data.
/// </summary>
public sealed class SidecarSettingsMapper
{
    /// <summary>
    /// Represents the area settings sidecar key.
    /// </summary>
    public const string AreaSettingsKey = "AreaSettings";

    /// <summary>
    /// Represents the claimant settings sidecar key.
    /// </summary>
    public const string ClaimantSettingsKey = "ClaimantSettings";

    /// <summary>
    /// Represents the tie-line settings sidecar key.
    /// </summary>
    public const string TlSettingsKey = "TLSettings";

    /// <summary>
    /// Represents the table settings sidecar key.
    /// </summary>
    public const string TableSettingsKey = "TableSettings";

    /// <summary>
    /// Represents the mother lot naming sidecar key.
    /// </summary>
    public const string MotherLotNamingKey = "MLNaming";
    
    /// <summary>
    /// Represents the draw-rectangle sidecar key for pointer callout geometry.
    /// </summary>
    public const string CalloutDrawRectangleKey = "CalloutDrawRectangle";

    /// <summary>
    /// Represents the fillet-rectangle sidecar key for pointer callout geometry.
    /// </summary>
    public const string CalloutFilletRectangleKey = "CalloutFilletRectangle";

    /// <summary>
    /// Extracts TD table settings from the indexed sidecar data.
    /// </summary>
    /// <param name="sidecarData">The indexed sidecar data to inspect.</param>
    /// <returns>The table settings with defaults applied when values are absent.</returns>
    public TdTableSettings ReadTableSettings(CadNodSidecarData sidecarData)
    {
        // Reading fails fast on a missing sidecar instead of returning defaults.
        ArgumentNullException.ThrowIfNull(sidecarData);

        Dictionary<string, string> tdSettings = ReadTdSettings(sidecarData);
        // Each string setting has its own default; the callout flags default to drawing the
        // rectangle and not filleting it.
        return new TdTableSettings(
            ReadSetting(tdSettings, AreaSettingsKey, StringTable.pM()),
            ReadSetting(tdSettings, ClaimantSettingsKey, StringTable.CXf()),
            ReadSetting(tdSettings, TlSettingsKey, StringTable.CXG()),
            ReadSetting(tdSettings, TableSettingsKey, StringTable.CXg()),
            ReadSetting(tdSettings, MotherLotNamingKey, StringTable.to()),
            ReadBoolSetting(tdSettings, CalloutDrawRectangleKey, true),
            ReadBoolSetting(tdSettings, CalloutFilletRectangleKey, false));
    }

    /// <summary>
    /// Writes TD table settings back to the persisted namespace values on the sidecar document.
    /// </summary>
    /// <param name="sidecarData">The sidecar data to update.</param>
    /// <param name="settings">The settings to persist.</param>
    public void WriteTableSettings(CadNodSidecarData sidecarData, TdTableSettings settings)
    {
        ArgumentNullException.ThrowIfNull(sidecarData);

        // Existing namespace values are loaded first so keys this mapper does not own survive the
        // rewrite of the whole value set.
        Dictionary<string, string> namespaceValues = SidecarStore.CollectStringValues(sidecarData, SidecarDocumentSupport.TDSettingsNamespace);
        namespaceValues[AreaSettingsKey] = settings.AreaSettings;
        namespaceValues[ClaimantSettingsKey] = settings.ClaimantSettings;
        namespaceValues[TlSettingsKey] = settings.TieLineSettings;
        namespaceValues[TableSettingsKey] = settings.TableSettings;
        namespaceValues[MotherLotNamingKey] = settings.MotherLotNaming;
        // Booleans are stored as lowercase "true"/"false"; ReadBoolSetting parses these back to
        // the same value.
        namespaceValues[CalloutDrawRectangleKey] = settings.CalloutDrawRectangle.ToString().ToLowerInvariant();
        namespaceValues[CalloutFilletRectangleKey] = settings.CalloutFilletRectangle.ToString().ToLowerInvariant();
        SidecarStore.StoreValueSet(sidecarData, SidecarDocumentSupport.TDSettingsNamespace, namespaceValues, true);
    }

    /// <summary>
    /// Produces a readable preview block for the extracted TD settings.
    /// </summary>
    /// <param name="settings">The settings to format.</param>
    /// <returns>A formatted preview string.</returns>
    public string FormatTableSettings(TdTableSettings settings) =>
        string.Create(CultureInfo.InvariantCulture, $"""
AreaSettings: {settings.AreaSettings}
ClaimantSettings: {settings.ClaimantSettings}
TLSettings: {settings.TieLineSettings}
TableSettings: {settings.TableSettings}
MLNaming: {settings.MotherLotNaming}
CalloutDrawRectangle: {settings.CalloutDrawRectangle}
CalloutFilletRectangle: {settings.CalloutFilletRectangle}
""");

    /// <summary>
    /// Gets a value indicating whether the area settings match the reference value.
    /// </summary>
    public static bool MatchesAreaSettings(TdTableSettings settings) => IsSameValue(settings.AreaSettings, StringTable.pM());

    /// <summary>
    /// Gets a value indicating whether the claimant settings match the reference value.
    /// </summary>
    public static bool MatchesClaimantSettings(TdTableSettings settings) => IsSameValue(settings.ClaimantSettings, StringTable.pN());

    /// <summary>
    /// Gets a value indicating whether the tie-line settings match the reference value.
    /// </summary>
    public static bool MatchesTieLineSettings(TdTableSettings settings) => IsSameValue(settings.TieLineSettings, StringTable.CXG());

    /// <summary>
    /// Gets a value indicating whether the table settings match the reference value.
    /// </summary>
    public static bool MatchesTableSettings(TdTableSettings settings) => IsSameValue(settings.TableSettings, StringTable.CXk());

    /// <summary>
    /// Gets a value indicating whether the mother lot naming matches the reference value.
    /// </summary>
    public static bool MatchesMotherLotNaming(TdTableSettings settings) => IsSameValue(settings.MotherLotNaming, StringTable.BZW());

    /// <summary>
    /// Builds one merged view of TD-related keys from several sidecar namespaces so settings saved
    /// under older locations are still found.
    /// </summary>
    private static Dictionary<string, string> ReadTdSettings(CadNodSidecarData sidecarData)
    {
        // Keys are matched ignoring case, so "mlnaming" stored by another writer still satisfies
        // MotherLotNamingKey lookups.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string namespaceName in new[] { SidecarDocumentSupport.SuperMapperNamespace, SidecarDocumentSupport.ProjectManagementNamespace, SidecarDocumentSupport.SeedSettingsNamespace, SidecarDocumentSupport.FixLoopClosureNamespace, SidecarDocumentSupport.MetesumNamespace })
        {
            IReadOnlyDictionary<string, string> source = SidecarStore.CollectStringValues(sidecarData, namespaceName);
            foreach (KeyValuePair<string, string> pair in source)
            {
                // TryAdd keeps the first value seen, so for a key present in several of these
                // namespaces the earlier one in the list wins over later ones.
                values.TryAdd(pair.Key, pair.Value);
            }
        }

        // The TD settings namespace is read last and overwrites, so its values always take
        // precedence over every namespace above.
        IReadOnlyDictionary<string, string> preferredNamespace = SidecarStore.CollectStringValues(sidecarData, SidecarDocumentSupport.TDSettingsNamespace);
        foreach (KeyValuePair<string, string> pair in preferredNamespace)
        {
            values[pair.Key] = pair.Value;
        }

        return values;
    }

    private static string ReadSetting(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        // Whitespace-only values count as absent, so an entry of "  " falls back to the default
        // rather than producing an empty setting.
        if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // The stored text may carry surrounding spaces; only the trimmed form is returned, so "  X
        // " reads as "X".
        return value.Trim();
    }
    
    private static bool ReadBoolSetting(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // TryParse accepts "true"/"false" in any case, which covers the lowercase form
        // WriteTableSettings stores.
        if (bool.TryParse(value.Trim(), out bool parsed))
        {
            return parsed;
        }

        // A non-empty value that is neither a bool literal nor "1"/"yes" yields false, not the
        // fallback; for example "0", "no" or "on" all read as false, even for CalloutDrawRectangle
        // whose default is true.
        return value.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the stored value is trimmed; the reference value is compared as given, ignoring case,
    /// so " abc " matches "ABC".
    /// </summary>
    private static bool IsSameValue(string value, string referenceValue) => value.Trim().Equals(referenceValue, StringComparison.OrdinalIgnoreCase);
}
