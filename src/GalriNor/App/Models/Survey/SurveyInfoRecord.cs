/*
 * Holds one survey's mother-lot, title, approval and tie-point details as plain strings, and
 * converts them to and from a case-insensitive key/value dictionary whose keys come from
 * StringTable. Setters store text as given; trimming happens only when values are written out or
 * read through a derived property. The read-only derived properties build display text on every
 * read with Combine, Join, First and FormatDate, which drop blank parts so no stray prefixes or
 * separators appear. CloneRecord runs ToDictionary without derived values and feeds the result to
 * FromDictionary, so a copy holds trimmed versions of the stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;

namespace GalriNor.App.Models.Survey;

public sealed class SurveyInfoRecord
{
    /// <summary>
    /// The stored subdivision tie type that marks a subdivision with resultant lots; the simple
    /// sketch dialog writes its flag as bool text, so this is the text of true.
    /// </summary>
    public const string SubdithTypeTieResultant = "True";

    /// <summary>
    /// Every backing field starts as an empty string, and every helper sends its input through
    /// Clean, which turns null into empty, so derived properties and ToDictionary still work if a
    /// caller later assigns null through a setter.
    /// </summary>
    private string motherLotNo = string.Empty;
    private string surveyNo = string.Empty;
    private string motherLotClaimant = string.Empty;
    private string surveyorMotherLot = string.Empty;
    private string dateSurveyMotherLot = string.Empty;
    private string dateApprovedMotherLot = string.Empty;
    private string areaMotherLot = string.Empty;
    private string islandMotherLot = string.Empty;
    private string regionMotherLot = string.Empty;
    private string provinceMotherLot = string.Empty;
    private string municipalityMotherLot = string.Empty;
    private string brgyMotherLot = string.Empty;
    private string bearingMotherLot = string.Empty;
    private string projectionMotherLot = string.Empty;
    private string tpDescription = string.Empty;
    private string tpEasting = string.Empty;
    private string tpNorthing = string.Empty;
    private string surveyClassification = string.Empty;
    private string landUse = string.Empty;
    private string landCond = string.Empty;
    private string dateSurvey = string.Empty;
    private string endDateSurvey = string.Empty;
    private string regStatus = string.Empty;
    private string octNo = string.Empty;
    private string dateOct = string.Empty;
    private string issuedOct = string.Empty;
    private string tctNo = string.Empty;
    private string dateTct = string.Empty;
    private string issuedTct = string.Empty;
    private string patentNo = string.Empty;
    private string datePatent = string.Empty;
    private string dateReportDpli = string.Empty;
    private string nameDpli = string.Empty;
    private string dateCenro = string.Empty;
    private string nameCenro = string.Empty;
    private string psuNo = string.Empty;
    private string psuDate = string.Empty;
    private string psuApproved = string.Empty;
    private string decreeNo = string.Empty;
    private string decreeDate = string.Empty;
    private string lrcRecNo = string.Empty;
    private string brgyCodeMotherLot = string.Empty;
    private string regCodeMotherLot = string.Empty;
    private string provCodeMotherLot = string.Empty;
    private string munCityCodeMotherLot = string.Empty;
    private string barangayId = string.Empty;
    private string regionId = string.Empty;
    private string provinceId = string.Empty;
    private string municipalityId = string.Empty;
    private string urbanCode = string.Empty;
    private string tpSurveyProjectNo = string.Empty;
    private string tpMonumentName = string.Empty;
    private string projName = string.Empty;
    private string projNo = string.Empty;
    private string tpLatitude = string.Empty;
    private string tpLongitude = string.Empty;

    /// <summary>
    /// These accessors do no trimming or checking: padded text is kept as entered until
    /// ToDictionary or a derived property cleans it.
    /// </summary>
    public string MotherLotNo { get => motherLotNo; set => motherLotNo = value; }
    public string SurveyNo { get => surveyNo; set => surveyNo = value; }
    public string MotherLotClaimant { get => motherLotClaimant; set => motherLotClaimant = value; }
    public string SurveyorMotherLot { get => surveyorMotherLot; set => surveyorMotherLot = value; }
    public string DateSurveyMotherLot { get => dateSurveyMotherLot; set => dateSurveyMotherLot = value; }
    public string DateApprovedMotherLot { get => dateApprovedMotherLot; set => dateApprovedMotherLot = value; }
    public string AreaMotherLot { get => areaMotherLot; set => areaMotherLot = value; }
    public string IslandMotherLot { get => islandMotherLot; set => islandMotherLot = value; }
    public string RegionMotherLot { get => regionMotherLot; set => regionMotherLot = value; }
    public string ProvinceMotherLot { get => provinceMotherLot; set => provinceMotherLot = value; }
    public string MunicipalityMotherLot { get => municipalityMotherLot; set => municipalityMotherLot = value; }
    public string BrgyMotherLot { get => brgyMotherLot; set => brgyMotherLot = value; }
    public string BearingMotherLot { get => bearingMotherLot; set => bearingMotherLot = value; }
    public string ProjectionMotherLot { get => projectionMotherLot; set => projectionMotherLot = value; }
    public string TpDescription { get => tpDescription; set => tpDescription = value; }
    public string TpEasting { get => tpEasting; set => tpEasting = value; }
    public string TpNorthing { get => tpNorthing; set => tpNorthing = value; }
    public string SurveyClassification { get => surveyClassification; set => surveyClassification = value; }
    public string LandUse { get => landUse; set => landUse = value; }
    public string LandCond { get => landCond; set => landCond = value; }
    public string DateSurvey { get => dateSurvey; set => dateSurvey = value; }
    public string EndDateSurvey { get => endDateSurvey; set => endDateSurvey = value; }
    public string RegStatus { get => regStatus; set => regStatus = value; }
    public string OctNo { get => octNo; set => octNo = value; }
    public string DateOct { get => dateOct; set => dateOct = value; }
    public string IssuedOct { get => issuedOct; set => issuedOct = value; }
    public string TctNo { get => tctNo; set => tctNo = value; }
    public string DateTct { get => dateTct; set => dateTct = value; }
    public string IssuedTct { get => issuedTct; set => issuedTct = value; }
    public string PatentNo { get => patentNo; set => patentNo = value; }
    public string DatePatent { get => datePatent; set => datePatent = value; }
    public string DateReportDpli { get => dateReportDpli; set => dateReportDpli = value; }
    public string NameDpli { get => nameDpli; set => nameDpli = value; }
    public string DateCenro { get => dateCenro; set => dateCenro = value; }
    public string NameCenro { get => nameCenro; set => nameCenro = value; }
    public string PsuNo { get => psuNo; set => psuNo = value; }
    public string PsuDate { get => psuDate; set => psuDate = value; }
    public string PsuApproved { get => psuApproved; set => psuApproved = value; }
    public string DecreeNo { get => decreeNo; set => decreeNo = value; }
    public string DecreeDate { get => decreeDate; set => decreeDate = value; }
    public string LrcRecNo { get => lrcRecNo; set => lrcRecNo = value; }
    public string BrgyCodeMotherLot { get => brgyCodeMotherLot; set => brgyCodeMotherLot = value; }
    public string RegCodeMotherLot { get => regCodeMotherLot; set => regCodeMotherLot = value; }
    public string ProvCodeMotherLot { get => provCodeMotherLot; set => provCodeMotherLot = value; }
    public string MunCityCodeMotherLot { get => munCityCodeMotherLot; set => munCityCodeMotherLot = value; }
    public string BarangayId { get => barangayId; set => barangayId = value; }
    public string RegionId { get => regionId; set => regionId = value; }
    public string ProvinceId { get => provinceId; set => provinceId = value; }
    public string MunicipalityId { get => municipalityId; set => municipalityId = value; }
    public string UrbanCode { get => urbanCode; set => urbanCode = value; }
    public string TpSurveyProjectNo { get => tpSurveyProjectNo; set => tpSurveyProjectNo = value; }
    public string TpMonumentName { get => tpMonumentName; set => tpMonumentName = value; }
    public string ProjName { get => projName; set => projName = value; }
    public string ProjNo { get => projNo; set => projNo = value; }
    public string TpLatitude { get => tpLatitude; set => tpLatitude = value; }
    public string TpLongitude { get => tpLongitude; set => tpLongitude = value; }
    /// <summary>
    /// When the lot number is blank this returns just the trimmed survey number; otherwise it
    /// starts with the bSQ() separator. For example, MotherLotNo " 12 " with a blank SurveyNo gives
    /// the bSQ() text followed by "12".
    /// </summary>
    public string SurveyName => Combine(MotherLotNo, SurveyNo, StringTable.bSQ());
    /// <summary>
    /// Same rule as SurveyName, but with the bta() separator placed in front of the lot number.
    /// </summary>
    public string LotNoSurveyNo => Combine(MotherLotNo, SurveyNo, StringTable.bta());
    public string SurveyOwner => Clean(MotherLotClaimant);
    /// <summary>
    /// Passing string.Empty as the right side makes Combine return only the separator and lot
    /// number, or nothing. Join then skips blank parts, so with no classification and no lot number
    /// the result is an empty string.
    /// </summary>
    public string SurveyDetails => Join(StringTable.Dwm(), Clean(SurveyClassification), Combine(MotherLotNo, string.Empty, StringTable.bSQ()));
    /// <summary>
    /// Each two-argument Combine adds its prefix only when the value is non-blank, and Join skips
    /// the empty results. For example, with only MunicipalityMotherLot set to "X", the result is
    /// the DwN() prefix followed by "X", with no separators.
    /// </summary>
    public string Location => Join(StringTable.iR(), Combine(StringTable.buh(), BrgyMotherLot), Combine(StringTable.DwN(), MunicipalityMotherLot), Combine(StringTable.CJe(), ProvinceMotherLot), Combine(StringTable.Dwn(), IslandMotherLot));
    public string BrgyLocation => Join(StringTable.iR(), Combine(StringTable.buh(), BrgyMotherLot), Combine(StringTable.DwN(), MunicipalityMotherLot));
    /// <summary>
    /// Only the barangay part gets a prefix here; municipality and province are added as bare
    /// trimmed values.
    /// </summary>
    public string LandLocation => Join(StringTable.iR(), Combine(StringTable.CKr(), BrgyMotherLot), Clean(MunicipalityMotherLot), Clean(ProvinceMotherLot));
    public string NtdBrgyMun => Join(StringTable.iR(), Combine(StringTable.CKr(), BrgyMotherLot), Combine(StringTable.DwO(), MunicipalityMotherLot));
    /// <summary>
    /// This and ProvLocation build identical text from the same prefixes and fields.
    /// </summary>
    public string NtdProvIsd => Join(StringTable.iR(), Combine(StringTable.CJe(), ProvinceMotherLot), Combine(StringTable.Dwn(), IslandMotherLot));
    public string ProvLocation => Join(StringTable.iR(), Combine(StringTable.CJe(), ProvinceMotherLot), Combine(StringTable.Dwn(), IslandMotherLot));
    /// <summary>
    /// Notes1 and the fixed pieces in Notes2 and Notes3 pass through Join's Clean step, so any
    /// whitespace at their ends is trimmed before they are joined.
    /// </summary>
    public string Notes1 => StringTable.Dwo();
    public string Notes2 => Join(StringTable.bDQ(), Combine(StringTable.DwP(), NameDpli), Combine(StringTable.Dwp(), DateReportDpli), StringTable.DwQ());
    public string Notes3 => Join(StringTable.bDQ(), StringTable.Dwq(), Clean(NameCenro), Combine(StringTable.Dwp(), DateCenro));
    public string DefaultClaimant => SurveyOwner;
    /// <summary>
    /// When DateSurvey is blank or matches none of FormatDate's formats, the DwR() text is returned
    /// in its place.
    /// </summary>
    public string SurveyDate => FormatDate(DateSurvey, StringTable.DwR());
    /// <summary>
    /// A blank end date shows the start date. A non-blank end date that fails to parse also falls
    /// back to SurveyDate, so raw unparsed text never appears here.
    /// </summary>
    public string EndSurveyDate => string.IsNullOrWhiteSpace(EndDateSurvey) ? SurveyDate : FormatDate(EndDateSurvey, SurveyDate);
    public string SurveyDescription => StringTable.aRH();
    /// <summary>
    /// The comparison is ordinal and ignores case, but it uses BearingMotherLot without trimming,
    /// so a value with surrounding spaces takes the JL() branch.
    /// </summary>
    public string ProjectionTypeId => string.Equals(BearingMotherLot, StringTable.fQ(), StringComparison.OrdinalIgnoreCase) ? StringTable.aav() : StringTable.JL();
    /// <summary>
    /// TiePointId, LotCount and SurveyDescription return fixed StringTable text that does not
    /// depend on any field of the record.
    /// </summary>
    public string TiePointId => StringTable.n();
    public string TiePointName => Clean(TpDescription);
    public string TieEasting => Clean(TpEasting);
    public string TieNorthing => Clean(TpNorthing);
    public string LotCount => StringTable.BBH();

    /// <summary>
    /// Derived values are left out so that only stored keys travel through the dictionary.
    /// DateReportDpli is written under two keys and read back with First, so it survives the trip.
    /// The copy holds trimmed values, so it can differ from the source when the source held padded
    /// text.
    /// </summary>
    public SurveyInfoRecord CloneRecord()
    {
        return FromDictionary(ToDictionary(includeDerived: false));
    }

    /// <summary>
    /// The comparer ignores case, so a dictionary from here matches FromDictionary's lookups
    /// whatever casing the StringTable keys use. Entries are set through the indexer, so if two
    /// keys are equal ignoring case, the later entry silently replaces the earlier one instead of
    /// throwing. DateReportDpli is stored under both BXX() and Dwr().
    /// </summary>
    public Dictionary<string, string> ToDictionary(bool includeDerived = true)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.vt()] = Clean(MotherLotNo),
            [StringTable.vu()] = Clean(SurveyNo),
            [StringTable.vv()] = Clean(MotherLotClaimant),
            [StringTable.BXh()] = Clean(SurveyorMotherLot),
            [StringTable.BXg()] = Clean(DateSurveyMotherLot),
            [StringTable.BXH()] = Clean(DateApprovedMotherLot),
            [StringTable.vw()] = Clean(AreaMotherLot),
            [StringTable.WD()] = Clean(IslandMotherLot),
            [StringTable.vZ()] = Clean(RegionMotherLot),
            [StringTable.WC()] = Clean(ProvinceMotherLot),
            [StringTable.WB()] = Clean(MunicipalityMotherLot),
            [StringTable.WA()] = Clean(BrgyMotherLot),
            [StringTable.Brs()] = Clean(BearingMotherLot),
            [StringTable.BXL()] = Clean(ProjectionMotherLot),
            [StringTable.BrU()] = Clean(TpDescription),
            [StringTable.Brt()] = Clean(TpEasting),
            [StringTable.BrT()] = Clean(TpNorthing),
            [StringTable.BXM()] = Clean(SurveyClassification),
            [StringTable.Bct()] = Clean(LandUse),
            [StringTable.BXk()] = Clean(LandCond),
            [StringTable.vp()] = Clean(DateSurvey),
            [StringTable.BXn()] = Clean(EndDateSurvey),
            [StringTable.BXp()] = Clean(RegStatus),
            [StringTable.Brp()] = Clean(OctNo),
            [StringTable.BfI()] = Clean(DateOct),
            [StringTable.BfJ()] = Clean(IssuedOct),
            [StringTable.BXS()] = Clean(TctNo),
            [StringTable.BXs()] = Clean(DateTct),
            [StringTable.BXT()] = Clean(IssuedTct),
            [StringTable.BfK()] = Clean(PatentNo),
            [StringTable.BfL()] = Clean(DatePatent),
            [StringTable.BXX()] = Clean(DateReportDpli),
            [StringTable.Dwr()] = Clean(DateReportDpli),
            [StringTable.BXW()] = Clean(NameDpli),
            [StringTable.BXV()] = Clean(DateCenro),
            [StringTable.BXU()] = Clean(NameCenro),
            [StringTable.Bxb()] = Clean(PsuNo),
            [StringTable.BxC()] = Clean(PsuDate),
            [StringTable.Bxc()] = Clean(PsuApproved),
            [StringTable.BxD()] = Clean(DecreeNo),
            [StringTable.Bxd()] = Clean(DecreeDate),
            [StringTable.BxE()] = Clean(LrcRecNo),
            [StringTable.CVl()] = Clean(BrgyCodeMotherLot),
            [StringTable.CVM()] = Clean(RegCodeMotherLot),
            [StringTable.CVm()] = Clean(ProvCodeMotherLot),
            [StringTable.CVN()] = Clean(MunCityCodeMotherLot),
            [StringTable.bug()] = Clean(BarangayId),
            [StringTable.bur()] = Clean(RegionId),
            [StringTable.buS()] = Clean(ProvinceId),
            [StringTable.bus()] = Clean(MunicipalityId),
            [StringTable.bxB()] = Clean(UrbanCode),
            [StringTable.CYD()] = Clean(TpSurveyProjectNo),
            [StringTable.CYC()] = Clean(TpMonumentName),
            [StringTable.CjS()] = Clean(ProjName),
            [StringTable.Cjr()] = Clean(ProjNo),
            [StringTable.DwS()] = Clean(TpLatitude),
            [StringTable.Dws()] = Clean(TpLongitude)
        };

        // Derived entries are computed at call time and added after the stored ones. A derived key
        // equal to a stored key, ignoring case, would overwrite the stored value.
        if (includeDerived)
        {
            data[StringTable.buj()] = SurveyName;
            data[StringTable.bph()] = LotNoSurveyNo;
            data[StringTable.bTC()] = SurveyOwner;
            data[StringTable.bTb()] = DefaultClaimant;
            data[StringTable.buk()] = SurveyDetails;
            data[StringTable.buL()] = SurveyDescription;
            data[StringTable.aAN()] = Location;
            data[StringTable.CKq()] = BrgyLocation;
            data[StringTable.CKs()] = LandLocation;
            data[StringTable.CIR()] = NtdBrgyMun;
            data[StringTable.CIr()] = NtdProvIsd;
            data[StringTable.CIS()] = ProvLocation;
            data[StringTable.BFZ()] = SurveyDate;
            data[StringTable.buK()] = EndSurveyDate;
            data[StringTable.bul()] = ProjectionTypeId;
            data[StringTable.buM()] = TiePointId;
            data[StringTable.bum()] = TiePointName;
            data[StringTable.bun()] = TieEasting;
            data[StringTable.buN()] = TieNorthing;
            data[StringTable.bUN()] = LotCount;
            data[StringTable.CKK()] = Notes1;
            data[StringTable.CKL()] = Notes2;
            data[StringTable.CKM()] = Notes3;
        }

        return data;
    }

    /// <summary>
    /// A null dictionary, a missing key or a null value each yield an empty string. Values are
    /// stored without trimming, apart from DateReportDpli, which goes through First. Key matching
    /// follows the comparer of the dictionary passed in, so a dictionary with a case-sensitive
    /// comparer needs exact key casing.
    /// </summary>
    public static SurveyInfoRecord FromDictionary(IReadOnlyDictionary<string, string> data)
    {
        return new SurveyInfoRecord
        {
            MotherLotNo = Get(StringTable.vt()),
            SurveyNo = Get(StringTable.vu()),
            MotherLotClaimant = Get(StringTable.vv()),
            SurveyorMotherLot = Get(StringTable.BXh()),
            DateSurveyMotherLot = Get(StringTable.BXg()),
            DateApprovedMotherLot = Get(StringTable.BXH()),
            AreaMotherLot = Get(StringTable.vw()),
            IslandMotherLot = Get(StringTable.WD()),
            RegionMotherLot = Get(StringTable.vZ()),
            ProvinceMotherLot = Get(StringTable.WC()),
            MunicipalityMotherLot = Get(StringTable.WB()),
            BrgyMotherLot = Get(StringTable.WA()),
            BearingMotherLot = Get(StringTable.Brs()),
            ProjectionMotherLot = Get(StringTable.BXL()),
            TpDescription = Get(StringTable.BrU()),
            TpEasting = Get(StringTable.Brt()),
            TpNorthing = Get(StringTable.BrT()),
            SurveyClassification = Get(StringTable.BXM()),
            LandUse = Get(StringTable.Bct()),
            LandCond = Get(StringTable.BXk()),
            DateSurvey = Get(StringTable.vp()),
            EndDateSurvey = Get(StringTable.BXn()),
            RegStatus = Get(StringTable.BXp()),
            OctNo = Get(StringTable.Brp()),
            DateOct = Get(StringTable.BfI()),
            IssuedOct = Get(StringTable.BfJ()),
            TctNo = Get(StringTable.BXS()),
            DateTct = Get(StringTable.BXs()),
            IssuedTct = Get(StringTable.BXT()),
            PatentNo = Get(StringTable.BfK()),
            DatePatent = Get(StringTable.BfL()),
            DateReportDpli = First(Get(StringTable.BXX()), Get(StringTable.Dwr())),
            NameDpli = Get(StringTable.BXW()),
            DateCenro = Get(StringTable.BXV()),
            NameCenro = Get(StringTable.BXU()),
            PsuNo = Get(StringTable.Bxb()),
            PsuDate = Get(StringTable.BxC()),
            PsuApproved = Get(StringTable.Bxc()),
            DecreeNo = Get(StringTable.BxD()),
            DecreeDate = Get(StringTable.Bxd()),
            LrcRecNo = Get(StringTable.BxE()),
            BrgyCodeMotherLot = Get(StringTable.CVl()),
            RegCodeMotherLot = Get(StringTable.CVM()),
            ProvCodeMotherLot = Get(StringTable.CVm()),
            MunCityCodeMotherLot = Get(StringTable.CVN()),
            BarangayId = Get(StringTable.bug()),
            RegionId = Get(StringTable.bur()),
            ProvinceId = Get(StringTable.buS()),
            MunicipalityId = Get(StringTable.bus()),
            UrbanCode = Get(StringTable.bxB()),
            TpSurveyProjectNo = Get(StringTable.CYD()),
            TpMonumentName = Get(StringTable.CYC()),
            ProjName = Get(StringTable.CjS()),
            ProjNo = Get(StringTable.Cjr()),
            TpLatitude = Get(StringTable.DwS()),
            TpLongitude = Get(StringTable.Dws())
        };

        // Captures data and checks it for null on each lookup, so passing a null dictionary
        // produces a record with every field empty instead of an exception.
        string Get(string key) => data != null && data.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Both sides are trimmed first. A blank left side returns the right side with no separator.
    /// Otherwise the separator goes before the left value, and the right value is appended after
    /// iR() only when it is non-blank. For example, "5" and "7" with separator S give S + "5" +
    /// iR() + "7".
    /// </summary>
    private static string Combine(string left, string right, string separator)
    {
        var leftValue = Clean(left);
        var rightValue = Clean(right);
        if (leftValue.Length == 0)
        {
            return rightValue;
        }

        return rightValue.Length == 0
            ? separator + leftValue
            : separator + leftValue + StringTable.iR() + rightValue;
    }

    /// <summary>
    /// The prefix itself is not trimmed here, but Join cleans each combined string afterwards, so
    /// whitespace at the outer ends of prefix + value is removed.
    /// </summary>
    private static string Combine(string prefix, string value)
    {
        var cleanValue = Clean(value);
        return cleanValue.Length == 0 ? string.Empty : prefix + cleanValue;
    }

    /// <summary>
    /// Parts that are null, empty or whitespace-only are dropped before joining, and the rest are
    /// trimmed. If nothing remains, the result is an empty string, with no separator.
    /// </summary>
    private static string Join(string separator, params string[] values)
    {
        return string.Join(
            separator,
            values.Select(Clean).Where(value => value.Length > 0));
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. FirstOrDefault gives null when every value is
    /// blank, so the null-coalescing step turns that into an empty string.
    /// </summary>
    private static string First(params string[] values)
    {
        return values.Select(Clean).FirstOrDefault(value => value.Length > 0) ?? string.Empty;
    }

    /// <summary>
    /// Every occurrence of the BbC() text is removed with an ordinal match, and the result is
    /// trimmed again, because DateTimeStyles.None rejects leading or trailing whitespace. The text
    /// must then match one of the four formats exactly under the invariant culture. A successful
    /// parse is written in the invariant culture's general date and time pattern, so a time part is
    /// always included. On failure the fallback is returned unchanged and untrimmed.
    /// </summary>
    private static string FormatDate(string value, string fallback)
    {
        var raw = Clean(value)
            .Replace(StringTable.BbC(), string.Empty, StringComparison.Ordinal)
            .Trim();
        string[] formats = [StringTable.wm(), StringTable.wI(), StringTable.Bvv(), StringTable.BvW()];
        return DateTime.TryParseExact(
            raw,
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date)
            ? date.ToString(CultureInfo.InvariantCulture)
            : fallback;
    }

    /// <summary>
    /// Shared normaliser for every helper above: null becomes an empty string, and whitespace is
    /// trimmed from both ends but left inside the text.
    /// </summary>
    private static string Clean(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
