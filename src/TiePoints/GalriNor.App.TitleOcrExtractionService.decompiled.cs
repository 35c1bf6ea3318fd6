/*
 * Turns the OCR text of a title's scanned pages into structured survey fields plus a list of
 * boundary course lines, and can write a plain-text report of one run next to the first page's
 * file. Extract joins the pages in page-number order into one text, splits it into cleaned lines,
 * and also cuts out a narrower description section whose lines feed most field lookups, while
 * claimant, location and title dates read the whole text and line list. Each field runs through a
 * chain of regex or label lookups in which the first non-empty hit wins, followed by a normalizer.
 * Boundary courses are assembled from fragments spread over several OCR lines by filling pending
 * records piece by piece. Diagnostics are appended as fields are set, and warnings are added only
 * after every field has been assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using GalriNor.App.Models.Survey;

namespace TiePoints;

/// <summary>
/// Has no instance state: the only fields are static compiled regexes and every helper is static,
/// so one instance can serve any number of extractions.
/// </summary>
public sealed class TitleOcrExtractor
{
	/// <summary>
	/// Patterns come from StringTable and are compiled once per process, because every line of
	/// every page passes through these on each extraction. This one collapses runs matched by its
	/// pattern into StringTable.bDQ() in NormalizeWhitespace and NormalizeSurveyNo.
	/// </summary>
	private static readonly Regex WhitespaceRegex = new Regex(StringTable.cCM(), RegexOptions.Compiled);

	/// <summary>
	/// CleanLine deletes every match of this pattern outright after whitespace normalization, so
	/// anything it matches never reaches a label or value test.
	/// </summary>
	private static readonly Regex LineNoiseRegex = new Regex(StringTable.cCm(), RegexOptions.Compiled);

	/// <summary>
	/// Second tier of ExtractSurveyNo, run over the description section text; only capture group 1
	/// is used.
	/// </summary>
	private static readonly Regex SurveyNoRegex = new Regex(StringTable.cCN(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// The three claimant patterns use Singleline so a match can span line breaks in the combined
	/// text; ExtractClaimant tries them in declaration order and reads the named group
	/// StringTable.CVw() from whichever matches first.
	/// </summary>
	private static readonly Regex ClaimantRegex = new Regex(StringTable.cCn(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

	private static readonly Regex ClaimantAlternateRegex = new Regex(StringTable.cCO(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

	private static readonly Regex ClaimantFallbackRegex = new Regex(StringTable.cCo(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

	/// <summary>
	/// First tier of ExtractProvince over the combined text; capture group 1 becomes the province
	/// after NormalizePlaceName.
	/// </summary>
	private static readonly Regex ProvinceRegex = new Regex(StringTable.cCP(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Runs the whole pipeline and returns a result whose fields, TechnicalDescriptionLines,
	/// ParserDiagnostics and Warnings are filled in a fixed order. The order matters: location
	/// fields are set before their diagnostics are written, and the missing-field warnings run last
	/// so they see final values. A null or empty page list produces a result carrying one warning
	/// and nothing else.
	/// </summary>
	public TitleOcrExtractionResult Extract(IReadOnlyList<TitleOcrPageItem> completedPages)
	{
		TitleOcrExtractionResult result = new TitleOcrExtractionResult();
		// Returning here skips every diagnostic and the per-field missing warnings, so a caller
		// sees exactly one warning for empty input.
		if (completedPages == null || completedPages.Count == 0)
		{
			result.Warnings.Add(new TitleFieldWarning
			{
				FieldName = StringTable.cAI(),
				Message = StringTable.cAi()
			});
			return result;
		}
		// text holds every page with its page header lines; array is all of its cleaned lines;
		// text2 is the description section, which equals text when SelectDescriptionSection finds
		// no section match. Most field lookups below read array2, not array.
		string text = CombinePageText(completedPages);
		string[] array = SplitLines(text);
		string text2 = SelectDescriptionSection(text);
		string[] array2 = SplitLines(text2);
		// The first three diagnostics record page count, total line count and section line count,
		// which tells whether the section cut actually narrowed the text.
		result.ParserDiagnostics.Add(StringTable.cAJ() + completedPages.Count);
		result.ParserDiagnostics.Add(StringTable.cAj() + array.Length);
		result.ParserDiagnostics.Add(StringTable.cAK() + array2.Length);
		result.CombinedText = text;
		result.OctNo = ExtractOctNo(text);
		result.PatentNo = ExtractPatentNo(text);
		result.MotherLotNo = ExtractMotherLotNo(array2, text);
		result.SurveyNo = ExtractSurveyNo(text2, array2, text);
		// One claimant lookup fills both MotherLotClaimant and IssuedOct, so the two always hold
		// the same value.
		string text3 = ExtractClaimant(text, array);
		result.MotherLotClaimant = text3;
		result.IssuedOct = text3;
		// The primary dictionary is built from label and value heuristics; the fallback one is
		// built from one joined string and is merged over it, so any key the fallback finds
		// replaces the primary value.
		Dictionary<string, string> dictionary = ExtractMotherLotFields(array2);
		Dictionary<string, string> fallback = ExtractFallbackMotherLotFields(array2);
		MergeInto(dictionary, fallback);
		// Area does not come from the dictionaries; it has its own label, any-line and whole-text
		// tiers.
		result.AreaMotherLot = ExtractArea(array2, text);
		result.BearingMotherLot = GetValue(dictionary, StringTable.CKc());
		result.SurveyorMotherLot = GetValue(dictionary, StringTable.cAk());
		result.DateSurveyMotherLot = NormalizeSurveyDate(GetValue(dictionary, StringTable.cAL()));
		result.DateApprovedMotherLot = NormalizeApprovalDate(GetValue(dictionary, StringTable.cAl()));
		// In the layout IsSummaryLayout detects, an approval date is kept only when one of the two
		// approval labels (StringTable.cAl() or StringTable.cAM()) appears in the section;
		// otherwise a date found by look-ahead or by the first-matching-line scan is blanked.
		if (IsSummaryLayout(array2) && FindLabelIndex(array2, StringTable.cAl()) < 0 && FindLabelIndex(array2, StringTable.cAM()) < 0)
		{
			result.DateApprovedMotherLot = string.Empty;
		}
		result.TpDescription = ExtractTpDescription(array2);
		// The tie-point course, when found, comes first, followed by the courses assembled from
		// the boundary window.
		result.TechnicalDescriptionLines.AddRange(ParseTechnicalDescriptionLines(array2));
		// Each call adds "name + separator + value", with a placeholder for blanks, so every
		// listed field shows in the diagnostics even when empty.
		AddFieldDiagnostic(result, StringTable.vt(), result.MotherLotNo);
		AddFieldDiagnostic(result, StringTable.vu(), result.SurveyNo);
		AddFieldDiagnostic(result, StringTable.vv(), result.MotherLotClaimant);
		AddFieldDiagnostic(result, StringTable.BXh(), result.SurveyorMotherLot);
		AddFieldDiagnostic(result, StringTable.BXg(), result.DateSurveyMotherLot);
		AddFieldDiagnostic(result, StringTable.BXH(), result.DateApprovedMotherLot);
		AddFieldDiagnostic(result, StringTable.vw(), result.AreaMotherLot);
		AddFieldDiagnostic(result, StringTable.Brs(), result.BearingMotherLot);
		AddFieldDiagnostic(result, StringTable.BrU(), result.TpDescription);
		AddFieldDiagnostic(result, StringTable.Brp(), result.OctNo);
		AddFieldDiagnostic(result, StringTable.BfK(), result.PatentNo);
		// Writes region, province, municipality and barangay straight onto result; their
		// diagnostics must follow this call or they would show blanks.
		ExtractLocation(text, array, result);
		result.DatePatent = ExtractPatentDate(text, array);
		result.DateOct = ExtractOctDate(text, array);
		AddFieldDiagnostic(result, StringTable.BfI(), result.DateOct);
		AddFieldDiagnostic(result, StringTable.BfL(), result.DatePatent);
		AddFieldDiagnostic(result, StringTable.vZ(), result.RegionMotherLot);
		AddFieldDiagnostic(result, StringTable.WC(), result.ProvinceMotherLot);
		AddFieldDiagnostic(result, StringTable.WB(), result.MunicipalityMotherLot);
		AddFieldDiagnostic(result, StringTable.WA(), result.BrgyMotherLot);
		result.ParserDiagnostics.Add(StringTable.cAm() + result.TechnicalDescriptionLines.Count);
		// One diagnostic per course with a 1-based index; null parts print as empty so
		// string.Format never sees null.
		for (int i = 0; i < result.TechnicalDescriptionLines.Count; i++)
		{
			TitleLineData titleLineData = result.TechnicalDescriptionLines[i];
			result.ParserDiagnostics.Add(string.Format(StringTable.cAN(), i + 1, titleLineData.From ?? string.Empty, titleLineData.To ?? string.Empty, titleLineData.NS ?? string.Empty, titleLineData.Degrees ?? string.Empty, titleLineData.Minutes ?? string.Empty, titleLineData.EW ?? string.Empty, titleLineData.Distance ?? string.Empty, titleLineData.Adjoining ?? string.Empty));
		}
		// Missing-field warnings come before page-error warnings, so the Warnings list is ordered
		// that way.
		AddMissingFieldWarnings(result);
		AddPageErrorWarnings(result, completedPages);
		return result;
	}

	/// <summary>
	/// Writes a report to a file beside the first page's file in list order (not page-number
	/// order), named after that file without extension plus StringTable.cAn(), and returns the
	/// file's path. A null or empty page list returns an empty string, as does any exception raised
	/// while building or writing. With a null extraction, the text is recombined from the pages and
	/// every field line prints blank.
	/// </summary>
	public static string SaveReport(IReadOnlyList<TitleOcrPageItem> completedPages, TitleOcrExtractionResult extraction)
	{
		if (completedPages == null || completedPages.Count == 0)
		{
			return string.Empty;
		}
		try
		{
			string text = Path.GetDirectoryName(completedPages[0].FilePath);
			// Path.GetDirectoryName yields null for a null path or a root path; the current
			// directory is used instead.
			if (text == null)
			{
				text = Environment.CurrentDirectory;
			}
			string path = Path.GetFileNameWithoutExtension(completedPages[0].FilePath) + StringTable.cAn();
			string text2 = Path.Combine(text, path);
			// Lines are re-split from the same combined text Extract parsed, so the numbered line
			// listings match what the parser saw.
			string text3 = extraction?.CombinedText ?? CombinePageText(completedPages);
			string[] array = SplitLines(text3);
			string[] array2 = SplitLines(SelectDescriptionSection(text3));
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(StringTable.cAO());
			stringBuilder.AppendLine(StringTable.cAJ() + completedPages.Count);
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(StringTable.cAo());
			stringBuilder.AppendLine(StringTable.CLP() + (extraction?.MotherLotNo ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLp() + (extraction?.SurveyNo ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLQ() + (extraction?.MotherLotClaimant ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLq() + (extraction?.SurveyorMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLR() + (extraction?.DateSurveyMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLr() + (extraction?.DateApprovedMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLS() + (extraction?.AreaMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAP() + (extraction?.RegionMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAp() + (extraction?.ProvinceMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAQ() + (extraction?.MunicipalityMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAq() + (extraction?.BrgyMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAR() + (extraction?.BearingMotherLot ?? string.Empty));
			stringBuilder.AppendLine(StringTable.cAr() + (extraction?.TpDescription ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLs() + (extraction?.OctNo ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLT() + (extraction?.DateOct ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLt() + (extraction?.IssuedOct ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLU() + (extraction?.PatentNo ?? string.Empty));
			stringBuilder.AppendLine(StringTable.CLu() + (extraction?.DatePatent ?? string.Empty));
			// Counts fall back to 0 when there is no extraction or its collection is null.
			stringBuilder.AppendLine(StringTable.cAS() + (extraction?.TechnicalDescriptionLines?.Count ?? 0));
			stringBuilder.AppendLine(StringTable.CLv() + (extraction?.ParserDiagnostics?.Count ?? 0));
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(StringTable.CLA());
			if (extraction?.Warnings != null && extraction.Warnings.Count > 0)
			{
				foreach (TitleFieldWarning warning in extraction.Warnings)
				{
					// Each warning is printed through TitleFieldWarning's own string conversion.
					stringBuilder.AppendLine(StringTable.CLO() + warning);
				}
			}
			else
			{
				stringBuilder.AppendLine(StringTable.bhZ());
			}
			if (extraction?.ParserDiagnostics != null && extraction.ParserDiagnostics.Count > 0)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine(StringTable.cAs());
				foreach (string parserDiagnostic in extraction.ParserDiagnostics)
				{
					stringBuilder.AppendLine(StringTable.CLO() + parserDiagnostic);
				}
			}
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(StringTable.cAT());
			// Full-text lines and section lines are numbered from 1 with the same format, so the
			// two listings can be compared line by line.
			for (int i = 0; i < array.Length; i++)
			{
				stringBuilder.AppendLine(string.Format(StringTable.cAt(), i + 1, array[i]));
			}
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(StringTable.cAU());
			for (int j = 0; j < array2.Length; j++)
			{
				stringBuilder.AppendLine(string.Format(StringTable.cAt(), j + 1, array2[j]));
			}
			// The course table appears only when at least one course was parsed.
			if (extraction?.TechnicalDescriptionLines != null && extraction.TechnicalDescriptionLines.Count > 0)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine(StringTable.cAu());
				foreach (TitleLineData technicalDescriptionLine in extraction.TechnicalDescriptionLines)
				{
					stringBuilder.AppendLine(string.Format(StringTable.cAV(), technicalDescriptionLine.From ?? string.Empty, technicalDescriptionLine.To ?? string.Empty, technicalDescriptionLine.NS ?? string.Empty, technicalDescriptionLine.Degrees ?? string.Empty, technicalDescriptionLine.Minutes ?? string.Empty, technicalDescriptionLine.EW ?? string.Empty, technicalDescriptionLine.Distance ?? string.Empty, technicalDescriptionLine.Adjoining ?? string.Empty));
				}
			}
			// Each page's own block follows in list order, with its paths, any OCR error and the
			// raw OCR text as stored, uncleaned.
			for (int k = 0; k < completedPages.Count; k++)
			{
				TitleOcrPageItem titleOcrPageItem = completedPages[k];
				stringBuilder.AppendLine();
				stringBuilder.AppendLine(StringTable.cAv() + (k + 1) + StringTable.cAW());
				stringBuilder.AppendLine(StringTable.CLg() + (titleOcrPageItem.FilePath ?? string.Empty));
				stringBuilder.AppendLine(StringTable.cAw() + (titleOcrPageItem.RawTextPath ?? string.Empty));
				if (!string.IsNullOrWhiteSpace(titleOcrPageItem.ErrorMessage))
				{
					stringBuilder.AppendLine(StringTable.bPV() + titleOcrPageItem.ErrorMessage);
				}
				stringBuilder.AppendLine(titleOcrPageItem.OcrText ?? string.Empty);
			}
			// File.WriteAllText replaces any existing file of the same name, so rerunning on the
			// same pages overwrites the previous report.
			File.WriteAllText(text2, stringBuilder.ToString());
			return text2;
		}
		catch
		{
			// Every failure, including I/O errors, collapses to an empty string, so callers cannot
			// tell a failed write from empty input.
			return string.Empty;
		}
	}

	/// <summary>
	/// Skips silently when there is no result or the field name is blank; a blank value is printed
	/// as StringTable.CLm() instead of an empty string.
	/// </summary>
	private static void AddFieldDiagnostic(TitleOcrExtractionResult extraction, string fieldName, string value)
	{
		if (extraction != null && !string.IsNullOrWhiteSpace(fieldName))
		{
			extraction.ParserDiagnostics.Add(fieldName + StringTable.bIz() + (string.IsNullOrWhiteSpace(value) ? StringTable.CLm() : value));
		}
	}

	/// <summary>
	/// Three patterns are tried in order over the whole text; the first whose group 1 is non-empty
	/// after cleaning wins.
	/// </summary>
	private static string ExtractOctNo(string combinedText)
	{
		return MatchFirstGroup(combinedText, StringTable.cAX(), StringTable.cAx(), StringTable.cAY());
	}

	/// <summary>
	/// Same three-pattern priority scheme as the OCT number, with its own patterns.
	/// </summary>
	private static string ExtractPatentNo(string combinedText)
	{
		return MatchFirstGroup(combinedText, StringTable.cAy(), StringTable.cAZ(), StringTable.cAz());
	}

	/// <summary>
	/// Pages are sorted by PageNumber (a stable sort, so equal numbers keep list order) and each is
	/// preceded by a header line built from the page number. A blank line separates pages. The
	/// header lines become ordinary lines after splitting, so every label search also sees them.
	/// Null OCR text becomes an empty string.
	/// </summary>
	private static string CombinePageText(IReadOnlyList<TitleOcrPageItem> completedPages)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (TitleOcrPageItem item in completedPages.OrderBy((TitleOcrPageItem x) => x.PageNumber))
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.AppendLine();
			}
			stringBuilder.AppendLine(StringTable.caA() + item.PageNumber + StringTable.BbH());
			stringBuilder.AppendLine(item.OcrText ?? string.Empty);
		}
		return stringBuilder.ToString();
	}

	private static string[] SplitLines(string combinedText)
	{
		// Removes every occurrence of StringTable.bMp(), splits on '\n', normalizes each piece and
		// drops pieces that end up empty, so a line of only spaces or tabs disappears and indexes
		// count only non-empty lines.
		return (from x in (combinedText ?? string.Empty).Replace(StringTable.bMp(), string.Empty).Split(new char[1] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(NormalizeWhitespace)
			where x.Length > 0
			select x).ToArray();
	}

	/// <summary>
	/// Null becomes empty; tabs become spaces and StringTable.caa() becomes StringTable.bDQ()
	/// before the whitespace regex runs, and trimming both before and after keeps the ends clean
	/// once replacements have run.
	/// </summary>
	private static string NormalizeWhitespace(string value)
	{
		string text = (value ?? string.Empty).Trim();
		text = text.Replace('\t', ' ');
		text = text.Replace(StringTable.caa(), StringTable.bDQ());
		text = WhitespaceRegex.Replace(text, StringTable.bDQ());
		return text.Trim();
	}

	/// <summary>
	/// Tries each pattern in order with IgnoreCase and Singleline, so '.' in a pattern can cross
	/// line breaks in a multi-line input. A pattern must have at least one capture group; a match
	/// whose group 1 cleans to empty falls through to the next pattern instead of ending the
	/// search. Returns empty for blank input, a null pattern array, or no usable match.
	/// </summary>
	private static string MatchFirstGroup(string line, params string[] patterns)
	{
		if (string.IsNullOrWhiteSpace(line) || patterns == null)
		{
			return string.Empty;
		}
		foreach (string pattern in patterns)
		{
			Match match = Regex.Match(line, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (match.Success && match.Groups.Count > 1)
			{
				string text = CleanValue(match.Groups[1].Value);
				if (text.Length > 0)
				{
					return text;
				}
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Cuts the description section out of the combined text through the named group
	/// StringTable.cab(). No match returns the whole text, but a match in which that group did not
	/// take part yields an empty section, because .NET reports such a group's value as an empty
	/// string.
	/// </summary>
	private static string SelectDescriptionSection(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return string.Empty;
		}
		Match match = Regex.Match(text, StringTable.caB(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (!match.Success)
		{
			return text;
		}
		return match.Groups[StringTable.cab()].Value ?? string.Empty;
	}

	/// <summary>
	/// Builds the course list: the tie-point course first, then the adjoining-name lookup from
	/// three sources merged in order (labelled pairs, name on the following line, number ranges),
	/// where a later source overwrites an earlier one for the same From/To key, and finally the
	/// boundary courses, which take their adjoining names from that merged lookup.
	/// </summary>
	private static List<TitleLineData> ParseTechnicalDescriptionLines(IReadOnlyList<string> lines)
	{
		List<TitleLineData> list = new List<TitleLineData>();
		if (lines == null || lines.Count == 0)
		{
			return list;
		}
		TitleLineData? titleLineData = ParseTiePointLine(lines);
		if (titleLineData != null)
		{
			list.Add(titleLineData);
		}
		Dictionary<string, string> dictionary = BuildAdjoiningLookup(lines);
		MergeInto(dictionary, BuildAdjoiningFollowingLineLookup(lines));
		MergeInto(dictionary, BuildAdjoiningRangeLookup(lines));
		list.AddRange(ParseBoundaryLines(lines, dictionary));
		return list;
	}

	/// <summary>
	/// Copies every source entry into target, overwriting existing keys; the target's own key
	/// comparer decides what counts as the same key. Null on either side does nothing.
	/// </summary>
	private static void MergeInto(IDictionary<string, string> target, IDictionary<string, string>? source)
	{
		if (target == null || source == null)
		{
			return;
		}
		foreach (KeyValuePair<string, string> item in source)
		{
			target[item.Key] = item.Value;
		}
	}

	/// <summary>
	/// Assembles courses from fragments. list holds finished courses, list2 holds pending courses
	/// opened by a from-to line, and queue holds distances that arrived before any pending course
	/// could take one. Each line is tried against the parsers in a fixed order and the first match
	/// consumes it. For example, a from-to line opens {From, To}; a later N/S-plus-degrees line
	/// sets NS and Degrees; a minutes-E/W-distance line then sets the rest, FinalizeLine sees all
	/// seven parts and moves the course to list. Pending courses still incomplete at the end are
	/// dropped.
	/// </summary>
	private static List<TitleLineData> ParseBoundaryLines(IReadOnlyList<string> lines, Dictionary<string, string> adjoiningLookup)
	{
		List<TitleLineData> list = new List<TitleLineData>();
		List<TitleLineData> list2 = new List<TitleLineData>();
		Queue<string> queue = new Queue<string>();
		// The window starts after the first label found among StringTable.bso() and
		// StringTable.bXO() and ends before StringTable.caC(), or at the last line when that end
		// label is absent.
		int num = FindLabelIndex(lines, StringTable.bso());
		if (num < 0)
		{
			num = FindLabelIndex(lines, StringTable.bXO());
		}
		if (num < 0)
		{
			num = 0;
		}
		int num2 = FindLabelIndex(lines, StringTable.caC());
		if (num2 < 0)
		{
			num2 = lines.Count;
		}
		for (int i = num + 1; i < num2; i++)
		{
			string text = CleanLine(lines[i]);
			if (text.Length == 0)
			{
				continue;
			}
			// A complete course on one line skips the pending machinery; it still gets its
			// adjoining name, and a course whose From/To pair was already resolved is ignored, so
			// the first occurrence wins.
			if (TryParseTieLine(text, out var titleLineData))
			{
				ApplyAdjoining(titleLineData, adjoiningLookup);
				AddIfNew(list, titleLineData);
				continue;
			}
			// Several from-to lines in a row create several pending courses; later fragments
			// always fill the oldest one that is eligible.
			if (TryParseFromTo(text, out var from, out var to))
			{
				list2.Add(new TitleLineData
				{
					From = from,
					To = to
				});
				continue;
			}
			// A full bearing goes to the oldest pending course still lacking N/S; with none, the
			// parsed values are discarded. The course usually still lacks a distance, so
			// FinalizeLine leaves it pending, and draining queued distances afterwards can
			// complete it.
			if (TryParseBearing(text, out var ns, out var deg, out var min, out var ew))
			{
				TitleLineData? titleLineData2 = FindPendingWithoutNs(list2);
				if (titleLineData2 != null)
				{
					titleLineData2.NS = ns;
					titleLineData2.Degrees = deg;
					titleLineData2.Minutes = min;
					titleLineData2.EW = ew;
					FinalizeLine(list2, list, titleLineData2, adjoiningLookup);
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			// Sets only direction and degrees, so no finalize is attempted; minutes and E/W must
			// still arrive on later lines.
			if (TryParseNsDegrees(text, out ns, out deg))
			{
				TitleLineData? titleLineData3 = FindPendingWithoutNs(list2);
				if (titleLineData3 != null)
				{
					titleLineData3.NS = ns;
					titleLineData3.Degrees = deg;
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			// Unlike the other fragment branches, this one does not drain queued distances.
			if (TryParseNs(text, out ns))
			{
				TitleLineData? titleLineData4 = FindPendingWithoutNs(list2);
				if (titleLineData4 != null)
				{
					titleLineData4.NS = ns;
				}
				continue;
			}
			// Targets the oldest pending course that already has N/S but no degrees, so a degrees
			// fragment is never attached before its direction.
			if (TryParseDegreesMinutesEw(text, out deg, out min, out ew))
			{
				TitleLineData? titleLineData5 = FindPendingWithoutDegrees(list2);
				if (titleLineData5 != null)
				{
					titleLineData5.Degrees = deg;
					titleLineData5.Minutes = min;
					titleLineData5.EW = ew;
					FinalizeLine(list2, list, titleLineData5, adjoiningLookup);
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			if (TryParseDegreesMinutes(text, out deg, out min))
			{
				TitleLineData? titleLineData6 = FindPendingWithoutDegrees(list2);
				if (titleLineData6 != null)
				{
					titleLineData6.Degrees = deg;
					titleLineData6.Minutes = min;
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			// Targets a course with N/S but no E/W, regardless of degrees; if degrees are still
			// missing, FinalizeLine rejects it and the course waits with minutes, E/W and distance
			// already set.
			if (TryParseMinutesEwDistance(text, out min, out ew, out var dist))
			{
				TitleLineData? titleLineData7 = FindPendingWithoutEw(list2);
				if (titleLineData7 != null)
				{
					titleLineData7.Minutes = min;
					titleLineData7.EW = ew;
					titleLineData7.Distance = NormalizeDistance(dist);
					FinalizeLine(list2, list, titleLineData7, adjoiningLookup);
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			// A bare E/W only attaches to a course that already has N/S, degrees and minutes,
			// which keeps it from landing on a course still waiting for its angle.
			if (TryParseEw(text, out ew))
			{
				TitleLineData? titleLineData8 = FindPendingWithoutEwAfterMinutes(list2);
				if (titleLineData8 != null)
				{
					titleLineData8.EW = ew;
					FinalizeLine(list2, list, titleLineData8, adjoiningLookup);
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			if (TryParseMinutesEw(text, out min, out ew))
			{
				TitleLineData? titleLineData9 = FindPendingWithoutEw(list2);
				if (titleLineData9 != null)
				{
					titleLineData9.Minutes = min;
					titleLineData9.EW = ew;
					FinalizeLine(list2, list, titleLineData9, adjoiningLookup);
				}
				DrainStandaloneDistances(queue, list2, list, adjoiningLookup);
				continue;
			}
			// A distance goes to the oldest course that has both directions but no distance; if
			// there is none yet, it is queued and handed out later by DrainStandaloneDistances in
			// arrival order.
			if (TryParseDistance(text, out var distOnly))
			{
				TitleLineData? titleLineData10 = FindPendingWithoutDistance(list2);
				if (titleLineData10 != null)
				{
					titleLineData10.Distance = distOnly;
					FinalizeLine(list2, list, titleLineData10, adjoiningLookup);
				}
				else
				{
					queue.Enqueue(distOnly);
				}
				continue;
			}
			// A line containing StringTable.cac() that matched none of the parsers ends the scan
			// before the window's end label.
			if (text.IndexOf(StringTable.cac(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				break;
			}
		}
		// Leftover pending courses pass through AddIfNew, which accepts only complete ones whose
		// From/To pair is new.
		foreach (TitleLineData item in list2)
		{
			AddIfNew(list, item);
		}
		return list;
	}

	/// <summary>
	/// Checks each section line against StringTable.caD() and then StringTable.cad(), so a cad
	/// match on an earlier line beats a caD match on a later line. When no line matches, both
	/// patterns are tried over the whole combined text, where '.' may cross lines. A line match is
	/// returned even if it cleans to empty.
	/// </summary>
	private static string ExtractMotherLotNo(IEnumerable<string> lines, string combinedText)
	{
		foreach (string item in lines ?? Enumerable.Empty<string>())
		{
			Match match = Regex.Match(item, StringTable.caD(), RegexOptions.IgnoreCase);
			if (match.Success)
			{
				return CleanValue(match.Groups[1].Value);
			}
			Match match2 = Regex.Match(item, StringTable.cad(), RegexOptions.IgnoreCase);
			if (match2.Success)
			{
				return CleanValue(match2.Groups[1].Value);
			}
		}
		return MatchFirstGroup(combinedText, StringTable.caD(), StringTable.cad());
	}

	/// <summary>
	/// Five tiers, first hit wins: the per-line pattern StringTable.caE() (named group
	/// StringTable.bzW()), SurveyNoRegex over the section text, StringTable.cae() over the section
	/// text with its two named parts joined, the per-line pattern StringTable.caG(), and finally
	/// StringTable.caG() over the combined text. Every result passes through NormalizeSurveyNo, so
	/// nothing found gives an empty string.
	/// </summary>
	private static string ExtractSurveyNo(string sectionText, IEnumerable<string> lines, string? combinedText)
	{
		foreach (string item in lines ?? Enumerable.Empty<string>())
		{
			Match match = Regex.Match(item, StringTable.caE(), RegexOptions.IgnoreCase);
			if (match.Success)
			{
				return NormalizeSurveyNo(match.Groups[StringTable.bzW()].Value);
			}
		}
		Match match2 = SurveyNoRegex.Match(sectionText ?? string.Empty);
		if (match2.Success)
		{
			return NormalizeSurveyNo(match2.Groups[1].Value);
		}
		Match match3 = Regex.Match(sectionText ?? string.Empty, StringTable.cae(), RegexOptions.IgnoreCase);
		if (match3.Success)
		{
			return NormalizeSurveyNo(match3.Groups[StringTable.caF()].Value + StringTable.iR() + match3.Groups[StringTable.caf()].Value);
		}
		foreach (string item2 in lines ?? Enumerable.Empty<string>())
		{
			Match match4 = Regex.Match(item2, StringTable.caG(), RegexOptions.IgnoreCase);
			if (match4.Success)
			{
				return NormalizeSurveyNo(match4.Groups[1].Value);
			}
		}
		return NormalizeSurveyNo(MatchFirstGroup(combinedText ?? string.Empty, StringTable.caG()));
	}

	/// <summary>
	/// Applies a fixed chain of replacements, each working on the previous output, so reordering
	/// them changes results. If the cleaned text then matches StringTable.cao(), it is rebuilt from
	/// that match's two named parts joined by StringTable.iR(), discarding whatever surrounded
	/// them. Blank input returns empty before any regex runs.
	/// </summary>
	private static string NormalizeSurveyNo(string value)
	{
		string text = CleanValue(value);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		text = Regex.Replace(text, StringTable.cag(), StringTable.caH(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.cah(), StringTable.bqc(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.caI(), StringTable.cai(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.caJ(), StringTable.caj(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.caK(), StringTable.cak(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.caL(), StringTable.BBk());
		text = Regex.Replace(text, StringTable.cal(), StringTable.BBk());
		text = Regex.Replace(text, StringTable.caM(), StringTable.iR());
		text = Regex.Replace(text, StringTable.cam(), StringTable.caN(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.can(), StringTable.caO(), RegexOptions.IgnoreCase);
		Match match = Regex.Match(text, StringTable.cao(), RegexOptions.IgnoreCase);
		if (match.Success)
		{
			text = match.Groups[StringTable.caF()].Value + StringTable.iR() + match.Groups[StringTable.caf()].Value;
		}
		text = WhitespaceRegex.Replace(text, StringTable.bDQ());
		return text.Trim();
	}

	private static string ExtractClaimant(string? combinedText, IReadOnlyList<string> lines)
	{
		Match match = ClaimantRegex.Match(combinedText ?? string.Empty);
		if (match.Success)
		{
			return NormalizeClaimant(match.Groups[StringTable.CVw()].Value);
		}
		Match match2 = ClaimantAlternateRegex.Match(combinedText ?? string.Empty);
		if (match2.Success)
		{
			return NormalizeClaimant(match2.Groups[StringTable.CVw()].Value);
		}
		Match match3 = ClaimantFallbackRegex.Match(combinedText ?? string.Empty);
		if (match3.Success)
		{
			return NormalizeClaimant(match3.Groups[StringTable.CVw()].Value);
		}
		int num = FindLabelIndex(lines, StringTable.caP());
		if (num >= 0)
		{
			for (int i = num + 1; i < Math.Min(num + 5, lines.Count); i++)
			{
				string text = NormalizeClaimant(lines[i]);
				if (LooksLikeName(text))
				{
					return text;
				}
			}
		}
		int num2 = FindLabelIndex(lines, StringTable.cap());
		if (num2 >= 0)
		{
			for (int j = num2 + 1; j < Math.Min(num2 + 5, lines.Count); j++)
			{
				string text2 = NormalizeClaimant(lines[j]);
				if (LooksLikeName(text2))
				{
					return text2;
				}
			}
		}
		int num3 = FindLabelIndex(lines, StringTable.caQ());
		if (num3 >= 0)
		{
			for (int k = num3 + 1; k < Math.Min(num3 + 5, lines.Count); k++)
			{
				string text3 = NormalizeClaimant(lines[k]);
				if (LooksLikeName(text3))
				{
					return text3;
				}
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns the first line in the whole section list, not just the boundary window, that matches
	/// either tie-point pattern after the StringTable.caq() replacement. From, To and Adjoining are
	/// fixed StringTable values rather than parsed ones. N/S is only upper-cased, E/W goes through
	/// NormalizeDirection with 'E' as fallback, and the distance is normalized. Returns null when
	/// no line matches.
	/// </summary>
	private static TitleLineData? ParseTiePointLine(IReadOnlyList<string> lines)
	{
		foreach (string item in lines ?? Array.Empty<string>())
		{
			string text = CleanLine(item);
			text = Regex.Replace(text, StringTable.caq(), StringTable.aHg(), RegexOptions.IgnoreCase);
			Match match = Regex.Match(text, StringTable.caR(), RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				match = Regex.Match(text, StringTable.car(), RegexOptions.IgnoreCase);
				if (!match.Success)
				{
					continue;
				}
			}
			return new TitleLineData
			{
				From = StringTable.bou(),
				To = StringTable.JL(),
				NS = match.Groups[StringTable.p()].Value.ToUpperInvariant(),
				Degrees = match.Groups[StringTable.O()].Value,
				Minutes = match.Groups[StringTable.P()].Value,
				EW = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E'),
				Distance = NormalizeDistance(match.Groups[StringTable.caS()].Value),
				Adjoining = StringTable.bPF()
			};
		}
		return null;
	}

	/// <summary>
	/// Tries the value of the area label first, then the first section line anywhere containing a
	/// number that ExtractAreaNumber accepts, then StringTable.cas() over the combined text.
	/// Because the middle tier scans every line, any earlier line with a matching number wins over
	/// a later, properly labelled one once the label tier fails.
	/// </summary>
	private static string ExtractArea(IReadOnlyList<string> lines, string combinedText)
	{
		string text = ExtractAreaNumber(GetLabelValue(lines, StringTable.avC()));
		if (text.Length > 0)
		{
			return text;
		}
		foreach (string item in lines ?? Array.Empty<string>())
		{
			text = ExtractAreaNumber(item);
			if (text.Length > 0)
			{
				return text;
			}
		}
		return MatchFirstGroup(combinedText, StringTable.cas());
	}

	/// <summary>
	/// Finds the label's first line; a value on that same line wins. Otherwise it walks forward
	/// with no line limit, skipping empty lines and bare field labels, returns the first other
	/// line, and gives up at a section header.
	/// </summary>
	private static string GetLabelValue(IReadOnlyList<string> lines, string label)
	{
		if (lines == null || lines.Count == 0 || string.IsNullOrWhiteSpace(label))
		{
			return string.Empty;
		}
		int num = FindLabelIndex(lines, label);
		if (num < 0)
		{
			return string.Empty;
		}
		string text = GetInlineLabelValue(lines[num], label);
		if (text.Length > 0)
		{
			return text;
		}
		for (int i = num + 1; i < lines.Count; i++)
		{
			string text2 = CleanLine(lines[i]);
			if (text2.Length == 0 || IsFieldLabel(text2))
			{
				continue;
			}
			if (IsSectionHeader(text2))
			{
				break;
			}
			return CleanValue(text2);
		}
		return string.Empty;
	}

	/// <summary>
	/// Reads lines between the label StringTable.caT() and the label StringTable.CKc() (or to the
	/// end of the list when CKc is missing or comes first) and stores each adjoining name under
	/// "From + StringTable.BBk() + To", the same key shape ApplyAdjoining builds. Keys compare
	/// ignoring case; a repeated pair keeps the last name seen.
	/// </summary>
	private static Dictionary<string, string> BuildAdjoiningLookup(IReadOnlyList<string> lines)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (lines == null || lines.Count == 0)
		{
			return dictionary;
		}
		int num = FindLabelIndex(lines, StringTable.caT());
		if (num < 0)
		{
			return dictionary;
		}
		int num2 = FindLabelIndex(lines, StringTable.CKc());
		if (num2 < 0 || num2 <= num)
		{
			num2 = lines.Count;
		}
		for (int i = num + 1; i < num2; i++)
		{
			string text = CleanLine(lines[i]);
			if (text.Length == 0)
			{
				continue;
			}
			Match match = Regex.Match(text, StringTable.cat(), RegexOptions.IgnoreCase);
			if (match.Success)
			{
				string key = match.Groups[StringTable.bVv()].Value + StringTable.BBk() + match.Groups[StringTable.bVW()].Value;
				dictionary[key] = NormalizeAdjoining(match.Groups[StringTable.caU()].Value);
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Scans every line, not a window. The numbers in group StringTable.caV() are split on hyphen
	/// or en dash; parts that are not positive integers are dropped, and each consecutive pair
	/// becomes a key with the same adjoining name. For example, 3-4-5 gives the keys 3 then 4 and 4
	/// then 5. Keys use the parsed integers, so a part written 07 becomes 7.
	/// </summary>
	private static Dictionary<string, string> BuildAdjoiningRangeLookup(IReadOnlyList<string> lines)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (lines == null || lines.Count == 0)
		{
			return dictionary;
		}
		foreach (string item in lines)
		{
			string text = CleanLine(item);
			if (text.Length == 0)
			{
				continue;
			}
			Match match = Regex.Match(text, StringTable.cau(), RegexOptions.IgnoreCase);
			if (match.Success)
			{
				int[] array = (from x in match.Groups[StringTable.caV()].Value.Split(new char[2] { '-', '–' }, StringSplitOptions.RemoveEmptyEntries)
					select int.TryParse(x.Trim(), out var result) ? result : 0).Where((int x) => x > 0).ToArray();
				for (int i = 0; i + 1 < array.Length; i++)
				{
					string key = array[i] + StringTable.BBk() + array[i + 1];
					dictionary[key] = NormalizeAdjoining(match.Groups[StringTable.caU()].Value);
				}
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Within the same window as BuildAdjoiningLookup, a line matching StringTable.cav() takes its
	/// adjoining name from a later line. The search stops at a line matching either stop pattern or
	/// at a bare field label, skips lines containing StringTable.caX() or StringTable.Cxb(), and
	/// takes the first other non-empty line. When the search stops first, no entry is made for that
	/// pair.
	/// </summary>
	private static Dictionary<string, string> BuildAdjoiningFollowingLineLookup(IReadOnlyList<string> lines)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (lines == null || lines.Count == 0)
		{
			return dictionary;
		}
		int num = FindLabelIndex(lines, StringTable.caT());
		if (num < 0)
		{
			return dictionary;
		}
		int num2 = FindLabelIndex(lines, StringTable.CKc());
		if (num2 < 0 || num2 <= num)
		{
			num2 = lines.Count;
		}
		for (int i = num + 1; i < num2; i++)
		{
			string text = CleanLine(lines[i]);
			if (text.Length == 0)
			{
				continue;
			}
			Match match = Regex.Match(text, StringTable.cav(), RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				continue;
			}
			string text2 = string.Empty;
			for (int j = i + 1; j < num2; j++)
			{
				string text3 = CleanLine(lines[j]);
				if (text3.Length == 0)
				{
					continue;
				}
				if (Regex.IsMatch(text3, StringTable.caW(), RegexOptions.IgnoreCase) || Regex.IsMatch(text3, StringTable.caw(), RegexOptions.IgnoreCase) || IsFieldLabel(text3))
				{
					break;
				}
				if (text3.IndexOf(StringTable.caX(), StringComparison.OrdinalIgnoreCase) < 0 && text3.IndexOf(StringTable.Cxb(), StringComparison.OrdinalIgnoreCase) < 0)
				{
					text2 = text3;
					break;
				}
			}
			if (text2.Length != 0)
			{
				string key = match.Groups[StringTable.bVv()].Value + StringTable.BBk() + match.Groups[StringTable.bVW()].Value;
				dictionary[key] = NormalizeAdjoining(text2);
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Fills five keys in three passes, and each pass only fills keys still missing. Pass one reads
	/// inline label values, where the first occurrence wins and StringTable.cax() and
	/// StringTable.cAM() act as second labels for the survey-date and approval-date keys. Pass two
	/// classifies unlabelled lines between two labels by value shape. Pass three looks a fixed
	/// number of lines past each label and finally takes the first line anywhere that fits the
	/// shape.
	/// </summary>
	private static Dictionary<string, string> ExtractMotherLotFields(IReadOnlyList<string> lines)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (lines == null || lines.Count == 0)
		{
			return dictionary;
		}
		foreach (string item in lines)
		{
			string text = CleanLine(item);
			if (text.Length == 0)
			{
				continue;
			}
			string text2 = GetInlineLabelValue(text, StringTable.cAk());
			if (text2.Length > 0 && !dictionary.ContainsKey(StringTable.cAk()))
			{
				dictionary[StringTable.cAk()] = NormalizeSurveyorName(text2);
			}
			string text3 = GetInlineLabelValue(text, StringTable.cAL());
			if (text3.Length > 0 && !dictionary.ContainsKey(StringTable.cAL()))
			{
				dictionary[StringTable.cAL()] = NormalizeSurveyDate(text3);
			}
			string text4 = GetInlineLabelValue(text, StringTable.cax());
			if (text4.Length > 0 && !dictionary.ContainsKey(StringTable.cAL()))
			{
				dictionary[StringTable.cAL()] = NormalizeSurveyDate(text4);
			}
			string text5 = GetInlineLabelValue(text, StringTable.cAl());
			if (text5.Length > 0 && !dictionary.ContainsKey(StringTable.cAl()))
			{
				dictionary[StringTable.cAl()] = NormalizeApprovalDate(text5);
			}
			string text6 = GetInlineLabelValue(text, StringTable.cAM());
			if (text6.Length > 0 && !dictionary.ContainsKey(StringTable.cAl()))
			{
				dictionary[StringTable.cAl()] = NormalizeApprovalDate(text6);
			}
			string text7 = GetInlineLabelValue(text, StringTable.caY());
			if (text7.Length > 0 && !dictionary.ContainsKey(StringTable.caY()))
			{
				dictionary[StringTable.caY()] = CleanValue(text7);
			}
			string text8 = GetInlineLabelValue(text, StringTable.CKc());
			if (text8.Length > 0 && !dictionary.ContainsKey(StringTable.CKc()))
			{
				dictionary[StringTable.CKc()] = CleanValue(text8);
			}
		}
		// The classification window runs from after the StringTable.caY() label to before the
		// StringTable.cay() label, defaulting to the list's ends when either label is missing.
		int num = FindLabelIndex(lines, StringTable.caY());
		if (num < 0)
		{
			num = 0;
		}
		int num2 = FindLabelIndex(lines, StringTable.cay());
		if (num2 < 0)
		{
			num2 = lines.Count;
		}
		for (int i = num + 1; i < num2; i++)
		{
			string text9 = CleanLine(lines[i] ?? string.Empty);
			if (text9.Length == 0 || IsFieldLabel(text9) || IsSectionHeader(text9) || IsNoiseLine(text9))
			{
				continue;
			}
			// The else-if chain gives each line to at most one key, tested in order: bearing,
			// surveyor, survey date, approval date, description. A line that fits several shapes
			// fills only the first key still open.
			if (!dictionary.ContainsKey(StringTable.CKc()) && IsBearingValue(text9))
			{
				dictionary[StringTable.CKc()] = CleanValue(text9);
			}
			else if (!dictionary.ContainsKey(StringTable.cAk()) && IsSurveyorValue(text9))
			{
				dictionary[StringTable.cAk()] = NormalizeSurveyorName(text9);
			}
			else if (!dictionary.ContainsKey(StringTable.cAL()) && IsSurveyDateValue(text9))
			{
				dictionary[StringTable.cAL()] = NormalizeSurveyDate(text9);
			}
			else if (!dictionary.ContainsKey(StringTable.cAl()) && IsApprovalDateValue(text9))
			{
				dictionary[StringTable.cAl()] = NormalizeApprovalDate(text9);
			}
			else if (!dictionary.ContainsKey(StringTable.caY()) && IsDescriptionValue(text9))
			{
				dictionary[StringTable.caY()] = CleanValue(text9);
			}
		}
		if (!dictionary.ContainsKey(StringTable.cAk()))
		{
			// Look-ahead is 12 lines for most fields and 8 for the bearing; when that finds
			// nothing, the first cleaned line anywhere in the list that fits the predicate is
			// used.
			string text10 = FindValueAfterLabel(lines, StringTable.cAk(), (string x) => IsSurveyorValue(x), 12);
			if (string.IsNullOrWhiteSpace(text10))
			{
				text10 = lines.Select((string x) => CleanLine(x)).FirstOrDefault((string x) => IsSurveyorValue(x));
			}
			if (!string.IsNullOrWhiteSpace(text10))
			{
				dictionary[StringTable.cAk()] = NormalizeSurveyorName(text10);
			}
		}
		if (!dictionary.ContainsKey(StringTable.cAL()))
		{
			// The survey date tries its main label, then StringTable.cax(), then any line; the
			// approval date below mirrors this with StringTable.cAM().
			string text11 = FindValueAfterLabel(lines, StringTable.cAL(), (string x) => IsSurveyDateValue(x), 12);
			if (string.IsNullOrWhiteSpace(text11))
			{
				text11 = FindValueAfterLabel(lines, StringTable.cax(), (string x) => IsSurveyDateValue(x), 12);
			}
			if (string.IsNullOrWhiteSpace(text11))
			{
				text11 = lines.Select((string x) => CleanLine(x)).FirstOrDefault((string x) => IsSurveyDateValue(x));
			}
			if (!string.IsNullOrWhiteSpace(text11))
			{
				dictionary[StringTable.cAL()] = NormalizeSurveyDate(text11);
			}
		}
		if (!dictionary.ContainsKey(StringTable.cAl()))
		{
			string text12 = FindValueAfterLabel(lines, StringTable.cAl(), (string x) => IsApprovalDateValue(x), 12);
			if (string.IsNullOrWhiteSpace(text12))
			{
				text12 = FindValueAfterLabel(lines, StringTable.cAM(), (string x) => IsApprovalDateValue(x), 12);
			}
			if (string.IsNullOrWhiteSpace(text12))
			{
				text12 = lines.Select((string x) => CleanLine(x)).FirstOrDefault((string x) => IsApprovalDateValue(x));
			}
			if (!string.IsNullOrWhiteSpace(text12))
			{
				dictionary[StringTable.cAl()] = NormalizeApprovalDate(text12);
			}
		}
		if (!dictionary.ContainsKey(StringTable.CKc()))
		{
			string text13 = FindValueAfterLabel(lines, StringTable.CKc(), (string x) => IsBearingValue(x), 8);
			if (string.IsNullOrWhiteSpace(text13))
			{
				text13 = lines.Select((string x) => CleanLine(x)).FirstOrDefault((string x) => IsBearingValue(x));
			}
			if (!string.IsNullOrWhiteSpace(text13))
			{
				dictionary[StringTable.CKc()] = CleanValue(text13);
			}
		}
		if (!dictionary.ContainsKey(StringTable.caY()))
		{
			string text14 = FindValueAfterLabel(lines, StringTable.caY(), (string x) => IsDescriptionValue(x), 12);
			if (string.IsNullOrWhiteSpace(text14))
			{
				text14 = lines.Select((string x) => CleanLine(x)).FirstOrDefault((string x) => IsDescriptionValue(x));
			}
			if (!string.IsNullOrWhiteSpace(text14))
			{
				dictionary[StringTable.caY()] = CleanValue(text14);
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Joins all cleaned lines with StringTable.bDQ() into one string and returns an empty
	/// dictionary unless it contains StringTable.caZ() or StringTable.caz(). When it does, it can
	/// set the bearing to the fixed value StringTable.bLI(), plus surveyor, survey date and
	/// description from named groups. Extract merges this result over the primary dictionary, so
	/// these values take precedence.
	/// </summary>
	private static Dictionary<string, string> ExtractFallbackMotherLotFields(IReadOnlyList<string> lines)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (lines == null || lines.Count == 0)
		{
			return dictionary;
		}
		string text = string.Join(StringTable.bDQ(), lines.Select((string x) => CleanLine(x)));
		if (text.IndexOf(StringTable.caZ(), StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf(StringTable.caz(), StringComparison.OrdinalIgnoreCase) < 0)
		{
			return dictionary;
		}
		if (text.IndexOf(StringTable.cBA(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			dictionary[StringTable.CKc()] = StringTable.bLI();
		}
		Match match = Regex.Match(text, StringTable.cBa(), RegexOptions.IgnoreCase);
		if (match.Success)
		{
			dictionary[StringTable.cAk()] = NormalizeSurveyorName(match.Groups[StringTable.CVw()].Value);
		}
		Match match2 = Regex.Match(text, StringTable.cBB(), RegexOptions.IgnoreCase);
		if (match2.Success)
		{
			dictionary[StringTable.cAL()] = NormalizeApprovalDate(match2.Groups[StringTable.cBb()].Value);
		}
		Match match3 = Regex.Match(text, StringTable.cBC(), RegexOptions.IgnoreCase);
		if (match3.Success)
		{
			dictionary[StringTable.caY()] = CleanValue(match3.Groups[StringTable.cBc()].Value);
		}
		return dictionary;
	}

	/// <summary>
	/// Returns an empty string for a null lookup, a blank key or a missing key, so callers never
	/// test for absence.
	/// </summary>
	private static string GetValue(Dictionary<string, string> lookup, string key)
	{
		if (lookup == null || string.IsNullOrWhiteSpace(key))
		{
			return string.Empty;
		}
		if (!lookup.TryGetValue(key, out var value))
		{
			return string.Empty;
		}
		return value;
	}

	/// <summary>
	/// True only when some line contains StringTable.eAz() and no line matches StringTable.eaA();
	/// that second test is case-sensitive because no RegexOptions are passed.
	/// </summary>
	private static bool IsSummaryLayout(IReadOnlyList<string> lines)
	{
		if (lines == null || lines.Count == 0)
		{
			return false;
		}
		if (lines.Any((string x) => CleanLine(x).IndexOf(StringTable.eAz(), StringComparison.OrdinalIgnoreCase) >= 0))
		{
			return !lines.Any((string x) => Regex.IsMatch(CleanLine(x), StringTable.eaA()));
		}
		return false;
	}

	/// <summary>
	/// Examines at most maxLookAhead lines after the label: with the label at index 3, a look-ahead
	/// of 12 and 10 lines, indexes 4 to 9 are checked. Empty lines, field labels, section headers
	/// and three fixed filler values are skipped rather than ending the search, and the first
	/// remaining line the predicate accepts is returned cleaned.
	/// </summary>
	private static string FindValueAfterLabel(IReadOnlyList<string> lines, string label, Func<string, bool> predicate, int maxLookAhead)
	{
		if (lines == null || predicate == null || string.IsNullOrWhiteSpace(label))
		{
			return string.Empty;
		}
		int num = FindLabelIndex(lines, label);
		if (num < 0)
		{
			return string.Empty;
		}
		for (int i = num + 1; i < Math.Min(lines.Count, num + maxLookAhead + 1); i++)
		{
			string text = CleanLine(lines[i]);
			if (text.Length != 0 && !IsFieldLabel(text) && !IsSectionHeader(text) && !string.Equals(text, StringTable.cBD(), StringComparison.OrdinalIgnoreCase) && !string.Equals(text, StringTable.cBd(), StringComparison.OrdinalIgnoreCase) && !string.Equals(text, StringTable.cBE(), StringComparison.OrdinalIgnoreCase) && predicate(text))
			{
				return text;
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// For each raw line containing StringTable.cBe(), that line and the next two are cleaned and
	/// joined, and StringTable.cBF() is matched against the result. The first successful match
	/// returns group 1 with two text substitutions and cleaning applied; a failed match moves on to
	/// the next line containing the marker.
	/// </summary>
	private static string ExtractTpDescription(IReadOnlyList<string>? lines)
	{
		for (int i = 0; i < (lines?.Count ?? 0); i++)
		{
			if (lines[i].IndexOf(StringTable.cBe(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				Match match = Regex.Match(string.Join(StringTable.bDQ(), from x in lines.Skip(i).Take(3)
					select CleanLine(x)), StringTable.cBF(), RegexOptions.IgnoreCase);
				if (match.Success)
				{
					return CleanValue(match.Groups[1].Value.Replace(StringTable.cBf(), StringTable.cBG()).Replace(StringTable.cBg(), StringTable.cBH()));
				}
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Sets each location field only when its lookup returns something, so values already on the
	/// result stay. The region gets the StringTable.cBh() prefix. Address parts fill barangay, then
	/// municipality, and fill the province only when the header lookup found none.
	/// </summary>
	private static void ExtractLocation(string combinedText, IReadOnlyList<string> lines, TitleOcrExtractionResult result)
	{
		string text = ExtractRegion(combinedText, lines);
		if (text.Length > 0)
		{
			result.RegionMotherLot = StringTable.cBh() + text;
		}
		string text2 = ExtractProvince(combinedText, lines);
		if (text2.Length > 0)
		{
			result.ProvinceMotherLot = text2;
		}
		string[] array = ExtractAddressParts(combinedText, lines, text2);
		if (array.Length != 0)
		{
			result.BrgyMotherLot = array[0];
		}
		if (array.Length > 1)
		{
			result.MunicipalityMotherLot = array[1];
		}
		if (array.Length > 2 && string.IsNullOrWhiteSpace(result.ProvinceMotherLot))
		{
			result.ProvinceMotherLot = array[2];
		}
	}

	/// <summary>
	/// Tries three patterns over the combined text, then the line after the StringTable.cBj()
	/// label, then the line after the StringTable.cBK() label, and finally the line before that
	/// label, which counts only if it matches StringTable.cBk().
	/// </summary>
	private static string ExtractRegion(string combinedText, IReadOnlyList<string> lines)
	{
		string text = MatchFirstGroup(combinedText, new string[3] { StringTable.cBI(), StringTable.cBi(), StringTable.cBJ() });
		if (text.Length > 0)
		{
			return text;
		}
		int num = FindLabelIndex(lines, StringTable.cBj());
		if (num >= 0 && num + 1 < lines.Count)
		{
			string text2 = CleanValue(lines[num + 1]);
			if (text2.Length > 0)
			{
				return text2;
			}
		}
		num = FindLabelIndex(lines, StringTable.cBK());
		if (num >= 0)
		{
			if (num + 1 < lines.Count)
			{
				string text3 = CleanValue(lines[num + 1]);
				if (text3.Length > 0)
				{
					return text3;
				}
			}
			if (num > 0)
			{
				string text4 = CleanValue(lines[num - 1]);
				if (Regex.IsMatch(text4, StringTable.cBk(), RegexOptions.IgnoreCase))
				{
					return text4;
				}
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Tries ProvinceRegex, then two patterns, then a line scan. A line whose cleaned text equals
	/// or ends with StringTable.cBM() returns that constant itself; a raw line containing
	/// StringTable.CJd() returns the normalized text after the first occurrence of that marker. The
	/// first line meeting either test wins, in line order.
	/// </summary>
	private static string ExtractProvince(string combinedText, IReadOnlyList<string> lines)
	{
		Match match = ProvinceRegex.Match(combinedText ?? string.Empty);
		if (match.Success)
		{
			return NormalizePlaceName(match.Groups[1].Value);
		}
		string text = MatchFirstGroup(combinedText, new string[2] { StringTable.cBL(), StringTable.cBl() });
		if (text.Length > 0)
		{
			return NormalizePlaceName(text);
		}
		foreach (string text2 in lines ?? Array.Empty<string>())
		{
			string text3 = CleanLine(text2);
			if (text3.Equals(StringTable.cBM(), StringComparison.OrdinalIgnoreCase) || text3.EndsWith(StringTable.cBM(), StringComparison.OrdinalIgnoreCase))
			{
				return StringTable.cBM();
			}
			if (text2.IndexOf(StringTable.CJd(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return NormalizePlaceName(text2.Substring(text2.IndexOf(StringTable.CJd(), StringComparison.OrdinalIgnoreCase) + StringTable.CJd().Length));
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Takes the address from four patterns or, failing those, from the line just before the
	/// StringTable.cBo() label (only if that label is not on the first line). The address is split
	/// on commas and empty parts are dropped. Three or more parts are returned as-is. Two parts are
	/// padded with the header province, so "X, Y" with province "Z" becomes X, Y, Z. Anything else
	/// comes back unchanged, so callers must check Length.
	/// </summary>
	private static string[] ExtractAddressParts(string combinedText, IReadOnlyList<string> lines, string provinceFromHeader)
	{
		string text = MatchFirstGroup(combinedText, new string[4]
		{
			StringTable.cBm(),
			StringTable.cBN(),
			StringTable.cBn(),
			StringTable.cBO()
		});
		if (text.Length == 0)
		{
			int num = FindLabelIndex(lines, StringTable.cBo());
			if (num > 0)
			{
				text = lines[num - 1];
			}
		}
		text = NormalizeAddress(text);
		if (text.Length == 0)
		{
			return Array.Empty<string>();
		}
		string[] array = (from x in text.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)
			select NormalizePlaceName(x)).Where((string x) => x.Length > 0).ToArray();
		if (array.Length == 0)
		{
			return Array.Empty<string>();
		}
		if (array.Length >= 3)
		{
			return array;
		}
		if (array.Length == 2 && provinceFromHeader.Length > 0)
		{
			return new string[3] { array[0], array[1], provinceFromHeader };
		}
		return array;
	}

	/// <summary>
	/// The first tier reads named month, day and year groups. The month is title-cased, the day
	/// passes through int.Parse so 05 becomes 5, and a two-character year is expanded. The second
	/// tier collects the parts from the lines after the first anchor line. The third tier expands
	/// an abbreviated month and normalizes the date. All three parts must be found for the
	/// line-based tier to count.
	/// </summary>
	private static string ExtractPatentDate(string combinedText, IReadOnlyList<string> lines)
	{
		Match match = Regex.Match(combinedText ?? string.Empty, StringTable.cBP(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (match.Success)
		{
			return ToTitleCase(match.Groups[StringTable.cBp()].Value) + StringTable.bDQ() + int.Parse(match.Groups[StringTable.cBQ()].Value) + StringTable.iR() + ExpandYear(match.Groups[StringTable.cBq()].Value);
		}
		string text = string.Empty;
		string text2 = string.Empty;
		string text3 = string.Empty;
		for (int i = 0; i < lines.Count; i++)
		{
			if (lines[i].IndexOf(StringTable.cBR(), StringComparison.OrdinalIgnoreCase) < 0)
			{
				continue;
			}
			// Looks at the seven lines following the anchor. A line taken as the month or the day
			// moves straight to the next line, so one line supplies at most one of those two
			// parts.
			for (int j = i + 1; j < Math.Min(i + 8, lines.Count); j++)
			{
				string text4 = CleanValue(lines[j]);
				if (text.Length == 0 && IsMonthName(text4))
				{
					text = text4;
					continue;
				}
				if (text2.Length == 0)
				{
					Match match2 = Regex.Match(text4, StringTable.cBr(), RegexOptions.IgnoreCase);
					if (match2.Success)
					{
						text2 = match2.Groups[1].Value;
						continue;
					}
				}
				if (text3.Length == 0)
				{
					Match match3 = Regex.Match(text4, StringTable.cBS());
					if (match3.Success)
					{
						text3 = ExpandYear(match3.Groups[1].Value);
					}
				}
			}
			// Only the first line containing the anchor is used, even when its window did not
			// yield all three parts.
			break;
		}
		if (text.Length > 0 && text2.Length > 0 && text3.Length > 0)
		{
			return text + StringTable.bDQ() + text2 + StringTable.iR() + text3;
		}
		Match match4 = Regex.Match(combinedText ?? string.Empty, StringTable.cBs(), RegexOptions.IgnoreCase);
		if (match4.Success)
		{
			return NormalizeApprovalDate(ExpandMonthAbbreviation(match4.Groups[StringTable.cBp()].Value) + StringTable.bDQ() + match4.Groups[StringTable.cBQ()].Value + StringTable.iR() + match4.Groups[StringTable.cBq()].Value);
		}
		return string.Empty;
	}

	/// <summary>
	/// Unlike the patent date, every line containing StringTable.cBT() is tried until one yields
	/// all parts. Each window includes the anchor line and the seven after it, and one line can
	/// supply day, month and year together because there is no early continue. The line-based tier
	/// keeps the year exactly as matched, without ExpandYear; two regex tiers over the whole text
	/// follow.
	/// </summary>
	private static string ExtractOctDate(string combinedText, IReadOnlyList<string> lines)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			if (lines[i].IndexOf(StringTable.cBT(), StringComparison.OrdinalIgnoreCase) < 0)
			{
				continue;
			}
			string text = string.Empty;
			string text2 = string.Empty;
			string text3 = string.Empty;
			for (int j = i; j < Math.Min(i + 8, lines.Count); j++)
			{
				string input = CleanValue(lines[j]);
				if (text.Length == 0)
				{
					Match match = Regex.Match(input, StringTable.cBr(), RegexOptions.IgnoreCase);
					if (match.Success)
					{
						text = match.Groups[1].Value;
					}
				}
				if (text2.Length == 0)
				{
					Match match2 = Regex.Match(input, StringTable.cBt(), RegexOptions.IgnoreCase);
					if (match2.Success)
					{
						text2 = ToTitleCase(match2.Groups[1].Value);
					}
				}
				if (text3.Length == 0)
				{
					Match match3 = Regex.Match(input, StringTable.cBU());
					if (match3.Success)
					{
						text3 = match3.Groups[1].Value;
					}
				}
			}
			if (text2.Length > 0 && text.Length > 0 && text3.Length > 0)
			{
				return text2 + StringTable.bDQ() + text + StringTable.iR() + text3;
			}
		}
		Match match4 = Regex.Match(combinedText ?? string.Empty, StringTable.cBu(), RegexOptions.IgnoreCase);
		if (match4.Success)
		{
			return NormalizeApprovalDate(ExpandMonthAbbreviation(match4.Groups[StringTable.cBp()].Value) + StringTable.bDQ() + match4.Groups[StringTable.cBQ()].Value + StringTable.iR() + match4.Groups[StringTable.cBq()].Value);
		}
		Match match5 = Regex.Match(combinedText ?? string.Empty, StringTable.cBV(), RegexOptions.IgnoreCase);
		if (match5.Success)
		{
			return NormalizeApprovalDate(ToTitleCase(match5.Groups[StringTable.cBp()].Value) + StringTable.bDQ() + match5.Groups[StringTable.cBQ()].Value + StringTable.iR() + ExpandYear(match5.Groups[StringTable.cBq()].Value));
		}
		return string.Empty;
	}

	/// <summary>
	/// Accepts two spellings of the label: as given, and with a trailing StringTable.BBT() added,
	/// or removed when the label already ends with it. A line matches when it equals either form,
	/// or starts with either form followed by StringTable.Bbe() or StringTable.bDQ(), all ignoring
	/// case. Returns the first matching index, or -1 for no match, a null list or a blank label.
	/// </summary>
	private static int FindLabelIndex(IReadOnlyList<string> lines, string label)
	{
		if (lines == null || string.IsNullOrWhiteSpace(label))
		{
			return -1;
		}
		string text = (label.EndsWith(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) ? label.Substring(0, label.Length - 1) : (label + StringTable.BBT()));
		for (int i = 0; i < lines.Count; i++)
		{
			string value = CleanLine(lines[i]);
			if (string.Equals(value, label, StringComparison.OrdinalIgnoreCase) || string.Equals(value, text, StringComparison.OrdinalIgnoreCase) || value.StartsWith(label + StringTable.Bbe(), StringComparison.OrdinalIgnoreCase) || value.StartsWith(label + StringTable.bDQ(), StringComparison.OrdinalIgnoreCase) || value.StartsWith(text + StringTable.Bbe(), StringComparison.OrdinalIgnoreCase) || value.StartsWith(text + StringTable.bDQ(), StringComparison.OrdinalIgnoreCase))
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// The character right after the label must not be a letter or digit, so the label Lot does not
	/// match a line starting Lots. Separators and spaces are trimmed from the remainder; a line
	/// holding only the label, such as Lot:, returns empty, which callers treat as no inline value.
	/// </summary>
	private static string GetInlineLabelValue(string line, string label)
	{
		string text = CleanLine(line);
		if (!text.StartsWith(label, StringComparison.OrdinalIgnoreCase))
		{
			return string.Empty;
		}
		if (text.Length > label.Length && char.IsLetterOrDigit(text[label.Length]))
		{
			return string.Empty;
		}
		string text2 = text.Substring(label.Length).Trim();
		text2 = text2.Trim(':', '-', ' ');
		if (text2.Length == 0)
		{
			return string.Empty;
		}
		return CleanValue(text2);
	}

	/// <summary>
	/// Every line test in this class goes through here, so a change to LineNoiseRegex or to
	/// whitespace handling shifts every label and value match.
	/// </summary>
	private static string CleanLine(string value)
	{
		string value2 = NormalizeWhitespace(value);
		value2 = LineNoiseRegex.Replace(value2, string.Empty).Trim();
		return value2;
	}

	private static bool IsFieldLabel(string value)
	{
		string text = CleanLine(value).ToUpperInvariant();
		// The line is upper-cased and then compared with == (ordinal), so only table entries that
		// are themselves upper case can ever match; a line must be the label alone, since label
		// plus value is not treated as a label here.
		return text == StringTable.CKc() || text == StringTable.cAk() || text == StringTable.cAL() || text == StringTable.cax() || text == StringTable.cAM() || text == StringTable.cAl() || text == StringTable.caY() || text == StringTable.cBv() || text == StringTable.bso() || text == StringTable.avC();
	}

	private static bool IsSectionHeader(string value)
	{
		string text = CleanLine(value).ToUpperInvariant();
		// Prefix test on the upper-cased line against four StringTable headers; a header followed
		// by other text still counts.
		return text.StartsWith(StringTable.caC()) || text.StartsWith(StringTable.caT()) || text.StartsWith(StringTable.cay()) || text.StartsWith(StringTable.cBW());
	}

	/// <summary>
	/// True when either date pattern matches; StringTable.cBw() is applied case-sensitively,
	/// StringTable.cBt() ignoring case.
	/// </summary>
	private static bool ContainsDate(string value)
	{
		string value2 = value ?? string.Empty;
		if (!Regex.IsMatch(value2, StringTable.cBt(), RegexOptions.IgnoreCase) && !Regex.IsMatch(value2, StringTable.cBw()))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Both patterns run case-sensitively. From and To come from the named groups StringTable.bVv()
	/// and StringTable.bVW(), the same groups the adjoining lookups use to build their keys, so the
	/// text lines up for ApplyAdjoining.
	/// </summary>
	private static bool TryParseFromTo(string line, out string from, out string to)
	{
		from = string.Empty;
		to = string.Empty;
		string text = CleanLine(line);
		if (text.Length == 0)
		{
			return false;
		}
		Match match = Regex.Match(text, StringTable.cBX());
		if (match.Success)
		{
			from = match.Groups[StringTable.bVv()].Value;
			to = match.Groups[StringTable.bVW()].Value;
			return true;
		}
		Match match2 = Regex.Match(text, StringTable.cBx());
		if (match2.Success)
		{
			from = match2.Groups[StringTable.bVv()].Value;
			to = match2.Groups[StringTable.bVW()].Value;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries two full-bearing patterns; N/S is normalized with 'S' as fallback and E/W with 'E' as
	/// fallback.
	/// </summary>
	private static bool TryParseBearing(string line, out string ns, out string deg, out string min, out string ew)
	{
		ns = string.Empty;
		deg = string.Empty;
		min = string.Empty;
		ew = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cBY(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			match = Regex.Match(CleanLine(line), StringTable.cBy(), RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				return false;
			}
		}
		ns = NormalizeDirection(match.Groups[StringTable.p()].Value, 'S');
		deg = match.Groups[StringTable.O()].Value;
		min = match.Groups[StringTable.P()].Value;
		ew = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E');
		return true;
	}

	/// <summary>
	/// Unlike the fragment parsers, N/S and E/W here are only upper-cased and skip
	/// NormalizeDirection, while the distance is still normalized.
	/// </summary>
	private static bool TryParseTieLine(string line, out TitleLineData? tieLine)
	{
		tieLine = null;
		Match match = Regex.Match(CleanLine(line), StringTable.cBZ(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			match = Regex.Match(CleanLine(line), StringTable.cBz(), RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				return false;
			}
		}
		tieLine = new TitleLineData
		{
			From = match.Groups[StringTable.bVv()].Value,
			To = match.Groups[StringTable.bVW()].Value,
			NS = match.Groups[StringTable.p()].Value.ToUpperInvariant(),
			Degrees = match.Groups[StringTable.O()].Value,
			Minutes = match.Groups[StringTable.P()].Value,
			EW = match.Groups[StringTable.o()].Value.ToUpperInvariant(),
			Distance = NormalizeDistance(match.Groups[StringTable.caS()].Value)
		};
		return true;
	}

	/// <summary>
	/// The fragment parsers below each read only the named groups their pattern provides; N/S falls
	/// back to 'S' and E/W to 'E' through NormalizeDirection.
	/// </summary>
	private static bool TryParseNsDegrees(string line, out string ns, out string deg)
	{
		ns = string.Empty;
		deg = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbA(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		ns = NormalizeDirection(match.Groups[StringTable.p()].Value, 'S');
		deg = match.Groups[StringTable.O()].Value;
		return true;
	}

	private static bool TryParseNs(string line, out string ns)
	{
		ns = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cba(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		ns = NormalizeDirection(match.Groups[StringTable.p()].Value, 'S');
		return true;
	}

	private static bool TryParseDegreesMinutes(string line, out string deg, out string min)
	{
		deg = string.Empty;
		min = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbB(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		deg = match.Groups[StringTable.O()].Value;
		min = match.Groups[StringTable.P()].Value;
		return true;
	}

	private static bool TryParseDegreesMinutesEw(string line, out string deg, out string min, out string ew)
	{
		deg = string.Empty;
		min = string.Empty;
		ew = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbb(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		deg = match.Groups[StringTable.O()].Value;
		min = match.Groups[StringTable.P()].Value;
		ew = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E');
		return true;
	}

	private static bool TryParseMinutesEw(string line, out string min, out string ew)
	{
		min = string.Empty;
		ew = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbC(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		min = match.Groups[StringTable.P()].Value;
		ew = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E');
		return true;
	}

	private static bool TryParseEw(string line, out string ew)
	{
		ew = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbc(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		ew = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E');
		return true;
	}

	/// <summary>
	/// The distance is returned raw; the caller normalizes it when assigning it to a course.
	/// </summary>
	private static bool TryParseMinutesEwDistance(string line, out string min, out string ew, out string dist)
	{
		min = string.Empty;
		ew = string.Empty;
		dist = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbD(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		min = match.Groups[StringTable.P()].Value;
		ew = NormalizeDirection(match.Groups[StringTable.o()].Value, 'E');
		dist = match.Groups[StringTable.caS()].Value;
		return true;
	}

	/// <summary>
	/// Scans in insertion order, so fragments attach to the oldest pending course that lacks the
	/// part, never the newest.
	/// </summary>
	private static TitleLineData? FindPendingWithoutNs(IList<TitleLineData> pendingLines)
	{
		if (pendingLines == null)
		{
			return null;
		}
		foreach (TitleLineData pendingLine in pendingLines)
		{
			if (string.IsNullOrWhiteSpace(pendingLine.NS))
			{
				return pendingLine;
			}
		}
		return null;
	}

	/// <summary>
	/// Requires N/S first, so degrees never attach to a course still missing its direction.
	/// </summary>
	private static TitleLineData? FindPendingWithoutDegrees(IList<TitleLineData> pendingLines)
	{
		if (pendingLines == null)
		{
			return null;
		}
		foreach (TitleLineData pendingLine in pendingLines)
		{
			if (!string.IsNullOrWhiteSpace(pendingLine.NS) && string.IsNullOrWhiteSpace(pendingLine.Degrees))
			{
				return pendingLine;
			}
		}
		return null;
	}

	/// <summary>
	/// Requires N/S but not degrees, which lets a minutes-E/W fragment fill a course before its
	/// degrees arrive.
	/// </summary>
	private static TitleLineData? FindPendingWithoutEw(IList<TitleLineData> pendingLines)
	{
		if (pendingLines == null)
		{
			return null;
		}
		foreach (TitleLineData pendingLine in pendingLines)
		{
			if (!string.IsNullOrWhiteSpace(pendingLine.NS) && string.IsNullOrWhiteSpace(pendingLine.EW))
			{
				return pendingLine;
			}
		}
		return null;
	}

	/// <summary>
	/// The strictest finder: N/S, degrees and minutes must all be present and E/W absent.
	/// </summary>
	private static TitleLineData? FindPendingWithoutEwAfterMinutes(IList<TitleLineData> pendingLines)
	{
		if (pendingLines == null)
		{
			return null;
		}
		foreach (TitleLineData pendingLine in pendingLines)
		{
			if (!string.IsNullOrWhiteSpace(pendingLine.NS) && !string.IsNullOrWhiteSpace(pendingLine.Degrees) && !string.IsNullOrWhiteSpace(pendingLine.Minutes) && string.IsNullOrWhiteSpace(pendingLine.EW))
			{
				return pendingLine;
			}
		}
		return null;
	}

	/// <summary>
	/// Both directions must be set, so a distance never attaches to a course whose bearing is still
	/// partial on either side.
	/// </summary>
	private static TitleLineData? FindPendingWithoutDistance(IList<TitleLineData> pendingLines)
	{
		if (pendingLines == null)
		{
			return null;
		}
		foreach (TitleLineData pendingLine in pendingLines)
		{
			if (!string.IsNullOrWhiteSpace(pendingLine.NS) && !string.IsNullOrWhiteSpace(pendingLine.EW) && string.IsNullOrWhiteSpace(pendingLine.Distance))
			{
				return pendingLine;
			}
		}
		return null;
	}

	/// <summary>
	/// Does nothing unless all seven parts are present. A complete course gets its adjoining name,
	/// is added if its From/To pair is new, and leaves the pending list even when it was rejected
	/// as a duplicate.
	/// </summary>
	private static void FinalizeLine(IList<TitleLineData> pendingLines, ICollection<TitleLineData> resolvedLines, TitleLineData finalizedLine, Dictionary<string, string> adjoiningLookup)
	{
		if (finalizedLine == null || !IsComplete(finalizedLine))
		{
			return;
		}
		ApplyAdjoining(finalizedLine, adjoiningLookup);
		AddIfNew(resolvedLines, finalizedLine);
		pendingLines?.Remove(finalizedLine);
	}

	/// <summary>
	/// The key is "From + StringTable.BBk() + To" with nulls as empty; when the lookup has no
	/// entry, any existing Adjoining value stays.
	/// </summary>
	private static void ApplyAdjoining(TitleLineData? finalizedLine, Dictionary<string, string> adjoiningLookup)
	{
		if (finalizedLine != null && adjoiningLookup != null)
		{
			string key = (finalizedLine.From ?? string.Empty) + StringTable.BBk() + (finalizedLine.To ?? string.Empty);
			if (adjoiningLookup.TryGetValue(key, out var value))
			{
				finalizedLine.Adjoining = value ?? string.Empty;
			}
		}
	}

	/// <summary>
	/// Pairs queued distances, oldest first, with pending courses that have both directions but no
	/// distance. Each pass dequeues one distance, so the loop ends when the queue empties or no
	/// course can take one. A course given a distance but still missing degrees or minutes stays
	/// pending and is no longer eligible, so the next distance goes to the next course.
	/// </summary>
	private static void DrainStandaloneDistances(Queue<string> standaloneDistances, IList<TitleLineData> pendingLines, ICollection<TitleLineData> resolvedLines, Dictionary<string, string> adjoiningLookup)
	{
		if (standaloneDistances == null || pendingLines == null)
		{
			return;
		}
		while (standaloneDistances.Count > 0)
		{
			TitleLineData? titleLineData = FindPendingWithoutDistance(pendingLines);
			if (titleLineData == null)
			{
				break;
			}
			titleLineData.Distance = NormalizeDistance(standaloneDistances.Dequeue());
			FinalizeLine(pendingLines, resolvedLines, titleLineData, adjoiningLookup);
		}
	}

	/// <summary>
	/// Only complete courses are added, and a From/To pair already present (ignoring case) blocks
	/// the newcomer, so the first version of a course wins.
	/// </summary>
	private static void AddIfNew(ICollection<TitleLineData> resolvedLines, TitleLineData? candidate)
	{
		if (resolvedLines != null && candidate != null && IsComplete(candidate))
		{
			bool flag = resolvedLines.Any((TitleLineData x) => string.Equals(x.From, candidate.From, StringComparison.OrdinalIgnoreCase) && string.Equals(x.To, candidate.To, StringComparison.OrdinalIgnoreCase));
			if (!flag)
			{
				resolvedLines.Add(candidate);
			}
		}
	}

	/// <summary>
	/// All seven parts must be non-blank; Adjoining is not required.
	/// </summary>
	private static bool IsComplete(TitleLineData? line)
	{
		if (line != null && !string.IsNullOrWhiteSpace(line.From) && !string.IsNullOrWhiteSpace(line.To) && !string.IsNullOrWhiteSpace(line.NS) && !string.IsNullOrWhiteSpace(line.Degrees) && !string.IsNullOrWhiteSpace(line.Minutes) && !string.IsNullOrWhiteSpace(line.EW))
		{
			return !string.IsNullOrWhiteSpace(line.Distance);
		}
		return false;
	}

	/// <summary>
	/// A pattern match still fails when the normalized distance is empty, so the caller never
	/// queues a blank distance.
	/// </summary>
	private static bool TryParseDistance(string line, out string distance)
	{
		distance = string.Empty;
		Match match = Regex.Match(CleanLine(line), StringTable.cbd(), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		distance = NormalizeDistance(match.Groups[StringTable.caS()].Value);
		return distance.Length > 0;
	}

	/// <summary>
	/// An empty line is not noise; otherwise two patterns or either of two substrings mark it as
	/// noise.
	/// </summary>
	private static bool IsNoiseLine(string value)
	{
		string input = CleanLine(value);
		if (input.Length == 0)
		{
			return false;
		}
		if (!Regex.IsMatch(input, StringTable.cbE(), RegexOptions.IgnoreCase) && !Regex.IsMatch(input, StringTable.cbe(), RegexOptions.IgnoreCase) && input.IndexOf(StringTable.cbF(), StringComparison.OrdinalIgnoreCase) < 0)
		{
			return input.IndexOf(StringTable.cbf(), StringComparison.OrdinalIgnoreCase) >= 0;
		}
		return true;
	}

	/// <summary>
	/// Only a line equal, ignoring case, to the single StringTable.fQ() value counts as a bearing.
	/// </summary>
	private static bool IsBearingValue(string value)
	{
		string value2 = CleanLine(value);
		return string.Equals(value2, StringTable.fQ(), StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsSurveyorValue(string value)
	{
		string value2 = CleanLine(value);
		if (value2.IndexOf(StringTable.cbG(), StringComparison.OrdinalIgnoreCase) >= 0 || value2.IndexOf(StringTable.cbg(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return true;
		}
		return value2.IndexOf(StringTable.cbH(), StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// Needs StringTable.BBk() (ordinal) or StringTable.CBJ() somewhere in the line, plus a date.
	/// IsApprovalDateValue rejects exactly these markers, so a line without a leading approval
	/// label fits at most one of the two date shapes.
	/// </summary>
	private static bool IsSurveyDateValue(string value)
	{
		string text = CleanLine(value);
		if (text.IndexOf(StringTable.BBk(), StringComparison.Ordinal) < 0 && text.IndexOf(StringTable.CBJ(), StringComparison.OrdinalIgnoreCase) < 0)
		{
			return false;
		}
		return ContainsDate(text);
	}

	/// <summary>
	/// A leading approval label is stripped before testing, so a labelled line is judged on its
	/// value alone.
	/// </summary>
	private static bool IsApprovalDateValue(string value)
	{
		string text = CleanLine(value);
		if (text.StartsWith(StringTable.cAM(), StringComparison.OrdinalIgnoreCase))
		{
			text = GetInlineLabelValue(text, StringTable.cAM());
		}
		else if (text.StartsWith(StringTable.cAl(), StringComparison.OrdinalIgnoreCase))
		{
			text = GetInlineLabelValue(text, StringTable.cAl());
		}
		if (!ContainsDate(text))
		{
			return false;
		}
		if (text.IndexOf(StringTable.BBk(), StringComparison.Ordinal) >= 0)
		{
			return false;
		}
		if (text.IndexOf(StringTable.CBJ(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return false;
		}
		return true;
	}

	private static bool IsDescriptionValue(string value)
	{
		string text = CleanLine(value);
		if (text.StartsWith(StringTable.caY(), StringComparison.OrdinalIgnoreCase))
		{
			text = GetInlineLabelValue(text, StringTable.caY());
		}
		if (text.IndexOf(StringTable.cbh(), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(StringTable.cbI(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return true;
		}
		return text.IndexOf(StringTable.bSt(), StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// Returns group 1 of the first StringTable.cbi() match with every StringTable.BBj() removed,
	/// or empty when there is no match.
	/// </summary>
	private static string ExtractAreaNumber(string line)
	{
		Match match = Regex.Match(line ?? string.Empty, StringTable.cbi());
		if (!match.Success)
		{
			return string.Empty;
		}
		return match.Groups[1].Value.Replace(StringTable.BBj(), string.Empty);
	}

	private static string NormalizeSurveyDate(string value)
	{
		// Three regex replacements applied in sequence to the cleaned value; the result is not
		// checked for being a date.
		return Regex.Replace(Regex.Replace(Regex.Replace(CleanValue(value), StringTable.cal(), StringTable.BBk()), StringTable.CachedText12498(), StringTable.iR()), StringTable.cbJ(), StringTable.cbj());
	}

	/// <summary>
	/// double.TryParse and ToString both use the current culture. With '.' as decimal separator,
	/// 12.50 becomes 12.5 and 100.00 becomes 100, so trailing zeros are dropped; text that does not
	/// parse is returned cleaned but otherwise unchanged.
	/// </summary>
	private static string NormalizeDistance(string value)
	{
		string text = CleanValue(value).Replace(StringTable.BBj(), string.Empty);
		if (double.TryParse(text, out var result))
		{
			return result.ToString();
		}
		return text;
	}

	/// <summary>
	/// Upper-cases the value and maps two specific values: StringTable.BBZ() becomes
	/// StringTable.BBT(), and StringTable.BBX() becomes the caller's fallback character. Everything
	/// else passes through as given.
	/// </summary>
	private static string NormalizeDirection(string value, char fallback)
	{
		string text = CleanValue(value).ToUpperInvariant();
		if (text == StringTable.BBZ())
		{
			return StringTable.BBT();
		}
		if (text == StringTable.BBX())
		{
			return fallback.ToString();
		}
		return text;
	}

	/// <summary>
	/// On a StringTable.cbK() match, the date is rebuilt from three positional groups: title-cased
	/// month, day through int.Parse so 07 becomes 7, then the year as written. Anything that does
	/// not match is returned cleaned.
	/// </summary>
	private static string NormalizeApprovalDate(string value)
	{
		string value2 = CleanValue(value);
		Match match = Regex.Match(value2, StringTable.cbK(), RegexOptions.IgnoreCase);
		if (match.Success)
		{
			return ToTitleCase(match.Groups[1].Value) + StringTable.bDQ() + int.Parse(match.Groups[2].Value) + StringTable.iR() + match.Groups[3].Value;
		}
		return value2;
	}

	/// <summary>
	/// Strips four patterns, applies separator and spacing fixes, swaps StringTable.cbm() matches
	/// for StringTable.cbN(), lower-cases the whole string, upper-cases each StringTable.cbn()
	/// match, and finally replaces StringTable.cbN() with StringTable.cbO(). The final replace is
	/// ordinal, so it only applies where the casing steps left the cbN text as written.
	/// </summary>
	private static string NormalizeSurveyorName(string value)
	{
		string text = CleanValue(value);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		text = Regex.Replace(text, StringTable.cbk(), string.Empty, RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.cbL(), string.Empty, RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.cbl(), string.Empty, RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.cbM(), string.Empty, RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.caM(), StringTable.iR());
		text = Regex.Replace(text, StringTable.cbm(), StringTable.cbN(), RegexOptions.IgnoreCase);
		text = Regex.Replace(text, StringTable.bPI(), StringTable.bDQ());
		text = text.Trim(' ', ',');
		text = Regex.Replace(text.ToLowerInvariant(), StringTable.cbn(), (Match m) => m.Value.ToUpperInvariant());
		text = text.Replace(StringTable.cbN(), StringTable.cbO());
		return text.Trim();
	}

	/// <summary>
	/// StringTable.caH() is swapped for StringTable.cbo() before title-casing and swapped back
	/// afterwards, so it is not re-cased as long as cbo passes through ToTitleCase unchanged.
	/// StringTable.cbP() is also replaced with StringTable.BBj().
	/// </summary>
	private static string NormalizeAdjoining(string value)
	{
		string text = CleanValue(value);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		text = Regex.Replace(text, StringTable.caM(), StringTable.iR());
		text = text.Replace(StringTable.caH(), StringTable.cbo());
		text = Regex.Replace(text, StringTable.bPI(), StringTable.bDQ());
		text = text.Replace(StringTable.cbP(), StringTable.BBj());
		text = ToTitleCase(text);
		return text.Replace(StringTable.cbo(), StringTable.caH()).Trim();
	}

	/// <summary>
	/// Trims underscores, asterisks and spaces, upper-cases the name and collapses
	/// StringTable.bPI() matches into StringTable.bDQ().
	/// </summary>
	private static string NormalizeClaimant(string value)
	{
		string text = CleanValue(value);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		text = text.Trim('_', '*', ' ');
		text = text.ToUpperInvariant();
		return Regex.Replace(text, StringTable.bPI(), StringTable.bDQ());
	}

	private static string NormalizeAddress(string? value)
	{
		// Runs a fixed chain of literal replacements, then two regex replacements, and finally
		// trims spaces, commas and periods from both ends so the comma split in
		// ExtractAddressParts does not produce empty edge parts.
		return Regex.Replace(Regex.Replace(CleanValue(value).Replace(StringTable.cbp(), StringTable.cBG()).Replace(StringTable.cbQ(), StringTable.cBG()).Replace(StringTable.cBf(), StringTable.cBG()).Replace(StringTable.cbq(), StringTable.cBM())
			.Replace(StringTable.cbR(), StringTable.cBM())
			.Replace(StringTable.cbr(), StringTable.cBM())
			.Replace(StringTable.cbS(), string.Empty)
			.Replace(StringTable.cbs(), string.Empty), StringTable.bPI(), StringTable.bDQ()), StringTable.caM(), StringTable.iR()).Trim(' ', ',', '.');
	}

	/// <summary>
	/// Applies literal replacements in order, where a later one can act on text an earlier one
	/// produced, then collapses spacing and title-cases the result.
	/// </summary>
	private static string NormalizePlaceName(string? value)
	{
		string text = CleanValue(value);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		text = text.Replace(StringTable.cbQ(), StringTable.cBG());
		text = text.Replace(StringTable.cBf(), StringTable.cBG());
		text = text.Replace(StringTable.cBg(), StringTable.cBH());
		text = text.Replace(StringTable.cbT(), StringTable.cBM());
		text = text.Replace(StringTable.cbt(), StringTable.cBH());
		text = text.Replace(StringTable.cbq(), StringTable.cBM());
		text = text.Replace(StringTable.aRH(), StringTable.bDQ());
		text = Regex.Replace(text, StringTable.bPI(), StringTable.bDQ());
		text = text.Trim();
		return ToTitleCase(text);
	}

	/// <summary>
	/// Only a value exactly two characters long after trimming gets the StringTable.BoG() prefix;
	/// one-, three- and four-character values pass through unchanged.
	/// </summary>
	private static string ExpandYear(string value)
	{
		string text = (value ?? string.Empty).Trim();
		if (text.Length == 2)
		{
			return StringTable.BoG() + text;
		}
		return text;
	}

	private static bool IsMonthName(string value)
	{
		return Regex.IsMatch(value ?? string.Empty, StringTable.cbU(), RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Compares the trimmed, upper-cased value against twelve table entries; two different inputs
	/// (cby and cCa) map to the same output. Unmatched input is returned title-cased rather than
	/// rejected.
	/// </summary>
	private static string ExpandMonthAbbreviation(string value)
	{
		string text = (value ?? string.Empty).Trim().ToUpperInvariant();
		if (text == StringTable.cbu())
		{
			return StringTable.cCB();
		}
		if (text == StringTable.cbv())
		{
			return StringTable.cCb();
		}
		if (text == StringTable.cbW())
		{
			return StringTable.cCC();
		}
		if (text == StringTable.cbw())
		{
			return StringTable.cCc();
		}
		if (text == StringTable.cbX())
		{
			return StringTable.cCD();
		}
		if (text == StringTable.cbV())
		{
			return StringTable.cCd();
		}
		if (text == StringTable.cbx())
		{
			return StringTable.cCE();
		}
		if (text == StringTable.cbY())
		{
			return StringTable.cCe();
		}
		if (text == StringTable.cby() || text == StringTable.cCa())
		{
			return StringTable.cCF();
		}
		if (text == StringTable.cbZ())
		{
			return StringTable.cCf();
		}
		if (text == StringTable.cbz())
		{
			return StringTable.cCG();
		}
		if (text == StringTable.cCA())
		{
			return StringTable.cCg();
		}
		return ToTitleCase(value);
	}

	/// <summary>
	/// Splits on single spaces only, dropping empty pieces, so repeated spaces collapse; each word
	/// gets an upper-case first letter and a lower-case rest. Hyphenated words stay one word, so
	/// NORTH-EAST becomes North-east.
	/// </summary>
	private static string ToTitleCase(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}
		string[] value2 = (from x in value.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
			select char.ToUpperInvariant(x[0]) + x.Substring(1).ToLowerInvariant()).ToArray();
		return string.Join(StringTable.bDQ(), value2);
	}

	/// <summary>
	/// Null becomes empty; after whitespace normalization, spaces, colons, hyphens, semicolons and
	/// periods are trimmed from both ends, so the final Trim alone turns ": 12-A;" into "12-A".
	/// </summary>
	private static string CleanValue(string? value)
	{
		return NormalizeWhitespace(value ?? string.Empty).Trim(' ', ':', '-', ';', '.');
	}

	/// <summary>
	/// Requires at least four characters after trimming, no digits and at least one letter: "J. R"
	/// passes, while "Lot 5" and "----" fail.
	/// </summary>
	private static bool LooksLikeName(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}
		string text = value.Trim();
		if (text.Length < 4 || text.Any(char.IsDigit))
		{
			return false;
		}
		return text.Any(char.IsLetter);
	}

	/// <summary>
	/// Checks ten fields; the title dates, location fields, TP description and IssuedOct never
	/// produce a missing-field warning.
	/// </summary>
	private static void AddMissingFieldWarnings(TitleOcrExtractionResult result)
	{
		AddWarningIfMissing(result, StringTable.Brp(), result.OctNo, StringTable.cCH());
		AddWarningIfMissing(result, StringTable.BfK(), result.PatentNo, StringTable.cCh());
		AddWarningIfMissing(result, StringTable.vv(), result.MotherLotClaimant, StringTable.cCI());
		AddWarningIfMissing(result, StringTable.vt(), result.MotherLotNo, StringTable.cCi());
		AddWarningIfMissing(result, StringTable.vu(), result.SurveyNo, StringTable.cCJ());
		AddWarningIfMissing(result, StringTable.vw(), result.AreaMotherLot, StringTable.cCj());
		AddWarningIfMissing(result, StringTable.Brs(), result.BearingMotherLot, StringTable.cCK());
		AddWarningIfMissing(result, StringTable.BXh(), result.SurveyorMotherLot, StringTable.cCk());
		AddWarningIfMissing(result, StringTable.BXg(), result.DateSurveyMotherLot, StringTable.cCL());
		AddWarningIfMissing(result, StringTable.BXH(), result.DateApprovedMotherLot, StringTable.cCl());
	}

	private static void AddWarningIfMissing(TitleOcrExtractionResult result, string fieldName, string value, string message)
	{
		if (result != null && string.IsNullOrWhiteSpace(value))
		{
			result.Warnings.Add(new TitleFieldWarning
			{
				FieldName = fieldName,
				Message = message
			});
		}
	}

	/// <summary>
	/// One warning per page with a non-blank error, named StringTable.CwQ() plus the page number,
	/// in the order the pages were passed in rather than sorted order.
	/// </summary>
	private static void AddPageErrorWarnings(TitleOcrExtractionResult result, IReadOnlyList<TitleOcrPageItem> completedPages)
	{
		foreach (TitleOcrPageItem completedPage in completedPages)
		{
			if (!string.IsNullOrWhiteSpace(completedPage.ErrorMessage))
			{
				result.Warnings.Add(new TitleFieldWarning
				{
					FieldName = StringTable.CwQ() + completedPage.PageNumber,
					Message = completedPage.ErrorMessage
				});
			}
		}
	}
}
