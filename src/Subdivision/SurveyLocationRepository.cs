/*
 * Loads a location hierarchy of regions, provinces, municipalities or cities, and barangays from
 * bundled JSON resources, plus island groups and regional codes, and answers lookups over it. Each
 * row's digits are normalized into a code, and a parent code is derived from that code's prefix,
 * so a child list is found by matching ParentCode against the parent's Code. BuildSelection then
 * turns the picked items into one flat record of names and codes. All lists are built in the
 * constructor and only read afterwards.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Localization;
using GalriNor.App.Models.Survey;

namespace Subdivision;

public sealed class SurveyLocationCatalog
{
    /// <summary>
    /// Only raw codes of exactly this many digits get the district code inserted by NormalizeCode.
    /// </summary>
    private const int SurveyLocationDigitLength = 9;
    /// <summary>
    /// The level names, the district code and the resource paths come from StringTable when the
    /// type initializes.
    /// </summary>
    private static readonly string GeographicLevelRegion = StringTable.CVP();
    private static readonly string GeographicLevelProvince = StringTable.CVp();
    private static readonly string GeographicLevelMunicipality = StringTable.CVQ();
    private static readonly string GeographicLevelCity = StringTable.CVq();
    private static readonly string GeographicLevelBarangay = StringTable.CVR();
    private static readonly string SurveyLocationOfficialDistrictCode = StringTable.n();
    private static readonly string UrbanCodeFormat = StringTable.CVt();
    private static readonly string LocationsResourcePath = StringTable.CVU();
    private static readonly string IslandGroupsResourcePath = StringTable.CVu();
    private static readonly string DlsdCodesResourcePath = StringTable.CVV();

    private readonly IReadOnlyList<SurveyLocationItem> _regions;
    private readonly IReadOnlyList<SurveyLocationItem> _provinces;
    private readonly IReadOnlyList<SurveyLocationItem> _municipalities;
    private readonly IReadOnlyList<SurveyLocationItem> _barangays;
    private readonly IReadOnlyList<ProvinceIslandEntry> _islandGroups;
    private readonly IReadOnlyDictionary<string, string> _dlsdRegionalCodes;

    /// <summary>
    /// Each instance reads and parses the three resources again; a missing resource yields empty
    /// lists, while malformed JSON throws from the constructor.
    /// </summary>
    public SurveyLocationCatalog()
    {
        var allItems = LoadLocationItems();
        _regions = BuildItems(allItems, GeographicLevelRegion);
        _provinces = BuildItems(allItems, GeographicLevelProvince);
        // Municipalities and cities share one list, so both appear as children of a province.
        _municipalities = BuildItems(allItems, GeographicLevelMunicipality, GeographicLevelCity);
        _barangays = BuildItems(allItems, GeographicLevelBarangay);
        _islandGroups = LoadIslandGroups();
        _dlsdRegionalCodes = LoadDlsdRegionalCodes();
    }

    public IReadOnlyList<SurveyLocationItem> Regions()
    {
        return _regions;
    }

    public IReadOnlyList<SurveyLocationItem> ProvincesOf(SurveyLocationItem region)
    {
        // A null parent matches items whose ParentCode is empty, such as those with codes shorter
        // than ten digits.
        var regionCode = region?.Code ?? string.Empty;
        return _provinces.Where((SurveyLocationItem item) => item.ParentCode.Equals(regionCode, StringComparison.Ordinal)).ToList();
    }

    public IReadOnlyList<SurveyLocationItem> MunicipalitiesOf(SurveyLocationItem province)
    {
        var provinceCode = province?.Code ?? string.Empty;
        return _municipalities.Where((SurveyLocationItem item) => item.ParentCode.Equals(provinceCode, StringComparison.Ordinal)).ToList();
    }

    public IReadOnlyList<SurveyLocationItem> BarangaysOf(SurveyLocationItem municipality)
    {
        string municipalityCode = municipality?.Code ?? string.Empty;
        return _barangays.Where((SurveyLocationItem item) => item.ParentCode.Equals(municipalityCode, StringComparison.Ordinal)).ToList();
    }

    public IReadOnlyList<string> IslandsOf(SurveyLocationItem province)
    {
        var provinceName = province?.Name ?? string.Empty;
        // Province names match ignoring case; empty island names are dropped, and duplicates that
        // differ only in case keep their first spelling in file order.
        return _islandGroups.Where((ProvinceIslandEntry item) => item.Province.Equals(provinceName, StringComparison.OrdinalIgnoreCase)).Select((ProvinceIslandEntry item) => item.Island).Where((string item) => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string GetUrbanLabel(SurveyLocationItem municipality)
    {
        // Only this exact code yields a label; any other municipality, or null, gets an empty
        // string.
        if (municipality?.Code == "141304")
        {
            return "CAMIGUIN ISLAND";
        }
        return string.Empty;
    }

    public SurveyLocationSelection BuildSelection(SurveyLocationItem region, SurveyLocationItem province, SurveyLocationItem municipality, SurveyLocationItem barangay, string island, bool hasUrbanIndicator)
    {
        var regionName = region?.Name ?? string.Empty;
        var provinceName = province?.Name ?? string.Empty;
        var municipalityName = municipality?.Name ?? string.Empty;
        var barangayName = barangay?.Name ?? string.Empty;
        var regionCode = region?.Code ?? string.Empty;
        var provinceCode = province?.Code ?? string.Empty;
        var municipalityCode = municipality?.Code ?? string.Empty;
        var barangayCode = barangay?.Code ?? string.Empty;
        // Left gives an empty string, not a partial one, when the code is shorter than the
        // requested length.
        var provinceId = provinceCode.Left(4);
        var municipalityId = municipalityCode.Left(6);
        // With the indicator the urban code is the spaced municipality id; without it, the
        // barangay code is used as is.
        var urbanCode = hasUrbanIndicator ? FormatUrbanCode(municipalityId) : barangayCode;
        // RegionId is looked up by region name ignoring case and is empty when the name is absent
        // from the regional code table.
        return new SurveyLocationSelection {
            Region = regionName,
            Province = provinceName,
            MunCity = municipalityName,
            Brgy = barangayName,
            Island = island,
            BrgyCode = barangayCode,
            RegionCode = regionCode,
            ProvCode = provinceCode,
            MunCityCode = municipalityCode,
            RegionId = _dlsdRegionalCodes.TryGetValue(regionName, out var regionId) ? regionId : string.Empty,
            ProvinceId = provinceId,
            MunicipalityId = municipalityId,
            UrbanCode = urbanCode
        };
    }

    public SurveyLocationItem FindByCode(IReadOnlyList<SurveyLocationItem> items, string code)
    {
        // The search code is normalized the same way as stored codes, so a raw nine-digit code
        // finds its item; the first match wins, and null means none.
        var normalizedCode = NormalizeCode(code);
        return items.FirstOrDefault((SurveyLocationItem item) => item.Code.Equals(normalizedCode, StringComparison.Ordinal));
    }

    public SurveyLocationItem FindByName(IReadOnlyList<SurveyLocationItem> items, string name)
    {
        var targetName = name;
        return items.FirstOrDefault((SurveyLocationItem item) => item.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
    }

    private static List<SurveyLocationItem> BuildItems(List<GeoLocationEntry> rows, params string[] levels)
    {
        // Rows keep file order; the level match ignores case, and rows left with an empty trimmed
        // name or an empty digit code are dropped.
        return (from row in rows
            where levels.Contains(row.GeographicLevel, StringComparer.OrdinalIgnoreCase)
            select CreateItem(row) into item
            where item.Name.Length > 0 && item.Code.Length > 0
            select item).ToList();
    }

    private static SurveyLocationItem CreateItem(GeoLocationEntry row)
    {
        var text = NormalizeCode(row.CorrespondenceCode);
        return new SurveyLocationItem {
            Name = row.Name.Trim(),
            Code = text,
            ParentCode = GetParentCode(text, row.GeographicLevel),
            DisplayName = row.Name.Trim()
        };
    }

    private static string GetParentCode(string code, string geographicLevel)
    {
        // Codes under ten digits have no parent, and region rows get none either, as no branch
        // matches their level.
        if (code.Length < 10)
        {
            return string.Empty;
        }
        if (geographicLevel == GeographicLevelProvince)
        {
            // A province's parent keeps its first two digits and zero-fills around the district
            // code, the layout a region's normalized code has when its raw code is two digits and
            // seven zeros.
            return code.Substring(0, 2) + "0000" + SurveyLocationOfficialDistrictCode + "000";
        }
        if (geographicLevel == GeographicLevelMunicipality || geographicLevel == GeographicLevelCity)
        {
            // A municipality's parent keeps four digits and a barangay's parent six, matching the
            // normalized province and municipality codes.
            return code.Substring(0, 4) + "00" + SurveyLocationOfficialDistrictCode + "000";
        }
        if (geographicLevel == GeographicLevelBarangay)
        {
            return code.Substring(0, 6) + SurveyLocationOfficialDistrictCode + "000";
        }
        return string.Empty;
    }

    private static string NormalizeCode(string value)
    {
        // Non-digits are removed first; a nine-digit result gets the district code inserted after
        // its sixth digit, and any other length is returned as bare digits.
        var text = new string(value.Where(char.IsDigit).ToArray());
        if (text.Length != SurveyLocationDigitLength)
        {
            return text;
        }
        return text.Substring(0, 6) + SurveyLocationOfficialDistrictCode + text.Substring(6);
    }

    private static string FormatUrbanCode(string value)
    {
        // Parsing drops leading zeros: "141304" becomes "14 13 04", while "012345" parses to five
        // digits and is returned unspaced as given; an empty or unparsable id pads to "000000" and
        // prints "00 00 00".
        string text = (int.TryParse(value, out var result) ? result.ToString(CultureInfo.InvariantCulture) : value.PadLeft(6, '0'));
        if (text.Length < 6)
        {
            return value;
        }
        return $"{text.Substring(0, 2)} {text.Substring(2, 2)} {text.Substring(4, 2)}";
    }

    private static List<GeoLocationEntry> LoadLocationItems()
    {
        // A null from the text loader gives an empty list, and a JSON null body does the same.
        string resourceText = SurveyTextLoader.ReadText(LocationsResourcePath);
        if (resourceText == null)
        {
            return new List<GeoLocationEntry>();
        }
        return JsonSerializer.Deserialize<GeoLocationFile>(resourceText, JsonOptions)?.GeoLocation ?? new List<GeoLocationEntry>();
    }

    private static List<ProvinceIslandEntry> LoadIslandGroups()
    {
        string resourceText = SurveyTextLoader.ReadText(IslandGroupsResourcePath);
        if (resourceText == null)
        {
            return new List<ProvinceIslandEntry>();
        }
        return JsonSerializer.Deserialize<List<ProvinceIslandEntry>>(resourceText, JsonOptions) ?? new List<ProvinceIslandEntry>();
    }

    private static Dictionary<string, string> LoadDlsdRegionalCodes()
    {
        string resourceText = SurveyTextLoader.ReadText(DlsdCodesResourcePath);
        if (resourceText == null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        RegionalCodesFile dlsdRegionalCodesDocument = JsonSerializer.Deserialize<RegionalCodesFile>(resourceText, JsonOptions);
        if (dlsdRegionalCodesDocument?.DlsdRegionalCodes != null)
        {
            // The table is copied into a dictionary that ignores case, so region names match
            // whatever comparer the deserializer built.
            return new Dictionary<string, string>(dlsdRegionalCodesDocument.DlsdRegionalCodes, StringComparer.OrdinalIgnoreCase);
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Case-insensitive property matching covers the plain member names; keys containing spaces are
    /// mapped by the attributes below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The property defaults keep fields that are absent from the JSON empty instead of null.
    /// </summary>
    private sealed class GeoLocationFile
    {
        public List<GeoLocationEntry> GeoLocation { get; set; } = new List<GeoLocationEntry>();
    }

    private sealed class GeoLocationEntry
    {
        public string Name { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("Correspondence Code")]
        public string CorrespondenceCode { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("Geographic Level")]
        public string GeographicLevel { get; set; } = string.Empty;
    }

    private sealed class ProvinceIslandEntry
    {
        public string Province { get; set; } = string.Empty;
        public string Island { get; set; } = string.Empty;
    }

    private sealed class RegionalCodesFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("DLSD Regional Codes")]
        public Dictionary<string, string> DlsdRegionalCodes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}

internal static class StringExtensions
{
    /// <summary>
    /// Returns the first length characters, or an empty string when value is shorter, e.g.
    /// "1413".Left(6) is empty.
    /// </summary>
    public static string Left(this string value, int length)
    {
        if (value.Length < length)
        {
            return string.Empty;
        }
        return value.Substring(0, length);
    }
}
