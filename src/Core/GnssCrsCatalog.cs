/*
 * Builds a lazily cached list of built-in coordinate reference system options once, then on every
 * query merges it with the custom definitions loaded from a CustomCrsStore, with built-ins first.
 * Search normalizes the query, keeps options whose combined field text contains every
 * space-separated token, and orders the result favorites first, then by preferred group,
 * authority, numeric code and name. FindById and GetUtmOption resolve one option by comparing
 * identifiers, with the Strings.Cmd() and Strings.cUE() text removed, against Id, DisplayCode and
 * EpsgCode, taking the first match in merged order. The built-in list is built in a fixed order
 * because the favorites step flags every entry already present.
 */
using System.Globalization;
using GalriNor.App.Models.Gnss;
using Strings = Localization.StringTable;

namespace Core;

/// <summary>주요 CRS 카탈로그와 검색 기능을 제공합니다.</summary>
public sealed class GnssCrsCatalog
{
    /// <summary>기본 주요 CRS 목록 캐시입니다.</summary>
    private static readonly Lazy<IReadOnlyList<GnssCrsOption>> Defaults = new(BuildDefaults);

    /// <summary>사용자 정의 CRS 저장소입니다.</summary>
    private readonly CustomCrsStore registryStore;

    /// <summary>카탈로그를 생성합니다.</summary>
    public GnssCrsCatalog() : this(new CustomCrsStore(null))
    {
    }

    /// <summary>사용자 정의 CRS 저장소를 지정해 카탈로그를 생성합니다.</summary>
    public GnssCrsCatalog(CustomCrsStore store)
    {
        // The store is kept and read again on each GetAll and FindCustomDefinition call, so custom
        // entries are not cached here.
        registryStore = store;
    }

    /// <summary>기본 주요 CRS와 사용자 정의 CRS를 합친 전체 목록을 반환합니다.</summary>
    /// <returns>CRS 옵션 목록입니다.</returns>
    public IReadOnlyList<GnssCrsOption> GetAll()
    {
        // Copies the cached defaults into a new list so that appending custom entries never
        // changes the shared Lazy value.
        List<GnssCrsOption> values = Defaults.Value.ToList();
        // Custom entries come after built-ins, so in FindById a built-in wins when both share an
        // identifier.
        values.AddRange(registryStore.Load().Select(CustomCrsStore.ToCrsOption));

        return values;
    }

    /// <summary>기본 주요 CRS 목록을 반환합니다.</summary>
    /// <returns>기본 CRS 옵션 목록입니다.</returns>
    public IReadOnlyList<GnssCrsOption> GetBuiltIn()
    {
        // Returns the same cached instance on every call, without the custom entries.
        return Defaults.Value;
    }

    /// <summary>사용자 정의 CRS를 반환합니다.</summary>
    /// <param name="id">CRS ID입니다.</param>
    /// <returns>사용자 정의 CRS 정의이며 없으면 null입니다.</returns>
    public CustomCoordinateSystemDefinition? FindCustomDefinition(string id)
    {
        // Passes the id straight to the store, unlike FindById, which first strips and trims it.
        return registryStore.FindById(id);
    }

    /// <summary>검색어와 일치하는 CRS 옵션을 반환합니다.</summary>
    /// <param name="query">검색어입니다.</param>
    /// <param name="maxResults">최대 결과 수입니다.</param>
    /// <returns>검색 결과 목록입니다.</returns>
    public IReadOnlyList<GnssCrsOption> Search(string query, int maxResults = 240)
    {
        // Custom entries are loaded once per search here, not once per token.
        IReadOnlyList<GnssCrsOption> all = GetAll();
        IEnumerable<GnssCrsOption> source = all;
        string normalized = Normalize(query);
        // A blank query, or one that becomes blank after Normalize, keeps every option; sorting
        // and the maxResults limit still apply.
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            // Each token must appear somewhere in the option's joined text, but tokens may match
            // different fields; for a query "a b", both "a" and "b" must be found.
            string[] tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            source = all.Where(option => tokens.All(token => Matches(option, token)));
        }

        List<GnssCrsOption> matches = new();
        // Orders by IsFavorite descending so true sorts first, then the Strings.ctp() group, then
        // the Strings.cUC() authority, then the numeric code and finally the name; codes "32652"
        // and "3121" sort as 3121 before 32652, not as text. Take cuts the result after sorting,
        // and a maxResults of zero or less gives an empty list.
        matches.AddRange(source
            .OrderByDescending(option => option.IsFavorite)
            .ThenBy(option => option.GroupName.Equals(Strings.ctp(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(option => option.Authority.Equals(Strings.cUC(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(option => ParseCode(option.Code))
            .ThenBy(option => option.Name, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults));

        return new global::Collections.ListReadOnlyWrapper<GnssCrsOption>(matches);
    }

    /// <summary>ID 또는 코드로 단일 CRS를 반환합니다.</summary>
    /// <param name="identifier">CRS ID 또는 EPSG 코드입니다.</param>
    /// <returns>CRS 옵션 또는 null입니다.</returns>
    public GnssCrsOption? FindById(string identifier)
    {
        // Null or blank input returns null without loading the custom entries.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        // Removing the Strings.Cmd() and Strings.cUE() text lets a prefixed and a bare code find
        // the same entry; the comparisons also ignore case.
        string normalized = NormalizeDisplayCode(identifier);
        // Because && binds tighter than ||, the EpsgCode comparison runs only when that code is
        // non-blank. Two built-ins seeded with the code Strings.ctf() both match that code, and
        // the earlier favorite entry is returned.
        return GetAll().FirstOrDefault(option =>
            NormalizeDisplayCode(option.Id).Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
            NormalizeDisplayCode(option.DisplayCode).Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(option.EpsgCode) &&
            NormalizeDisplayCode(option.EpsgCode).Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>경도와 위도에 해당하는 UTM CRS 옵션을 반환합니다.</summary>
    /// <param name="longitude">경도입니다.</param>
    /// <param name="latitude">위도입니다.</param>
    /// <returns>UTM CRS 옵션입니다.</returns>
    public GnssCrsOption GetUtmOption(double longitude, double latitude = 0)
    {
        // Example: longitude 127 gives zone 52 and latitude 37 gives EPSG 32652, while latitude
        // -37 gives 32752.
        int zone = GetUtmZone(longitude);
        // Only a negative latitude selects the southern series, so the equator and the default of
        // 0 map to a northern zone.
        int epsg = latitude < 0 ? 32700 + zone : 32600 + zone;
        // The UTM loops seed an entry for each code from 32601 to 32660 and from 32701 to 32760,
        // and their Ids normalize to those bare numbers, which is what the non-null assertion
        // depends on.
        return FindById($"{Strings.Cmd()}{epsg}")!;
    }

    /// <summary>경도에 해당하는 UTM 존을 반환합니다.</summary>
    /// <param name="longitude">경도입니다.</param>
    /// <returns>1~60 범위 UTM 존입니다.</returns>
    public static int GetUtmZone(double longitude)
    {
        // Capping just below 180 keeps longitude 180 in zone 60, because (179.999999 + 180) / 6
        // floors to 59; without the cap it would compute 61.
        double clamped = Math.Clamp(longitude, -180, 179.999999);
        // Example: -180 gives floor(0) + 1 = 1 and 127 gives floor(51.17) + 1 = 52; the outer
        // clamp keeps any result between 1 and 60.
        return Math.Clamp((int)Math.Floor((clamped + 180) / 6) + 1, 1, 60);
    }

    /// <summary>CRS 옵션이 검색어와 일치하는지 확인합니다.</summary>
    private static bool Matches(GnssCrsOption option, string token)
    {
        // Joins the fields with spaces and applies the same Normalize used on the query, so both
        // sides are compared in the same form; the text is rebuilt for each token checked.
        return Normalize(string.Join(
            ' ',
            option.Id,
            option.DisplayCode,
            option.EpsgCode,
            option.Name,
            option.Country,
            option.Datum,
            option.Projection,
            option.Zone,
            option.GroupName,
            option.Authority)).Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>주요 CRS 목록을 구성합니다.</summary>
    private static IReadOnlyList<GnssCrsOption> BuildDefaults()
    {
        List<GnssCrsOption> values = new();
        // This must run first: AddFavoriteSeeds marks every entry already in the list as a
        // favorite, so it has to find the list holding only its own entries.
        AddFavoriteSeeds(values);
        AddUtmProjections(values);
        AddProjectedGeographicProjections(values);
        return values;
    }

    /// <summary>즐겨찾기 기본 항목을 추가합니다.</summary>
    private static void AddFavoriteSeeds(List<GnssCrsOption> values)
    {
        // The seven-argument Seed overload leaves Authority, Code and EpsgCode empty and sets
        // RequiresDatumTransform to the inverse of isImplemented.
        values.Add(Seed(Strings.ctc(), Strings.ctD(), Strings.ctd(), Strings.ctE(), Strings.abW(), string.Empty, false));
        values.Add(Seed(Strings.cte(), Strings.ctF(), Strings.ctd(), Strings.ctE(), Strings.aCa(), string.Empty, false));
        // The named arguments select the nine-argument Seed, which passes Strings.cUC() as the
        // authority to Defn so that EpsgCode takes the code.
        values.Add(Seed(Strings.ctf(), Strings.ctG(), Strings.ctg(), Strings.ctd(), Strings.bOU(), Strings.abW(), string.Empty, isImplemented: false, requiresDatumTransform: true));
        // Calls Defn directly with Strings.ctH() as the authority, so EpsgCode stays empty unless
        // that value equals Strings.cUC() ignoring case.
        values.Add(Defn(
            Strings.ctH(),
            Strings.cth(),
            Strings.ctI(),
            Strings.cti(),
            Strings.ctd(),
            Strings.bOU(),
            Strings.CMA(),
            Strings.ctJ(),
            isImplemented: false,
            requiresDatumTransform: true));
        values.Add(Defn(Strings.ctH(), Strings.ctj(), Strings.ctK(), Strings.ctk(), Strings.ctd(), Strings.bOU(), Strings.CMA(), Strings.ctL(),
            isImplemented: false, requiresDatumTransform: true));
        values.Add(Seed(
            Strings.ctl(),
            Strings.ctM(),
            Strings.ctm(),
            Strings.ctd(),
            Strings.byb(),
            Strings.CMA(),
            Strings.ctJ(),
            isImplemented: true,
            requiresDatumTransform: false));
        values.Add(Seed(Strings.ctN(), Strings.ctn(), Strings.ctO(), Strings.ctd(), Strings.byb(), Strings.CMA(), Strings.ctL(), isImplemented: true,
            requiresDatumTransform: false));
        // The seven-argument overload with true yields RequiresDatumTransform false.
        values.Add(Seed(Strings.cto(), Strings.RD(), Strings.aAF(), Strings.ctP(), Strings.RD(), string.Empty, true));

        // Replaces the Strings.cUc() group that Defn assigned and flags the entry as a favorite,
        // so all of these entries sort first in Search.
        foreach (GnssCrsOption option in values)
        {
            option.GroupName = Strings.ctp();
            option.IsFavorite = true;
        }
    }

    /// <summary>UTM 기본 항목을 추가합니다.</summary>
    private static void AddUtmProjections(List<GnssCrsOption> values)
    {
        values.Add(Seed(
            Strings.ctQ(),
            Strings.ctq(),
            Strings.ctR(),
            Strings.ctr(),
            Strings.byb(),
            Strings.abW(),
            string.Empty,
            isImplemented: true,
            requiresDatumTransform: false));

        // Adds 60 northern zones as EPSG 32601 to 32660; each Id is Strings.Cmd() plus the code,
        // and the zone field is the number plus the Strings.aHG() suffix.
        for (int zone = 1; zone <= 60; zone++)
        {
            string nsSuffix = Strings.aHG();
            string zoneRef = $"{zone}{nsSuffix}";
            string northCode = (32600 + zone).ToString(CultureInfo.InvariantCulture);
            values.Add(Seed(
                northCode,
                Strings.Cmd() + northCode,
                Strings.ctS() + zoneRef,
                UtmName(zone),
                Strings.byb(),
                Strings.CMA(),
                zoneRef,
                isImplemented: true,
                requiresDatumTransform: false));
        }

        // Adds 60 southern zones as EPSG 32701 to 32760 with the Strings.BBT() suffix, and all of
        // them use Strings.cts() as the country.
        for (int zone = 1; zone <= 60; zone++)
        {
            string nsSuffix = Strings.BBT();
            string zoneRef = $"{zone}{nsSuffix}";
            string southCode = (32700 + zone).ToString(CultureInfo.InvariantCulture);
            values.Add(Seed(
                southCode,
                Strings.Cmd() + southCode,
                Strings.ctS() + zoneRef,
                Strings.cts(),
                Strings.byb(),
                Strings.CMA(),
                zoneRef,
                isImplemented: true,
                requiresDatumTransform: false));
        }
    }

    /// <summary>지역 투영 기본 항목을 추가합니다.</summary>
    private static void AddProjectedGeographicProjections(List<GnssCrsOption> values)
    {
        // Reuses the code Strings.ctf() from the favorites with a different Id, so a lookup by
        // that code resolves to the favorite.
        values.Add(Seed(
            Strings.ctf(),
            Strings.ctT(),
            Strings.bOU(),
            Strings.ctd(),
            Strings.bOU(),
            Strings.abW(),
            string.Empty,
            isImplemented: false,
            requiresDatumTransform: true));
        // The seven-argument Seed sets the group to Strings.ctp(), which is replaced by
        // Strings.ctV() before the entry is added.
        GnssCrsOption seed = Seed(Strings.ctt(), Strings.ctU(), Strings.ctd(), Strings.ctu(), Strings.abW(), string.Empty, false);
        seed.GroupName = Strings.ctV();
        values.Add(seed);

        // Five zones with EPSG codes 3121 to 3125; the zone field is the bare number and the name
        // is Strings.ctv() followed by it.
        for (int z = 1; z <= 5; z++)
        {
            int epsg = 3120 + z;
            string uid = epsg.ToString(CultureInfo.InvariantCulture);
            values.Add(Seed(
                uid,
                Strings.Cmd() + uid,
                $"{Strings.ctv()}{z}",
                Strings.ctd(),
                Strings.bOU(),
                Strings.ctW(),
                z.ToString(CultureInfo.InvariantCulture),
                isImplemented: false,
                requiresDatumTransform: true));
        }

        AddKoreaCentralBelt(values, Strings.ctw(), Strings.ctX(), Strings.BBr());
        AddKoreaCentralBelt(values, Strings.ctx(), Strings.ctY(), Strings.CzQ());
        AddKoreaCentralBelt(values, Strings.cty(), Strings.ctZ(), Strings.Czq());
        AddKoreaCentralBelt(values, Strings.ctz(), Strings.cUA(), Strings.CzR());
        AddKoreaCentralBelt(values, Strings.cUa(), Strings.cUB(), Strings.BBw());
    }

    /// <summary>벨트 기본 항목을 추가합니다.</summary>
    private static void AddKoreaCentralBelt(List<GnssCrsOption> values, string uid, string utm, string belt)
    {
        // The uid argument goes in as Seed's code, filling Code and EpsgCode, and the utm argument
        // becomes the option's Id.
        values.Add(Seed(
            uid,
            utm,
            $"{Strings.cUb()}{belt}",
            Strings.ctd(),
            Strings.ctu(),
            Strings.ctW(),
            belt,
            isImplemented: false,
            requiresDatumTransform: true));
    }

    /// <summary>기본 인증 기관의 Catalog 옵션을 생성합니다.</summary>
    private static GnssCrsOption Seed(
        string code,
        string uid,
        string name,
        string country,
        string datum,
        string projection,
        string zone,
        bool isImplemented = false,
        bool requiresDatumTransform = false)
    {
        // Pins the authority to Strings.cUC(), so Defn copies code into EpsgCode for every entry
        // made through this overload.
        return Defn(Strings.cUC(), code, uid, name, country, datum, projection, zone, isImplemented, requiresDatumTransform);
    }

    /// <summary>Seed 옵션을 생성합니다.</summary>
    private static GnssCrsOption Seed(
        string uid,
        string name,
        string country,
        string datum,
        string projection,
        string zone,
        bool isImplemented = false)
    {
        // With no code, ParseCode gives these entries int.MaxValue, placing them after coded
        // entries in the same sort tier.
        return new GnssCrsOption
        {
            Id = uid,
            Authority = string.Empty,
            Code = string.Empty,
            EpsgCode = string.Empty,
            Name = name,
            Country = country,
            Datum = datum,
            Projection = projection,
            Zone = zone,
            GroupName = Strings.ctp(),
            IsImplemented = isImplemented,
            RequiresDatumTransform = !isImplemented
        };
    }

    /// <summary>Catalog 옵션을 생성합니다.</summary>
    private static GnssCrsOption Defn(
        string authority,
        string code,
        string uid,
        string name,
        string country,
        string datum,
        string projection,
        string zone,
        bool isImplemented = false,
        bool requiresDatumTransform = false)
    {
        // EpsgCode is filled only for the Strings.cUC() authority, and each entry starts in the
        // Strings.cUc() group unless a caller changes it afterward.
        return new GnssCrsOption
        {
            Id = uid,
            Authority = authority,
            Code = code,
            EpsgCode = authority.Equals(Strings.cUC(), StringComparison.OrdinalIgnoreCase) ? code : string.Empty,
            Name = name,
            Country = country,
            Datum = datum,
            Projection = projection,
            Zone = zone,
            GroupName = Strings.cUc(),
            IsImplemented = isImplemented,
            RequiresDatumTransform = requiresDatumTransform
        };
    }

    /// <summary>
    /// Picks the country text for a northern UTM zone: zones 10 and 11, zones 50 through 52, and
    /// all other zones each get their own string.
    /// </summary>
    private static string UtmName(int zone)
    {
        return zone switch
        {
            10 or 11 => Strings.cUD(),
            >= 50 and <= 52 => Strings.cUd(),
            _ => Strings.ctr()
        };
    }

    /// <summary>정렬용 코드 값을 파싱합니다.</summary>
    private static int ParseCode(string value)
    {
        // Non-numeric or empty codes become int.MaxValue, so they sort after every numeric code.
        return int.TryParse(value, out int result) ? result : int.MaxValue;
    }

    /// <summary>검색어를 정규화합니다.</summary>
    private static string Normalize(string? value)
    {
        // Treats null as empty, removes the Strings.Cmd() and Strings.cUE() text ignoring case,
        // replaces Strings.BBL() and Strings.BBk() with Strings.bDQ(), then trims and lowercases
        // with invariant rules.
        return (value ?? string.Empty)
            .Replace(Strings.Cmd(), string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(Strings.cUE(), string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(Strings.BBL(), Strings.bDQ(), StringComparison.Ordinal)
            .Replace(Strings.BBk(), Strings.bDQ(), StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>표시용 코드를 정규화합니다.</summary>
    private static string NormalizeDisplayCode(string value)
    {
        // Performs only the removal and the trim; case is handled by the OrdinalIgnoreCase
        // comparisons in FindById.
        return value
            .Replace(Strings.Cmd(), string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(Strings.cUE(), string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();
    }
}
